/*
 * Reads the attributes of a block reference picked in one drawing, then writes chosen tag values
 * into matching block references across a batch of drawings. Picking goes through PickBlockAsync,
 * which opens or finds the drawing, prompts inside a command context and hands the picked
 * reference to ReadSource. Updating goes through Update, which filters the targets, opens each
 * drawing, edits layout references in UpdateOpenDocument and collects one result per drawing. Both
 * paths switch the active MDI document as they go. Update restores the first active document
 * afterwards unless a SAVEALL is queued.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Windows;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using System.Windows.Threading;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Plant3DUtilities.Core;

/// <summary>
/// Per-drawing results plus their totals for one batch; Update derives the three counts from
/// DrawingResults.
/// </summary>
public sealed record BlockAttributeBatchResult(
    int UpdatedDrawings,
    int SkippedDrawings,
    int FailedDrawings,
    IReadOnlyList<BlockAttributeDrawingResult> DrawingResults)
{
    /// <summary>
    /// Builds a report such as "Updated 1, skipped 0, failed 1." followed by a blank line and one
    /// "name: message" line per drawing.
    /// </summary>
    public string Summary
    {
        get
        {
            var text = $"Updated {UpdatedDrawings}, skipped {SkippedDrawings}, failed {FailedDrawings}.";
            if (DrawingResults.Count == 0)
                return text;
            return text + "\n\n" + string.Join("\n", DrawingResults.Select(r => r.DrawingName + ": " + r.Message));
        }
    }
}

public static class BlockAttributeService
{
    /// <summary>
    /// Reuses a document already open at the same full path, compared case-insensitively, or opens
    /// the file for writing and waits for it to become active; returns null only when Open itself
    /// returns null.
    /// </summary>
    public static Document? EnsureOpen(string drawingPath)
    {
        foreach (Document doc in AcApp.DocumentManager)
        {
            if (PathsEqual(doc.Name, drawingPath))
                return doc;
        }

        var newDoc = AcApp.DocumentManager.Open(drawingPath, false);
        if (newDoc == null)
            return null;

        WaitForDocumentActivation(newDoc);
        return newDoc;
    }

    /// <summary>
    /// Polls up to 100 times at 50 ms, about five seconds plus pumping, until the document is
    /// active and has an Editor. It then retries activation once and returns either way, so callers
    /// cannot tell whether activation succeeded.
    /// </summary>
    private static void WaitForDocumentActivation(Document newDoc)
    {
        try { AcApp.DocumentManager.MdiActiveDocument = newDoc; }
        catch { }

        for (var i = 0; i < 100; i++)
        {
            if (AcApp.DocumentManager.MdiActiveDocument == newDoc && newDoc.Editor != null)
                return;

            System.Threading.Thread.Sleep(50);
            PumpWpfDispatcher();
        }

        try { AcApp.DocumentManager.MdiActiveDocument = newDoc; }
        catch { }

        System.Threading.Thread.Sleep(50);
        PumpWpfDispatcher();
    }

    /// <summary>
    /// Runs a nested frame that ends once the current thread's dispatcher reaches idle priority, so
    /// queued higher-priority work is processed before returning.
    /// </summary>
    private static void PumpWpfDispatcher()
    {
        var frame = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Synchronous prompt that allows block references and subclasses; unlike PickBlockAsync it
    /// lets activation errors propagate and leaves the status check to the caller.
    /// </summary>
    public static Autodesk.AutoCAD.EditorInput.PromptEntityResult? PromptForBlock(Document doc)
    {
        AcApp.DocumentManager.MdiActiveDocument = doc;
        var options = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
            "\nSelect title block or block reference: ");
        options.SetRejectMessage("\nSelect a block reference.");
        options.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference), false);
        return doc.Editor.GetEntity(options);
    }

    /// <summary>
    /// Returns an error outcome for a missing file or a drawing that cannot be opened, and a cancel
    /// outcome unless the prompt succeeds.
    /// </summary>
    public static async Task<PickBlockOutcome> PickBlockAsync(string drawingPath)
    {
        if (!File.Exists(drawingPath))
            return PickBlockOutcome.FromError("The drawing file was not found.");

        var doc = EnsureOpen(drawingPath);
        if (doc == null)
            return PickBlockOutcome.FromError("Could not open the drawing.");

        try { AcApp.DocumentManager.MdiActiveDocument = doc; }
        catch { }

        // The command-context callback assigns this captured variable, so cancel is the answer if
        // the callback never sets another.
        var result = PickBlockOutcome.FromCancel();
        // GetEntity runs inside a command context on the picked document, and any exception in the
        // callback becomes an error outcome.
        await AcApp.DocumentManager.ExecuteInCommandContextAsync(async (_) =>
        {
            try
            {
                var options = new Autodesk.AutoCAD.EditorInput.PromptEntityOptions(
                    "\nSelect title block or block reference: ");
                options.SetRejectMessage("\nSelect a block reference.");
                options.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.BlockReference), false);
                var picked = doc.Editor.GetEntity(options);
                if (picked.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    result = PickBlockOutcome.FromCancel();
                    return;
                }

                var source = ReadSource(doc, picked.ObjectId);
                result = source == null
                    ? PickBlockOutcome.FromError("The selected object was not a readable block reference.")
                    : PickBlockOutcome.FromSource(source);
            }
            catch (Exception ex)
            {
                result = PickBlockOutcome.FromError(ex.Message);
            }

            await Task.CompletedTask;
        }, null);

        return result;
    }

    /// <summary>
    /// Opens the reference read-only under a document lock and returns null when the id is not a
    /// block reference. Both the reference's own name and its dynamic definition name are captured,
    /// with doc.Name as the drawing path.
    /// </summary>
    public static BlockAttributeSource? ReadSource(Document doc, Autodesk.AutoCAD.DatabaseServices.ObjectId blockReferenceId)
    {
        using var _ = doc.LockDocument();
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        if (tr.GetObject(blockReferenceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
            is not Autodesk.AutoCAD.DatabaseServices.BlockReference br)
            return null;

        var blockName = ResolveBlockName(br, tr, false);
        var effectiveName = ResolveBlockName(br, tr, true);
        var attrs = ReadAttributes(br, tr);
        tr.Commit();
        return new BlockAttributeSource(doc.Name, blockName, effectiveName, attrs);
    }

    /// <summary>
    /// Missing and read-only files are skipped before opening. Failures to open and exceptions are
    /// recorded per drawing, so one bad drawing does not stop the batch.
    /// </summary>
    public static BlockAttributeBatchResult Update(BlockAttributeUpdateOptions options)
    {
        var results = new List<BlockAttributeDrawingResult>();
        var originalDoc = AcApp.DocumentManager.MdiActiveDocument;
        // Holds the last drawing that received changes; SAVEALL is sent from it once the loop
        // ends.
        Document? docNeedingSave = null;

        foreach (var drawing in TargetDrawings(options))
        {
            if (!File.Exists(drawing.Path))
            {
                results.Add(Skipped(drawing, "source DWG was not found."));
                continue;
            }
            if (IsReadOnly(drawing.Path))
            {
                results.Add(Skipped(drawing, "drawing is read-only."));
                continue;
            }

            try
            {
                var doc = EnsureOpen(drawing.Path);
                if (doc == null)
                {
                    results.Add(Failed(drawing, "could not open drawing."));
                    continue;
                }

                AcApp.DocumentManager.MdiActiveDocument = doc;
                var result = UpdateOpenDocument(doc, drawing, options);
                results.Add(result);
                if (result.Success && result.AttributesUpdated > 0)
                    docNeedingSave = doc;
            }
            catch (Exception ex)
            {
                results.Add(Failed(drawing, ex.Message));
            }
        }

        if (options.SaveDrawings && docNeedingSave != null)
            QueueSaveAll(docNeedingSave);
        else if (originalDoc != null)
        {
            try { AcApp.DocumentManager.MdiActiveDocument = originalDoc; }
            catch { }
        }

        // Example: drawings that change 4 values, are read-only, and throw give Updated 1, skipped
        // 1, failed 1. Successful drawings with no changed value, including unmatched ones, count
        // as skipped.
        return new BlockAttributeBatchResult(
            results.Count(r => r.Success && r.AttributesUpdated > 0),
            results.Count(r => r.Success && r.AttributesUpdated == 0),
            results.Count(r => !r.Success),
            results);
    }

    private static BlockAttributeDrawingResult UpdateOpenDocument(
        Document doc,
        PlainAutoCadDrawing drawing,
        BlockAttributeUpdateOptions options)
    {
        // Drops blank tags and merges tags case-insensitively, with the last entry winning and a
        // null value becoming an empty string. For example "TITLE"=A then "title"=B gives key
        // "TITLE" mapped to B.
        var changes = options.Changes
            .Where(c => !string.IsNullOrWhiteSpace(c.Tag))
            .GroupBy(c => c.Tag, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value ?? "", StringComparer.OrdinalIgnoreCase);

        var matchedBlocks = 0;
        var updated = 0;

        using (var _ = doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // All edits share one transaction; an exception before Commit aborts every change in
            // this drawing and Update records a failure.
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                doc.Database.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId blockRecordId in bt)
            {
                var blockRecord = tr.GetObject(blockRecordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                    as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                // Only layout records that are not xrefs are scanned, so references nested inside
                // other block definitions are never edited.
                if (blockRecord == null || !blockRecord.IsLayout || blockRecord.IsFromExternalReference)
                    continue;

                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId entityId in blockRecord)
                {
                    if (entityId.IsNull || entityId.IsErased)
                        continue;
                    if (tr.GetObject(entityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is
                        not Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference)
                        continue;
                    if (!MatchesSourceBlock(blockReference, tr, options.Source))
                        continue;

                    matchedBlocks++;
                    // The reference is raised to write mode before its attributes are changed;
                    // each attribute is upgraded separately in UpdateAttributes.
                    blockReference.UpgradeOpen();
                    updated += UpdateAttributes(blockReference, tr, changes);
                    // Without UpdateAllMatchingBlocks, the first match ends the entity loop and
                    // the check below ends the layout loop, so only one reference per drawing
                    // changes.
                    if (!options.UpdateAllMatchingBlocks)
                        break;
                }

                if (matchedBlocks > 0 && !options.UpdateAllMatchingBlocks)
                    break;
            }

            // Attributes are synced by the source's effective block name once any match was found,
            // even when no value changed.
            if (matchedBlocks > 0)
                BlockAttributeSync.SyncReferences(doc.Database, tr, options.Source.DisplayBlockName);

            tr.Commit();
        }

        // A drawing with no match is still a success, so Update counts it as skipped rather than
        // failed.
        if (matchedBlocks == 0)
            return new BlockAttributeDrawingResult(drawing.DisplayName, drawing.Path, matchedBlocks, updated, true,
                "no block named " + options.Source.DisplayBlockName + " was found.");

        // Reports a queued save from the options alone; Update queues SAVEALL only when some
        // drawing had changes.
        var saveQueued = updated > 0 && options.SaveDrawings;
        var message = updated == 0
            ? $"{matchedBlocks:n0} matching block(s), no selected attribute tags found."
            : saveQueued
                ? $"{updated:n0} attribute value(s) updated in {matchedBlocks:n0} block(s). SAVEALL queued."
                : $"{updated:n0} attribute value(s) updated in {matchedBlocks:n0} block(s).";

        return new BlockAttributeDrawingResult(drawing.DisplayName, drawing.Path, matchedBlocks, updated, true,
            message);
    }

    /// <summary>
    /// Drops the source drawing from the targets by normalised path unless IncludeSourceDrawing is
    /// set.
    /// </summary>
    private static IReadOnlyList<PlainAutoCadDrawing> TargetDrawings(BlockAttributeUpdateOptions options)
    {
        if (options.IncludeSourceDrawing)
            return options.TargetDrawings;
        return options.TargetDrawings.Where(d => !PathsEqual(d.Path, options.Source.DrawingPath)).ToList();
    }

    /// <summary>
    /// Counts only attributes whose text actually changes; tags are looked up with the dictionary's
    /// case-insensitive comparer, and a null tag maps to an empty string, which never matches.
    /// </summary>
    private static int UpdateAttributes(
        Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr,
        IReadOnlyDictionary<string, string> changes)
    {
        var updated = 0;
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId attId in blockReference.AttributeCollection)
        {
            if (attId.IsNull || attId.IsErased)
                continue;
            if (tr.GetObject(attId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is
                not Autodesk.AutoCAD.DatabaseServices.AttributeReference attRef)
                continue;
            if (!changes.TryGetValue(attRef.Tag ?? "", out var newValue))
                continue;

            if (attRef.TextString == newValue)
                continue;

            attRef.UpgradeOpen();
            attRef.TextString = newValue;
            updated++;
        }
        return updated;
    }

    /// <summary>
    /// Lists every readable attribute with NewValue equal to the current value and nothing
    /// selected, sorted by tag in current-culture case-insensitive order.
    /// </summary>
    private static IReadOnlyList<BlockAttributeEditItem> ReadAttributes(
        Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr)
    {
        var result = new List<BlockAttributeEditItem>();
        foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId attId in blockReference.AttributeCollection)
        {
            if (attId.IsNull || attId.IsErased)
                continue;
            if (tr.GetObject(attId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is
                not Autodesk.AutoCAD.DatabaseServices.AttributeReference attRef)
                continue;

            result.Add(new BlockAttributeEditItem
            {
                Tag = attRef.Tag ?? "",
                CurrentValue = attRef.TextString ?? "",
                NewValue = attRef.TextString ?? "",
                IsConstant = attRef.IsConstant,
                IsInvisible = attRef.Invisible,
                IsSelected = false
            });
        }

        return result.OrderBy(a => a.Tag, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static bool MatchesSourceBlock(
        Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr,
        BlockAttributeSource source)
    {
        var blockName = ResolveBlockName(blockReference, tr, false);
        var effectiveName = ResolveBlockName(blockReference, tr, true);
        // Both names of the reference are checked, so a plain block and a dynamic block's anonymous
        // instance both match the source's effective name. The source's own anonymous name belongs
        // to the source drawing and is not used. Blank names never match.
        return SameName(blockName, source.DisplayBlockName) ||
               SameName(effectiveName, source.DisplayBlockName);
    }

    /// <summary>
    /// With preferEffectiveName, a reference that has a dynamic block record resolves to that
    /// definition's name instead of its own record. Any failure reading the record falls back to
    /// the reference's Name, then to an empty string.
    /// </summary>
    private static string ResolveBlockName(
        Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference,
        Autodesk.AutoCAD.DatabaseServices.Transaction tr,
        bool preferEffectiveName)
    {
        var recordId = preferEffectiveName && !blockReference.DynamicBlockTableRecord.IsNull
            ? blockReference.DynamicBlockTableRecord
            : blockReference.BlockTableRecord;
        try
        {
            if (tr.GetObject(recordId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is
                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord record)
                return record.Name ?? "";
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
    /// Skipped drawings are marked successful with zero counts, which is what places them in the
    /// skipped total.
    /// </summary>
    private static BlockAttributeDrawingResult Skipped(PlainAutoCadDrawing drawing, string message) =>
        new(drawing.DisplayName, drawing.Path, 0, 0, true, message);

    private static BlockAttributeDrawingResult Failed(PlainAutoCadDrawing drawing, string message) =>
        new(drawing.DisplayName, drawing.Path, 0, 0, false, message);

    /// <summary>
    /// An unreadable attribute set counts as writable, leaving the open attempt to decide the
    /// outcome.
    /// </summary>
    private static bool IsReadOnly(string path)
    {
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly); }
        catch { return false; }
    }

    /// <summary>
    /// The trailing space ends the command input. The string is queued for execution on the given
    /// document after the current work finishes, and any failure is swallowed so the batch result
    /// is still returned.
    /// </summary>
    private static void QueueSaveAll(Document commandDocument)
    {
        try
        {
            AcApp.DocumentManager.MdiActiveDocument = commandDocument;
            commandDocument.SendStringToExecute("_.SAVEALL ", true, false, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blank names never match, so an unresolved name on both sides is not treated as equal.
    /// </summary>
    private static bool SameName(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Relative segments and separators are normalised where possible; a path that cannot be
    /// expanded is compared as given, ignoring case.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try { left = Path.GetFullPath(left); } catch { }
        try { right = Path.GetFullPath(right); } catch { }
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
