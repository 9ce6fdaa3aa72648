/*
 * Opens the drawings linked to Data Manager rows, finds the AutoCAD objects behind the rows' row
 * ids, zooms the view to them and selects them. It can also start a tag command or the Plant
 * visibility commands on those objects. A freshly opened drawing is not ready at once, so the work
 * is split into two parts. The synchronous part resolves paths, downloads, opens documents and
 * reads extents. The view change, selection and commands run later in one-shot Application.Idle
 * handlers or after a command ends. Static fields hold each pending request until it runs. A later
 * request of the same kind overwrites an earlier one that has not run yet.
 */
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataObjects;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

internal static class DrawingNavigationService
{
    /// <summary>
    /// Pending tag-command request. QueueTagCommand stores it and RunQueuedTagCommand reads it and
    /// resets it to defaults.
    /// </summary>
    private static DataManagerRow? _queuedTagCommandRow;
    private static double _queuedTagCommandZoomFactor = DataManagerSettings.DefaultZoomFactor;
    private static Action<OperationResult>? _queuedTagCommandCallback;
    /// <summary>
    /// Pending single-row zoom. QueueZoomTo stores it, and RunQueuedZoom takes it and clears it
    /// before running the zoom.
    /// </summary>
    private static DataManagerRow? _queuedZoomRow;
    private static double _queuedZoomFactor = DataManagerSettings.DefaultZoomFactor;
    private static Action<OperationResult>? _queuedZoomCallback;
    /// <summary>
    /// Pending reference zoom. QueueZoomToReferences stores a copied list here, and
    /// RunQueuedReferenceZoom takes it and resets all four fields.
    /// </summary>
    private static IReadOnlyList<DrawingObjectReference>? _queuedReferenceTargets;
    private static string _queuedReferenceLabel = "object";
    private static double _queuedReferenceZoomFactor = DataManagerSettings.DefaultZoomFactor;
    private static Action<OperationResult>? _queuedReferenceCallback;
    /// <summary>
    /// One task per (group row, drawing path) pair for the duplicate-drawing batch.
    /// ProcessNextDuplicateZoom consumes the tasks one at a time.
    /// </summary>
    private static readonly Queue<DuplicateZoomTask> _duplicateZoomQueue = new();
    /// <summary>
    /// True while a chain of ProcessNextDuplicateZoom calls is walking the queue. It stops a second
    /// chain from starting.
    /// </summary>
    private static bool _duplicateZoomQueueRunning;
    /// <summary>
    /// Zoom factor shared by every task of the current batch. It is clamped when the batch is
    /// built.
    /// </summary>
    private static double _duplicateZoomFactor = DataManagerSettings.DefaultZoomFactor;
    /// <summary>
    /// Batch counters, summed across tasks. They are reset both when a batch starts and when its
    /// summary is built.
    /// </summary>
    private static int _duplicateZoomOpened;
    private static int _duplicateZoomZoomed;
    private static int _duplicateZoomSelected;
    private static readonly List<string> _duplicateZoomErrors = new();
    /// <summary>
    /// Invoked at most once with the batch summary when the queue drains, then cleared.
    /// </summary>
    private static Action<OperationResult>? _duplicateZoomCallback;

    /// <summary>
    /// Handles each distinct row once. For a row, every affected drawing is downloaded if needed,
    /// opened or reused, made active, and searched for the row's linked objects. A drawing counts
    /// as zoomed once ZoomToObjects has scheduled its view change. Unlike OpenAndZoomTo, it does
    /// not defer work for a drawing it has just opened. It resolves objects in that drawing
    /// immediately. The result is an error only when no drawing was zoomed. Otherwise it is Ok,
    /// with any problems appended to the message.
    /// </summary>
    public static OperationResult OpenAndZoomToAffectedLines(IReadOnlyList<DataManagerRow> rows, double zoomFactor = DataManagerSettings.DefaultZoomFactor)
    {
        if (rows.Count == 0)
        {
            return OperationResult.Error("Select one or more cells first.");
        }

        // Clamped once here, so every drawing in the loop uses the same factor.
        zoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);

        var errors = new List<string>();
        var opened = 0;
        var zoomed = 0;
        var selected = 0;
        // The key joins part key and row id. Several selected cells of one row are handled once,
        // while equal row ids from different project parts stay separate.
        foreach (var row in rows.DistinctBy(r => $"{r.Context.PartKey}:{r.RowId}"))
        {
            var drawings = AffectedDrawingPaths(row).ToList();
            if (drawings.Count == 0)
            {
                errors.Add($"{row.DisplayTag}: no affected drawing was found.");
                continue;
            }

            // Computed once per row and reused for each drawing. When the row lists no affected
            // ids, this falls back to the row's own id.
            var affectedRowIds = AffectedRowIds(row).ToList();
            foreach (var drawingPath in drawings)
            {
                var download = DrawingFileService.EnsureDownloaded(drawingPath);
                if (!download.Success)
                {
                    errors.Add(download.Message ?? $"Drawing is not available: {drawingPath}");
                    continue;
                }

                var doc = EnsureOpen(drawingPath);
                if (doc is null)
                {
                    errors.Add($"Could not open {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                // Counted as opened before any objects are found, so the opened total can exceed
                // the zoomed total.
                opened++;
                Application.DocumentManager.MdiActiveDocument = doc;
                // Runs after the document is made active, because it reads and switches the
                // viewport state of whichever document is active.
                var viewportState = DeactivateActivePaperSpaceViewport(doc);
                // Several row ids can resolve to the same object. Distinct keeps each ObjectId
                // once.
                var ids = affectedRowIds
                    .Select(rowId => PlantObjectResolver.FindObjectId(row.Context.DataLinksManager, rowId, doc))
                    .Where(id => !id.IsNull)
                    .Distinct()
                    .ToArray();
                if (ids.Length == 0)
                {
                    errors.Add($"{row.DisplayTag}: no linked line object was found in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                var zoom = ZoomToObjects(doc, ids, row.DisplayTag, viewportState, IsPipingScope(row.Context.Scope), zoomFactor);
                if (!zoom.Success)
                {
                    errors.Add($"{Path.GetFileName(drawingPath)}: {zoom.Message}");
                    continue;
                }

                zoomed++;
                // Counts object ids, not rows. For example, three ids found in each of two
                // drawings add up to 6.
                selected += ids.Length;
            }
        }

        // Nothing zoomed anywhere, so every error becomes the result. Repeated messages are
        // collapsed by Distinct.
        if (zoomed == 0)
        {
            return OperationResult.Error(errors.Count == 0
                ? "No linked line objects were found for the selected cells."
                : string.Join("\n", errors.Distinct()));
        }

        var message = $"Opened {opened:n0} drawing(s), zoomed {zoomed:n0} drawing(s), selected {selected:n0} line object(s).";
        if (errors.Count > 0)
        {
            // Both the count and the list use the distinct messages. Two identical failures show
            // as "1 problem(s)".
            message += $" {errors.Distinct().Count():n0} problem(s): {string.Join(" | ", errors.Distinct())}";
        }

        return OperationResult.Ok(message);
    }

    /// <summary>
    /// Builds the cross product of the selected group rows that carry a duplicate tag and the
    /// distinct selected paths. It then starts the queue. The method returns as soon as the first
    /// task has been handled. Later tasks and the summary follow in ProcessNextDuplicateZoom,
    /// possibly after idle events.
    /// </summary>
    public static OperationResult OpenAndZoomToDuplicateDrawings(
        IReadOnlyList<DataManagerRow> rows,
        IReadOnlyList<(string path, string tag, int rowId, string partKey)> selectedDrawings,
        double zoomFactor = DataManagerSettings.DefaultZoomFactor)
    {
        if (rows.Count == 0)
        {
            return OperationResult.Error("Select one or more pipeline group rows first.");
        }

        if (selectedDrawings.Count == 0)
        {
            return OperationResult.Error("No drawings were selected.");
        }

        zoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);

        // Only rows flagged HasDuplicateTag take part. Repeats of the same part key and row id are
        // dropped.
        var groupRows = rows
            .Where(row => row.HasDuplicateTag)
            .DistinctBy(r => $"{r.Context.PartKey}:{r.RowId}")
            .ToList();
        if (groupRows.Count == 0)
        {
            return OperationResult.Error("None of the selected pipeline groups span more than one drawing.");
        }

        // Paths are compared case-insensitively, so two selections that differ only in letter case
        // open the drawing once.
        var selectedPaths = selectedDrawings
            .Where(d => !string.IsNullOrWhiteSpace(d.path))
            .Select(d => d.path)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selectedPaths.Count == 0)
        {
            return OperationResult.Error("No drawings to open were resolved from the selection.");
        }

        // Resets the shared batch state. If a previous batch is still waiting on idle events, its
        // loop stays marked as running and continues with the tasks enqueued here.
        _duplicateZoomQueue.Clear();
        _duplicateZoomErrors.Clear();
        _duplicateZoomOpened = 0;
        _duplicateZoomZoomed = 0;
        _duplicateZoomSelected = 0;
        _duplicateZoomFactor = zoomFactor;
        _duplicateZoomCallback = null;
        // For example, 2 group rows and 3 paths give 6 tasks. Each task opens one path for one
        // row.
        foreach (var row in groupRows)
        {
            foreach (var drawingPath in selectedPaths)
            {
                _duplicateZoomQueue.Enqueue(new DuplicateZoomTask(row, drawingPath));
            }
        }

        if (_duplicateZoomQueue.Count == 0)
        {
            return OperationResult.Error("No drawings to open were resolved from the selection.");
        }

        // The first task runs synchronously. Later tasks may run from idle events, so the returned
        // message only says the work has started.
        ProcessDuplicateZoomQueue();
        return OperationResult.Ok("Opening and zooming to selected drawings...");
    }

    /// <summary>
    /// Collects every drawing listed in DuplicateInDrawings of the flagged rows. It keeps the first
    /// entry per path, case-insensitively, and delegates to the overload above, which filters the
    /// rows again.
    /// </summary>
    public static OperationResult OpenAndZoomToDuplicateDrawings(
        IReadOnlyList<DataManagerRow> rows,
        double zoomFactor = DataManagerSettings.DefaultZoomFactor)
    {
        if (rows.Count == 0)
        {
            return OperationResult.Error("Select one or more pipeline group rows first.");
        }

        var allDrawings = rows
            .Where(row => row.HasDuplicateTag)
            .SelectMany(row => row.DuplicateInDrawings)
            .Where(d => !string.IsNullOrWhiteSpace(d.DrawingPath))
            .Select(d => (path: d.DrawingPath, tag: d.Tag, rowId: d.RowId, partKey: d.ProjectPartKey))
            .GroupBy(d => d.path, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        return OpenAndZoomToDuplicateDrawings(rows, allDrawings, zoomFactor);
    }

    /// <summary>
    /// Entry point for the queue. It does nothing while a chain is running or when the queue is
    /// empty, so at most one chain walks the queue.
    /// </summary>
    private static void ProcessDuplicateZoomQueue()
    {
        if (_duplicateZoomQueueRunning)
        {
            return;
        }

        if (_duplicateZoomQueue.Count == 0)
        {
            return;
        }

        _duplicateZoomQueueRunning = true;
        ProcessNextDuplicateZoom();
    }

    /// <summary>
    /// Performs one batch step. It dequeues a task, zooms its row in its drawing, then continues
    /// either immediately or after idle events. When the queue is empty, it snapshots and resets
    /// the counters before building the summary, so the callback sees a state that has already been
    /// reset.
    /// </summary>
    private static void ProcessNextDuplicateZoom()
    {
        if (_duplicateZoomQueue.Count == 0)
        {
            _duplicateZoomQueueRunning = false;
            var opened = _duplicateZoomOpened;
            var zoomed = _duplicateZoomZoomed;
            var selected = _duplicateZoomSelected;
            var errors = _duplicateZoomErrors.ToList();
            _duplicateZoomErrors.Clear();
            _duplicateZoomOpened = 0;
            _duplicateZoomZoomed = 0;
            _duplicateZoomSelected = 0;

            // Nothing was zoomed, so the error list, or a generic message when the list is empty,
            // becomes the result.
            if (zoomed == 0)
            {
                var errorMessage = errors.Count == 0
                    ? "No linked line objects were found in the other drawings."
                    : string.Join("\n", errors.Distinct());
                _duplicateZoomCallback?.Invoke(OperationResult.Error(errorMessage));
                _duplicateZoomCallback = null;
                return;
            }

            var message = $"Opened {opened:n0} drawing(s), zoomed {zoomed:n0} drawing(s), selected {selected:n0} line object(s).";
            if (errors.Count > 0)
            {
                message += $" {errors.Distinct().Count():n0} problem(s): {string.Join(" | ", errors.Distinct())}";
            }

            _duplicateZoomCallback?.Invoke(OperationResult.Ok(message));
            _duplicateZoomCallback = null;
            return;
        }

        var task = _duplicateZoomQueue.Dequeue();
        // A null entry is skipped by going straight on to the next task.
        if (task is null)
        {
            ProcessNextDuplicateZoom();
            return;
        }

        // Read before OpenAndZoomTo, because that call opens the drawing and IsOpen would then be
        // true.
        var wasOpen = IsOpen(task.DrawingPath);
        // The clone's drawing list is narrowed to this one path, so OpenAndZoomTo only touches the
        // drawing this task is for.
        var displayRow = CloneRowForDrawing(task.Row, task.DrawingPath);
        try
        {
            var zoomResult = OpenAndZoomTo(displayRow, _duplicateZoomFactor);
            if (zoomResult.Success)
            {
                _duplicateZoomOpened++;
                _duplicateZoomZoomed++;
                // The selected count is an estimate taken from AffectedRowIds, with a minimum of
                // 1. For example, 0 ids add 1 and 4 ids add 4, whatever was actually resolved.
                _duplicateZoomSelected += Math.Max(1, displayRow.AffectedRowIds.Count);
            }
            else if (zoomResult.Message?.Contains("Zoom will continue", StringComparison.OrdinalIgnoreCase) == true)
            {
                _duplicateZoomOpened++;
                _duplicateZoomZoomed++;
                _duplicateZoomSelected += Math.Max(1, displayRow.AffectedRowIds.Count);
            }
            else
            {
                _duplicateZoomErrors.Add(zoomResult.Message ?? $"{Path.GetFileName(task.DrawingPath)}: zoom failed.");
            }
        }
        catch (Exception ex)
        {
            _duplicateZoomErrors.Add($"{Path.GetFileName(task.DrawingPath)}: {ex.Message}");
        }

        // When this task had to open the drawing, the next task waits two idle events, the same
        // number the queued zoom for this drawing waits. The next drawing is then not opened while
        // this one is still settling.
        var idleDelay = wasOpen ? 0 : 2;
        if (idleDelay > 0)
        {
            int remaining = idleDelay;
            EventHandler? onIdle = null;
            onIdle = (_, _) =>
            {
                // Counts down once per idle event. On the second event the handler unsubscribes
                // and moves on to the next task.
                if (--remaining <= 0)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle!;
                    ProcessNextDuplicateZoom();
                }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
            return;
        }

        // Drawings that were already open continue synchronously by recursion, one stack frame per
        // consecutive task.
        ProcessNextDuplicateZoom();
    }

    /// <summary>
    /// Copies a row for a single drawing. The AffectedDrawings list keeps only the entries whose
    /// path matches, case-insensitively. Row ids, values, fields and editable fields are copied
    /// entry by entry.
    /// </summary>
    private static DataManagerRow CloneRowForDrawing(DataManagerRow source, string drawingPath)
    {
        var drawings = source.AffectedDrawings
            .Where(d => string.Equals(d.Path, drawingPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var clone = new DataManagerRow
        {
            Context = source.Context,
            RowId = source.RowId,
            ClassName = source.ClassName,
            FamilyName = source.FamilyName,
            DrawingName = drawings.Count > 0 ? drawings[0].Name : source.DrawingName,
            DrawingPath = drawingPath,
            IsPipelineGroup = source.IsPipelineGroup,
        };

        foreach (var d in drawings)
        {
            clone.AffectedDrawings.Add(d);
        }

        // No entry matched the path, so a placeholder with Id 0 and the source drawing name is
        // added. This keeps the drawing path present in the clone's affected drawings.
        if (clone.AffectedDrawings.Count == 0)
        {
            clone.AffectedDrawings.Add(new DrawingInfo
            {
                Id = 0,
                Name = source.DrawingName,
                Path = drawingPath,
            });
        }

        foreach (var rowId in source.AffectedRowIds)
        {
            clone.AffectedRowIds.Add(rowId);
        }

        foreach (var kv in source.Values)
        {
            clone.Values[kv.Key] = kv.Value;
        }

        foreach (var kv in source.Fields)
        {
            clone.Fields[kv.Key] = kv.Value;
        }

        foreach (var entry in source.EditableFields)
        {
            clone.EditableFields.Add(entry);
        }

        return clone;
    }

    /// <summary>
    /// Tries the row's drawings in order and stops at the first one where a zoom is scheduled. If a
    /// drawing has to be opened first, it hands off to QueueZoomTo with two idle waits and returns
    /// immediately. RunQueuedZoom later calls this method again. By then the drawing is open, so
    /// the direct path is taken. Failures collect into one message, which is returned only if no
    /// drawing succeeds.
    /// </summary>
    public static OperationResult OpenAndZoomTo(DataManagerRow row, double zoomFactor = DataManagerSettings.DefaultZoomFactor)
    {
        zoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
        var drawings = AffectedDrawingPaths(row).ToList();
        if (drawings.Count == 0)
        {
            return OperationResult.Error("No drawing path is available for this row.");
        }

        var errors = new List<string>();
        foreach (var drawingPath in drawings)
        {
            var download = DrawingFileService.EnsureDownloaded(drawingPath);
            if (!download.Success)
            {
                errors.Add(download.Message ?? $"Drawing is not available: {drawingPath}");
                continue;
            }

            // Checked before EnsureOpen, because after that call the drawing always counts as
            // open.
            var wasOpen = IsOpen(drawingPath);
            var doc = EnsureOpen(drawingPath);
            if (doc is null)
            {
                errors.Add($"Could not open {Path.GetFileName(drawingPath)}.");
                continue;
            }

            try
            {
                Application.DocumentManager.MdiActiveDocument = doc;
                // A newly opened drawing ends this call. The remaining drawings are not tried
                // here, and the deferred re-run starts the list from the beginning again.
                if (!wasOpen)
                {
                    // Overwrites any pending zoom request and passes no callback. A callback given
                    // to RunQueuedZoom therefore receives this "Opened drawing" result, not the
                    // result of the later zoom.
                    QueueZoomTo(row, zoomFactor, idleWaits: 2);
                    return OperationResult.Ok("Opened drawing. Zoom will continue when the drawing is ready.");
                }

                var viewportState = DeactivateActivePaperSpaceViewport(doc);
                // For pipeline groups, the ranked member objects come before the group object
                // itself.
                var ids = FindZoomObjectIds(row, doc);
                if (ids.Length == 0)
                {
                    errors.Add($"{row.DisplayTag}: no linked object was found in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                var zoomResult = ZoomToObjects(doc, ids, row.DisplayTag, viewportState, IsPipingScope(row.Context.Scope), zoomFactor);
                if (!zoomResult.Success)
                {
                    errors.Add(zoomResult.Message ?? $"Could not zoom to {row.DisplayTag} in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                // Returns after the first drawing that zooms. Later drawings in the list are left
                // alone.
                return OperationResult.Ok();
            }
            catch (Exception ex)
            {
                errors.Add($"{Path.GetFileName(drawingPath)}: {ex.Message}");
            }
        }

        return OperationResult.Error(errors.Count == 0
            ? $"{row.DisplayTag} was not found in any affected drawing."
            : string.Join("\n", errors.Distinct()));
    }

    /// <summary>
    /// Resolves the objects of all distinct rows in the active drawing. On the next idle event it
    /// preselects them and runs _PLANTISOLATE. A row counts as matched only if it adds at least one
    /// new id, so a row whose objects were all added by earlier rows is not counted.
    /// </summary>
    public static OperationResult HideOthersInActiveDrawing(IReadOnlyList<DataManagerRow> rows)
    {
        if (rows.Count == 0)
        {
            return OperationResult.Error("No matching Data Manager rows are available.");
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return OperationResult.Error("No active AutoCAD document is available.");
        }

        try
        {
            var ids = new List<ObjectId>();
            var matchedRows = 0;
            foreach (var row in rows.DistinctBy(r => $"{r.Context.PartKey}:{r.RowId}"))
            {
                var before = ids.Count;
                foreach (var rowId in VisibilityCandidateRowIds(row))
                {
                    var id = PlantObjectResolver.FindObjectId(row.Context.DataLinksManager, rowId, doc);
                    // Keeps only ids whose database is the active document's database, and only
                    // once each.
                    if (!id.IsNull && ReferenceEquals(id.Database, doc.Database) && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }

                if (ids.Count > before)
                {
                    matchedRows++;
                }
            }

            if (ids.Count == 0)
            {
                return OperationResult.Error("No matching Data Manager objects were found in the active drawing.");
            }

            // The selection and the command run on the first idle event. The handler removes
            // itself first, so it runs once. Exceptions inside it are swallowed, so the returned
            // Ok means only "queued".
            EventHandler? onIdle = null;
            onIdle = (_, _) =>
            {
                Application.Idle -= onIdle!;
                try
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                    EnsureModelSpaceViewportActive(doc);
                    using (doc.LockDocument())
                    {
                        // The implied selection is set before the command string is sent, so
                        // _PLANTISOLATE receives these objects as its preselection. The trailing
                        // space in the string acts as Enter.
                        doc.Editor.SetImpliedSelection(ids.ToArray());
                        doc.Editor.UpdateScreen();
                    }
                    doc.SendStringToExecute("_PLANTISOLATE ", true, false, false);
                }
                catch
                {
                }
            };
            Application.Idle += onIdle;
            return OperationResult.Ok($"Queued Plant Visibility Hide Others for {ids.Count:n0} object(s) from {matchedRows:n0} matching row(s) in the active drawing.");
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Hide Others failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Queues _PLANTSHOWALL for the active document on the next idle event. The Ok result only
    /// confirms that the command was queued.
    /// </summary>
    public static OperationResult ShowAllInActiveDrawing()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return OperationResult.Error("No active AutoCAD document is available.");
        }

        try
        {
            EventHandler? onIdle = null;
            onIdle = (_, _) =>
            {
                Application.Idle -= onIdle!;
                try
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                    EnsureModelSpaceViewportActive(doc);
                    doc.SendStringToExecute("_PLANTSHOWALL ", true, false, false);
                }
                catch
                {
                }
            };
            Application.Idle += onIdle;
            return OperationResult.Ok("Queued Plant Visibility Show All in the active drawing.");
        }
        catch (Exception ex)
        {
            return OperationResult.Error($"Show All failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Works in two phases. First, under a document lock, it takes the union of the geometric
    /// extents of the given entities. Then, on the next idle event, it changes the view. Piping
    /// scope uses the ZOOM Object command on the preselected objects. Other scopes compute the view
    /// with ZoomToExtents and the zoom factor. Ok means the view change is scheduled, not that it
    /// has happened.
    /// </summary>
    private static OperationResult ZoomToObjects(Document doc, ObjectId[] ids, string label, ViewportActivationState viewportState, bool isPiping, double zoomFactor)
    {
        try
        {
            Extents3d? extents = null;
            using (doc.LockDocument())
            {
                // Read-only access through an open-close transaction. The commit only ends it.
                using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
                foreach (var id in ids)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                    {
                        continue;
                    }

                    Extents3d entityExtents;
                    // Reading GeometricExtents can throw for some entities. Such entities are
                    // skipped instead of failing the whole zoom.
                    try
                    {
                        entityExtents = entity.GeometricExtents;
                    }
                    catch
                    {
                        continue;
                    }

                    if (extents is null)
                    {
                        extents = entityExtents;
                    }
                    else
                    {
                        // Extents3d is a struct, so the value is copied, grown with AddExtents,
                        // and stored back. Calling AddExtents on extents.Value directly would only
                        // change a temporary copy.
                        var combined = extents.Value;
                        combined.AddExtents(entityExtents);
                        extents = combined;
                    }
                }

                tr.Commit();
            }

            // No entity yielded extents, for example because every id was a non-entity or threw.
            // The error goes back to the caller's error list.
            if (extents is null)
            {
                return OperationResult.Error($"Could not read extents for {label}.");
            }

            var extentsForZoom = extents.Value;
            EventHandler? onIdle = null;
            onIdle = (_, _) =>
            {
                Application.Idle -= onIdle!;
                try
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                    // Piping branch. It switches into a model-space viewport when on a layout,
                    // preselects the objects, arranges for them to be reselected after ZOOM ends,
                    // and runs ZOOM Object on the preselection. The zoom factor has no effect in
                    // this branch.
                    if (isPiping)
                    {
                        ActivateViewAfterZoom(doc, viewportState);
                        SelectObjects(doc, ids);
                        QueueSelectionAfterCommand(doc, ids, "ZOOM");
                        doc.SendStringToExecute("_.ZOOM _O ", true, false, false);
                    }
                    else
                    {
                        // Non-piping branch. It forces TILEMODE to 1 (the Model tab) before
                        // setting the view directly.
                        EnsureTileMode(1);
                        ZoomToExtents(doc.Editor, extentsForZoom, zoomFactor);
                        SelectObjects(doc, ids);
                        // Selects once immediately and again on the next idle event, after the
                        // view change has been processed.
                        QueueSelectionOnIdle(doc, ids);
                    }
                }
                catch
                {
                }
            };
            Application.Idle += onIdle;
            return OperationResult.Ok();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Writes the system variable only when it differs from the wanted value. Read and write
    /// failures are ignored.
    /// </summary>
    private static void EnsureTileMode(int value)
    {
        try
        {
            if (Convert.ToInt32(Application.GetSystemVariable("TILEMODE")) != value)
            {
                Application.SetSystemVariable("TILEMODE", value);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Converts the world extents into view coordinates. The matrix is the inverse of
    /// view-to-world, built from the view's plane, its target displacement and its twist. The box
    /// is then scaled by the zoom factor, fitted to the view's aspect ratio and centred. Any
    /// failure leaves the view unchanged.
    /// </summary>
    private static void ZoomToExtents(Editor editor, Extents3d extents, double zoomFactor)
    {
        try
        {
            using var view = editor.GetCurrentView();
            var invToView =
                Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
                Matrix3d.Displacement(view.Target - Point3d.Origin) *
                Matrix3d.PlaneToWorld(view.ViewDirection);
            invToView = invToView.Inverse();

            var transformed = new Extents3d(extents.MinPoint, extents.MaxPoint);
            transformed.TransformBy(invToView);
            // Each side is at least 1 unit, so a flat or point-like extents does not produce a
            // zero-size view or a division by zero. For example, a straight pipe seen end-on with
            // a width of 0 gets a width of 1.
            var width = Math.Max(transformed.MaxPoint.X - transformed.MinPoint.X, 1.0);
            var height = Math.Max(transformed.MaxPoint.Y - transformed.MinPoint.Y, 1.0);
            var targetFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
            // For example, extents of 10 × 4 with a factor of 1.5 become 15 × 6.
            width *= targetFactor;
            height *= targetFactor;

            var viewAspect = view.Width / view.Height;
            // Widens the shorter side to match the view's aspect ratio. For example, a 16:9 view
            // has an aspect of about 1.78. The ratio 15/6 = 2.5 is larger, so the height becomes
            // 15 / 1.78 ≈ 8.44 and the width stays 15.
            if (width / height > viewAspect)
            {
                height = width / viewAspect;
            }
            else
            {
                width = height * viewAspect;
            }

            view.Width = width;
            view.Height = height;
            view.CenterPoint = new Point2d((transformed.MinPoint.X + transformed.MaxPoint.X) / 2.0, (transformed.MinPoint.Y + transformed.MaxPoint.Y) / 2.0);
            editor.SetCurrentView(view);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Subscribes one local handler to the end, cancel and fail events of the document. When the
    /// named command finishes in any of these ways, the handler unsubscribes from all three and
    /// reselects the objects on the next idle event. Events of other commands are ignored and leave
    /// the subscriptions in place. If subscribing throws, the reselection is queued on idle
    /// immediately instead.
    /// </summary>
    private static void QueueSelectionAfterCommand(Document doc, ObjectId[] ids, string commandName)
    {
        try
        {
            doc.CommandEnded += OnEnded;
            doc.CommandCancelled += OnEnded;
            doc.CommandFailed += OnEnded;

            void OnEnded(object sender, CommandEventArgs e)
            {
                if (!IsCommand(e, commandName))
                {
                    return;
                }

                try { doc.CommandEnded -= OnEnded; } catch { }
                try { doc.CommandCancelled -= OnEnded; } catch { }
                try { doc.CommandFailed -= OnEnded; } catch { }
                QueueSelectionOnIdle(doc, ids);
            }
        }
        catch
        {
            QueueSelectionOnIdle(doc, ids);
        }
    }

    /// <summary>
    /// Strips leading underscores and dots from the global command name before comparing,
    /// case-insensitively. For example, "_.ZOOM" matches "ZOOM". A null name becomes an empty
    /// string and matches nothing but an empty command name.
    /// </summary>
    private static bool IsCommand(CommandEventArgs e, string commandName)
    {
        return string.Equals(e.GlobalCommandName?.TrimStart('_', '.') ?? "", commandName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One-shot idle handler that makes the document active and reselects the ids.
    /// </summary>
    private static void QueueSelectionOnIdle(Document doc, ObjectId[] ids)
    {
        EventHandler? onIdle = null;
        onIdle = (_, _) =>
        {
            Application.Idle -= onIdle!;
            SelectObjects(doc, ids);
        };
        Application.Idle += onIdle;
    }

    /// <summary>
    /// Activates the document, sets the preselection and redraws. Failures are swallowed, so a
    /// stale or foreign id leaves the selection unchanged.
    /// </summary>
    private static void SelectObjects(Document doc, ObjectId[] ids)
    {
        try
        {
            Application.DocumentManager.MdiActiveDocument = doc;
            doc.Editor.SetImpliedSelection(ids);
            doc.Editor.UpdateScreen();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stores the request before checking for a document. On the error return the request therefore
    /// stays stored. RunQueuedTagCommand later reads and clears what this stores.
    /// </summary>
    public static OperationResult QueueTagCommand(DataManagerRow row, double zoomFactor = DataManagerSettings.DefaultZoomFactor, Action<OperationResult>? callback = null)
    {
        _queuedTagCommandRow = row;
        _queuedTagCommandZoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
        _queuedTagCommandCallback = callback;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return OperationResult.Error("No active AutoCAD document is available.");
        }

        // Sends the internal command to the active document. The trailing space submits it when
        // AutoCAD next processes input.
        doc.SendStringToExecute("_.P3DDM_RUNTAG_INTERNAL ", true, false, false);
        return OperationResult.Ok("Opening drawing and starting tag command...");
    }

    /// <summary>
    /// Stores a single pending zoom and runs RunQueuedZoom after the given number of idle events.
    /// Values below 1 count as 1. For example, with idleWaits 2 the first idle event counts down to
    /// 1 and returns, and the second counts down to 0, unsubscribes and runs the zoom.
    /// </summary>
    public static OperationResult QueueZoomTo(DataManagerRow row, double zoomFactor = DataManagerSettings.DefaultZoomFactor, Action<OperationResult>? callback = null, int idleWaits = 1)
    {
        _queuedZoomRow = row;
        _queuedZoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
        _queuedZoomCallback = callback;
        var remainingIdleWaits = Math.Max(1, idleWaits);
        EventHandler? onIdle = null;
        onIdle = (_, _) =>
        {
            if (--remainingIdleWaits > 0)
            {
                return;
            }

            Application.Idle -= onIdle!;
            try
            {
                // The result is discarded here. RunQueuedZoom passes it to the stored callback
                // itself.
                _ = RunQueuedZoom();
            }
            catch
            {
            }
        };
        Application.Idle += onIdle;
        return OperationResult.Ok("Opening drawing and zooming...");
    }

    /// <summary>
    /// Takes the pending request and clears the fields before running it. OpenAndZoomTo may queue a
    /// fresh request for a newly opened drawing during this call, and clearing afterwards would
    /// wipe that request.
    /// </summary>
    public static OperationResult RunQueuedZoom()
    {
        var row = _queuedZoomRow;
        var zoomFactor = _queuedZoomFactor;
        var callback = _queuedZoomCallback;
        _queuedZoomRow = null;
        _queuedZoomFactor = DataManagerSettings.DefaultZoomFactor;
        _queuedZoomCallback = null;
        var result = row is null
            ? OperationResult.Error("No queued zoom target was found.")
            : OpenAndZoomTo(row, zoomFactor);
        callback?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Takes and clears the pending tag request, then runs it. The callback is invoked here only on
    /// failure. On success RunTagCommand has handed the callback to QueueTagAfterZoom, which
    /// reports once the tag command finishes.
    /// </summary>
    public static OperationResult RunQueuedTagCommand()
    {
        var row = _queuedTagCommandRow;
        var zoomFactor = _queuedTagCommandZoomFactor;
        var callback = _queuedTagCommandCallback;
        _queuedTagCommandRow = null;
        _queuedTagCommandZoomFactor = DataManagerSettings.DefaultZoomFactor;
        _queuedTagCommandCallback = null;
        var result = row is null
            ? OperationResult.Error("No queued tag command was found.")
            : RunTagCommand(row, zoomFactor, callback);
        if (!result.Success)
        {
            callback?.Invoke(result);
        }
        return result;
    }

    /// <summary>
    /// Rejects an empty target list without queueing anything. Otherwise it copies the targets, so
    /// later changes to the caller's list do not affect the request, and runs after the given
    /// number of idle waits, with a minimum of 1.
    /// </summary>
    public static OperationResult QueueZoomToReferences(
        IReadOnlyList<DrawingObjectReference> targets,
        string label,
        double zoomFactor = DataManagerSettings.DefaultZoomFactor,
        Action<OperationResult>? callback = null,
        int idleWaits = 1)
    {
        if (targets.Count == 0)
        {
            return OperationResult.Error($"No {label} target was detected for this row.");
        }

        _queuedReferenceTargets = targets.ToList();
        _queuedReferenceLabel = label;
        _queuedReferenceZoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
        _queuedReferenceCallback = callback;
        var remainingIdleWaits = Math.Max(1, idleWaits);
        EventHandler? onIdle = null;
        onIdle = (_, _) =>
        {
            if (--remainingIdleWaits > 0)
            {
                return;
            }

            Application.Idle -= onIdle!;
            try
            {
                _ = RunQueuedReferenceZoom();
            }
            catch (Exception ex)
            {
                var result = OperationResult.Error($"Could not zoom to {label}: {ex.Message}");
                callback?.Invoke(result);
            }
        };
        Application.Idle += onIdle;
        return OperationResult.Ok($"Opening drawing and zooming to {label}...");
    }

    /// <summary>
    /// Takes and clears the pending reference zoom before running it, for the same reason as
    /// RunQueuedZoom. When the result says the zoom will continue, the callback is skipped, because
    /// it was passed on to the re-queued request, which reports later. The callback is therefore
    /// called once.
    /// </summary>
    private static OperationResult RunQueuedReferenceZoom()
    {
        var targets = _queuedReferenceTargets;
        var label = _queuedReferenceLabel;
        var zoomFactor = _queuedReferenceZoomFactor;
        var callback = _queuedReferenceCallback;
        _queuedReferenceTargets = null;
        _queuedReferenceLabel = "object";
        _queuedReferenceZoomFactor = DataManagerSettings.DefaultZoomFactor;
        _queuedReferenceCallback = null;
        var result = targets is null
            ? OperationResult.Error("No queued symbol target was found.")
            : OpenAndZoomToReferences(targets, label, zoomFactor, callback);
        if (!result.Success || result.Message is null || !result.Message.Contains("Zoom will continue", StringComparison.OrdinalIgnoreCase))
        {
            callback?.Invoke(result);
        }
        return result;
    }

    /// <summary>
    /// Groups the targets by drawing path, case-insensitively, ignoring blank paths, and stops at
    /// the first drawing that zooms. For a newly opened drawing, only that drawing's targets are
    /// re-queued with two idle waits. Targets in other drawings are not part of the new request.
    /// Handles are resolved in each drawing, erased objects are dropped, and the zoom always uses
    /// the ZOOM Object branch.
    /// </summary>
    private static OperationResult OpenAndZoomToReferences(
        IReadOnlyList<DrawingObjectReference> targets,
        string label,
        double zoomFactor,
        Action<OperationResult>? callback)
    {
        var errors = new List<string>();
        foreach (var drawingTargets in targets.Where(target => !string.IsNullOrWhiteSpace(target.DrawingPath)).GroupBy(target => target.DrawingPath, StringComparer.OrdinalIgnoreCase))
        {
            var drawingPath = drawingTargets.Key;
            var download = DrawingFileService.EnsureDownloaded(drawingPath);
            if (!download.Success)
            {
                errors.Add(download.Message ?? $"Drawing is not available: {drawingPath}");
                continue;
            }

            var wasOpen = IsOpen(drawingPath);
            var doc = EnsureOpen(drawingPath);
            if (doc is null)
            {
                errors.Add($"Could not open {Path.GetFileName(drawingPath)}.");
                continue;
            }

            Application.DocumentManager.MdiActiveDocument = doc;
            if (!wasOpen)
            {
                QueueZoomToReferences(drawingTargets.ToList(), label, zoomFactor, callback, idleWaits: 2);
                return OperationResult.Ok("Opened drawing. Zoom will continue when the drawing is ready.");
            }

            try
            {
                // Objects are found by their stored handle value, not by row id. Distinct removes
                // references that point at the same object.
                var ids = drawingTargets
                    .Select(reference => ResolveHandle(doc.Database, reference.HandleValue))
                    .Where(id => !id.IsNull && !id.IsErased)
                    .Distinct()
                    .ToArray();
                if (ids.Length == 0)
                {
                    errors.Add($"The detected {label} is no longer available in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                var viewportState = DeactivateActivePaperSpaceViewport(doc);
                var result = ZoomToObjects(doc, ids, label, viewportState, isPiping: true, zoomFactor);
                if (result.Success)
                {
                    return OperationResult.Ok();
                }

                errors.Add(result.Message ?? $"Could not zoom to {label} in {Path.GetFileName(drawingPath)}.");
            }
            catch (Exception ex)
            {
                errors.Add($"{Path.GetFileName(drawingPath)}: {ex.Message}");
            }
        }

        return OperationResult.Error(errors.Count > 0
            ? string.Join("\n", errors.Distinct())
            : $"No drawing target is available for {label}.");
    }

    /// <summary>
    /// A handle value of zero or less returns Null without a lookup. GetObjectId is called with
    /// createIfNotFound false, and any failure also gives Null.
    /// </summary>
    private static ObjectId ResolveHandle(Database database, long handleValue)
    {
        if (handleValue <= 0)
        {
            return ObjectId.Null;
        }

        try
        {
            return database.GetObjectId(false, new Handle(handleValue), 0);
        }
        catch
        {
            return ObjectId.Null;
        }
    }

    /// <summary>
    /// Resembles OpenAndZoomTo, but it skips read-only drawings and does not defer work for a
    /// drawing it has just opened. It resolves a single target object, schedules the zoom to it,
    /// and then queues the tag command behind that zoom. The first drawing that reaches this point
    /// ends the loop.
    /// </summary>
    private static OperationResult RunTagCommand(DataManagerRow row, double zoomFactor = DataManagerSettings.DefaultZoomFactor, Action<OperationResult>? completed = null)
    {
        zoomFactor = DataManagerSettingsStore.ClampZoomFactor(zoomFactor);
        var drawings = AffectedDrawingPaths(row).ToList();
        if (drawings.Count == 0)
        {
            return OperationResult.Error("No drawing path is available for this row.");
        }

        var errors = new List<string>();
        foreach (var drawingPath in drawings)
        {
            var download = DrawingFileService.EnsureDownloaded(drawingPath);
            if (!download.Success)
            {
                errors.Add(download.Message ?? $"Drawing is not available: {drawingPath}");
                continue;
            }

            // Checked before the drawing is opened, so a read-only drawing is reported and never
            // activated for tagging.
            if (DataManagerWriter.IsDrawingReadOnly(drawingPath))
            {
                errors.Add($"Drawing is read-only: {Path.GetFileName(drawingPath)}");
                continue;
            }

            var doc = EnsureOpen(drawingPath);
            if (doc is null)
            {
                errors.Add($"Could not open {Path.GetFileName(drawingPath)}.");
                continue;
            }

            try
            {
                Application.DocumentManager.MdiActiveDocument = doc;
                var viewportState = DeactivateActivePaperSpaceViewport(doc);
                var id = FindTagObjectId(row, doc);
                if (id.IsNull)
                {
                    errors.Add($"{row.DisplayTag}: no linked object was found in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                var zoomResult = ZoomToObjects(doc, [id], row.DisplayTag, viewportState, IsPipingScope(row.Context.Scope), zoomFactor);
                if (!zoomResult.Success)
                {
                    errors.Add(zoomResult.Message ?? $"Could not zoom to {row.DisplayTag} in {Path.GetFileName(drawingPath)}.");
                    continue;
                }

                // The command is chosen per document, because the configuration is loaded for this
                // document.
                var command = ResolveAssignTagCommand(row, doc);
                QueueTagAfterZoom(doc, id, command, completed);
                return OperationResult.Ok("Zoomed to component. Starting Assign Tag.");
            }
            catch (Exception ex)
            {
                errors.Add($"{Path.GetFileName(drawingPath)}: {ex.Message}");
            }
        }

        return OperationResult.Error(errors.Count == 0
            ? $"{row.DisplayTag} was not found in any affected drawing."
            : string.Join("\n", errors.Distinct()));
    }

    /// <summary>
    /// Reuses an open document whose full path matches, case-insensitively. Otherwise it opens the
    /// file with forReadOnly set to false. An open failure gives null, which callers report as
    /// "Could not open".
    /// </summary>
    public static Document? EnsureOpen(string path)
    {
        foreach (Document doc in Application.DocumentManager)
        {
            if (PathsEqual(doc.Name, path))
            {
                return doc;
            }
        }

        try
        {
            return Application.DocumentManager.Open(path, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same path comparison as EnsureOpen, without opening anything.
    /// </summary>
    private static bool IsOpen(string path)
    {
        foreach (Document doc in Application.DocumentManager)
        {
            if (PathsEqual(doc.Name, path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The TakeoverAssignTag setting in the document's merged configuration takes precedence.
    /// Otherwise piping scopes use PLANTTAG and other scopes ASSIGNTAG. The trailing space is
    /// trimmed again before Editor.Command runs.
    /// </summary>
    private static string ResolveAssignTagCommand(DataManagerRow row, Document doc)
    {
        var config = AssigntagExtended.Config.ConfigStore.LoadMergedForDocument(doc);
        if (config.TakeoverAssignTag)
        {
            return "_.ATX_ASSIGN ";
        }

        return IsPipingScope(row.Context.Scope) ? "_.PLANTTAG " : "_.ASSIGNTAG ";
    }

    /// <summary>
    /// Group rows, or rows in a pipeline-group scope, use the first valid member object of the
    /// group. Other rows use the first zoom candidate. The result is Null when nothing resolves.
    /// </summary>
    private static ObjectId FindTagObjectId(DataManagerRow row, Document doc)
    {
        if (row.IsPipelineGroup || row.Context.Scope.IsPipelineGroupScope())
        {
            return FindPipelineGroupGatewayObjectId(row, doc);
        }

        return FindZoomObjectIds(row, doc).FirstOrDefault(ObjectId.Null);
    }

    /// <summary>
    /// On the first idle event, this checks that the object still exists in this document and
    /// enters the command context. There it clears the preselection, subscribes to the command
    /// events and runs the tag command with the object as input. The completion callback is
    /// reported once: for the matching command's end, cancel or fail event, for an exception from
    /// Command, or for an outer failure.
    /// </summary>
    private static void QueueTagAfterZoom(Document doc, ObjectId id, string command, Action<OperationResult>? completed)
    {
        EventHandler? onIdle = null;
        onIdle = async (_, _) =>
        {
            Application.Idle -= onIdle!;
            try
            {
                Application.DocumentManager.MdiActiveDocument = doc;
                // The validity check runs here and again inside the command context. The object
                // could be erased or the document changed between these two points.
                if (id.IsNull || id.IsErased || !ReferenceEquals(id.Database, doc.Database))
                {
                    completed?.Invoke(OperationResult.Error("The selected Plant object is no longer available."));
                    return;
                }

                EnsureModelSpaceViewportActive(doc);
                await Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
                {
                    Application.DocumentManager.MdiActiveDocument = doc;
                    if (id.IsNull || id.IsErased || !ReferenceEquals(id.Database, doc.Database))
                    {
                        completed?.Invoke(OperationResult.Error("The selected Plant object is no longer available."));
                        return Task.CompletedTask;
                    }

                    EnsureModelSpaceViewportActive(doc);
                    // Clears the preselection left by the zoom, so only the id passed to Command
                    // reaches the tag command.
                    doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                    // The command is reduced to its bare name for event matching. For example,
                    // "_.PLANTTAG " becomes "PLANTTAG".
                    var commandName = command.Trim().TrimStart('_', '.');
                    var completionReported = false;
                    void ReportCompletion(OperationResult result)
                    {
                        // Guards against a second report. For example, an exception and a command
                        // event could both arrive for the same run.
                        if (completionReported)
                        {
                            return;
                        }

                        completionReported = true;
                        UnsubscribeCommandCompletion();
                        completed?.Invoke(result);
                    }

                    void UnsubscribeCommandCompletion()
                    {
                        try { doc.CommandEnded -= OnCommandEnded; } catch { }
                        try { doc.CommandCancelled -= OnCommandCancelled; } catch { }
                        try { doc.CommandFailed -= OnCommandFailed; } catch { }
                    }

                    // Events for other commands are ignored, for example a ZOOM ending while this
                    // handler is subscribed.
                    void OnCommandEnded(object? sender, CommandEventArgs args)
                    {
                        if (!IsCommand(args, commandName))
                        {
                            return;
                        }

                        ReportCompletion(OperationResult.Ok($"Assign Tag finished. Refresh Data Manager to load the current tag."));
                    }

                    void OnCommandCancelled(object? sender, CommandEventArgs args)
                    {
                        if (IsCommand(args, commandName))
                        {
                            ReportCompletion(OperationResult.Error("Assign Tag was cancelled. The displayed tag was not marked as stale."));
                        }
                    }

                    void OnCommandFailed(object? sender, CommandEventArgs args)
                    {
                        if (IsCommand(args, commandName))
                        {
                            ReportCompletion(OperationResult.Error("Assign Tag failed. The displayed tag was not marked as stale."));
                        }
                    }

                    // Subscribed before Command runs, so events raised while the command is
                    // executing are not missed.
                    doc.CommandEnded += OnCommandEnded;
                    doc.CommandCancelled += OnCommandCancelled;
                    doc.CommandFailed += OnCommandFailed;
                    try
                    {
                        doc.Editor.Command(command.Trim(), id);
                    }
                    catch (Exception ex)
                    {
                        ReportCompletion(OperationResult.Error($"Assign Tag failed: {ex.Message}"));
                    }

                    return Task.CompletedTask;
                }, null);
            }
            catch (Exception ex)
            {
                // Failure before or while entering the command context. The message is also
                // written to the command line, and writing errors are ignored.
                try
                {
                    doc.Editor.WriteMessage($"\nData Manager Assign Tag failed: {ex.Message}\n");
                }
                catch
                {
                }

                completed?.Invoke(OperationResult.Error($"Assign Tag failed: {ex.Message}"));
            }
        };
        Application.Idle += onIdle;
    }

    /// <summary>
    /// Reads TILEMODE and CVPORT for the active document. On a layout (TILEMODE 0) with a floating
    /// viewport active (CVPORT above 1), it switches to paper space and returns (true, true).
    /// Otherwise it returns (TILEMODE is 0, false). If reading fails, it tries to set CVPORT to 1
    /// and returns (false, false).
    /// </summary>
    private static ViewportActivationState DeactivateActivePaperSpaceViewport(Document doc)
    {
        try
        {
            var tileMode = Convert.ToInt32(Application.GetSystemVariable("TILEMODE"));
            var cvport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            var wasPaperSpace = tileMode == 0 && cvport > 1;
            if (wasPaperSpace)
            {
                doc.Editor.SwitchToPaperSpace();
                return new ViewportActivationState(true, true);
            }

            return new ViewportActivationState(tileMode == 0, false);
        }
        catch
        {
            try
            {
                Application.SetSystemVariable("CVPORT", 1);
            }
            catch
            {
            }

            return new ViewportActivationState(false, false);
        }
    }

    /// <summary>
    /// Only a state recorded as a paper-space layout leads to switching back into a model-space
    /// viewport.
    /// </summary>
    private static void ActivateViewAfterZoom(Document doc, ViewportActivationState viewportState)
    {
        if (!viewportState.IsPaperSpaceLayout)
        {
            return;
        }

        EnsureModelSpaceViewportActive(doc);
    }

    /// <summary>
    /// On a layout with paper space itself active (CVPORT 1), this switches into model space
    /// through a viewport. It returns false only when reading the variables or switching throws.
    /// </summary>
    private static bool EnsureModelSpaceViewportActive(Document doc)
    {
        try
        {
            var tileMode = Convert.ToInt32(Application.GetSystemVariable("TILEMODE"));
            var cvport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            if (tileMode == 0 && cvport == 1)
            {
                doc.Editor.SwitchToModelSpace();
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the paths from AffectedDrawings, drops blank ones, and appends the row's own
    /// DrawingPath last. Duplicates are removed case-insensitively. The order of first occurrence
    /// is kept, so affected drawings are tried before the row's own path.
    /// </summary>
    private static IEnumerable<string> AffectedDrawingPaths(DataManagerRow row)
    {
        var paths = row.AffectedDrawings
            .Select(d => d.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
        if (!string.IsNullOrWhiteSpace(row.DrawingPath))
        {
            paths.Add(row.DrawingPath);
        }

        return paths.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the distinct AffectedRowIds when there are any. Otherwise it uses the row's own id when
    /// it is positive, or nothing.
    /// </summary>
    private static IEnumerable<int> AffectedRowIds(DataManagerRow row)
    {
        if (row.AffectedRowIds.Count > 0)
        {
            return row.AffectedRowIds.Distinct();
        }

        return row.RowId > 0 ? [row.RowId] : [];
    }

    /// <summary>
    /// First valid member object of the group, or Null. The lazy sequence stops resolving after the
    /// first hit.
    /// </summary>
    internal static ObjectId FindPipelineGroupGatewayObjectId(DataManagerRow row, Document doc)
    {
        return FindPipelineGroupGatewayObjectIds(row, doc).FirstOrDefault(ObjectId.Null);
    }

    /// <summary>
    /// For group rows, the candidates other than the group id are ranked and those of rank 100
    /// dropped. They are ordered by rank, then id, and each resolved object must pass
    /// IsValidPipelineGroupGateway. For example, for group 50 with candidates [50, 12, 7, 30],
    /// where 12 is a pipe (rank 0), 7 a pipe run component (rank 10) and 30 a line group (rank
    /// 100), the order tried is [12, 7]. Other rows try all candidates in order with the same
    /// check.
    /// </summary>
    internal static IEnumerable<ObjectId> FindPipelineGroupGatewayObjectIds(DataManagerRow row, Document doc)
    {
        var candidateRowIds = AffectedRowIds(row).ToList();
        var preferredRowIds = row.IsPipelineGroup
            ? candidateRowIds
                .Where(id => id != row.RowId)
                .Select(id => new { RowId = id, Rank = PipelineGroupTagTargetRank(row, id) })
                .Where(x => x.Rank < 100)
                .OrderBy(x => x.Rank)
                .ThenBy(x => x.RowId)
                .Select(x => x.RowId)
                .ToList()
            : candidateRowIds;

        foreach (var rowId in preferredRowIds)
        {
            var id = PlantObjectResolver.FindObjectId(row.Context.DataLinksManager, rowId, doc);
            if (!id.IsNull && IsValidPipelineGroupGateway(row, id))
            {
                yield return id;
            }
        }

        if (row.IsPipelineGroup)
        {
            yield break;
        }

        foreach (var rowId in candidateRowIds.Except(preferredRowIds))
        {
            var id = PlantObjectResolver.FindObjectId(row.Context.DataLinksManager, rowId, doc);
            if (!id.IsNull)
            {
                yield return id;
            }
        }
    }

    /// <summary>
    /// Outside piping scope, any resolved object is accepted. In piping scope the object's line
    /// group id must equal the row's id. Lookup failures reject the object.
    /// </summary>
    private static bool IsValidPipelineGroupGateway(DataManagerRow row, ObjectId objectId)
    {
        if (!IsPipingScope(row.Context.Scope))
        {
            return true;
        }

        try
        {
            return Autodesk.ProcessPower.PnP3dTagUtil.PnP3dTagFormat.lineGroupIdFromObjId(objectId) == row.RowId;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves the candidates in order, dropping Null and repeated ids while keeping the order.
    /// For a group row, its best member object therefore comes first.
    /// </summary>
    private static ObjectId[] FindZoomObjectIds(DataManagerRow row, Document doc)
    {
        var candidates = ZoomCandidateRowIds(row);
        var ids = new List<ObjectId>();
        foreach (var candidate in candidates)
        {
            var id = PlantObjectResolver.FindObjectId(row.Context.DataLinksManager, candidate, doc);
            if (!id.IsNull && !ids.Contains(id))
            {
                ids.Add(id);
            }
        }

        return ids.ToArray();
    }

    /// <summary>
    /// Non-group rows return their distinct candidates. Group rows put the ranked members first,
    /// then the remaining non-group candidates, rank-100 ones included, in their original order,
    /// and the group's own id last. For example, [50, 30, 7, 12] with ranks 12→0, 7→10 and 30→100
    /// gives [12, 7, 30, 50].
    /// </summary>
    private static List<int> ZoomCandidateRowIds(DataManagerRow row)
    {
        var candidateRowIds = AffectedRowIds(row).ToList();
        if (!row.IsPipelineGroup)
        {
            return candidateRowIds.Distinct().ToList();
        }

        var preferred = candidateRowIds
            .Where(id => id != row.RowId)
            .Select(id => new { RowId = id, Rank = PipelineGroupTagTargetRank(row, id) })
            .Where(x => x.Rank < 100)
            .OrderBy(x => x.Rank)
            .ThenBy(x => x.RowId)
            .Select(x => x.RowId)
            .ToList();
        preferred.AddRange(candidateRowIds.Where(id => id != row.RowId && !preferred.Contains(id)));
        preferred.Add(row.RowId);
        return preferred.Distinct().ToList();
    }

    /// <summary>
    /// Unlike ZoomCandidateRowIds there is no ranking. Group rows only move the group's own id to
    /// the end.
    /// </summary>
    private static List<int> VisibilityCandidateRowIds(DataManagerRow row)
    {
        var candidateRowIds = AffectedRowIds(row).ToList();
        if (!row.IsPipelineGroup)
        {
            return candidateRowIds.Distinct().ToList();
        }

        var relatedIds = candidateRowIds.Where(id => id != row.RowId).Distinct().ToList();
        relatedIds.Add(row.RowId);
        return relatedIds.Distinct().ToList();
    }

    /// <summary>
    /// Collects the related row ids that are linked to at least one drawing in PnPDataLinks. If any
    /// step throws, the ids gathered so far are returned. An empty list results when the database
    /// is unavailable.
    /// </summary>
    private static IEnumerable<int> RelatedDrawableRowIds(DataManagerRow row)
    {
        var ids = new List<int>();
        try
        {
            var db = row.Context.DataLinksManager.GetPnPDatabase();
            if (db is null)
            {
                return ids;
            }

            foreach (var relatedId in RelatedRowIds(db, row.RowId))
            {
                if (relatedId != row.RowId && ResolveDrawingsForLinkedRow(db, relatedId).Count > 0)
                {
                    ids.Add(relatedId);
                }
            }
        }
        catch
        {
        }

        return ids;
    }

    /// <summary>
    /// Merges two sources: the row's own relationships, and for each relationship type the
    /// relationships that contain the row id. A single seen set spans both sources, so each related
    /// id is yielded once. A type whose lookup throws contributes nothing.
    /// </summary>
    private static IEnumerable<int> RelatedRowIds(PnPDatabase db, int rowId)
    {
        var seen = new HashSet<int>();

        foreach (var relatedId in RelatedRowIds(db.SelectRowRelationships(rowId), rowId, seen))
        {
            yield return relatedId;
        }

        foreach (var relationshipType in db.RelationshipTypes)
        {
            PnPRelationship[]? relationships = null;
            try
            {
                relationships = relationshipType.SelectHasRowId(rowId);
            }
            catch
            {
            }

            foreach (var relatedId in RelatedRowIds(relationships, rowId, seen))
            {
                yield return relatedId;
            }
        }
    }

    /// <summary>
    /// Reads the value of every role of every relationship. It skips values of zero or less, the
    /// source id itself, and ids already seen. A relationship whose type cannot be read is skipped.
    /// </summary>
    private static IEnumerable<int> RelatedRowIds(
        PnPRelationship[]? relationships,
        int sourceRowId,
        HashSet<int> seen)
    {
        if (relationships is null)
        {
            yield break;
        }

        if (relationships.Length == 0)
        {
            yield break;
        }

        foreach (var relationship in relationships)
        {
            PnPRelationshipType? relationshipType = null;
            try
            {
                relationshipType = relationship.RelationshipType;
            }
            catch
            {
            }

            if (relationshipType is null)
            {
                continue;
            }

            foreach (var role in relationshipType.RoleTypes)
            {
                var relatedId = ReadRelationshipRoleValue(relationship, role.Name);
                if (relatedId <= 0 || relatedId == sourceRowId || !seen.Add(relatedId))
                {
                    continue;
                }

                yield return relatedId;
            }
        }
    }

    /// <summary>
    /// Looks up the rows of the PnPDataLinks table for this row id and returns their distinct
    /// positive DwgId values. A missing table or a failed query gives the ids found so far,
    /// possibly none.
    /// </summary>
    private static List<long> ResolveDrawingsForLinkedRow(PnPDatabase db, int rowId)
    {
        var dwgIds = new HashSet<long>();
        PnPTable? table = null;
        try
        {
            table = db.Tables["PnPDataLinks"];
        }
        catch
        {
        }

        if (table is null)
        {
            return new List<long>();
        }

        try
        {
            var rows = table.Select($"RowId={rowId}");
            foreach (var row in rows)
            {
                var dwgId = ReadLong(row, "DwgId");
                if (dwgId > 0)
                {
                    dwgIds.Add(dwgId);
                }
            }
        }
        catch
        {
        }

        return dwgIds.ToList();
    }

    /// <summary>
    /// Reads the role by name from the relationship's indexer. A failed read returns -1, which
    /// callers skip through their check for values of zero or less.
    /// </summary>
    private static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
    {
        try
        {
            return relationship[roleName];
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Null, DBNull, unparsable values and read failures all give 0. Long and int values are
    /// returned as they are, and anything else is parsed from its string form. For example, "42"
    /// gives 42 and "n/a" gives 0.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        try
        {
            var value = row[columnName];
            if (value is null || value is DBNull)
            {
                return 0;
            }

            if (value is long longValue)
            {
                return longValue;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            return long.TryParse(value.ToString(), out var parsed) ? parsed : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// True only when the class name of the row id is a line-group class. A failed lookup counts as
    /// false.
    /// </summary>
    private static bool IsLineGroupRow(DataManagerRow row, int rowId)
    {
        try
        {
            return IsLineGroupClass(row.Context.DataLinksManager.GetObjectClassname(rowId));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lower ranks are better, and 100 means excluded, because callers keep only ranks below 100.
    /// In piping scope, Pipe ranks 0, Pipes 1 and PipeRunComponent 10. The bad-source test runs
    /// first, so a class that matches both a bad name and PipeRunComponent through its chain ranks
    /// 100. Other scopes rank line-segment classes 0 and everything else 100. Lookup failures rank
    /// 100.
    /// </summary>
    private static int PipelineGroupTagTargetRank(DataManagerRow row, int rowId)
    {
        try
        {
            var className = row.Context.DataLinksManager.GetObjectClassname(rowId);
            if (IsLineGroupClass(className))
            {
                return 100;
            }

            var chain = ClassChain(row, className).ToList();
            if (IsPipingScope(row.Context.Scope))
            {
                if (IsBadPipingTagSource(className, chain))
                {
                    return 100;
                }

                if (ClassMatches(className, chain, "Pipe"))
                {
                    return 0;
                }

                if (ClassMatches(className, chain, "Pipes"))
                {
                    return 1;
                }

                if (ClassMatches(className, chain, "PipeRunComponent"))
                {
                    return 10;
                }

                return 100;
            }

            if (IsLineSegmentClass(className, chain))
            {
                return 0;
            }

            return 100;
        }
        catch
        {
            return 100;
        }
    }

    /// <summary>
    /// Matches the class itself or any of its base tables against these names, so subclasses of an
    /// excluded class are excluded too.
    /// </summary>
    private static bool IsBadPipingTagSource(string className, IReadOnlyList<string> chain)
    {
        string[] badNames =
        [
            "P3dConnector",
            "Connector",
            "Elbow",
            "PipeBend",
            "PipeBendGroup",
            "Bend",
            "BendGroup",
            "Fastener",
            "Gasket",
            "Flange",
            "Valve",
            "Instrument",
        ];

        return badNames.Any(c => ClassMatches(className, chain, c));
    }

    /// <summary>
    /// Line-like class names for non-piping scopes, matched against the class and its base tables
    /// in the same way.
    /// </summary>
    private static bool IsLineSegmentClass(string className, IReadOnlyList<string> chain)
    {
        string[] segmentNames =
        [
            "Line",
            "Lines",
            "PipeLine",
            "PipeLines",
            "PipeLineSegment",
            "PipeLineSegments",
            "SignalLine",
            "SignalLines",
            "Primary",
            "Secondary",
        ];

        return segmentNames.Any(c => ClassMatches(className, chain, c));
    }

    /// <summary>
    /// Exact, case-insensitive comparison with no partial matching. "PipeBend" does not match
    /// "Pipe".
    /// </summary>
    private static bool ClassMatches(string className, IReadOnlyList<string> chain, string expected)
    {
        return className.Equals(expected, StringComparison.OrdinalIgnoreCase)
               || chain.Any(c => c.Equals(expected, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks from the class's own table up through BaseTable, so the class's table name comes
    /// first. The result is empty when the database or table is missing or the walk throws. Tables
    /// with blank names are left out.
    /// </summary>
    private static IEnumerable<string> ClassChain(DataManagerRow row, string className)
    {
        var chain = new List<string>();
        try
        {
            var table = row.Context.DataLinksManager.GetPnPDatabase()?.Tables[className];
            for (; table is not null; table = table.BaseTable)
            {
                var name = table.Name ?? "";
                if (!string.IsNullOrWhiteSpace(name))
                {
                    chain.Add(name);
                }
            }
        }
        catch
        {
        }

        return chain;
    }

    /// <summary>
    /// Spaces and underscores are removed before comparing. For example, "Pipe_Line Group" becomes
    /// "PipeLineGroup" and matches "pipelinegroup", case-insensitively.
    /// </summary>
    private static bool IsLineGroupClass(string className)
    {
        var normalized = className.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_", "", StringComparison.OrdinalIgnoreCase);

        return normalized.Equals("pipelinegroup", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("pipelinegroups", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("signallinegroup", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("signallinegroups", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("p3dlinegroup", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("p3dlinegroups", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("linegroup", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("linegroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both the plain piping scope and the piping pipeline-group scope count as piping.
    /// </summary>
    private static bool IsPipingScope(ProjectScope scope)
    {
        return scope is ProjectScope.Piping or ProjectScope.PipingPipelineGroups;
    }

    /// <summary>
    /// Each path is normalized with GetFullPath, and a path keeps its raw form if normalization
    /// throws. The comparison ignores case, so a relative path and its absolute form with different
    /// letter case count as equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            left = Path.GetFullPath(left);
        }
        catch
        {
        }

        try
        {
            right = Path.GetFullPath(right);
        }
        catch
        {
        }

        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One unit of the duplicate-drawing batch: a group row paired with the single drawing to open
    /// for it.
    /// </summary>
    internal sealed record DuplicateZoomTask(DataManagerRow Row, string DrawingPath);
}
