/*
 * Previews and applies the replacement of one block's contents in target DWG files, working on
 * side databases read from disk. Preview opens each file shared, counts layout references to the
 * block, and sorts the file into ready, missing-block or unavailable totals. Apply handles one
 * file: it resolves both definitions, replaces the target's entities with clones of the source's,
 * rebuilds attributes through BlockAttributeSync, commits both transactions and saves in the
 * target's original version. Progress stages go to an optional callback, and errors raised inside
 * Apply's try block return as result rows.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DUtilities.Core;

/// <summary>
/// Replaces a block definition in target DWGs with the selected source
/// drawing's block definition, preserving every existing layout reference.
/// </summary>
public static class BlockRedefinitionService
{
    /// <summary>
    /// A file whose definition exists but has no layout references counts as missing the block.
    /// Only ready files add their instance counts to TotalInstances.
    /// </summary>
    public static BlockRedefinitionPreviewResult Preview(
        IEnumerable<string> filePaths,
        string targetBlockName)
    {
        BlockRedefinitionPreviewResult result = new();
        // A null name becomes empty, and blank names never match, so every readable file lands in
        // FilesMissingBlock.
        string blockName = (targetBlockName ?? "").Trim();

        foreach (string filePath in filePaths)
        {
            string path = filePath ?? "";
            if (!File.Exists(path))
            {
                result.FilesUnavailable++;
                result.Rows.Add(Row(
                    path,
                    blockName,
                    fileExists: false,
                    blockFound: false,
                    readOnly: false,
                    instances: 0,
                    "file not found"));
                continue;
            }

            // The read-only flag is read first but reported only after counting, so a read-only
            // file without the block counts as missing, not unavailable.
            bool readOnly = IsReadOnly(path);
            try
            {
                using Database db = new(false, true);
                // With the database built empty and without a document, the drawing is read with
                // shared access so other users can keep it open during the preview.
                db.ReadDwgFile(
                    path,
                    FileOpenMode.OpenForReadAndAllShare,
                    true,
                    "");
                // Loads the whole file into memory and releases the file handle before counting.
                db.CloseInput(true);

                int instances = CountBlockReferences(db, blockName);
                if (instances == 0)
                {
                    result.FilesMissingBlock++;
                    result.Rows.Add(Row(
                        path,
                        blockName,
                        fileExists: true,
                        blockFound: false,
                        readOnly,
                        instances: 0,
                        "target block not found"));
                    continue;
                }

                if (readOnly)
                {
                    result.FilesUnavailable++;
                    result.Rows.Add(Row(
                        path,
                        blockName,
                        fileExists: true,
                        blockFound: true,
                        readOnly: true,
                        instances,
                        "read-only"));
                    continue;
                }

                result.FilesReady++;
                result.TotalInstances += instances;
                result.Rows.Add(Row(
                    path,
                    blockName,
                    fileExists: true,
                    blockFound: true,
                    readOnly: false,
                    instances,
                    "ready"));
            }
            catch (Exception ex)
            {
                // Any read or count failure counts the file as unavailable and reports blockFound
                // as false, even if references were found before the failure.
                result.FilesUnavailable++;
                result.Rows.Add(Row(
                    path,
                    blockName,
                    fileExists: true,
                    blockFound: false,
                    readOnly,
                    instances: 0,
                    "error: " + ex.Message));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns one row with Status "Error", "Skipped" or "Success". The index and total values are
    /// only forwarded to progress reports.
    /// </summary>
    public static BlockRedefinitionResultRow Apply(
        string filePath,
        string targetBlockName,
        BlockRedefinitionSource source,
        Action<BlockRedefinitionProgress>? progress = null,
        int index = 1,
        int total = 1)
    {
        if (!File.Exists(filePath))
        {
            return Result(filePath, "Error", "file not found", 0);
        }
        if (!File.Exists(source.DrawingPath))
        {
            return Result(
                filePath,
                "Error",
                "source drawing not found",
                0);
        }
        // Read-only targets are skipped before either drawing is opened.
        if (IsReadOnly(filePath))
        {
            return Result(filePath, "Skipped", "file is read-only", 0);
        }

        try
        {
            Report(
                progress,
                index,
                total,
                filePath,
                "Opening source DWG");
            using Database sourceDb = new(false, true);
            sourceDb.ReadDwgFile(
                source.DrawingPath,
                FileOpenMode.OpenForReadAndAllShare,
                true,
                "");
            sourceDb.CloseInput(true);

            Report(
                progress,
                index,
                total,
                filePath,
                "Opening target DWG");
            using Database targetDb = new(false, true);
            // Opened for writing with no sharing, so a target already held open elsewhere fails
            // here and is returned as an Error row.
            targetDb.ReadDwgFile(
                filePath,
                FileOpenMode.OpenForReadAndWriteNoShare,
                true,
                "");
            targetDb.CloseInput(true);
            // Captured so that SaveAs writes the file back in the format it was read in.
            DwgVersion originalVersion = targetDb.OriginalFileVersion;

            using Transaction sourceTr = sourceDb.TransactionManager.StartTransaction();
            using Transaction targetTr = targetDb.TransactionManager.StartTransaction();
            Report(
                progress,
                index,
                total,
                filePath,
                "Finding source block");
            ObjectId sourceBlockId =
                FindBlockDefinition(sourceDb, sourceTr, source.BlockName);
            // Early returns leave both transactions uncommitted, so disposal aborts them and
            // SaveAs is never reached.
            if (sourceBlockId.IsNull)
            {
                return Result(
                    filePath,
                    "Error",
                    $"source block '{source.BlockName}' not found",
                    0);
            }

            Report(
                progress,
                index,
                total,
                filePath,
                "Finding target block");
            ObjectId targetBlockId =
                FindBlockDefinition(targetDb, targetTr, targetBlockName);
            if (targetBlockId.IsNull)
            {
                targetBlockId = FindBlockDefinitionFromReferences(
                    targetDb,
                    targetTr,
                    targetBlockName);
            }
            if (targetBlockId.IsNull)
            {
                return Result(
                    filePath,
                    "Skipped",
                    $"target block '{targetBlockName}' not found",
                    0);
            }

            // Only layout-level references are counted. With none, the file is skipped and its
            // definition stays untouched.
            int instances =
                CountBlockReferences(targetDb, targetTr, targetBlockName);
            if (instances == 0)
            {
                return Result(
                    filePath,
                    "Skipped",
                    $"target block '{targetBlockName}' has no references",
                    0);
            }

            Report(
                progress,
                index,
                total,
                filePath,
                "Replacing block definition");
            // Must run before the attribute sync in the same target transaction, so the sync reads
            // the newly cloned attribute definitions while the erased old ones are skipped.
            RedefineBlock(
                sourceDb,
                sourceTr,
                sourceBlockId,
                targetDb,
                targetTr,
                targetBlockId);

            Report(
                progress,
                index,
                total,
                filePath,
                $"Syncing attributes in {instances:n0} reference(s)");
            int syncedAttributes = BlockAttributeSync.SyncReferences(
                targetDb,
                targetTr,
                targetBlockName,
                targetBlockId);
            // Committing the target makes the redefinition and the rebuilt attributes permanent in
            // memory before they are written to disk.
            sourceTr.Commit();
            targetTr.Commit();

            Report(
                progress,
                index,
                total,
                filePath,
                "Saving target DWG");
            // Overwrites the target file in place.
            targetDb.SaveAs(filePath, originalVersion);
            return Result(
                filePath,
                "Success",
                $"redefined '{targetBlockName}' from '{source.BlockName}' for {instances:n0} block reference(s); synced {syncedAttributes:n0} attribute(s)",
                instances);
        }
        catch (Exception ex)
        {
            // A failure at any stage returns an Error row. The using declarations dispose both
            // databases, and the uncommitted transactions are aborted, so nothing is written.
            return Result(filePath, "Error", ex.Message, 0);
        }
    }

    private static void Report(
        Action<BlockRedefinitionProgress>? progress,
        int index,
        int total,
        string filePath,
        string stage,
        BlockRedefinitionResultRow? result = null)
    {
        progress?.Invoke(new BlockRedefinitionProgress(
            index,
            total,
            filePath,
            stage,
            result));
    }

    /// <summary>
    /// Replaces the target definition's contents with clones of the source definition's entities,
    /// keeping the target record and its id so existing references point at the new contents.
    /// </summary>
    internal static void RedefineBlock(
        Database sourceDb,
        Transaction sourceTr,
        ObjectId sourceBlockId,
        Database targetDb,
        Transaction targetTr,
        ObjectId targetBlockId)
    {
        BlockTableRecord sourceBlock = (BlockTableRecord)sourceTr.GetObject(
            sourceBlockId,
            OpenMode.ForRead);
        // Source ids are collected up front because the clone call takes a collection; erased
        // entries are left out.
        ObjectIdCollection sourceObjects = new();
        foreach (ObjectId objectId in sourceBlock)
        {
            if (!objectId.IsNull && !objectId.IsErased)
            {
                sourceObjects.Add(objectId);
            }
        }

        BlockTableRecord targetBlock = (BlockTableRecord)targetTr.GetObject(
            targetBlockId,
            OpenMode.ForWrite);
        // Every target entity is erased, attribute definitions included, so only cloned source
        // contents remain afterwards.
        foreach (ObjectId objectId in targetBlock)
        {
            if (!objectId.IsNull &&
                !objectId.IsErased &&
                targetTr.GetObject(objectId, OpenMode.ForWrite)
                is Entity entity)
            {
                entity.Erase();
            }
        }

        // An empty source leaves the target definition empty, and the dynamic-block update is
        // skipped.
        if (sourceObjects.Count == 0)
        {
            return;
        }

        IdMapping mapping = new();
        // Deep-clones the entities into the target record along with the layers, styles and other
        // records they use. Replace overwrites same-named records in the target with the source
        // versions.
        sourceDb.WblockCloneObjects(
            sourceObjects,
            targetBlock.ObjectId,
            mapping,
            DuplicateRecordCloning.Replace,
            false);

        // The anonymous copies that references of a dynamic block display are rebuilt from the
        // new contents.
        if (targetBlock.IsDynamicBlock)
        {
            targetBlock.UpdateAnonymousBlocks();
        }
    }

    public static List<BlockChoice> ListBlocks(string filePath)
        => BatchBlockAttributeService.ListBlocks(filePath);

    /// <summary>
    /// Opens its own transaction for Preview and commits it in finally, which also ends the
    /// read-only transaction when counting throws.
    /// </summary>
    private static int CountBlockReferences(
        Database db,
        string blockName)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        try
        {
            return CountBlockReferences(db, tr, blockName);
        }
        finally
        {
            tr.Commit();
        }
    }

    /// <summary>
    /// Counts direct references in model and paper space only; references inside other blocks and
    /// in external-reference layouts are not counted.
    /// </summary>
    private static int CountBlockReferences(
        Database db,
        Transaction tr,
        string blockName)
    {
        int count = 0;
        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            BlockTableRecord? layout =
                tr.GetObject(layoutId, OpenMode.ForRead)
                    as BlockTableRecord;
            if (layout is null ||
                !layout.IsLayout ||
                layout.IsFromExternalReference)
            {
                continue;
            }

            foreach (ObjectId objectId in layout)
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    continue;
                }

                BlockReference? blockReference =
                    tr.GetObject(objectId, OpenMode.ForRead)
                        as BlockReference;
                if (blockReference != null &&
                    MatchesBlockName(blockReference, tr, blockName))
                {
                    count++;
                }
            }
        }

        return count;
    }

    internal static ObjectId FindBlockDefinition(
        Database db,
        Transaction tr,
        string blockName)
    {
        // A blank name returns Null without reading the block table.
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return ObjectId.Null;
        }

        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        return blockTable.Has(blockName)
            ? blockTable[blockName]
            : ObjectId.Null;
    }

    /// <summary>
    /// Used by Apply when the name is not a block-table key. It returns the first matching
    /// reference's dynamic master, or else its own definition.
    /// </summary>
    internal static ObjectId FindBlockDefinitionFromReferences(
        Database db,
        Transaction tr,
        string blockName)
    {
        BlockTable blockTable =
            (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId layoutId in blockTable)
        {
            BlockTableRecord? layout =
                tr.GetObject(layoutId, OpenMode.ForRead)
                    as BlockTableRecord;
            if (layout is null ||
                !layout.IsLayout ||
                layout.IsFromExternalReference)
            {
                continue;
            }

            foreach (ObjectId objectId in layout)
            {
                if (objectId.IsNull || objectId.IsErased)
                {
                    continue;
                }

                BlockReference? blockReference =
                    tr.GetObject(objectId, OpenMode.ForRead)
                        as BlockReference;
                if (blockReference is null ||
                    !MatchesBlockName(blockReference, tr, blockName))
                {
                    continue;
                }

                return blockReference.DynamicBlockTableRecord.IsNull
                    ? blockReference.BlockTableRecord
                    : blockReference.DynamicBlockTableRecord;
            }
        }

        return ObjectId.Null;
    }

    private static bool MatchesBlockName(
        BlockReference blockReference,
        Transaction tr,
        string blockName)
    {
        // Blank names match nothing. Otherwise the comparison ignores case and accepts the
        // reference's own block name or its dynamic master's name.
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return false;
        }

        string name = ResolveBlockName(blockReference, tr, false);
        string effectiveName = ResolveBlockName(blockReference, tr, true);
        return string.Equals(
                name,
                blockName,
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                effectiveName,
                blockName,
                StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveBlockName(
        BlockReference blockReference,
        Transaction tr,
        bool preferEffectiveName)
    {
        // With preferEffectiveName set, an anonymous copy of a dynamic block resolves to its
        // master record; a plain block resolves to its own record either way.
        ObjectId btrId = preferEffectiveName &&
                         !blockReference.DynamicBlockTableRecord.IsNull
            ? blockReference.DynamicBlockTableRecord
            : blockReference.BlockTableRecord;

        // If the record cannot be read, the reference's Name is used, and an empty string is
        // returned when even that throws.
        try
        {
            if (tr.GetObject(btrId, OpenMode.ForRead)
                    is BlockTableRecord record)
            {
                return record.Name ?? "";
            }
        }
        catch
        {
        }

        try
        {
            return blockReference.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Builds one preview row; the status text is shown as given.
    /// </summary>
    private static BlockRedefinitionPreviewRow Row(
        string filePath,
        string blockName,
        bool fileExists,
        bool blockFound,
        bool readOnly,
        int instances,
        string status)
        => new()
        {
            FilePath = filePath,
            TargetBlockName = blockName,
            FileExists = fileExists,
            BlockFound = blockFound,
            IsReadOnly = readOnly,
            InstanceCount = instances,
            Status = status
        };

    private static BlockRedefinitionResultRow Result(
        string filePath,
        string status,
        string detail,
        int instances)
        => new()
        {
            FilePath = filePath,
            Status = status,
            Detail = detail,
            InstancesAffected = instances
        };

    /// <summary>
    /// Returns false when the attributes cannot be read, so the file proceeds and any real access
    /// problem surfaces later when the drawing is opened.
    /// </summary>
    private static bool IsReadOnly(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        }
        catch
        {
            return false;
        }
    }
}
