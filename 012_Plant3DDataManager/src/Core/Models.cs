/*
 * Writes edits made in the data-manager grid back into AutoCAD Plant 3D drawings and reports each
 * outcome as an OperationResult. Ordinary rows need each affected drawing to be downloaded,
 * writable and open. Pipeline-group rows need only one affected drawing that holds a member pipe
 * or line segment. WriteChanges groups the changes by row, opens the drawings and records them in
 * a shared dictionary. WriteThroughOpenDrawing then looks up that dictionary to pick the drawing
 * it writes through. Every path changes the active document as a side effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

/// <summary>
/// Message is optional on success and required on failure.
/// </summary>
internal sealed record OperationResult(bool Success, string? Message)
{
    public static OperationResult Ok(string? message = null) => new(true, message);
    public static OperationResult Error(string message) => new(false, message);
}

internal static class DataManagerWriter
{
    /// <summary>Finds and prepares every drawing affected by the rows. Multi-drawing
    /// pipeline groups need one affected drawing that opens writable and holds a member.
    /// The user decides whether to save/check in the active drawing afterwards.</summary>
    public static OperationResult EnsureAffectedDrawingsReady(IReadOnlyList<DataManagerRow> rows)
    {
        var failures = new List<string>();
        var openedDrawingCount = 0;
        // A row listed more than once, keyed by part key and row id, is prepared only once.
        foreach (var row in rows.DistinctBy(item => $"{item.Context.PartKey}:{item.RowId}"))
        {
            // A row counts as a pipeline group if either the row flag or its scope says so. The
            // same test is repeated in WriteChanges and WriteThroughOpenDrawing, so all three must
            // stay in step.
            var isPipelineGroup = row.IsPipelineGroup
                || ProjectScopeExtensions.IsPipelineGroupScope(row.Context.Scope);
            var rowReady = false;
            var blockedMessages = new List<string>();
            foreach (var path in AffectedDrawingPaths(row))
            {
                var availability = DrawingFileService.EnsureDownloaded(path);
                if (!availability.Success)
                {
                    blockedMessages.Add(availability.Message ?? $"Drawing is not available: {path}");
                    // A pipeline group tries its next drawing, while an ordinary row stops at its
                    // first blocked drawing. An ordinary row still counts as ready if an earlier
                    // drawing had already opened.
                    if (isPipelineGroup) continue;
                    break;
                }

                if (IsDrawingReadOnly(path))
                {
                    blockedMessages.Add($"Drawing is read-only: {Path.GetFileName(path)}");
                    if (isPipelineGroup) continue;
                    break;
                }

                var document = DrawingNavigationService.EnsureOpen(path);
                if (document == null)
                {
                    blockedMessages.Add($"Could not open {Path.GetFileName(path)}.");
                    if (isPipelineGroup) continue;
                    break;
                }

                // Only pipeline groups require a member in the drawing; ordinary rows accept any
                // drawing that opened.
                if (isPipelineGroup
                    && DrawingNavigationService.FindPipelineGroupGatewayObjectId(row, document).IsNull)
                {
                    blockedMessages.Add($"No member pipe or line segment was found in {Path.GetFileName(path)}.");
                    continue;
                }

                // The count is kept per row, so a drawing shared by two rows is counted twice.
                openedDrawingCount++;
                rowReady = true;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
                if (isPipelineGroup)
                    // A pipeline group only needs the first drawing containing
                    // one of its members.
                    break;
            }

            // Each blocked reason is shown once, joined after the row's tag.
            if (!rowReady)
                failures.Add(
                    $"{row.DisplayTag}: no writable affected drawing is available. " +
                    string.Join("; ", blockedMessages.Distinct()));
        }

        if (failures.Count > 0)
            return OperationResult.Error(string.Join("\n", failures.Distinct()));
        // When nothing opened and nothing failed, such as with an empty row list, the message is
        // null.
        return OperationResult.Ok(openedDrawingCount > 0
            ? $"Opened {openedDrawingCount:n0} affected drawing(s)."
            : null);
    }

    public static OperationResult WriteChanges(IReadOnlyList<DataManagerCellChange> changes)
    {
        if (changes.Count == 0)
            return OperationResult.Ok("No changes to update.");

        var failures = new List<string>();
        // Paths are compared ignoring case, and the dictionary lives across all rows, so a drawing
        // opened for one row is reused when a later row is written.
        var openedDocuments =
            new Dictionary<string, Autodesk.AutoCAD.ApplicationServices.Document>(
                StringComparer.OrdinalIgnoreCase);
        var appliedCount = 0;

        // Grouping by row sends all of a row's field changes in one SetProperties call.
        foreach (var group in changes.GroupBy(c => c.Row))
        {
            var row = group.Key;
            var drawingPaths = AffectedDrawingPaths(row).ToList();
            var isPipelineGroup = row.IsPipelineGroup
                || ProjectScopeExtensions.IsPipelineGroupScope(row.Context.Scope);

            // For a pipeline group, open the affected drawings until one holds a
            // member of the group, then write through that owner.
            var rowReady = true;
            var blockedMessages = new List<string>();
            foreach (var path in drawingPaths)
            {
                var availability = DrawingFileService.EnsureDownloaded(path);
                if (!availability.Success)
                {
                    blockedMessages.Add(
                        availability.Message ?? $"Drawing is not available: {path}");
                    if (isPipelineGroup) continue;
                    rowReady = false;
                    break;
                }

                if (IsDrawingReadOnly(path))
                {
                    blockedMessages.Add($"Drawing is read-only: {Path.GetFileName(path)}");
                    if (isPipelineGroup) continue;
                    rowReady = false;
                    break;
                }

                var ownerDocument = DrawingNavigationService.EnsureOpen(path);
                if (ownerDocument == null)
                {
                    blockedMessages.Add($"Could not open {Path.GetFileName(path)}.");
                    if (isPipelineGroup) continue;
                    rowReady = false;
                    break;
                }

                // For a pipeline group, drawings without a member are also recorded;
                // WriteThroughOpenDrawing checks them again for a member.
                openedDocuments[path] = ownerDocument;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument =
                    ownerDocument;
                if (isPipelineGroup)
                {
                    if (!DrawingNavigationService.FindPipelineGroupGatewayObjectId(row, ownerDocument).IsNull)
                        break;
                    continue;
                }
            }

            // Only ordinary rows can reach this branch, because a blocked pipeline group never
            // clears rowReady. Their blocked messages become failures and none of their changes
            // are written.
            if (!rowReady)
            {
                // A pipeline group with no owning drawing is reported later by
                // WriteThroughOpenDrawing instead.
                if (!isPipelineGroup && blockedMessages.Count > 0)
                    failures.AddRange(blockedMessages);
                continue;
            }

            // Changes to fields outside EditableFields are dropped silently and not counted as
            // applied or failed.
            var editable = group.Where(c => row.EditableFields.Contains(c.Field)).ToList();
            if (editable.Count == 0)
                continue;

            // The two collections are parallel: names[i] pairs with values[i], and a null NewValue
            // is written as "".
            var names = new System.Collections.Specialized.StringCollection();
            var values = new System.Collections.Specialized.StringCollection();
            foreach (var change in editable)
            {
                names.Add(change.Field);
                values.Add(change.NewValue ?? "");
            }

            var writeResult = WriteThroughOpenDrawing(
                row, names, values, drawingPaths, openedDocuments);
            if (!writeResult.Success)
            {
                failures.Add($"{row.DisplayTag} #{row.RowId}: {writeResult.Message}");
                continue;
            }

            // The grid row is updated and its pending marks are cleared only after the drawing
            // write succeeded, so failed rows stay pending.
            foreach (var change in editable)
            {
                row[change.Field] = change.NewValue ?? "";
                row.PendingFields.Remove(change.Field);
                row.NotifyFieldChanged(change.Field);
            }
            appliedCount += editable.Count;
        }

        // Rows written earlier are not rolled back. For example, 3 applied values and 1 failure
        // produce "3 value(s) applied to drawing(s). 1 problem(s):" followed by the failure.
        if (failures.Count > 0)
            return OperationResult.Error(
                $"{appliedCount} value(s) applied to drawing(s). {failures.Count} problem(s):\n" +
                string.Join("\n", failures.Distinct()));

        // On success, the first document the dictionary enumerates becomes active again, replacing
        // whichever one the loop left active.
        var activeDocument = openedDocuments.Values.FirstOrDefault();
        if (activeDocument != null)
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument =
                activeDocument;
        return OperationResult.Ok(
            $"{appliedCount} value(s) applied to open drawing(s). " +
            "Save and check in the drawing(s) to publish the changes.");
    }

    /// <summary>
    /// Runs the action on the first drawing that is writable, opens, and holds a group member,
    /// inside a document lock and a transaction. Unlike WriteChanges, it does not download drawings
    /// first. If the action throws, the exception propagates without a commit and later drawings
    /// are not tried.
    /// </summary>
    public static T ExecuteInAffectedDrawing<T>(
        DataManagerRow row,
        Func<Autodesk.AutoCAD.DatabaseServices.ObjectId, T> action)
    {
        foreach (var path in AffectedDrawingPaths(row))
        {
            if (IsDrawingReadOnly(path)) continue;
            var document = DrawingNavigationService.EnsureOpen(path);
            if (document == null) continue;
            var objectId = DrawingNavigationService.FindPipelineGroupGatewayObjectId(row, document);
            if (objectId.IsNull) continue;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                var result = action(objectId);
                transaction.Commit();
                return result;
            }
        }

        throw new InvalidOperationException(
            "No writable member pipe or line segment is available; " +
            "the project database was not changed.");
    }

    private static IEnumerable<string> AffectedDrawingPaths(DataManagerRow row)
    {
        // The affected drawings come first, followed by the row's own drawing.
        var paths = row.AffectedDrawings
            .Select(d => d.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        // Blank paths are dropped, and Distinct keeps the first of any duplicates. For example,
        // affected paths [A, a, ""] plus a row path of B give [A, B].
        if (!string.IsNullOrWhiteSpace(row.DrawingPath))
            paths.Add(row.DrawingPath);
        return paths.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes using only documents already in openedDocuments, searched in drawingPaths order. A
    /// pipeline group writes by row id and then reads the values back to check them. An ordinary
    /// row writes through the object resolved in the first opened drawing where it is found.
    /// </summary>
    private static OperationResult WriteThroughOpenDrawing(
        DataManagerRow row,
        System.Collections.Specialized.StringCollection names,
        System.Collections.Specialized.StringCollection values,
        IReadOnlyList<string> drawingPaths,
        IReadOnlyDictionary<string, Autodesk.AutoCAD.ApplicationServices.Document> openedDocuments)
    {
        // This test must match the one WriteChanges used, or the row would be written through a
        // different branch than the one its drawings were opened for.
        if (row.IsPipelineGroup || ProjectScopeExtensions.IsPipelineGroupScope(row.Context.Scope))
        {
            Autodesk.AutoCAD.ApplicationServices.Document? ownerDocument = null;
            foreach (var path in drawingPaths)
            {
                if (!openedDocuments.TryGetValue(path, out var document)) continue;
                var objectId = DrawingNavigationService
                    .FindPipelineGroupGatewayObjectId(row, document);
                if (objectId.IsNull) continue;
                ownerDocument = document;
                break;
            }
            if (ownerDocument == null)
                return OperationResult.Error(
                    "Please open the drawing and ensure it is checked out and not read-only, " +
                    "then apply the edit again.");

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument =
                ownerDocument;
            try
            {
                using (ownerDocument.LockDocument())
                {
                    // This write is keyed by row id under a document lock but without a
                    // transaction, which is why the read-back check below is needed.
                    row.Context.DataLinksManager.SetProperties(row.RowId, names, values);
                }
                if (!PipelineGroupRowValuesMatch(
                        row, names, values, out var verificationMessage))
                    return OperationResult.Error(verificationMessage);
                return OperationResult.Ok();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex.Message);
            }
        }

        // An ordinary row with no affected drawing and no drawing path of its own ends here.
        if (drawingPaths.Count == 0)
            return OperationResult.Error("No owning drawing is available; the project database was not changed.");

        foreach (var path in drawingPaths)
        {
            if (!openedDocuments.TryGetValue(path, out var document))
                continue;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument =
                document;

            // The list holds a single resolved id, so after filtering it has zero or one entry.
            var candidateIds = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>
            {
                PlantObjectResolver.FindObjectId(
                    row.Context.DataLinksManager, row.RowId, document)
            };

            candidateIds = candidateIds
                .Where(id => !id.IsNull)
                .Distinct()
                .ToList();
            // If the object is not in this drawing, the next opened drawing is tried.
            if (candidateIds.Count == 0) continue;

            string? firstError = null;
            foreach (var objectId in candidateIds)
            {
                try
                {
                    using (document.LockDocument())
                    using (var transaction = document.Database.TransactionManager.StartTransaction())
                    {
                        row.Context.DataLinksManager.SetProperties(objectId, names, values);
                        transaction.Commit();
                    }
                    return OperationResult.Ok();
                }
                catch (Exception ex)
                {
                    firstError ??= ex.Message;
                }
            }

            // Once an object was found, its write result is returned and later drawings are not
            // tried.
            return OperationResult.Error(
                firstError ?? "Plant did not write the selected member properties.");
        }

        return OperationResult.Error(
            $"{row.DisplayTag} was not found in any affected drawing; " +
            "the project database was not changed.");
    }

    private static bool PipelineGroupRowValuesMatch(
        DataManagerRow row,
        System.Collections.Specialized.StringCollection names,
        System.Collections.Specialized.StringCollection values,
        out string error)
    {
        error = "";
        try
        {
            // Values are read back in the same order as names, so index i is compared with
            // values[i].
            var actual = row.Context.DataLinksManager.GetProperties(
                row.RowId, names, true);
            for (var index = 0; index < names.Count; index++)
            {
                var expected = values[index] ?? "";
                // A shorter read-back list counts missing entries as "". For example, expecting
                // "6" and reading nothing reports a mismatch on that field.
                var observed = index < actual.Count ? actual[index] ?? "" : "";
                // The comparison is ordinal, so a difference only in letter case also counts as a
                // failed write.
                if (string.Equals(observed, expected, StringComparison.Ordinal))
                    continue;

                error =
                    $"Plant did not write '{names[index]}' to pipeline-group row #{row.RowId}; " +
                    $"expected '{expected}', read back '{observed}'.";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "Pipeline-group row write verification failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only the file's read-only attribute is checked. Any error reading the attributes, such as a
    /// missing file, returns false, so the later open step decides instead.
    /// </summary>
    public static bool IsDrawingReadOnly(string path)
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
