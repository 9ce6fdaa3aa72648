/*
 * Adapts the Data Manager toolbar to the width it is given and keeps an overflow menu in step with
 * any toolbar actions that had to be hidden. It also chooses which Plant project context is
 * active, prepares its class selection, and shows or hides the overlay that asks the user to load
 * data. When the active drawing changes, a refresh is queued at application idle; it either
 * restores a cached workspace, switches to the drawing's project area, or prompts for a reload.
 * The _loading flag is set around programmatic selection changes, and the sets
 * _selectedClassNames, _appliedClassNames and _loadedClassNames decide which overlay text and
 * button states are shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
/// <summary>
/// Chooses between the normal layout and a compact one, then hides toolbar actions greedily until
/// the visible ones fit. The fixed controls need 35+24+6+130+48 = 243 plus the Refresh button's
/// desired width. If that button measures 100, the full configuration is 343, and the compact
/// layout is used below 373.
/// </summary>
private void UpdateToolbarActionLayout(double availableWidth)
{
    var constraint = new Size(double.PositiveInfinity, double.PositiveInfinity);
    RefreshDataButton.Measure(constraint);
    const double compactButtonWidth = 35 + 24 + 6 + 130 + 48;
    var fullConfigurationWidth = compactButtonWidth + RefreshDataButton.DesiredSize.Width;
    var useCompactControls = availableWidth < fullConfigurationWidth + 30;

    // In compact mode the view group takes its own full-width row with a bottom margin, and the
    // Refresh and overflow buttons move down to row 1.
    Grid.SetColumn(PrimaryActionsPanel, useCompactControls ? 0 : 1);
    Grid.SetColumnSpan(PrimaryActionsPanel, useCompactControls ? 2 : 1);
    PrimaryActionsPanel.Width = useCompactControls ? availableWidth : double.NaN;
    ViewGroup.Width = useCompactControls ? double.NaN : 235;
    ViewGroup.Margin = useCompactControls ? new Thickness(0, 0, 0, 6) : new Thickness(0, 0, 8, 0);
    Grid.SetColumnSpan(ViewGroup, useCompactControls ? 3 : 1);
    Grid.SetRow(RefreshDataButton, useCompactControls ? 1 : 0);
    Grid.SetRow(CompactActionsButton, useCompactControls ? 1 : 0);

    // Only Border hosts with a FrameworkElement child take part. The host's Visibility is what
    // this method toggles, while the child's own Visibility marks whether the action applies at
    // all.
    var actionHosts = ToolbarActionsPanel.Children.OfType<Border>()
        .Where(host => host.Child is FrameworkElement)
        .Select(host => (Host: host, Control: (FrameworkElement)host.Child))
        .ToList();
    double naturalActionWidth = 0;
    foreach (var action in actionHosts)
    {
        // Every control is measured so that DesiredSize is ready for the second loop, but only
        // controls that apply add to the natural width.
        action.Control.Measure(constraint);
        if (action.Control.Visibility == Visibility.Visible)
            naturalActionWidth += action.Control.DesiredSize.Width;
    }

    // Once the overflow button is showing, this extra room must be available before all actions
    // return to the toolbar. This stops the layout from flipping back and forth at the boundary
    // width.
    var compactRestoreWidth = _toolbarLayoutInitialized && CompactActionsButton.Visibility == Visibility.Visible ? ToolbarRestorePadding : 0;
    var actionsCannotFitCompactRow = useCompactControls || fullConfigurationWidth + naturalActionWidth + compactRestoreWidth > availableWidth;
    // When actions must overflow, 30 is held back for the overflow button. For example, with a
    // width of 600 and a full configuration of 343, 600-343-30 = 227 is left for actions.
    var remainingActionWidth = useCompactControls ? 0 : Math.Max(0, availableWidth - fullConfigurationWidth - (actionsCannotFitCompactRow ? 30 : 0));
    var hasOverflow = false;
    foreach (var action in actionHosts)
    {
        var wasVisible = action.Control.Visibility == Visibility.Visible;
        var actionWidth = action.Control.DesiredSize.Width;
        var restoreWidth = _toolbarLayoutInitialized && action.Host.Visibility == Visibility.Collapsed ? ToolbarRestorePadding : 0;
        // Fitting is done in order and skips rather than stops, so a narrow action after a wide
        // one that did not fit can still be shown. A host that is currently collapsed also needs
        // ToolbarRestorePadding of room before it reappears.
        var shouldShow = wasVisible && !useCompactControls && (!actionsCannotFitCompactRow || actionWidth + restoreWidth <= remainingActionWidth);
        action.Host.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        if (shouldShow)
            remainingActionWidth -= actionWidth;
        else if (wasVisible)
            hasOverflow = true;
    }

    // In compact mode every applicable action counts as hidden, so the overflow button appears
    // whenever at least one action applies.
    CompactActionsButton.Visibility = hasOverflow ? Visibility.Visible : Visibility.Collapsed;
    ToolbarActionsPanel.Visibility = useCompactControls ? Visibility.Collapsed : Visibility.Visible;
}

    private void CompactActions_Click(object sender, RoutedEventArgs e)
    {
        CompactActionsMenu.PlacementTarget = CompactActionsButton;
        CompactActionsMenu.Placement = PlacementMode.Bottom;
        CompactActionsMenu.IsOpen = true;
    }

    private void CompactActionsMenu_Opened(object sender, RoutedEventArgs e)
    {
        // A menu item appears only when its control applies but the toolbar host containing that
        // control is collapsed. The preview-rows and selected-only items both follow
        // RowLimitGroup.
        SetOverflowMenuVisibility(CompactPreviewRowsMenuItem, RowLimitGroup);
        SetOverflowMenuVisibility(CompactSelectedOnlyMenuItem, RowLimitGroup);
        SetOverflowMenuVisibility(CompactClearSelectionMenuItem, ResetSelectedObjectsButton);
        SetOverflowMenuVisibility(CompactZoomMenuItem, NavigationGroup);
        SetOverflowMenuVisibility(CompactDuplicatesOnlyMenuItem, DuplicatesOnlyCheckBox);
        SetOverflowMenuVisibility(CompactHideOthersMenuItem, HideOthersButton);
        SetOverflowMenuVisibility(CompactShowAllMenuItem, ShowAllButton);
        SetOverflowMenuVisibility(CompactQuickIsoMenuItem, QuickIsoButton);
        SetOverflowMenuVisibility(CompactProductionIsoMenuItem, ProductionIsoButton);
        SetOverflowMenuVisibility(CompactLockWeldNumbersMenuItem, LockWeldNumbersButton);
        SetOverflowMenuVisibility(CompactOpenOtherDrawingsMenuItem, OpenOtherDrawingsButton);
        SetOverflowMenuVisibility(CompactExportExcelMenuItem, ExportExcelButton);
        SetOverflowMenuVisibility(CompactImportExcelMenuItem, ImportExcelButton);
        SetOverflowMenuVisibility(CompactQuickRefreshMenuItem, QuickRefreshButton);

        // Checked and enabled states are copied from the toolbar controls each time the menu
        // opens, so the menu mirrors their current state.
        CompactSelectedOnlyMenuItem.IsChecked = _selectedObjectsFilterActive;
        CompactSelectedOnlyMenuItem.IsEnabled = ShowSelectedObjectsButton.IsEnabled;
        CompactClearSelectionMenuItem.IsEnabled = ResetSelectedObjectsButton.Visibility == Visibility.Visible;
        CompactZoomMenuItem.IsChecked = ZoomCheckBox.IsChecked == true;
        CompactZoomMenuItem.IsEnabled = ZoomCheckBox.IsEnabled;
        CompactDuplicatesOnlyMenuItem.IsChecked = DuplicatesOnlyCheckBox.IsChecked == true;
        CompactHideOthersMenuItem.IsEnabled = HideOthersButton.IsEnabled;
        CompactShowAllMenuItem.IsEnabled = ShowAllButton.IsEnabled;
        CompactQuickIsoMenuItem.IsEnabled = QuickIsoButton.IsEnabled;
        CompactProductionIsoMenuItem.IsEnabled = ProductionIsoButton.IsEnabled;
        CompactLockWeldNumbersMenuItem.IsEnabled = LockWeldNumbersButton.IsEnabled;
        CompactOpenOtherDrawingsMenuItem.IsEnabled = OpenOtherDrawingsButton.IsEnabled;
        CompactExportExcelMenuItem.IsEnabled = ExportExcelButton.IsEnabled;
        CompactImportExcelMenuItem.IsEnabled = ImportExcelButton.IsEnabled;
        CompactQuickRefreshMenuItem.IsEnabled = QuickRefreshButton.IsEnabled;

        // All separators are collapsed first. A separator is shown again only when a visible item
        // comes before it and another visible item follows it. In a run of separators, only the
        // last one can reappear, so no separator leads, trails or doubles.
        Separator? trailingSeparator = null;
        var hasVisibleItem = false;
        foreach (var item in CompactActionsMenu.Items)
        {
            if (item is Separator separator)
            {
                separator.Visibility = Visibility.Collapsed;
                if (hasVisibleItem)
                    trailingSeparator = separator;
                continue;
            }

            if (item is not MenuItem menuItem || menuItem.Visibility != Visibility.Visible)
                continue;

            if (trailingSeparator is not null)
                trailingSeparator.Visibility = Visibility.Visible;
            trailingSeparator = null;
            hasVisibleItem = true;
        }
    }

    private void SetOverflowMenuVisibility(MenuItem item, FrameworkElement control)
    {
        FrameworkElement? parent = control;
        // Walks up logical parents to the element whose parent is ToolbarActionsPanel, which is
        // the host. If the control is not inside that panel, the walk ends at null and the menu
        // item stays collapsed.
        while (parent is not null && !ReferenceEquals(parent.Parent, ToolbarActionsPanel))
            parent = parent.Parent as FrameworkElement;
        item.Visibility = control.Visibility == Visibility.Visible && parent is not null && parent.Visibility == Visibility.Collapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void CompactPreviewRowLimit_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the row limit as an invariant-culture integer. Items without
        // a parsable Tag are ignored.
        if (sender is not MenuItem { Tag: string value } || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit))
            return;

        // A limit with no matching option sets the combo's selection to null.
        PreviewRowLimitCombo.SelectedItem = PreviewRowLimitCombo.Items
            .OfType<PreviewRowLimitOption>()
            .FirstOrDefault(option => option.Limit == limit);
    }

    private void CompactZoom_Click(object sender, RoutedEventArgs e)
    {
        // The checkbox remains the single holder of the zoom state; the menu item only forwards
        // its checked value to it.
        ZoomCheckBox.IsChecked = CompactZoomMenuItem.IsChecked;
    }

    private void CompactSelectedOnly_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same handlers as the toolbar buttons, so filtering and resetting behave the
        // same from either place.
        if (CompactSelectedOnlyMenuItem.IsChecked)
            ShowSelectedObjects_Click(sender, e);
        else
            ResetSelectedObjects_Click(sender, e);
    }

    private void CompactDuplicatesOnly_Click(object sender, RoutedEventArgs e)
    {
        DuplicatesOnlyCheckBox.IsChecked = CompactDuplicatesOnlyMenuItem.IsChecked;
    }

    private void LoadContexts()
    {
        // Cached workspace sessions are dropped before the context list is replaced.
        ClearWorkspaceSessions();
        _contexts = DataManagerScanner.GetAvailableContexts(_pipelineGroupsOnly);
        if (_pipingPipelineGroupsOnly)
            _contexts = _contexts.Where(c => c.Scope == ProjectScope.PipingPipelineGroups).ToList();
        ScopeCombo.ItemsSource = _contexts;

        // With no contexts, no selection is made, and the status text explains why.
        if (_contexts.Count == 0)
        {
            StatusText.Text = "No active Plant 3D project was found.";
            UpdatePlantVisibilityButtons();
            return;
        }

        // In pipeline-groups mode the scope combo is locked when only one context exists.
        ScopeCombo.IsEnabled = !_pipelineGroupsOnly || _contexts.Count > 1;
        var activeScope = DataManagerScanner.ResolveProjectScopeForDocument(ActiveDocument());
        if (_pipelineGroupsOnly)
        {
            // Maps a drawing's base area to its pipeline-groups counterpart. Any other scope
            // becomes null, so it matches no context and the fallbacks below are used.
            activeScope = activeScope switch
            {
                ProjectScope.Piping or ProjectScope.PipingPipelineGroups => ProjectScope.PipingPipelineGroups,
                ProjectScope.PnId or ProjectScope.PnIdPipelineGroups => ProjectScope.PnIdPipelineGroups,
                _ => null
            };
        }
        // Selection falls back in this order: the active drawing's scope, the last saved scope
        // compared by name ignoring case, the default Piping or PipingPipelineGroups scope, and
        // finally the first context.
        if (ScopeCombo.Items.OfType<ProjectPartContext>().FirstOrDefault(c => c.Scope == activeScope) is { } activeContext)
            ScopeCombo.SelectedItem = activeContext;
        else
            ScopeCombo.SelectedItem =
                ScopeCombo.Items.OfType<ProjectPartContext>().FirstOrDefault(c => string.Equals(c.Scope.ToString(), _settings.LastScope, StringComparison.OrdinalIgnoreCase)) ??
                ScopeCombo.Items.OfType<ProjectPartContext>().FirstOrDefault(c => c.Scope == (_pipelineGroupsOnly ? ProjectScope.PipingPipelineGroups : ProjectScope.Piping)) ??
                _contexts[0];
    }

    private void PrepareSelectedScope(string? overlayMessage = null)
    {
        if (ScopeCombo.SelectedItem is not ProjectPartContext context)
            return;
        _activeWorkspaceKey = null;

        _currentContext = context;
        var scopeSettings = _settings.For(context.Scope);
        // _loading stays true while the load scope, row limit, views and class tree are set, and
        // the finally block resets it even if a step throws.
        _loading = true;
        try
        {
            SelectLoadScope(scopeSettings.LoadScope);
            SelectPreviewRowLimit(scopeSettings.PreviewRowLimit);
            // The tree is built from an empty row list only to learn the class names the context
            // offers.
            _classTreeRoot = DataManagerClassTreeBuilder.Build(context, Array.Empty<DataManagerRow>(), true);
            var validClasses = _classTreeRoot.ClassNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
            LoadViewOptions(scopeSettings);
            var selectedView = ViewsCombo.SelectedItem as DataManagerViewSettings;
            // In piping pipeline-groups mode every available class is taken. Otherwise a selected
            // view decides, and without a view the saved classes are kept only if they still
            // exist.
            _selectedClassNames = _pipingPipelineGroupsOnly
                ? AvailableClassNames()
                : selectedView is not null
                    ? ResolveViewSelectedClasses(selectedView)
                    : scopeSettings.SelectedClasses.Where(validClasses.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An empty result selects every valid class. For example, if none of the saved classes
            // exist any longer, all classes are selected.
            if (_selectedClassNames.Count == 0)
                _selectedClassNames = validClasses;
            // A separate copy is kept, so later edits to the selection do not change the applied
            // set.
            _appliedClassNames = new HashSet<string>(_selectedClassNames, StringComparer.OrdinalIgnoreCase);
            RebuildClassTree();
        }
        finally
        {
            _loading = false;
        }
        UpdateZoomFactorVisibility();
        UpdatePlantVisibilityButtons();
        ShowSelectionOverlay(overlayMessage ?? "Choose Current drawing or Full project and select one or more classes, then load the selected data.");
    }

    private void ShowSelectionOverlay(string message)
    {
        LoadSelectionOverlay.Visibility = Visibility.Visible;
        LoadSelectionMessage.Text = message;
        LoadSelectionContextText.Text = SelectionContextText();
        // The button reads Refresh once any classes have been loaded, and it stays disabled while
        // loading or when nothing is selected.
        LoadSelectionButton.Content = _loadedClassNames.Count == 0 ? "Load selected data" : "Refresh selected data";
        LoadSelectionButton.IsEnabled = !_loading && _selectedClassNames.Count > 0;
        // Data actions stay disabled until HideSelectionOverlay enables them again after a load.
        ShowSelectedObjectsButton.IsEnabled = false;
        HideOthersButton.IsEnabled = false;
        ExportExcelButton.IsEnabled = false;
        ImportExcelButton.IsEnabled = false;
        QuickRefreshButton.IsEnabled = false;
        StatusText.Text = _selectedClassNames.Count == 0
            ? "Select at least one class to load."
            : $"Ready to load {_selectedClassNames.Count:n0} selected class(es).";
    }


    private void ShowPendingClassSelection(string message)
    {
        // Overlay texts are updated only when the overlay is showing or nothing has been loaded
        // yet. With loaded data and no overlay, only the status line changes.
        if (LoadSelectionOverlay.Visibility == Visibility.Visible || _loadedClassNames.Count == 0)
        {
            LoadSelectionMessage.Text = message;
            LoadSelectionContextText.Text = SelectionContextText();
            LoadSelectionButton.Content = _loadedClassNames.Count == 0 ? "Load selected data" : "Refresh selected data";
            LoadSelectionButton.IsEnabled = !_loading && _selectedClassNames.Count > 0;
        }

        StatusText.Text = message;
        UpdateDataFreshnessState();
    }

    private void HideSelectionOverlay()
    {
        LoadSelectionOverlay.Visibility = Visibility.Collapsed;
        ShowSelectedObjectsButton.IsEnabled = true;
        ExportExcelButton.IsEnabled = true;
        ImportExcelButton.IsEnabled = true;
        QuickRefreshButton.IsEnabled = true;
        UpdatePlantVisibilityButtons();
        UpdateQuickIsoButtonState();
    }

    private string SelectionContextText()
    {
        var scope = CurrentLoadScope() == DataManagerLoadScope.CurrentDrawing ? "Current drawing" : "Full project";
        var active = Path.GetFileName(ActiveDocument()?.Name ?? "");
        var target = CurrentLoadScope() == DataManagerLoadScope.CurrentDrawing
            ? string.IsNullOrWhiteSpace(active) ? "No active drawing" : active
            : "All linked project drawings";
        // Produces, for example, "Piping · Current drawing · Unit1.dwg · 3 class(es) selected".
        return $"{_currentContext?.DisplayName ?? "Plant data"} · {scope} · {target} · {_selectedClassNames.Count:n0} class(es) selected";
    }

    private async void LoadSelection_Click(object sender, RoutedEventArgs e)
    {
        await LoadSelectedScopeAsync(forceRefresh: false);
    }

    private ProjectPartContext? ResolveActiveDocumentContext(Document? activeDocument)
    {
        // Returns null when the drawing belongs to no known project area, or when no loaded
        // context has the target scope.
        var activeScope = DataManagerScanner.ResolveProjectScopeForDocument(activeDocument);
        if (activeScope is null)
            return null;

        var targetScope = _pipelineGroupsOnly
            ? activeScope switch
            {
                ProjectScope.Piping => ProjectScope.PipingPipelineGroups,
                ProjectScope.PnId => ProjectScope.PnIdPipelineGroups,
                _ => activeScope.Value
            }
            : activeScope.Value;
        return _contexts.FirstOrDefault(c => c.Scope == targetScope);
    }

    private static Document? ActiveDocument()
    {
        return AcadApplication.DocumentManager.MdiActiveDocument;
    }

    private void DocumentManager_DocumentActivated(object? sender, DocumentCollectionEventArgs e)
    {
        // A background refresh is cancelled because its results belong to the drawing that is no
        // longer active.
        if (_backgroundRefreshing)
            _loadCancellation?.Cancel();
        QueueActiveDocumentRefresh();
    }

    private void QueueActiveDocumentRefresh()
    {
        // Several activation events arriving together collapse into one idle callback.
        if (_activeDocumentRefreshQueued)
            return;

        _activeDocumentRefreshQueued = true;
        Dispatcher.BeginInvoke(
            DispatcherPriority.ApplicationIdle,
            new Action(RefreshForActiveDocumentIfNeeded));
    }

    private void RefreshForActiveDocumentIfNeeded()
    {
        // While a load or weld-number lock is running, the callback returns early and leaves the
        // queued flag set.
        if (_loading || _lockingWeldNumbers)
            return;

        _activeDocumentRefreshQueued = false;
        // Only the current-drawing scope follows the active drawing, and only after the first load
        // has started.
        if (!_initialLoadStarted || CurrentLoadScope() != DataManagerLoadScope.CurrentDrawing)
            return;

        var activeDocument = ActiveDocument();
        var activePath = DocumentPath(activeDocument);
        // Paths are compared ignoring case, so reactivating the drawing that is already loaded
        // does nothing.
        if (string.IsNullOrWhiteSpace(activePath) || string.Equals(activePath, _loadedDocumentPath, StringComparison.OrdinalIgnoreCase))
            return;

        // A cached workspace for this drawing, if present, is restored instead of prompting.
        if (TryRestoreWorkspaceForActiveDocument(activeDocument))
            return;

        // The new path is recorded before prompting, so reactivating the same drawing does not
        // prompt again.
        _loadedDocumentPath = activePath;
        var message = $"The active drawing changed to {Path.GetFileName(activePath)}. Review the load scope and selected classes, then load the drawing when you are ready.";
        var activeContext = ResolveActiveDocumentContext(activeDocument);
        // The view switches to the drawing's own project area only when there are no pending
        // edits. Otherwise the user is just asked to reload.
        if (activeContext is not null && _currentContext is not null && activeContext.Scope != _currentContext.Scope && _pendingChanges.Count == 0)
        {
            // Persist the workspace being replaced before switching to the other area.
            SaveScopeSettings();
            StashActiveWorkspace(null);
            _settings.For(activeContext.Scope).LoadScope = DataManagerLoadScope.CurrentDrawing;
            // The combo selection is made with _loading set; PrepareSelectedScope is then called
            // directly with the change message.
            _loading = true;
            try
            {
                ScopeCombo.SelectedItem = activeContext;
            }
            finally
            {
                _loading = false;
            }
            PrepareSelectedScope(message);
            return;
        }

        ShowSelectionOverlay(message);
    }

    private static string DocumentPath(Document? document)
    {
        if (document == null)
            return "";
        try
        {
            // The full path makes comparisons consistent. If GetFullPath throws on an unusable
            // name, the raw name is returned instead.
            return System.IO.Path.GetFullPath(document.Name);
        }
        catch
        {
            return document.Name ?? "";
        }
    }

    private static DataManagerWorkspaceKey CreateWorkspaceKey(ProjectScope scope, DataManagerLoadScope loadScope, Document? document) =>
        DataManagerWorkspaceKey.Create(scope, loadScope, loadScope == DataManagerLoadScope.CurrentDrawing ? DocumentPath(document) : "");

    /// <summary>
    /// Checks membership with Equals, so any context equal to one in the current list counts as
    /// known.
    /// </summary>
    private bool IsKnownContext(ProjectPartContext context) => _contexts.Any(c => Equals(c, context));

    private void ClearWorkspaceSessions()
    {
        _workspaceSessions.Clear();
        _activeWorkspaceKey = null;
    }
}
