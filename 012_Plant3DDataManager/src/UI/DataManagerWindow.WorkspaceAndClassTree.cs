/*
 * Keeps in-memory snapshots of loaded grid views, keyed by scope, load scope and document, so
 * switching back can reinstall a view without reloading it, and drives the class tree used to pick
 * which classes are shown. StashActiveWorkspace copies the active view's rows, sets, columns,
 * search text and scroll position into _workspaceSessions. TryRestoreWorkspace and its
 * active-document wrapper first stash the current view, then take the requested snapshot out of
 * the store and hand it to RestoreWorkspace. A running load or pending cell change blocks both
 * stashing and restoring, and a committed write drops every snapshot of the touched part
 * databases. The remaining methods show load progress, set busy state during background refresh,
 * run queued actions after a load ends, and rebuild the filtered class tree from _classTreeRoot
 * and _selectedClassNames.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using AcadDb = Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Data.Sqlite;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using WinDataGrid = System.Windows.Controls.DataGrid;
using DataManagerClassTreeNode = Plant3DDataValidator.Models.ValidationClassTreeNode;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow
{
    /// <summary>
    /// Saves the active view as a session unless it is excluded by except or cannot be captured
    /// consistently. The active key is cleared before any check, so after this call no view counts
    /// as active even when nothing was stored.
    /// </summary>
    void StashActiveWorkspace(DataManagerWorkspaceKey? except = null)
    {
        if (_activeWorkspaceKey is not { } activeKey)
        {
            return;
        }

        _activeWorkspaceKey = null;
        // Skipped cases: no context, the excluded key, a load in progress, unsaved cell changes,
        // or a context that IsKnownContext rejects. Snapshotting with pending edits would let a
        // later restore show values that were never written.
        if (_currentContext is null ||
            activeKey == except ||
            _loading ||
            _pendingChanges.Count > 0 ||
            !IsKnownContext(_currentContext))
        {
            return;
        }

        try
        {
            // Discards any in-progress cell edit so the snapshot holds committed row values only.
            RowsGrid.CancelEdit();
        }
        catch
        {
            // Navigation must continue even if the grid is not editing.
        }

        var scrollViewer = FindVisualChild<ScrollViewer>(RowsGrid);
        var currentCell = RowsGrid.CurrentCell;
        var columns = RowsGrid.Columns.ToList();
        // Class-name and column sets are copied into new case-insensitive sets, so later edits to
        // the live sets do not change the snapshot. The result, row lists, tree root, field
        // objects and column objects are stored as references and handed back on restore.
        _workspaceSessions.Put(new DataManagerWorkspaceSession
        {
            Key = activeKey,
            Context = _currentContext,
            Result = _currentResult,
            OrderedRows = _orderedRows,
            FilteredRows = _filteredRows,
            LoadedClassNames = new HashSet<string>(_loadedClassNames, StringComparer.OrdinalIgnoreCase),
            AppliedClassNames = new HashSet<string>(_appliedClassNames, StringComparer.OrdinalIgnoreCase),
            SelectedClassNames = new HashSet<string>(_selectedClassNames, StringComparer.OrdinalIgnoreCase),
            ClassTreeRoot = _classTreeRoot,
            HiddenDefaultColumns = new HashSet<string>(_hiddenDefaultColumns, StringComparer.OrdinalIgnoreCase),
            Fields = _fields.ToList(),
            CheckedFields = _fields.Where(field => field.IsChecked).Select(field => field.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase),
            Columns = columns,
            ColumnFields = new Dictionary<DataGridColumn, string>(_columnFields),
            ColumnDisplayIndexes = columns.ToDictionary(column => column, column => column.DisplayIndex),
            SearchText = SearchBox.Text ?? "",
            SelectedObjectsFilterActive = _selectedObjectsFilterActive,
            SelectedObjectFilterRowIds = new HashSet<int>(_selectedObjectFilterRowIds),
            LastSelectionFilterResult = _lastSelectionFilterResult,
            LastDataRefresh = _lastDataRefresh,
            VerticalOffset = scrollViewer?.VerticalOffset ?? 0,
            HorizontalOffset = scrollViewer?.HorizontalOffset ?? 0,
            CurrentItem = currentCell.IsValid ? currentCell.Item : null,
            CurrentColumn = currentCell.IsValid ? currentCell.Column : null,
        });
    }

    /// <summary>
    /// Returns true only when a stored or currently active session for the requested key and
    /// context was installed. False means the caller must load the data the normal way.
    /// </summary>
    bool TryRestoreWorkspace(
        ProjectPartContext target,
        DataManagerLoadScope loadScope,
        Document? document)
    {
        // Unlike stashing, restoring is also refused while weld numbers are being locked.
        if (_loading ||
            _lockingWeldNumbers ||
            _pendingChanges.Count > 0 ||
            !IsKnownContext(target))
        {
            return false;
        }

        var requestedKey = CreateWorkspaceKey(target.Scope, loadScope, document);
        // The target counts as available either when it is already the active view or when the
        // store holds a matching session. In the first case the stash below puts it into the store
        // and TryTake takes it straight back out.
        if (!(_activeWorkspaceKey == requestedKey && Equals(_currentContext, target)) &&
            !_workspaceSessions.Contains(requestedKey, target))
        {
            return false;
        }

        // Stashing first keeps the view being left restorable later. It also clears the active key
        // before the session is taken.
        StashActiveWorkspace();
        if (!_workspaceSessions.TryTake(requestedKey, target, out var session) ||
            session is null)
        {
            return false;
        }

        if (!Equals(ScopeCombo.SelectedItem, target))
        {
            // Raising _loading while changing the combo keeps its selection handlers from starting
            // a normal load for the new scope.
            _loading = true;
            try
            {
                ScopeCombo.SelectedItem = target;
            }
            finally
            {
                _loading = false;
            }
        }

        return RestoreWorkspace(session);
    }

    /// <summary>
    /// Restores the current-drawing session of the active document. When the document maps to no
    /// context, it falls back to the current context.
    /// </summary>
    bool TryRestoreWorkspaceForActiveDocument(Document? activeDocument)
    {
        if (_currentContext is null || _pendingChanges.Count > 0)
        {
            return false;
        }

        var target = ResolveActiveDocumentContext(activeDocument) ?? _currentContext;
        var requestedKey = CreateWorkspaceKey(
            target.Scope,
            DataManagerLoadScope.CurrentDrawing,
            activeDocument);
        // The same availability check as TryRestoreWorkspace is made here, before
        // SaveScopeSettings, so settings are written only when a restore is possible.
        // TryRestoreWorkspace can still refuse because of _loading or a weld lock.
        if (!(_activeWorkspaceKey == requestedKey && Equals(_currentContext, target)) &&
            !_workspaceSessions.Contains(requestedKey, target))
        {
            return false;
        }

        SaveScopeSettings();
        return TryRestoreWorkspace(
            target,
            DataManagerLoadScope.CurrentDrawing,
            activeDocument);
    }

    /// <summary>
    /// Installs a taken session as the live view. On any exception it logs, clears the active key
    /// and returns false, so the caller falls back to a normal load.
    /// </summary>
    bool RestoreWorkspace(DataManagerWorkspaceSession session)
    {
        var context = session.Context;
        var scopeSettings = _settings.For(context.Scope);
        // Handlers that test _loading, such as ClassTreeNode_CheckedChanged, ignore the control
        // changes made while the session is installed.
        _loading = true;
        try
        {
            // Install the session's completely loaded state as one unit. This
            // deliberately avoids RefreshAsync/Dispatcher.Invoke: cached 3D rows
            // remain cached-only, exactly as when Data Manager is first opened.
            _currentContext = context;
            SelectLoadScope(session.Key.LoadScope);
            SelectPreviewRowLimit(scopeSettings.PreviewRowLimit);
            _currentResult = session.Result;
            _orderedRows = session.OrderedRows;
            _filteredRows = session.FilteredRows;
            _loadedClassNames = session.LoadedClassNames;
            _appliedClassNames = session.AppliedClassNames;
            _selectedClassNames = session.SelectedClassNames;
            _classTreeRoot = session.ClassTreeRoot;
            _hiddenDefaultColumns = session.HiddenDefaultColumns;
            _selectedObjectsFilterActive = session.SelectedObjectsFilterActive;
            _selectedObjectFilterRowIds = session.SelectedObjectFilterRowIds;
            _lastSelectionFilterResult = session.LastSelectionFilterResult;
            _lastDataRefresh = session.LastDataRefresh;
            _loadedDocumentPath = session.Key.DocumentPath;
            // The selection anchor and last zoom key belong to the previous view and are reset.
            // RestoreCurrentCell may set the zoom key again.
            _selectionAnchor = null;
            _lastZoomSelectionKey = "";

            LoadViewOptions(scopeSettings);
            _fields.Clear();
            foreach (var field in session.Fields)
            {
                // Check state is reapplied from CheckedFields because the same field objects may
                // have been toggled while another view was active.
                field.IsChecked = session.CheckedFields.Contains(field.Name);
                _fields.Add(field);
            }

            // Cached restore must not create residual rows in memory or on the
            // screen. Release the previous view's columns first, then
            // materialize only the selected session's immutable column objects.
            RowsGrid.ItemsSource = null;
            // Column objects are reused from the snapshot, and _columnFields is rebuilt only for
            // columns that had a field mapping.
            RowsGrid.Columns.Clear();
            _columnFields.Clear();
            foreach (var column in session.Columns)
            {
                RowsGrid.Columns.Add(column);
                if (session.ColumnFields.TryGetValue(column, out var field))
                {
                    _columnFields[column] = field;
                }
            }

            // Indexes are applied in ascending saved order so each assignment lands in its final
            // slot. For example, columns saved at 2, 0 and 1 are set in the order 0, 1, 2. The
            // clamp keeps a stale index within 0 to Count-1; the loop runs only for columns
            // present in the grid, so Count is at least 1.
            foreach (var displayOrder in session.ColumnDisplayIndexes
                         .Where(pair => RowsGrid.Columns.Contains(pair.Key))
                         .OrderBy(pair => pair.Value))
            {
                var displayIndex = Math.Clamp(
                    displayOrder.Value,
                    0,
                    RowsGrid.Columns.Count - 1);
                try
                {
                    displayOrder.Key.DisplayIndex = displayIndex;
                }
                catch
                {
                    // A safe column may reject reorder adjustments; its restored
                    // snapshot column remains visible and functional.
                }
            }

            SearchBox.Text = session.SearchText;
            ZoomFactorBox.Text = FormatZoomFactor(scopeSettings.ZoomFactor);
            // Filters and the row preview are rebuilt from the restored rows and search text
            // rather than taken from the snapshot.
            ApplyOptionFilters();
            ApplyGridPreview();
            RestoreCurrentCell(session);
        }
        catch (Exception ex)
        {
            Trace.WriteLine(
                $"[GarmeVia DataManager] Could not restore {context.DisplayName} from memory: {ex.Message}");
            _activeWorkspaceKey = null;
            return false;
        }
        finally
        {
            _loading = false;
        }

        // A restored view is intentionally as interactive as a disk cache hit.
        // Do not reconstruct node models or bind row checkboxes for the entire
        // result.
        _searchDebounceTimer.Stop();
        UpdateSearchPlaceholder();
        _activeWorkspaceKey = session.Key;
        ZoomCheckBox.IsEnabled = true;
        UpdateZoomFactorVisibility();
        UpdateSelectedObjectsResetButton();
        UpdatePendingButtonState();
        // An empty applied set, or applied classes that were never loaded, leave the grid unusable
        // as shown, so an overlay asks for a load instead of a status line.
        if (_appliedClassNames.Count == 0 || !_appliedClassNames.IsSubsetOf(_loadedClassNames))
        {
            ShowSelectionOverlay("The applied view includes classes that are not loaded. Load the selected data to update the grid.");
        }
        else
        {
            HideSelectionOverlay();
            var refreshText = _lastDataRefresh is { } refreshedAt
                ? $" (refreshed {DataManagerCacheStore.FormatRefreshedAt(refreshedAt)})"
                : "";
            // The note is added only when the tree selection differs from the classes the view was
            // applied with.
            var classChanges = _appliedClassNames.SetEquals(_selectedClassNames)
                ? ""
                : " The class selection differs from the loaded data. Click Save View to apply it, or Refresh Data to reload it from Plant.";
            StatusText.Text = $"{context.DisplayName}: restored from memory{refreshText}. {GridPreviewStatusText()}{classChanges}";
        }

        UpdateOpenOtherDrawingsButtonState();
        SetWindowTitle(_lastDataRefresh);
        UpdateDataFreshnessState();
        SaveScopeSettings();

        var restoredKey = session.Key;
        var verticalOffset = session.VerticalOffset;
        var horizontalOffset = session.HorizontalOffset;
        // Scroll offsets are applied after layout at Loaded priority, because before that the grid
        // has no scroll extent. A zero offset needs no deferred call. The session key is passed
        // along with the offsets.
        if (verticalOffset > 0 || horizontalOffset > 0)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyScrollOffsets(
                    restoredKey,
                    verticalOffset,
                    horizontalOffset)),
                DispatcherPriority.Loaded);
        }

        return true;
    }

    /// <summary>
    /// Puts the cursor back on the saved cell only if both its row and its column are still in the
    /// grid. Otherwise the restored view keeps no current cell.
    /// </summary>
    void RestoreCurrentCell(DataManagerWorkspaceSession session)
    {
        if (session.CurrentItem is not DataManagerRow row ||
            session.CurrentColumn is not { } column ||
            !RowsGrid.Columns.Contains(column) ||
            !RowsGrid.Items.Contains(row))
        {
            return;
        }

        try
        {
            var cell = new DataGridCellInfo(row, column);
            RowsGrid.CurrentCell = cell;
            RowsGrid.SelectedCells.Clear();
            RowsGrid.SelectedCells.Add(cell);
            // Records the restored cell in the same PartKey:RowId form that RestoreWorkspace reset
            // to empty.
            _lastZoomSelectionKey = $"{row.Context.PartKey}:{row.RowId}";
        }
        catch
        {
            // The row data and view still restore if the grid rejects the
            // cached cursor reference after a schema change.
        }
    }

    /// <summary>
    /// Drops every session whose context shares a part key with any written row, compared
    /// case-insensitively. The active key is cleared as well, so the view just written is not
    /// stashed with rows from before the write.
    /// </summary>
    void InvalidateWorkspaceSessionsAfterWrite(IEnumerable<DataManagerCellChange> changes)
    {
        // A committed write may span several part databases. Invalidate those
        // memory-only sessions as one group so no stale reference remains after
        // the user saves or discards.
        var partKeys = changes
            .Select(change => change.Row.Context.PartKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _workspaceSessions.RemoveWhere(session =>
            partKeys.Contains(session.Context.PartKey));
        _activeWorkspaceKey = null;
    }

    /// <summary>
    /// Closing is refused outright while weld numbers are locked. During a load, closing turns into
    /// a cancel request, and FinishQueuedRefreshActions later raises CloseRequested through
    /// _closeAfterLoadCancel.
    /// </summary>
    void RequestCloseOrCancelLoad()
    {
        if (_lockingWeldNumbers)
        {
            StatusText.Text = "Please wait while weld numbers are being locked.";
            return;
        }

        if (_loading)
        {
            _closeAfterLoadCancel = true;
            StatusText.Text = "Cancelling Data Manager load...";
            LoadProgressText.Text = "Cancelling...";
            LoadProgressDetails.Visibility = Visibility.Visible;
            LoadProgressPercentText.Text = "";
            LoadProgressBar.Visibility = Visibility.Visible;
            LoadProgressBar.IsIndeterminate = true;
            _loadCancellation?.Cancel();
            // Pumps the dispatcher so the cancelling text is drawn before control returns to the
            // load loop.
            PumpLoadProgressUi();
            return;
        }

        SaveScopeSettings();
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Disables the toolbar, data area and pending-actions bar during background refresh, leaving
    /// only the cancel button visible. It also sets the flag that makes PumpLoadProgressUi return
    /// without pumping.
    /// </summary>
    void SetRefreshBusy(bool busy)
    {
        _backgroundRefreshing = busy;
        ToolbarHost.IsEnabled = !busy;
        DataArea.IsEnabled = !busy;
        PendingActionsBar.IsEnabled = !busy;
        CancelRefreshButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            // Stops the debounce timer so a queued search cannot re-filter rows while the refresh
            // replaces them.
            _searchDebounceTimer.Stop();
            try
            {
                RowsGrid.CancelEdit();
            }
            catch
            {
                // No in-progress edit is expected while background IO is active.
            }
        }
        UpdateQuickIsoButtonState();
    }

    void CancelRefresh_Click(object sender, RoutedEventArgs e)
    {
        _loadCancellation?.Cancel();
        StatusText.Text = "Cancelling refresh...";
    }

    /// <summary>
    /// Runs work deferred until a load or refresh ends, unless the window is shutting down. A
    /// queued active-document refresh runs at ApplicationIdle. A deferred close runs at Background
    /// priority, after the remaining UI updates.
    /// </summary>
    void FinishQueuedRefreshActions()
    {
        if (_shutdown)
        {
            return;
        }

        if (_activeDocumentRefreshQueued)
        {
            _ = Dispatcher.BeginInvoke(new Action(RefreshForActiveDocumentIfNeeded), DispatcherPriority.ApplicationIdle);
        }

        if (_closeAfterLoadCancel)
        {
            // The flag is cleared before dispatching, so a second call cannot schedule a second
            // close.
            _closeAfterLoadCancel = false;
            _ = Dispatcher.BeginInvoke(new Action(() => CloseRequested?.Invoke()), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Computes the extra status columns on freshly loaded rows, but only those the active view
    /// shows. The hidden set comes from the view named by settings.ActiveView, or from the scope
    /// settings when no such view is in the combo.
    /// </summary>
    async Task PrepareRefreshStatusesAsync(DataManagerResult result, ScopeSettings settings, DataManagerRefreshOperation operation)
    {
        await operation.Scheduler.CheckpointAsync(true);
        var selectedView = (ViewsCombo.ItemsSource as IEnumerable<DataManagerViewSettings>)?
            .FirstOrDefault(item => string.Equals(item.Name, settings.ActiveView, StringComparison.OrdinalIgnoreCase));
        var hidden = LoadHiddenDefaultColumns(
            selectedView?.HiddenDefaultColumns ?? settings.HiddenDefaultColumns,
            selectedView?.Columns ?? settings.Columns);
        // Weld and ISO statuses apply only in piping pipeline-groups mode. The ISO pass runs when
        // at least one of its six status columns is visible.
        if (_pipingPipelineGroupsOnly && !hidden.Contains("$WeldStatus"))
        {
            UpdateLoadProgress(new DataManagerLoadProgress("Checking weld status", 0, 0, ""));
            await ApplyPipelineWeldNumberStatusesAsync(result.Rows, operation.Scheduler.CheckpointAsync);
        }
        if (_pipingPipelineGroupsOnly && new[]
            {
                "$IsoLocationPointStatus",
                "$IsoFloorSymbolStatus",
                "$IsoArrowStatus",
                "$IsoInsulationStatus",
                "$IsoBreakPointStatus",
                "$OpenEndCommentStatus",
            }.Any(key => !hidden.Contains(key)))
        {
            UpdateLoadProgress(new DataManagerLoadProgress("Checking ISO status", 0, 0, ""));
            await ApplyPipelineIsoStatusesAsync(result.Rows, operation.Scheduler.CheckpointAsync);
        }
        // Duplicate tags are applied one row at a time, awaiting the scheduler's checkpoint before
        // each row instead of running one pass over all rows.
        if (_pipelineGroupsOnly && !hidden.Contains("$Duplicate"))
        {
            foreach (var row in result.Rows)
            {
                await operation.Scheduler.CheckpointAsync();
                ApplyDuplicateTagStatuses(new[] { row });
            }
        }
        // ValidateContext is the last step, after all awaited work has finished.
        operation.ValidateContext();
    }

    void ShowLoadProgress(string message)
    {
        LoadProgressBar.Visibility = Visibility.Visible;
        LoadProgressDetails.Visibility = Visibility.Visible;
        LoadProgressBar.IsIndeterminate = true;
        LoadProgressBar.Value = 0;
        LoadProgressText.Text = message;
        LoadProgressPercentText.Text = "";
        PumpLoadProgressUi();
    }

    void HideLoadProgress()
    {
        LoadProgressBar.IsIndeterminate = false;
        LoadProgressBar.Value = 0;
        LoadProgressBar.Visibility = Visibility.Collapsed;
        LoadProgressDetails.Visibility = Visibility.Collapsed;
        LoadProgressText.Text = "";
        LoadProgressPercentText.Text = "";
    }

    /// <summary>
    /// Shows a phase with optional count, percent and detail, and mirrors the same text into the
    /// status bar. Example: Current 25 and Total 200 give the text "phase 25/200" and 25*100/200 =
    /// 12.5, which Math.Round rounds to even, so "12%" is shown.
    /// </summary>
    void UpdateLoadProgress(DataManagerLoadProgress progress)
    {
        LoadProgressBar.Visibility = Visibility.Visible;
        LoadProgressDetails.Visibility = Visibility.Visible;
        LoadProgressBar.IsIndeterminate = progress.IsIndeterminate;
        if (!progress.IsIndeterminate)
        {
            // Maximum is at least 1, so a zero Total still gives a valid bar range and never
            // divides by zero in the percent below.
            LoadProgressBar.Maximum = Math.Max(1, progress.Total);
            LoadProgressBar.Value = Math.Clamp(progress.Current, 0, progress.Total);
        }

        var progressValue = progress.IsIndeterminate ? "" : $" {progress.Current:n0}/{progress.Total:n0}";
        var detail = string.IsNullOrWhiteSpace(progress.Detail) ? "" : $" - {progress.Detail}";
        LoadProgressText.Text = $"{progress.Phase}{progressValue}{detail}";
        LoadProgressPercentText.Text = progress.IsIndeterminate
            ? ""
            : $"{(int)Math.Round(progress.Current * 100d / Math.Max(1, progress.Total)):n0}%";
        StatusText.Text = LoadProgressText.Text;
        PumpLoadProgressUi();
    }

    /// <summary>
    /// Pumps the dispatcher from a synchronous load phase.
    /// </summary>
    void PumpLoadProgressUi()
    {
        // This method is only called from the UI thread. Background refresh
        // writes already occur through header-specific dispatcher callbacks,
        // while a dialog/modal progress phase preserves its manual UI pumping.
        if (_backgroundRefreshing)
        {
            return;
        }

        // Invoking an empty action at Background priority from the UI thread makes the dispatcher
        // first run queued work of higher priority, such as layout and rendering, so the progress
        // text appears before the load continues.
        Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Rebuilds the class tree model from the current context and all loaded rows, then refreshes
    /// the displayed tree. Without a context it leaves both unchanged.
    /// </summary>
    void LoadClassTreeOptions(ScopeSettings scopeSettings)
    {
        if (_currentContext is null)
        {
            return;
        }

        _classTreeRoot = DataManagerClassTreeBuilder.Build(_currentContext, _currentResult.Rows, true);
        RebuildClassTree();
    }

    /// <summary>
    /// Rebuilds the bound tree items from _classTreeRoot through the text filter. When nothing
    /// matches, the tree is left empty.
    /// </summary>
    void RebuildClassTree()
    {
        _classTreeItems.Clear();
        if (_classTreeRoot is null)
        {
            return;
        }

        var filter = ClassTreeFilterBox.Text?.Trim() ?? "";
        var treeRootItem = CloneClassTree(_classTreeRoot, filter);
        if (treeRootItem is null)
        {
            return;
        }

        // Check states are restored from _selectedClassNames while change handling is suppressed
        // and before handlers are attached. Restoring a tree therefore never writes back into the
        // selection or shows the pending-selection message.
        _suppressClassTreeChanges = true;
        treeRootItem.Restore(_selectedClassNames);
        _suppressClassTreeChanges = false;
        AssignClassTreeHandlers(treeRootItem);
        _classTreeItems.Add(treeRootItem);
    }

    /// <summary>
    /// Copies a node and returns null when neither it nor any descendant matches the filter.
    /// Example with filter "pipe": a matching "Piping" node keeps its own class names and shows
    /// only matching children. A non-matching parent whose only matching child is "Pipe" is kept,
    /// with that child's class names.
    /// </summary>
    DataManagerClassTreeNode? CloneClassTree(DataManagerClassTreeNode source, string filter)
    {
        var hasFilter = !string.IsNullOrWhiteSpace(filter);
        var matchesThisNode = !hasFilter || Contains(source.Name, filter) || Contains(source.Label, filter);
        var clonedNode = new DataManagerClassTreeNode
        {
            Name = source.Name,
            Label = source.Label,
            Count = source.Count,
            IsExpanded = hasFilter || source.IsExpanded,
        };
        if (!hasFilter)
        {
            foreach (var className in source.ClassNames)
            {
                clonedNode.ClassNames.Add(className);
            }
        }
        else if (matchesThisNode)
        {
            // A matching parent stands for its complete subtree, including
            // class leaves that do not repeat the user's filter text.
            foreach (var className in source.ClassNames)
            {
                clonedNode.ClassNames.Add(className);
            }
        }

        foreach (var child in source.Children)
        {
            var childNode = CloneClassTree(child, filter);
            if (childNode is null)
            {
                continue;
            }
            // Child class names are merged only while filtering. Unfiltered, each node already
            // carries its own class names from the source.
            clonedNode.AddChild(childNode);
            if (hasFilter)
            {
                foreach (var className in childNode.ClassNames)
                {
                    // A parent display count includes every class represented
                    // by its visible children.
                    clonedNode.ClassNames.Add(className);
                }
            }
        }

        // A node survives when it matches or when at least one child survived.
        return matchesThisNode || clonedNode.Children.Count > 0 ? clonedNode : null;
    }

    /// <summary>
    /// Handlers are attached to the displayed clones, which are rebuilt on every filter change.
    /// </summary>
    void AssignClassTreeHandlers(DataManagerClassTreeNode node)
    {
        node.CheckedChanged = ClassTreeNode_CheckedChanged;
        foreach (var child in node.Children)
        {
            AssignClassTreeHandlers(child);
        }
    }

    void ClassTreeNode_CheckedChanged(DataManagerClassTreeNode node, bool? isChecked)
    {
        // An indeterminate state only reflects mixed children and is ignored. Changes during
        // restore or load are ignored too.
        if (_suppressClassTreeChanges || _loading || isChecked is null)
        {
            return;
        }

        // A parent represents the complete folder; leaf nodes stay populated
        // even if loading was narrowed by another view's legacy top-level set.
        foreach (var className in node.ClassNames)
        {
            // Checking adds all of the node's class names to the selection and unchecking removes
            // them. The grid only changes once the view is saved or data is refreshed.
            if (isChecked.Value)
            {
                _selectedClassNames.Add(className);
            }
            else
            {
                _selectedClassNames.Remove(className);
            }
        }

        ShowPendingClassSelection("The class selection changed. Click Save View to apply it to the current view, or Refresh Data to reload it from Plant.");
    }

    void ClassTreeCheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not CheckBox { DataContext: DataManagerClassTreeNode node })
        {
            return;
        }

        // Mirror the grid's row-selector toggle and suppress DataGrid's focus
        // handling. The binding updates selection and every descendant.
        node.IsChecked = !(node.IsChecked ?? false);
        e.Handled = true;
    }

    void ClassTreeCheckBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Space toggles. Other keys keep their normal handling.
        if (e.Key != Key.Space ||
            sender is not CheckBox { DataContext: DataManagerClassTreeNode node })
        {
            return;
        }

        // CheckBox.Checked receives Space directly. Fully apply and mark the
        // key handled in preview so DataGrid cannot also toggle row selection.
        node.IsChecked = !(node.IsChecked ?? false);
        e.Handled = true;
    }

    /// <summary>
    /// Sets the class selection from stored hidden lists, then rebuilds the tree. In piping
    /// pipeline-groups mode the hidden lists are ignored and every available class is selected.
    /// </summary>
    void RestoreClassTreeSelection(IEnumerable<string> hiddenClasses, IEnumerable<string> hiddenFamilies)
    {
        if (_pipingPipelineGroupsOnly)
        {
            // Piping equipment belongs under the Equipment header but has its own
            // distinct class name. Restore/select that complete piping universe.
            _selectedClassNames = AvailableClassNames();
            RebuildClassTree();
            return;
        }

        // Starts from every loaded class and removes the hidden ones. Names that are not loaded
        // are removed with no effect.
        _selectedClassNames = _currentResult.Classes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var hiddenClass in hiddenClasses)
        {
            _selectedClassNames.Remove(hiddenClass);
        }

        // Families are a pre-tree filter. Convert any stored family hide entry
        // into the distinct classes it currently annotates.
        var legacyHiddenFamilies = hiddenFamilies.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (legacyHiddenFamilies.Count > 0)
        {
            // A class is deselected when any loaded row of that class belongs to a hidden family.
            // For example, hiding family F removes class C when even one C row is in F, even if
            // other C rows are not.
            foreach (var className in _currentResult.Rows
                .Where(r => legacyHiddenFamilies.Contains(r.FamilyName))
                .Select(r => r.ClassName)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                _selectedClassNames.Remove(className);
            }
        }

        RebuildClassTree();
    }
}
