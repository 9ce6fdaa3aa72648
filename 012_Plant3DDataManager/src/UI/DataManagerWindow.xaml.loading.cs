/*
 * Loads Data Manager rows for the scope chosen in the scope picker, either from a cached snapshot
 * or from a fresh scan. The rows are sorted off the UI thread, and a new cache is saved after a
 * scan. The result is then committed into the window's shared fields, and the views, columns and
 * filtered preview are rebuilt. The _loading flag blocks reentry, and _activeWorkspaceKey is put
 * back in the finally block when nothing was committed. Changing the scope picker first reconnects
 * to the project, remaps stashed workspace sessions, reselects the earlier scope, and then forces
 * a full refresh.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using LoadScope = Plant3DDataManager.Models.DataManagerLoadScope;
using Plant3DToolkit.UI;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    /// <summary>
    /// With forceRefresh false, a matching cache snapshot replaces the scan; with true, the cache
    /// lookup is skipped and Plant data is always rescanned.
    /// </summary>
    private async Task LoadSelectedScopeAsync(bool forceRefresh)
    {
        // Short-circuit order means BlockLoadForPendingChanges is only called when the shutdown,
        // loading and weld-locking flags are all false.
        if (_shutdown || _loading || _lockingWeldNumbers || BlockLoadForPendingChanges())
            return;
        if (ScopeCombo.SelectedItem is not ProjectPartContext context)
            return;

        // An empty class selection never starts a load; the overlay explains why, and no flags are
        // touched.
        HashSet<string> selectedClassNames = SelectedClassNames();
        if (selectedClassNames.Count == 0)
        {
            ShowSelectionOverlay("Select at least one class in the class tree before loading data.");
            return;
        }

        Document? document = ActiveDocument();
        // In current-drawing mode, a drawing that resolves to a different scope is rejected. If
        // the active document resolves to no context (null), the load goes ahead.
        if (CurrentLoadScope() == LoadScope.CurrentDrawing)
        {
            ProjectPartContext? activeContext = ResolveActiveDocumentContext(document);
            if (activeContext != null && activeContext.Scope != context.Scope)
            {
                string activeName = Path.GetFileName(document?.Name ?? "");
                ShowSelectionOverlay($"The active drawing {activeName} belongs to {activeContext.DisplayName}, not {context.DisplayName}. Open a {context.DisplayName} drawing, or set the load scope to Full project, to load {context.DisplayName} data.");
                return;
            }
        }

        // The key combines scope, load scope and document. The previous key is kept so the finally
        // block can restore it when the load does not commit.
        DataManagerWorkspaceKey requestedWorkspace = CreateWorkspaceKey(context.Scope, CurrentLoadScope(), document);
        DataManagerWorkspaceKey? previousWorkspace = _activeWorkspaceKey;
        var committed = false;
        // Called before _loading is set and before any await, so it completes against the
        // workspace that is still displayed.
        StashActiveWorkspace(requestedWorkspace);
        _loading = true;
        // Any earlier token source is replaced. The finally block disposes this one and nulls it,
        // so each source lives for exactly one load.
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        SetRefreshBusy(true);
        DataManagerRefreshOperation? operation = null;
        List<DataManagerRow>? orderedRows = null;

        try
        {
            // A forced checkpoint runs before the first status text is written.
            operation = new DataManagerRefreshOperation(Dispatcher, _loadCancellation.Token);
            await operation.Scheduler.CheckpointAsync(force: true);
            StatusText.Text = $"Loading {context.DisplayName} data...";

            ScopeSettings scopeSettings = _settings.For(context.Scope);
            scopeSettings.LoadScope = CurrentLoadScope();
            // Classes are persisted in case-insensitive order, so {"Pump", "elbow"} is stored as
            // ["elbow", "Pump"].
            scopeSettings.SelectedClasses = selectedClassNames.OrderBy(static name => name, StringComparer.OrdinalIgnoreCase).ToList();
            SelectPreviewRowLimit(scopeSettings.PreviewRowLimit);
            ShowLoadProgress($"Loading {context.DisplayName} data...");
            // The cache lookup is keyed by context, load scope, document and selected classes.
            DataManagerCacheSnapshot? cachedSnapshot = forceRefresh ? null
                : DataManagerCacheStore.Load(
                    context, scopeSettings.LoadScope, document, selectedClassNames.AsReadOnlySet());
            bool loadedFromCache = cachedSnapshot != null;
            double cacheSaveSeconds = 0;
            // For a scan this is the current time. A cache hit overwrites it with the snapshot's
            // time, so the title shows when the data was actually read.
            DateTimeOffset refreshedAt = DateTimeOffset.UtcNow;

            DataManagerResult loadedResult;
            if (cachedSnapshot != null)
            {
                loadedResult = DataManagerCacheStore.ToResult(context, cachedSnapshot);
                refreshedAt = cachedSnapshot.RefreshedAt;
                UpdateLoadProgress(new DataManagerLoadProgress(
                    "Loaded cached Data Manager data", 1, 1,
                    DataManagerCacheStore.FormatRefreshedAt(cachedSnapshot.RefreshedAt)));
            }
            else
            {
                loadedResult = await DataManagerScanner.LoadAsync(
                    context, scopeSettings.LoadScope, document, UpdateLoadProgress,
                    _loadCancellation.Token, selectedClassNames.AsReadOnlySet(),
                    operation.Scheduler.CheckpointAsync);
            }

            await PrepareRefreshStatusesAsync(loadedResult, scopeSettings, operation);
            UpdateLoadProgress(new DataManagerLoadProgress("Sorting loaded rows", 0, 0, ""));
            // Sorts on the thread pool. Rows are ordered by group key, then top-level expandable
            // rows first, then by ParentId or else RowId, so children follow their parent.
            // Expandable rows come before others last. Example: parent RowId 5 and child ParentId
            // 5 share key 5, and the parent leads because of the second key.
            orderedRows = await Task.Run(
                () => loadedResult.Rows
                    .OrderBy(static row => row.GroupSortKey, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(static row => row.CanExpand && !row.ParentId.HasValue)
                    .ThenBy(static row => row.ParentId ?? row.RowId)
                    .ThenByDescending(static row => row.CanExpand)
                    .ToList(),
                _loadCancellation.Token);
            // If this throws, the catch blocks report the error and nothing below is committed, so
            // the previous data stays shown.
            operation.ValidateContext();

            if (!loadedFromCache)
            {
                // A cache is saved only after a scan, and the elapsed time is reported in the
                // status text.
                var cacheSaveTimer = Stopwatch.StartNew();
                UpdateLoadProgress(new DataManagerLoadProgress("Saving cache in background", 0, 0, ""));
                await DataManagerCacheStore.SaveAsync(
                    context, scopeSettings.LoadScope, document, loadedResult,
                    refreshedAt, selectedClassNames.AsReadOnlySet(),
                    operation.Scheduler.CheckpointAsync, _loadCancellation.Token);
                cacheSaveSeconds = cacheSaveTimer.Elapsed.TotalSeconds;
            }
            await operation.Scheduler.CheckpointAsync(force: true);

            // From here the window's shared state is replaced. Pending edits are cleared and any
            // stashed session for the requested workspace is dropped, so a fresh load never
            // restores old edits.
            _currentContext = context;
            _currentResult = loadedResult;
            _lastDataRefresh = refreshedAt;
            _orderedRows = orderedRows;
            ClearSelectedObjectsFilter();
            UpdatePlantVisibilityButtons();
            _pendingChanges.Clear();
            _workspaceSessions.Remove(requestedWorkspace);
            // Once true, the finally block no longer restores the previous workspace key.
            committed = true;
            _loadedClassNames = new HashSet<string>(selectedClassNames, StringComparer.OrdinalIgnoreCase);
            _appliedClassNames = new HashSet<string>(selectedClassNames, StringComparer.OrdinalIgnoreCase);
            // A document path is recorded only in current-drawing mode; an empty string stands for
            // full-project loads.
            _loadedDocumentPath = scopeSettings.LoadScope == LoadScope.CurrentDrawing
                ? DocumentPath(document)
                : "";
            ZoomCheckBox.IsEnabled = true;
            ZoomFactorBox.Text = FormatZoomFactor(scopeSettings.ZoomFactor);
            UpdateZoomFactorVisibility();
            ShowSelectedObjectsButton.IsEnabled = true;
            UpdatePendingButtonState();

            SearchBox.Text = scopeSettings.SearchText ?? "";
            var preparationTimer = Stopwatch.StartNew();
            var preparationTimings = new List<string>();
            // Runs one preparation step and records it as e.g. "Building grid columns 0.123s" for
            // the trace line.
            void TimePreparation(string label, Action action)
            {
                var stepTimer = Stopwatch.StartNew();
                action();
                preparationTimings.Add($"{label} {stepTimer.Elapsed.TotalSeconds:0.000}s");
            }
            DataManagerViewSettings? selectedView = null;
            TimePreparation("Preparing view and field options", () => PrepareViewAndFieldOptions(scopeSettings));
            // Read only after PrepareViewAndFieldOptions has filled the combo, so the columns
            // match the view it selected.
            selectedView = ViewsCombo.SelectedItem as DataManagerViewSettings;
            TimePreparation("Building grid columns", () => RenderColumns(selectedView));
            TimePreparation("Filtering and rendering preview", ApplyFilters);
            preparationTimer.Stop();
            Trace.WriteLine(
                $"[GarmeVia DataManager] {context.DisplayName} preparation " +
                $"{preparationTimer.Elapsed.TotalSeconds:0.000}s - " +
                string.Join(", ", preparationTimings));

            HideSelectionOverlay();
            // The key is assigned only after rendering has succeeded.
            _activeWorkspaceKey = requestedWorkspace;
            PumpLoadProgressUi();
            // Only the first warning reaches the status text.
            string warnings = _currentResult.Warnings.Count == 0
                ? "" : " " + "Warning: " + _currentResult.Warnings[0];
            int editableFields = _currentResult.FieldSummaries.Values.Count(static f => f.EditableCount > 0);
            // A field with both locked and editable instances counts as editable only. Locked-only
            // needs at least one locked instance and zero editable ones.
            int lockedFields = _currentResult.FieldSummaries.Values.Count(static f => f.LockedCount > 0 && f.EditableCount == 0);
            string pending = " Grid edits stay pending until Accept applies them to their owning drawings.";
            string loadScope = scopeSettings.LoadScope == LoadScope.CurrentDrawing ? " Current drawing mode." : " Full project mode.";
            string cacheStatus = loadedFromCache ? " Loaded from cache." : " Refreshed from Plant.";
            string preview = GridPreviewStatusText();
            int duplicateTags = _currentResult.Rows.Count(r => r.HasDuplicateTag);
            // The duplicate note appears only in pipeline-groups mode.
            string duplicateNote = _pipelineGroupsOnly && duplicateTags > 0
                ? $" {duplicateTags:n0} pipeline group(s) span more than one drawing." : "";
            string preparationStatus = $" Prepared in {preparationTimer.Elapsed.TotalSeconds:0.0}s.";
            // cacheSaveSeconds stays 0 after a cache load, so no save note is shown.
            string cacheSaveStatus = cacheSaveSeconds <= 0 ? ""
                : $" Cache saved in {cacheSaveSeconds:0.0}s.";
            StatusText.Text = $"{context.DisplayName}: {_currentResult.Rows.Count:n0} row(s), {editableFields:n0} editable field(s), {lockedFields:n0} locked-only field(s).{loadScope}{pending}{cacheStatus}{duplicateNote} {preview}{preparationStatus}{cacheSaveStatus}{warnings}";
            SetWindowTitle(_lastDataRefresh);
            UpdateDataFreshnessState();
        }
        catch (OperationCanceledException ex)
        {
            // Separates cancellation through this load's own token from a cancellation raised
            // elsewhere; the latter shows the exception message.
            StatusText.Text = _loadCancellation?.IsCancellationRequested == true
                ? "Refresh cancelled. Previous data is still displayed."
                : "Refresh cancelled: " + ex.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Data Manager failed to load: " + ex.Message;
        }
        finally
        {
            // Runs on success, cancellation and failure alike: it resets progress, token, cursor
            // and flags.
            HideLoadProgress();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            Cursor = null;
            _loading = false;
            SetRefreshBusy(false);
            if (!committed)
                _activeWorkspaceKey = previousWorkspace;
            // Runs after _loading is cleared, so queued actions are free to start another load.
            FinishQueuedRefreshActions();
        }
    }

    /// <summary>
    /// Scope picker changes load the newly selected scope directly so users do not
    /// need a second Refresh click. Pending edits still block the switch.
    /// </summary>
    private async void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the load itself, minus the shutdown check.
        if (_loading || _lockingWeldNumbers || BlockLoadForPendingChanges())
            return;

        // Falls back to the loaded context's scope when the picker holds no context, for example
        // while its items are being replaced.
        ProjectScope? selectedScope = (ScopeCombo.SelectedItem as ProjectPartContext)?.Scope
            ?? _currentContext?.Scope;
        if (selectedScope is { } scope)
        {
            DataManagerWorkspaceKey? activeWorkspace = _activeWorkspaceKey;
            DataManagerWorkspaceKey selectedWorkspace = CreateWorkspaceKey(
                scope, CurrentLoadScope(), ActiveDocument());
            // The displayed workspace is stashed only when the selection points at a different
            // workspace.
            if (activeWorkspace != selectedWorkspace)
                StashActiveWorkspace(null);
        }

        try
        {
            // Setting _loading first makes the ItemsSource and SelectedItem assignments below
            // re-enter this handler and return at the guard.
            _loading = true;
            StatusText.Text = "Reconnecting to the Plant project...";
            ShowLoadProgress("Reconnecting to the Plant project...");
            IReadOnlyList<ProjectPartContext> contexts = DataManagerScanner.GetAvailableContexts(
                _pipelineGroupsOnly);
            // Piping-pipeline-groups mode keeps only that single scope.
            if (_pipingPipelineGroupsOnly)
                contexts = contexts.Where(static context =>
                    context.Scope == ProjectScope.PipingPipelineGroups).ToList();
            // Returns without loading; the finally block still clears the flag and the progress
            // display.
            if (contexts.Count == 0)
            {
                StatusText.Text = "No active Plant 3D project was found.";
                return;
            }

            // Stashed sessions are remapped onto the new contexts before the list is replaced.
            _workspaceSessions.RemapContexts(contexts);
            _contexts = contexts;
            ScopeCombo.ItemsSource = _contexts;
            // Reselects the earlier scope if it is still available, otherwise the first context.
            ScopeCombo.SelectedItem = selectedScope is not { } selected
                ? _contexts[0]
                : _contexts.FirstOrDefault(context => context.Scope == selected)
                    ?? _contexts[0];
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not reconnect to the Plant project: " + ex.Message;
            // Returning here skips the forced load below.
            return;
        }
        finally
        {
            HideLoadProgress();
            _loading = false;
        }

        // Runs after the finally block has cleared _loading, so the load's guard lets it through.
        await LoadSelectedScopeAsync(forceRefresh: true);
    }
}
