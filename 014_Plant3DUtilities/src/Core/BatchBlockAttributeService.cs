/*
 * Reads, edits and lists block attributes in DWG files; Read takes a list of files and the other
 * public methods handle one file per call. Read, Apply and ListBlocks load each drawing into a
 * side database with no drawing window. ApplyWithNativeAttsyncAsync instead uses an editor
 * document, reusing one already open or opening it, so that the ATTSYNC command can run on it.
 * Both write paths share UpdateAttributesInDatabase, which walks the non-xref layout blocks and
 * matches references by insertion or effective name through MatchesBlockName and ResolveBlockName.
 * Each write path returns a BatchResultRow with Status Success, Skipped or Error, and saves only
 * when at least one attribute value changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DUtilities.Core;

/// <summary>
/// Reads and writes block attributes across a set of DWG files.
///
/// Read, Apply and ListBlocks open every file in memory with
/// new Database(false, true), so no drawing window is opened.
/// ApplyWithNativeAttsyncAsync opens the drawing in the editor so that the
/// native ATTSYNC command can be run on it.
/// </summary>
public static class BatchBlockAttributeService
{
    /// <summary>
    /// Writes newValues through an editor document, runs native ATTSYNC on one matching reference,
    /// and then saves the drawing in its original DWG version. Every outcome, including exceptions,
    /// comes back as a row rather than being thrown, so one bad file does not stop a batch.
    /// </summary>
    public static async Task<BatchResultRow> ApplyWithNativeAttsyncAsync(
        string filePath,
        string blockName,
        IReadOnlyDictionary<string, string> newValues)
    {
        // A missing file is an Error but a read-only file is only Skipped, so callers can tell a
        // bad path apart from a protected drawing.
        if (!File.Exists(filePath))
            return Result(filePath, "Error", "file not found");
        if (IsReadOnly(filePath))
            return Result(filePath, "Skipped", "file is read-only");

        // Kept so that the finally block can make the user's previously active drawing current
        // again.
        Document originalDocument = AcadApp.DocumentManager.MdiActiveDocument;
        // A drawing the user already has open is reused instead of being opened a second time.
        Document? document = FindOpenDocument(filePath);
        // True means this method owns the document, and it must close the document on every exit
        // path.
        bool openedByBatch = document == null;
        // Guards the finally block: a document opened here that was not saved is closed with its
        // edits discarded.
        bool saved = false;
        try
        {
            // DocumentManager.Open's second argument is forReadOnly, so false requests a writable
            // document.
            document ??= AcadApp.DocumentManager.Open(filePath, false);
            if (document == null)
                return Result(filePath, "Error", "AutoCAD could not open the drawing");

            // Keep the batch drawing current while the editor command runs on it.
            AcadApp.DocumentManager.MdiActiveDocument = document;
            // Declared outside the callback because they are set inside it and read after the
            // await returns.
            int blocksMatched = 0, attributesUpdated = 0;
            bool attsyncCompleted = false;
            ObjectId blockReferenceId = ObjectId.Null;

            // Editor.Command needs a command context, so the transaction edit and the ATTSYNC call
            // both run inside this callback.
            await AcadApp.DocumentManager.ExecuteInCommandContextAsync(async _ =>
            {
                // This transaction is committed before ATTSYNC runs, so the command sees the new
                // attribute values.
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    (blocksMatched, attributesUpdated) = UpdateAttributesInDatabase(
                        document.Database, tr, blockName, newValues);
                    // ATTSYNC's Select option takes one reference to identify the block
                    // definition, so the first match is enough.
                    blockReferenceId = FindFirstMatchingBlockReference(document.Database, tr, blockName);
                    tr.Commit();
                }

                // With no changed values, ATTSYNC is not run and attsyncCompleted stays false. The
                // checks after the callback then report Skipped before that flag is looked at.
                if (attributesUpdated > 0)
                {
                    // A throw here leaves the callback and is turned into an Error row by the
                    // outer catch.
                    if (blockReferenceId.IsNull)
                        throw new InvalidOperationException("Could not select a '" + blockName + "' block reference for ATTSYNC.");
                    // When a layout tab is current (TileMode false) and a floating viewport is
                    // active (CVPORT above 1), the editor is moved to paper space before the
                    // command runs.
                    if (!document.Database.TileMode && Convert.ToInt32(AcadApp.GetSystemVariable("CVPORT")) > 1)
                        document.Editor.SwitchToPaperSpace();
                    // The arguments answer ATTSYNC's prompts in order: the Select option, the
                    // reference to pick, then Yes to confirm the block.
                    document.Editor.Command("_.ATTSYNC", "_Select", blockReferenceId, "_Yes");
                    attsyncCompleted = true;
                }

                // The callback has no real asynchronous work; this completed task only satisfies
                // the async delegate.
                await Task.CompletedTask;
            }, null);

            // The order of these checks matters. A missing block is reported first, then no
            // changes, and an incomplete ATTSYNC only counts once there were changes to sync.
            if (blocksMatched == 0)
                return Result(filePath, "Skipped", "block '" + blockName + "' not found");
            if (attributesUpdated == 0)
                return Result(filePath, "Skipped", "no attribute changes to apply");
            if (!attsyncCompleted)
                return Result(filePath, "Error", "AutoCAD ATTSYNC did not complete");

            // Save only after the editor command above has completed.
            if (openedByBatch)
            {
                // OriginalFileVersion keeps the file in the DWG format it was read in.
                document.Database.SaveAs(filePath, document.Database.OriginalFileVersion);
                // If CloseAndDiscard throws here, saved stays false and the finally block tries to
                // close the document again.
                document.CloseAndDiscard();
                saved = true;
            }
            else
            {
                // A drawing the user already had open is saved but left open.
                document.Database.SaveAs(filePath, document.Database.OriginalFileVersion);
                saved = true;
            }

            return Result(
                filePath,
                "Success",
                $"{attributesUpdated:n0} attribute(s) updated in {blocksMatched:n0} block(s); native ATTSYNC completed and drawing saved");
        }
        catch (System.Exception ex)
        {
            // Exceptions from opening, from the command callback or from saving all become an
            // Error row carrying the exception message.
            return Result(filePath, "Error", ex.Message);
        }
        finally
        {
            // This also runs after the early Skipped and Error returns, so a drawing opened here
            // and not saved is closed without keeping its edits.
            if (openedByBatch && document != null && !saved)
            {
                try { document.CloseAndDiscard(); } catch { }
            }
            if (originalDocument != null)
            {
                // Errors while restoring the active document are swallowed so they cannot replace
                // the result already returned.
                try { AcadApp.DocumentManager.MdiActiveDocument = originalDocument; } catch { }
            }
        }
    }

    /// <summary>
    /// Scans every file and returns one <see cref="BatchPreviewRow"/> per file,
    /// showing the first matching block's current attribute values, plus the
    /// union of attribute tags found across the selection (for the wizard's
    /// attributes grid).
    /// </summary>
    public static BatchReadResult Read(IEnumerable<string> filePaths, string blockName)
    {
        var result = new BatchReadResult();
        // Case-insensitive, so tags that differ only in case merge into one column, and the
        // columns come out in alphabetical order.
        var allTags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty or whitespace name matches nothing, because MatchesBlockName rejects it, so
        // every existing file is then reported "block not found".
        var nameFilter = (blockName ?? string.Empty).Trim();

        foreach (string rawPath in filePaths)
        {
            // A null path becomes empty, File.Exists returns false for it, and it gets the
            // not-found row.
            string filePath = rawPath ?? string.Empty;
            if (!File.Exists(filePath))
            {
                result.Rows.Add(new BatchPreviewRow
                {
                    FilePath = filePath,
                    BlockName = nameFilter,
                    BlockFound = false,
                    Status = "file not found"
                });
                result.FilesFailed++;
                continue;
            }

            try
            {
                // Database(false, true) builds no default drawing contents and is not tied to a
                // document.
                using var db = new Database(false, true);
                // AllShare lets the file be read even while another session has it open.
                db.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndAllShare, true, "");
                // Loads the whole drawing into memory and closes the file.
                db.CloseInput(true);

                // Only the first matching reference is sampled; other references of the same block
                // may hold different values that are not shown.
                var attributes = FindFirstMatchingBlockAttributes(db, nameFilter);
                if (attributes == null)
                {
                    result.Rows.Add(new BatchPreviewRow
                    {
                        FilePath = filePath,
                        BlockName = nameFilter,
                        BlockFound = false,
                        Status = "block not found"
                    });
                    result.FilesWithoutBlock++;
                    continue;
                }

                var row = new BatchPreviewRow
                {
                    FilePath = filePath,
                    BlockName = nameFilter,
                    BlockFound = true,
                    Status = "ok"
                };
                // Tags are pooled across files, so a column exists even when only some drawings
                // carry that tag.
                foreach (var (tag, value) in attributes)
                {
                    allTags.Add(tag);
                    row[tag] = value;
                }
                result.Rows.Add(row);
                result.FilesWithBlock++;
            }
            catch (System.Exception ex)
            {
                result.Rows.Add(new BatchPreviewRow
                {
                    FilePath = filePath,
                    BlockName = nameFilter,
                    BlockFound = false,
                    Status = "error: " + ex.Message
                });
                // Read errors are counted together with missing files in FilesFailed.
                result.FilesFailed++;
            }
        }

        // Added after the loop so that the column list covers every file where the block was
        // found.
        result.AttributeTags.AddRange(allTags);
        return result;
    }

    /// <summary>
    /// Writes <paramref name="newValues"/> (attribute tag to new value) to the
    /// attributes of every matching block reference in <paramref name="filePath"/>,
    /// synchronizes the block's attribute references and saves in the drawing's
    /// original file version.
    /// </summary>
    public static BatchResultRow Apply(
        string filePath,
        string blockName,
        IReadOnlyDictionary<string, string> newValues)
    {
        if (!File.Exists(filePath))
            return new BatchResultRow { FilePath = filePath, Status = "Error", Detail = "file not found" };

        if (IsReadOnly(filePath))
            return new BatchResultRow { FilePath = filePath, Status = "Skipped", Detail = "file is read-only" };

        try
        {
            using var db = new Database(false, true);
            // Opened for read and write because the result is saved back over the same path.
            db.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndWriteNoShare, true, "");
            db.CloseInput(true);

            // Captured before any edit so that SaveAs keeps the file's DWG version.
            DwgVersion savedVersion = db.OriginalFileVersion;
            int blocksMatched;
            int attributesUpdated;
            int attributeReferencesSynchronized = 0;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                (blocksMatched, attributesUpdated) = UpdateAttributesInDatabase(db, tr, blockName, newValues);
                // Runs in the same transaction after the edits, and only when a value changed; its
                // count is reported in the success detail.
                if (attributesUpdated > 0)
                    attributeReferencesSynchronized = BlockAttributeSync.SyncReferences(db, tr, blockName);
                // The Skipped cases below also commit, but nothing is saved for them, so the file
                // on disk stays unchanged.
                tr.Commit();
            }

            if (blocksMatched == 0)
                return new BatchResultRow
                {
                    FilePath = filePath, Status = "Skipped", Detail = "block '" + blockName + "' not found"
                };
            if (attributesUpdated == 0)
                return new BatchResultRow
                {
                    FilePath = filePath, Status = "Skipped", Detail = "no attribute changes to apply"
                };

            db.SaveAs(filePath, savedVersion);

            return new BatchResultRow
            {
                FilePath = filePath,
                Status = "Success",
                Detail = $"{attributesUpdated:n0} attribute(s) updated in {blocksMatched:n0} block(s); ATTSYNC refreshed {attributeReferencesSynchronized:n0} attribute reference(s)"
            };
        }
        catch (System.Exception ex)
        {
            return new BatchResultRow { FilePath = filePath, Status = "Error", Detail = ex.Message };
        }
    }

    /// <summary>
    /// Returns the unique block names used by block references in model space and
    /// paper space layouts, with the instance count and the attribute tags of the
    /// first reference found. Unlike <see cref="Read"/>, which requires a
    /// block name to already be known, this discovers the unique block list for
    /// display in the parameter editor dropdown.
    /// </summary>
    public static List<BlockChoice> ListBlocks(string filePath)
    {
        // Unlike Read and Apply, a missing file throws instead of returning a status row.
        if (!File.Exists(filePath))
            throw new FileNotFoundException("The drawing file was not found.", filePath);

        using var db = new Database(false, true);
        db.ReadDwgFile(filePath, FileOpenMode.OpenForReadAndAllShare, true, "");
        db.CloseInput(true);

        // Keys ignore case, so block names that differ only in case merge into one entry.
        var blocks = new Dictionary<string, BlockChoice>(StringComparer.OrdinalIgnoreCase);
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            try
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId layoutId in bt)
                {
                    // Only layout records are walked. Block definitions and xref layouts are
                    // skipped, so references nested inside other blocks are not counted.
                    if (tr.GetObject(layoutId, OpenMode.ForRead) is not BlockTableRecord layout
                        || !layout.IsLayout || layout.IsFromExternalReference)
                        continue;

                    foreach (ObjectId entityId in layout)
                    {
                        if (entityId.IsNull || entityId.IsErased)
                            continue;
                        if (tr.GetObject(entityId, OpenMode.ForRead) is not BlockReference blockReference)
                            continue;

                        string effectiveName = ResolveBlockName(blockReference, tr, preferEffectiveName: true);
                        string insertionName = ResolveBlockName(blockReference, tr, preferEffectiveName: false);
                        // Instances of a dynamic block can sit on different definitions; keying by
                        // effective name groups them under one name, and the insertion name is
                        // used when the effective name is blank.
                        string key = string.IsNullOrWhiteSpace(effectiveName) ? insertionName : effectiveName;
                        if (string.IsNullOrWhiteSpace(key))
                            continue;

                        // Tags come only from the first reference of each block; later references
                        // only raise InstanceCount.
                        if (blocks.TryGetValue(key, out BlockChoice? existing))
                        {
                            existing.InstanceCount++;
                            continue;
                        }

                        var tags = new List<string>();
                        foreach (ObjectId attributeId in blockReference.AttributeCollection)
                        {
                            if (attributeId.IsNull || attributeId.IsErased)
                                continue;
                            if (tr.GetObject(attributeId, OpenMode.ForRead) is not AttributeReference attRef)
                                continue;
                            // Blank tags are left out of both AttributeCount and the preview.
                            if (string.IsNullOrWhiteSpace(attRef.Tag))
                                continue;
                            tags.Add(attRef.Tag);
                        }

                        // With eight tags A to H the preview is "A, B, C, D, E, F, ... (+2)"; with
                        // six or fewer, all of them are listed with no suffix.
                        string preview = tags.Count <= 6
                            ? string.Join(", ", tags)
                            : string.Join(", ", tags.Take(6)) + $", ... (+{tags.Count - 6:n0})";

                        blocks[key] = new BlockChoice
                        {
                            BlockName = key,
                            AttributeCount = tags.Count,
                            InstanceCount = 1,
                            AttributeTagsPreview = preview
                        };
                    }
                }
            }
            finally
            {
                // The transaction only reads, and committing in finally ends it even if the walk
                // throws.
                tr.Commit();
            }
        }

        // Blocks with the most attributes come first, and ties are sorted by name ignoring case.
        // For example, X with 5 tags precedes A and B, which have 2 tags each.
        return blocks.Values
            .OrderByDescending(c => c.AttributeCount)
            .ThenBy(c => c.BlockName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Locates the first block reference whose effective name or insertion name
    /// equals <paramref name="blockName"/>, walking model space and paper space
    /// layouts, and returns its attribute tags and values.
    /// </summary>
    private static List<KeyValuePair<string, string>>? FindFirstMatchingBlockAttributes(Database db, string blockName)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        // Uses its own transaction; the commit in finally ends it whether the method returns or
        // throws.
        try
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId layoutId in bt)
            {
                if (tr.GetObject(layoutId, OpenMode.ForRead) is not BlockTableRecord layout
                    || !layout.IsLayout || layout.IsFromExternalReference)
                    continue;

                // Block table order, then entity order within each layout, decide which reference
                // counts as first.
                foreach (ObjectId entityId in layout)
                {
                    if (entityId.IsNull || entityId.IsErased)
                        continue;
                    if (tr.GetObject(entityId, OpenMode.ForRead) is not BlockReference blockReference)
                        continue;
                    if (!MatchesBlockName(blockReference, tr, blockName))
                        continue;

                    var pairs = new List<KeyValuePair<string, string>>();
                    foreach (ObjectId attributeId in blockReference.AttributeCollection)
                    {
                        if (attributeId.IsNull || attributeId.IsErased)
                            continue;
                        if (tr.GetObject(attributeId, OpenMode.ForRead) is not AttributeReference attRef)
                            continue;
                        // Null tag or text is stored as "", so callers never see null.
                        pairs.Add(new KeyValuePair<string, string>(attRef.Tag ?? "", attRef.TextString ?? ""));
                    }
                    // Returns at the first match even when it has no attributes, giving an empty
                    // list rather than null, which Read records as the block found.
                    return pairs;
                }
            }
            // Null means no reference matched in any layout.
            return null;
        }
        finally
        {
            tr.Commit();
        }
    }

    /// <summary>
    /// Works inside the caller's transaction and never commits it. Every matching reference counts
    /// in blocksMatched, but only attributes whose text actually changes count in
    /// attributesUpdated. For example, two references with newValues {T: "A"}, one already holding
    /// "A", give (2, 1).
    /// </summary>
    private static (int blocksMatched, int attributesUpdated) UpdateAttributesInDatabase(
        Database db,
        Transaction tr,
        string blockName,
        IReadOnlyDictionary<string, string> newValues)
    {
        int blocksMatched = 0;
        int attributesUpdated = 0;
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        foreach (ObjectId layoutId in bt)
        {
            if (tr.GetObject(layoutId, OpenMode.ForRead) is not BlockTableRecord layout
                || !layout.IsLayout || layout.IsFromExternalReference)
                continue;

            foreach (ObjectId entityId in layout)
            {
                if (entityId.IsNull || entityId.IsErased)
                    continue;
                if (tr.GetObject(entityId, OpenMode.ForRead) is not BlockReference blockReference)
                    continue;
                if (!MatchesBlockName(blockReference, tr, blockName))
                    continue;

                blocksMatched++;
                // The reference is opened for write on every match, even when none of its
                // attributes end up changing.
                blockReference.UpgradeOpen();

                foreach (ObjectId attributeId in blockReference.AttributeCollection)
                {
                    if (attributeId.IsNull || attributeId.IsErased)
                        continue;
                    if (tr.GetObject(attributeId, OpenMode.ForRead) is not AttributeReference attRef)
                        continue;

                    string tag = attRef.Tag ?? "";
                    // The lookup uses newValues' own comparer, so whether tags match
                    // case-sensitively depends on how the caller built the map.
                    if (!newValues.TryGetValue(tag, out string? newValue))
                        continue;
                    // Ordinal compare: a value that differs only in case counts as a change, while
                    // an identical value is neither opened for write nor counted.
                    if (string.Equals(attRef.TextString, newValue, StringComparison.Ordinal))
                        continue;

                    attRef.UpgradeOpen();
                    attRef.TextString = newValue;
                    attributesUpdated++;
                }
            }
        }

        return (blocksMatched, attributesUpdated);
    }

    /// <summary>
    /// Walks in the same order as UpdateAttributesInDatabase and returns the first match's id, or
    /// ObjectId.Null if there is none.
    /// </summary>
    private static ObjectId FindFirstMatchingBlockReference(
        Database db, Transaction tr, string blockName)
    {
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in bt)
        {
            if (tr.GetObject(layoutId, OpenMode.ForRead) is not BlockTableRecord layout
                || !layout.IsLayout || layout.IsFromExternalReference)
                continue;
            foreach (ObjectId entityId in layout)
            {
                if (entityId.IsNull || entityId.IsErased)
                    continue;
                if (tr.GetObject(entityId, OpenMode.ForRead) is BlockReference blockReference
                    && MatchesBlockName(blockReference, tr, blockName))
                    return blockReference.ObjectId;
            }
        }
        return ObjectId.Null;
    }

    private static bool MatchesBlockName(BlockReference blockReference, Transaction tr, string blockName)
    {
        // A blank name matches nothing, so an empty filter never selects every block.
        if (string.IsNullOrWhiteSpace(blockName))
            return false;
        string insertionName = ResolveBlockName(blockReference, tr, preferEffectiveName: false);
        string effectiveName = ResolveBlockName(blockReference, tr, preferEffectiveName: true);
        // Either name may match, ignoring case, so an instance can be targeted by its dynamic
        // block's name or by the name of its own definition.
        return string.Equals(insertionName, blockName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(effectiveName, blockName, StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveBlockName(BlockReference blockReference, Transaction tr, bool preferEffectiveName)
    {
        // The effective name comes from DynamicBlockTableRecord when it is set; for an ordinary
        // block both calls resolve to the same record.
        ObjectId recordId = preferEffectiveName && !blockReference.DynamicBlockTableRecord.IsNull
            ? blockReference.DynamicBlockTableRecord
            : blockReference.BlockTableRecord;

        try
        {
            if (tr.GetObject(recordId, OpenMode.ForRead) is BlockTableRecord record)
                return record.Name ?? "";
        }
        catch
        {
        }

        // Falls back to the reference's Name when the record cannot be opened. It returns "" if
        // that also fails, and an empty name never equals a non-blank block name.
        try
        {
            return blockReference.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static bool IsReadOnly(string path)
    {
        try
        {
            // Any failure reading the attributes counts as writable, so the real error surfaces
            // when the drawing is opened.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Full paths are compared ignoring case, so a relative path or different casing still finds
    /// the open document. If GetFullPath throws, the raw strings are compared instead.
    /// </summary>
    private static Document? FindOpenDocument(string filePath)
    {
        string expected;
        try { expected = Path.GetFullPath(filePath); }
        catch { expected = filePath; }

        foreach (Document document in AcadApp.DocumentManager)
        {
            string current;
            try { current = Path.GetFullPath(document.Name); }
            catch { current = document.Name; }
            if (string.Equals(current, expected, StringComparison.OrdinalIgnoreCase))
                return document;
        }
        return null;
    }

    private static BatchResultRow Result(string filePath, string status, string detail) =>
        new() { FilePath = filePath, Status = status, Detail = detail };
}
