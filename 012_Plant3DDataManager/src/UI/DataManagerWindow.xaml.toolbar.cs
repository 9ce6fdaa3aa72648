/*
 * Handles the toolbar, search box and refresh actions of the Data Manager window. It resolves a
 * saved view's class selection and orders result rows. It wires option and search filters and
 * forwards Plant visibility commands to the active drawing. It runs full or per-class refreshes.
 * The handlers share window state: `_loading` blocks re-entry, `_currentContext` and
 * `_currentResult` hold the loaded data, and `_loadCancellation` lives for exactly one refresh.
 * Each refresh loads, caches and prepares statuses before it swaps `_currentResult`. It then
 * rebuilds the class tree, the field options, the grid columns, the layout and the filters, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Debug = System.Diagnostics.Debug;
using Plant3DToolkit;
using Plant3DToolkit.UI;
using View = Plant3DDataManager.Core.DataManagerViewSettings;
using ScopeSettings = Plant3DDataManager.Core.ScopeSettings;

using WindowsPath = System.IO.Path;
using DataManagerClassTreeNode = Plant3DDataValidator.Models.ValidationClassTreeNode;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    /// <summary>
    /// Picks the class set a view selects, in three cases. Pipeline-groups-only mode ignores the
    /// view and returns every available class. Version 2 and later views store a positive list, so
    /// it keeps the listed names that are still available. Older views store what was hidden, so it
    /// starts from all available classes and removes hidden classes and hidden families. Example:
    /// with available {A,B,C}, a version 1 view hiding {B} gives {A,C}, and a version 2 view
    /// selecting {A,D} gives {A}.
    /// </summary>
    private HashSet<string> ResolveViewSelectedClasses(View view)
    {
        var available = AvailableClassNames();
        if (_pipingPipelineGroupsOnly)
        {
            return available;
        }

        if (view.Version >= 2)
        {
            return view.SelectedClasses
                .Where(available.Contains)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var selected = new HashSet<string>(available, StringComparer.OrdinalIgnoreCase);
        selected.ExceptWith(view.HiddenClasses);
        // Family pruning needs the class tree; without a tree, hidden families are ignored and
        // only hidden class names are removed.
        if (_classTreeRoot is not null && view.HiddenFamilies.Count > 0)
        {
            var hiddenFamilies = view.HiddenFamilies.ToHashSet(StringComparer.OrdinalIgnoreCase);
            RemoveHiddenFamilyClasses(_classTreeRoot, hiddenFamilies.AsReadOnlySet(), selected);
        }

        return selected;
    }

    /// <summary>
    /// Walks the class tree depth first, starting at the node passed in. A node matches when either
    /// its Name or its DisplayName is in the hidden set. A matching node's ClassNames are removed
    /// from the selection, and its children are not visited.
    /// </summary>
    private static void RemoveHiddenFamilyClasses(
        DataManagerClassTreeNode node,
        IReadOnlySet<string> hiddenFamilies,
        HashSet<string> selectedClasses)
    {
        if (hiddenFamilies.Contains(node.Name) || hiddenFamilies.Contains(node.DisplayName))
        {
            selectedClasses.ExceptWith(node.ClassNames);
            return;
        }

        foreach (var child in node.Children)
        {
            RemoveHiddenFamilyClasses(child, hiddenFamilies, selectedClasses);
        }
    }

    private void RebuildOrderedRows()
    {
        _orderedRows = OrderRows(_currentResult);
    }

    /// <summary>
    /// Returns a new list sorted case-insensitively by drawing, then family, then tag; result.Rows
    /// itself is not reordered. The refresh handlers run it on the thread pool because the row
    /// count can be large.
    /// </summary>
    private static List<DataManagerRow> OrderRows(DataManagerResult result)
    {
        return result.Rows
            .OrderBy(
                row => row.DrawingName,
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(
                row => row.FamilyName,
                StringComparer.OrdinalIgnoreCase)
            .ThenBy(
                row => row.DisplayTag,
                StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds the hidden-class list saved with a view. Previously hidden names that are absent from
    /// the current result are kept, so classes that are not loaded now stay hidden later. Every
    /// current class that is not selected is then added. Example: previous {X,B}, current {A,B,C},
    /// selected {A}. X is kept, B is dropped and re-added, C is added, and the sorted result is B,
    /// C, X.
    /// </summary>
    private IEnumerable<string> CaptureHiddenClasses(
        IEnumerable<string>? previousHiddenClasses = null,
        IReadOnlySet<string>? selectedClassNames = null)
    {
        selectedClassNames ??= _selectedClassNames.AsReadOnlySet();
        var currentClassNames = _currentResult.Classes.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hidden = (previousHiddenClasses ?? [])
            .Where(name => !currentClassNames.Contains(name))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var className in currentClassNames.Where(name => !selectedClassNames.Contains(name)))
        {
            hidden.Add(className);
        }

        return hidden.OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Refreshes the field list and rebuilds the class tree. It then installs the filter on the
    /// `_fields` view. The filter lambda reads FieldFilterBox.Text on every evaluation, so
    /// FieldFilterBox_TextChanged only needs to call Refresh.
    /// </summary>
    private void ApplyOptionFilters()
    {
        CollectionViewSource.GetDefaultView(FieldList.ItemsSource)?.Refresh();
        RebuildClassTree();
        var view = CollectionViewSource.GetDefaultView(_fields);
        if (view is not null)
        {
            view.Filter = item => MatchesOptionFilter(
                item,
                FieldFilterBox.Text);
            view.Refresh();
        }
    }

    /// <summary>
    /// Items that are not CheckOption are always hidden. A blank or whitespace filter shows every
    /// option. Otherwise the trimmed text must be contained in the option's Name or its Label.
    /// </summary>
    private static bool MatchesOptionFilter(object item, string filter)
    {
        if (item is not CheckOption option)
        {
            return false;
        }

        var text = filter?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(text)
               || Contains(option.Name, text)
               || Contains(option.Label, text);
    }

    /// <summary>
    /// A load-scope change is ignored while a load runs or when no context is set. When pending
    /// changes block the load, the combo is put back to the saved scope. Otherwise the new scope is
    /// saved and a stored workspace is restored if one exists; failing that, the user is asked to
    /// review classes and load.
    /// </summary>
    private void LoadScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        if (BlockLoadForPendingChanges())
        {
            // `_loading` is set around the programmatic reselect so the SelectionChanged it raises
            // returns early instead of re-entering this logic.
            _loading = true;
            SelectLoadScope(_settings.For(_currentContext.Scope).LoadScope);
            _loading = false;
            return;
        }

        // The new scope is saved before the restore attempt, so it is already persisted even when
        // no workspace matches.
        SaveScopeSettings();
        if (TryRestoreWorkspace(
            _currentContext,
            CurrentLoadScope(),
            ActiveDocument()))
        {
            return;
        }

        ShowSelectionOverlay("The load scope changed. Review the selected classes, then load the selected data.");
    }

    private void PreviewRowLimitCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        // Changing the row limit only re-previews the loaded rows; no data is reloaded.
        ApplyGridPreview();
        StatusText.Text = GridPreviewStatusText();
        SaveScopeSettings();
    }

    private void ShowSelectedObjects_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        // Turns the drawing's current selection into row ids. The ids, the active flag and the
        // resolver result stay in fields so that ApplyFilters and the reset button can use them
        // later.
        var result = DataManagerSelectionResolver.Resolve(_currentContext);
        _selectedObjectsFilterActive = true;
        _selectedObjectFilterRowIds = result.RowIds;
        _lastSelectionFilterResult = result;
        UpdateSelectedObjectsResetButton();
        ApplyFilters();
    }

    private void HideOthers_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        // Only rows that currently pass the grid filters are isolated; an empty match leaves the
        // drawing untouched and only reports in the status bar.
        var rows = MatchingRowsForPlantVisibility();
        if (rows.Count == 0)
        {
            StatusText.Text = "No matching Data Manager rows to isolate.";
            return;
        }

        try
        {
            Cursor = Cursors.Wait;
            StatusText.Text = $"Finding Data Manager objects in the active drawing from {rows.Count:n0} matching row(s)...";
            var result = DrawingNavigationService.HideOthersInActiveDrawing(rows);
            // The service message is preferred, and a generic text is used only when it returns
            // none. A failure is also shown in a warning dialog, but an exception goes only to the
            // status bar.
            StatusText.Text = result.Message
                ?? (result.Success
                    ? "Plant Visibility Hide Others queued."
                    : "Could not isolate matching rows in the active drawing.");
            UpdatePlantVisibilityButtons();
            if (!result.Success)
            {
                MessageBox.Show(
                    result.Message ?? "Could not isolate matching rows in the active drawing.",
                    "Data Manager",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Hide Others failed: " + ex.Message;
        }
        finally
        {
            // The wait cursor is cleared in finally, so it is reset even when the service throws.
            Cursor = null;
        }
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        try
        {
            // Mirrors HideOthers_Click without a row check or wait cursor, because Show All does
            // not depend on the grid rows.
            var result = DrawingNavigationService.ShowAllInActiveDrawing();
            StatusText.Text = result.Message
                ?? (result.Success
                    ? "Plant Visibility Show All queued."
                    : "Could not show all objects in the active drawing.");
            UpdatePlantVisibilityButtons();
            if (!result.Success)
            {
                MessageBox.Show(
                    result.Message ?? "Could not show all objects in the active drawing.",
                    "Data Manager",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Show All failed: " + ex.Message;
        }
    }

    private void ResetSelectedObjects_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _currentContext is null)
        {
            return;
        }

        // Clearing the selection filter alone does not update the grid; ApplyFilters must run
        // afterwards.
        ClearSelectedObjectsFilter();
        ApplyFilters();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder is updated even during a load, so it stays in step with programmatic
        // text changes that skip the search.
        UpdateSearchPlaceholder();
        if (_loading)
        {
            return;
        }

        // Stopping and restarting the timer makes its interval count from the latest keystroke.
        // The search then runs once typing pauses, not on every character.
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    private void UpdateSearchPlaceholder()
    {
        if (SearchPlaceholderText is null || SearchBox is null)
        {
            return;
        }

        // The placeholder shows only in the compact layout and only while the box is empty.
        SearchPlaceholderText.Visibility = _isCompactLayout && string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    // Rebuilds the search box context menu's column submenu from the currently visible
    // grid columns each time the menu opens.
    private void SearchBoxContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu contextMenu)
        {
            return;
        }

        // The columns submenu is found by its Tag; if the menu has no item tagged "SearchColumns",
        // nothing is rebuilt.
        var submenu = contextMenu.Items.OfType<MenuItem>().FirstOrDefault(item => Equals(item.Tag, "SearchColumns"));
        if (submenu is null)
        {
            return;
        }

        submenu.Items.Clear();
        foreach (var column in VisibleColumns())
        {
            if (!TryGetSearchColumnField(column, out var searchField))
            {
                continue;
            }

            var menuItem = new MenuItem
            {
                Header = HeaderText(column),
                Tag = searchField,
            };
            menuItem.Click += SearchColumnMenuItem_Click;
            submenu.Items.Add(menuItem);
        }

        // The submenu is disabled when no visible column maps to a searchable field.
        submenu.IsEnabled = submenu.Items.Count > 0;
    }

    /// <summary>
    /// Maps a grid column to the field name that search tokens use. Built-in `$` fields get fixed
    /// labels, such as `$WeldStatus` giving "Weld status". Any other `$` field maps to "" and
    /// returns false, so it never appears in the menu. Plain property fields, such as "Size", pass
    /// through unchanged. Columns missing from `_columnFields` also return false.
    /// </summary>
    private bool TryGetSearchColumnField(DataGridColumn column, out string searchField)
    {
        searchField = "";
        if (!_columnFields.TryGetValue(column, out var field))
        {
            return false;
        }

        searchField = field switch
        {
            "$Family" => "Family",
            "$Tag" => "Tag",
            "$Row" => "Row",
            "$Drawing" => "Drawing",
            "$Class" => "Class",
            "$Duplicate" => "Duplicate",
            "$WeldStatus" => "Weld status",
            "$IsoLocationPointStatus" => "Location Point",
            "$IsoFloorSymbolStatus" => "Floor Symbol",
            "$IsoArrowStatus" => "Flow Arrow",
            "$IsoInsulationStatus" => "Insulation Symbol",
            "$IsoBreakPointStatus" => "Break Point",
            "$OpenEndCommentStatus" => "Open-end comment",
            _ when field.StartsWith("$", StringComparison.Ordinal) => "",
            _ => field,
        };
        return !string.IsNullOrWhiteSpace(searchField);
    }

    private void SearchColumnMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string targetField })
        {
            return;
        }

        var token = GridSearchHelper.FieldToken(targetField);
        var selectionStart = SearchBox.SelectionStart;
        var text = SearchBox.Text ?? "";
        // A space is put before the token only when the caret follows a non-whitespace character.
        // Example: text "abc" with the caret at 3 inserts " " plus the token, and a caret at 0
        // inserts the token alone.
        var separator = selectionStart > 0 && !char.IsWhiteSpace(text[selectionStart - 1]) ? " " : "";
        GridSearchHelper.InsertSearchText(SearchBox, separator + token);
        SearchBox.Focus();
    }

    private void SearchBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // Only the Paste command is intercepted; other commands, and senders that are not text
        // boxes, pass through untouched.
        if (!ReferenceEquals(e.Command, ApplicationCommands.Paste)
            || sender is not TextBox searchBox)
        {
            return;
        }

        GridSearchHelper.HandlePreviewPaste(searchBox, e);
    }

    private void SearchBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox searchBox)
        {
            return;
        }

        GridSearchHelper.HandleDataObjectPaste(searchBox, e);
    }

    private void SearchHelpButton_Click(object sender, RoutedEventArgs e)
    {
        SearchHelpPopup.IsOpen = !SearchHelpPopup.IsOpen;
    }

    private void ClassTreeFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading)
        {
            RebuildClassTree();
        }
    }

    private void FieldFilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading)
        {
            CollectionViewSource.GetDefaultView(_fields)?.Refresh();
        }
    }

    /// <summary>
    /// Runs a full reload of the selected classes. It refuses to start while a load or weld-number
    /// lock runs, or when the scope combo no longer matches the current context. Scanner and cache
    /// work run first; window state is replaced only after statuses are prepared and the context is
    /// validated. A cancellation keeps the previous data on screen. Any other failure keeps it too
    /// and clears the active workspace key.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _lockingWeldNumbers)
        {
            return;
        }

        var comboSelected = ScopeCombo.SelectedItem as ProjectPartContext;
        if (comboSelected is null
            || _currentContext is null
            || !Equals(comboSelected, _currentContext))
        {
            StatusText.Text = "Refresh is unavailable while the manager is switching drawings. "
                              + "Reselect the drawing in the Plant dock to load its data.";
            return;
        }

        var context = _currentContext;
        var scopeSettings = _settings.For(context.Scope);
        var activeDocument = ActiveDocument();
        _loading = true;
        // Any leftover token source is disposed before a new one is created, so each refresh owns
        // exactly one source, which finally disposes again.
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        SetRefreshBusy(true);
        StatusText.Text = "Loading...";
        ShowLoadProgress("Loading Data Manager rows...");
        try
        {
            var operation = new DataManagerRefreshOperation(Dispatcher, _loadCancellation.Token);
            await operation.Scheduler.CheckpointAsync(true);

            // The timestamp is taken before scanning, so the cache and the window title record
            // when the load started.
            var refreshedAt = DateTimeOffset.UtcNow;
            var result = await DataManagerScanner.LoadAsync(
                context,
                scopeSettings.LoadScope,
                activeDocument,
                UpdateLoadProgress,
                _loadCancellation.Token,
                _selectedClassNames.AsReadOnlySet(),
                operation.Scheduler.CheckpointAsync);

            UpdateLoadProgress(new DataManagerLoadProgress("Saving cache in background", 0, 0, ""));
            await DataManagerCacheStore.SaveAsync(
                context,
                scopeSettings.LoadScope,
                activeDocument,
                result,
                refreshedAt,
                _selectedClassNames.AsReadOnlySet(),
                operation.Scheduler.CheckpointAsync,
                _loadCancellation.Token);

            await PrepareRefreshStatusesAsync(result, scopeSettings, operation);

            // Validation runs after all awaited work and before any field is assigned, so nothing
            // below sees a context that changed mid-load.
            operation.ValidateContext();

            _currentResult = result;
            _orderedRows = await Task.Run(() => OrderRows(result), _loadCancellation.Token);
            _lastDataRefresh = refreshedAt;
            InvalidateWorkspaceSession(_activeWorkspaceKey);
            // Clearing the view selection marks the grid as showing fresh data, not a saved view;
            // the column layout is therefore reset with null.
            ViewsCombo.SelectedItem = null;
            LoadClassTreeOptions(scopeSettings);
            LoadFieldOptions(scopeSettings);
            // Option filters are reapplied after both option lists are reloaded, and columns are
            // built before layout and row filters are applied to them.
            ApplyOptionFilters();
            BuildGridColumns();
            ApplyColumnLayout(null);
            ApplyFilters();
            StatusText.Text = GridPreviewStatusText();
            SetWindowTitle(_lastDataRefresh);
            UpdateDataFreshnessState();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Refresh cancelled.";
        }
        catch (Exception ex)
        {
            _activeWorkspaceKey = null;
            StatusText.Text = "Refresh failed: " + ex.Message;
        }
        finally
        {
            HideLoadProgress();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            Cursor = null;
            _loading = false;
            SetRefreshBusy(false);
            // Clean-up runs in finally, so busy state, cursor and `_loading` are reset on success,
            // cancellation or failure before queued actions run.
            FinishQueuedRefreshActions();
        }
    }

    /// <summary>
    /// Reloads only the selected classes and merges them into the loaded result. It requires the
    /// same guards as Refresh plus no blocking pending changes and at least one selected class. The
    /// selection must also equal `_loadedClassNames`; otherwise the merged result would mix class
    /// sets, and the user is sent to a full load instead.
    /// </summary>
    private async void QuickRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_loading || _lockingWeldNumbers || BlockLoadForPendingChanges())
        {
            return;
        }

        if (ScopeCombo.SelectedItem is not ProjectPartContext context
            || _currentContext is null
            || !Equals(context, _currentContext))
        {
            StatusText.Text = "Quick Refresh is unavailable while the scope is changing. Click Refresh Data for a full reload.";
            return;
        }

        var selectedClasses = SelectedClassNames();
        if (selectedClasses.Count == 0)
        {
            StatusText.Text = "Select at least one class in the tree before Quick Refresh.";
            return;
        }

        if (!_loadedClassNames.SetEquals(selectedClasses))
        {
            ShowSelectionOverlay("The class selection differs from the loaded data. Use Load selected data for a consistent refresh.");
            return;
        }

        var scopeSettings = _settings.For(context.Scope);
        var activeDocument = ActiveDocument();
        _loading = true;
        _loadCancellation?.Dispose();
        _loadCancellation = new CancellationTokenSource();
        SetRefreshBusy(true);
        StatusText.Text = $"Quick refreshing {selectedClasses.Count:n0} class(es)...";
        ShowLoadProgress($"Quick refreshing {selectedClasses.Count:n0} class(es)...");
        try
        {
            var operation = new DataManagerRefreshOperation(Dispatcher, _loadCancellation.Token);
            await operation.Scheduler.CheckpointAsync(true);
            var refreshedAt = DateTimeOffset.UtcNow;
            var partial = await DataManagerScanner.LoadAsync(
                context,
                scopeSettings.LoadScope,
                activeDocument,
                UpdateLoadProgress,
                _loadCancellation.Token,
                selectedClasses.AsReadOnlySet(),
                operation.Scheduler.CheckpointAsync);
            // The previous result is captured before merging and is not modified. The merge copies
            // its rows and copies each field-origin list, so `_currentResult` stays intact if the
            // refresh is cancelled or fails.
            var previousResult = _currentResult;

            var merged = await Task.Run(() =>
            {
                var result = new DataManagerResult();
                result.Rows.AddRange(previousResult.Rows);
                foreach (var pair in previousResult.FieldOrigins)
                {
                    result.FieldOrigins[pair.Key] = pair.Value.ToList();
                }
                foreach (var pair in previousResult.FieldDisplayNames)
                {
                    result.FieldDisplayNames[pair.Key] = pair.Value;
                }
                // Display names from the partial load overwrite earlier ones for the same key.
                // Warnings come only from the partial load, so earlier warnings are dropped.
                foreach (var pair in partial.FieldDisplayNames)
                {
                    result.FieldDisplayNames[pair.Key] = pair.Value;
                }
                result.Warnings.AddRange(partial.Warnings);
                MergePartialRefresh(result, partial, selectedClasses.AsReadOnlySet());
                return result;
            }, _loadCancellation.Token);

            await PrepareRefreshStatusesAsync(merged, scopeSettings, operation);

            var orderedRows = await Task.Run(() => OrderRows(merged), _loadCancellation.Token);
            operation.ValidateContext();

            UpdateLoadProgress(new DataManagerLoadProgress("Saving cache in background", 0, 0, ""));
            // The cache is saved with the full loaded class set plus the subset just refreshed.
            await DataManagerCacheStore.SaveAsync(
                context,
                scopeSettings.LoadScope,
                activeDocument,
                merged,
                refreshedAt,
                _loadedClassNames.AsReadOnlySet(),
                operation.Scheduler.CheckpointAsync,
                _loadCancellation.Token,
                selectedClasses.AsReadOnlySet());

            await operation.Scheduler.CheckpointAsync(true);

            _currentResult = merged;
            _orderedRows = orderedRows;
            _lastDataRefresh = refreshedAt;
            // The cached workspace session for this key holds pre-merge data, so it is dropped
            // rather than restored later.
            if (_activeWorkspaceKey is { } quickRefreshKey)
            {
                _workspaceSessions.Remove(quickRefreshKey);
            }

            LoadClassTreeOptions(scopeSettings);
            LoadFieldOptions(scopeSettings);
            // A selected view keeps its class and column choices across the merge. Without a view,
            // hidden default columns are reloaded from the scope settings instead.
            var current = ViewsCombo.SelectedItem as DataManagerViewSettings;
            if (current is not null)
            {
                ApplyViewSelections(current);
            }
            else
            {
                _hiddenDefaultColumns = LoadHiddenDefaultColumns(
                    scopeSettings.HiddenDefaultColumns,
                    scopeSettings.Columns);
            }

            ApplyOptionFilters();
            BuildGridColumns();
            // The layout comes from the selected view when there is one, otherwise from the scope
            // settings, unlike the full refresh, which resets it.
            ApplyColumnLayout(current?.Columns ?? scopeSettings.Columns);
            ApplyFilters();
            StatusText.Text = $"Quick refresh complete: {partial.Rows.Count:n0} row(s) across {selectedClasses.Count:n0} class(es). Other classes were not reloaded.";
            SetWindowTitle(_lastDataRefresh);
            UpdateDataFreshnessState();
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Quick refresh cancelled.";
        }
        catch (Exception ex)
        {
            _activeWorkspaceKey = null;
            StatusText.Text = "Quick refresh failed: " + ex.Message;
        }
        finally
        {
            HideLoadProgress();
            _loadCancellation?.Dispose();
            _loadCancellation = null;
            Cursor = null;
            _loading = false;
            SetRefreshBusy(false);
            FinishQueuedRefreshActions();
        }
    }
}
