/*
 * Hosts the data manager table as a WPF control inside an AutoCAD palette. The constructor's mode
 * decides which pipeline-group and isometric controls appear. The constructor wires AutoCAD
 * system-variable and document-activation events, loads settings for the active document, fills
 * the option combos and starts the timers. Loaded defers the first context load until the window
 * has rendered, and Unloaded calls Shutdown, which detaches those handlers so a later Loaded can
 * reattach them. Navigation pane width and collapse state live in fields that are copied into the
 * settings before each save. Any resize of the toolbar host or an action button queues one
 * dispatcher pass that switches between a compact and a wide toolbar arrangement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using PIDConnectorHelper;
using PIDConnectorHelper.Models;
using Plant3DDataManager.Core;
using Plant3DDataManager.Models;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DataManagerClassTreeNode = Plant3DDataValidator.Models.ValidationClassTreeNode;

namespace Plant3DDataManager.UI;

public partial class DataManagerWindow : UserControl
{
    const string ExcelObjectKeyHeader = "_LORNEVIA_KEY";
    /// <summary>
    /// Width the navigation column is pinned to, through both Width and MaxWidth, while the pane is
    /// collapsed.
    /// </summary>
    const double CollapsedNavigationPaneWidth = 28;
    /// <summary>
    /// Toolbar widths below this switch to the compact layout. Leaving compact needs
    /// ToolbarRestorePadding more, which gives a 620 to 632 band where the current layout is kept.
    /// </summary>
    const double CompactFiltersBreakpoint = 620;
    const double ToolbarRestorePadding = 12;

    /// <summary>
    /// True for every mode except FullTable, and set together with the next field in the
    /// constructor. Because of that, the piping flag being true always implies this one is true as
    /// well.
    /// </summary>
    readonly bool _pipelineGroupsOnly;
    readonly bool _pipingPipelineGroupsOnly;
    readonly DataManagerSettings _settings;
    const string DefaultViewName = "Default";
    IReadOnlyList<ProjectPartContext> _contexts = [];
    ProjectPartContext? _currentContext;
    DataManagerResult _currentResult = new();
    List<DataManagerRow> _orderedRows = [];
    List<DataManagerRow> _filteredRows = [];
    readonly ObservableCollection<DataManagerClassTreeNode> _classTreeItems = [];
    readonly ObservableCollection<CheckOption> _fields = [];
    DataManagerClassTreeNode? _classTreeRoot;
    HashSet<string> _selectedClassNames = new(StringComparer.OrdinalIgnoreCase);
    HashSet<string> _appliedClassNames = new(StringComparer.OrdinalIgnoreCase);
    bool _suppressClassTreeChanges;
    readonly Dictionary<DataGridColumn, string> _columnFields = new();
    /// <summary>
    /// Restarted elsewhere on search input. The Tick handler stops it, so ApplyFilters runs once
    /// per start and is skipped while a load is running.
    /// </summary>
    readonly DispatcherTimer _searchDebounceTimer;
    readonly DispatcherTimer _freshnessTimer;
    readonly FieldCellBackgroundConverter _backgroundConverter = new();
    readonly FieldCellForegroundConverter _foregroundConverter = new();
    readonly FieldCellToolTipConverter _toolTipConverter = new();
    /// <summary>
    /// Attached in Loaded and detached in Shutdown, so it follows the control's visual lifetime
    /// rather than the object's.
    /// </summary>
    readonly HorizontalMouseWheelHandler _rowsGridHorizontalWheel;
    readonly Dictionary<string, DataManagerCellChange> _pendingChanges = new(StringComparer.OrdinalIgnoreCase);
    readonly ObservableCollection<OpcOverviewRow> _unconnectedOpcRows = new();
    IReadOnlyList<DrawingNode> _opcDrawings = Array.Empty<DrawingNode>();
    string _selectedOpcDrawingPath = "";
    DataGridCellInfo? _selectionAnchor;
    bool _selectedObjectsFilterActive;
    string _lastZoomSelectionKey = "";
    HashSet<int> _selectedObjectFilterRowIds = [];
    DataManagerSelectionResult? _lastSelectionFilterResult;
    HashSet<string> _loadedClassNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cancelled by Shutdown only when _loading is set.
    /// </summary>
    CancellationTokenSource? _loadCancellation;
    bool _loading;
    bool _backgroundRefreshing;
    bool _lockingWeldNumbers;
    bool _closeAfterLoadCancel;
    bool _initialLoadStarted;
    bool _activeDocumentRefreshQueued;
    HashSet<string> _hiddenDefaultColumns = new(StringComparer.OrdinalIgnoreCase);
    TextBox? _activeEditTextBox;
    ComboBox? _activeEditComboBox;
    string _activeEditField = "";
    string _activeEditStartValue = "";
    bool _collapseSelectionAfterDirectInput;
    DataManagerRow? _activeEditRow;
    string _loadedDocumentPath = "";
    bool _opcLoaded;
    DateTimeOffset? _lastDataRefresh;
    bool _toolbarLayoutUpdateQueued;
    bool _isCompactLayout;
    bool _toolbarLayoutInitialized;
    bool _updatingToolbarLayout;
    /// <summary>
    /// Width restored when the pane expands, starting at 240. It is refreshed only from an expanded
    /// column at least 170 wide, so a collapsed or not-yet-measured column never overwrites it.
    /// </summary>
    double _expandedNavigationPaneWidth = 240;
    bool _navigationPaneCollapsed;
    bool? _lastPaletteDocked;
    /// <summary>
    /// Makes Shutdown run once. Loaded clears it again, so the same instance can be unloaded and
    /// reloaded.
    /// </summary>
    bool _shutdown;
    TextBlock? _quickIsoButtonLabel;
    TextBlock? _productionIsoButtonLabel;
    const int MaxWorkspaceSessions = 4;
    /// <summary>
    /// Holds at most four workspace sessions and is emptied by Shutdown.
    /// </summary>
    readonly DataManagerWorkspaceSessionStore _workspaceSessions = new(
        MaxWorkspaceSessions);
    DataManagerWorkspaceKey? _activeWorkspaceKey;

    public event Action<string>? TitleChanged;
    public event Action? CloseRequested;

    /// <summary>
    /// Maps true to PipelineGroups and false to FullTable; the bool form can never select
    /// PipingPipelineGroups.
    /// </summary>
    public DataManagerWindow(bool pipelineGroupsOnly = false)
        : this(pipelineGroupsOnly
            ? DataManagerMode.PipelineGroups
            : DataManagerMode.FullTable)
    {
    }

    public DataManagerWindow(DataManagerMode mode)
    {
        // Both PipelineGroups and PipingPipelineGroups set _pipelineGroupsOnly. Only
        // PipingPipelineGroups also shows the isometric and weld-number buttons below.
        _pipelineGroupsOnly = mode != DataManagerMode.FullTable;
        _pipingPipelineGroupsOnly = mode
            == DataManagerMode.PipingPipelineGroups;

        InitializeComponent();
        ConfigureIsoActionIcons();
        _rowsGridHorizontalWheel = new HorizontalMouseWheelHandler(RowsGrid);
        ApplyAutoCadTheme();
        acApp.SystemVariableChanged += OnSystemVariableChanged;
        acApp.DocumentManager.DocumentActivated +=
            DocumentManager_DocumentActivated;

        // Pipeline-group modes switch the grid to extended cell selection; full-table mode keeps
        // the grid's XAML settings.
        if (_pipelineGroupsOnly)
        {
            RowsGrid.SelectionMode
                = DataGridSelectionMode.Extended;
            RowsGrid.SelectionUnit
                = DataGridSelectionUnit.Cell;
        }

        QuickIsoButton.Visibility = _pipingPipelineGroupsOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        ProductionIsoButton.Visibility = _pipingPipelineGroupsOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        LockWeldNumbersButton.Visibility = _pipingPipelineGroupsOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        DuplicatesOnlyCheckBox.Visibility = _pipelineGroupsOnly
            ? Visibility.Visible
            : Visibility.Collapsed;
        OpenOtherDrawingsButton.Visibility = _pipelineGroupsOnly
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Settings come from whichever document is active at construction. The stored width is
        // normalized before it is used as the expanded width.
        _settings = DataManagerSettingsStore.Load(ActiveDocument());
        _expandedNavigationPaneWidth
            = DataManagerSettingsStore.NormalizeNavigationPaneWidth(
                _settings.Window.NavigationPaneWidth);
        // Not saved here, because this only applies the state that was just loaded.
        SetNavigationPaneCollapsed(
            _settings.Window.NavigationPaneCollapsed,
            saveSettings: false);
        ClassTree.ItemsSource = _classTreeItems;
        FieldList.ItemsSource = _fields;

        OpcTab.Visibility = Visibility.Collapsed;
        OpcUnconnectedGrid.ItemsSource = _unconnectedOpcRows;
        UpdatePlantVisibilityButtons();
        UpdateQuickIsoButtonState();

        LoadScopeCombo.ItemsSource = new[]
        {
            new LoadScopeOption(
                DataManagerLoadScope.CurrentDrawing,
                "Current drawing"),
            new LoadScopeOption(
                DataManagerLoadScope.FullProject,
                "Full project")
        };
        LoadScopeCombo.DisplayMemberPath = nameof(LoadScopeOption.Label);

        // A limit of 0 is the option labelled "All".
        PreviewRowLimitCombo.ItemsSource = new[]
        {
            new PreviewRowLimitOption(250, "250"),
            new PreviewRowLimitOption(500, "500"),
            new PreviewRowLimitOption(1000, "1,000"),
            new PreviewRowLimitOption(5000, "5,000"),
            new PreviewRowLimitOption(0, "All")
        };
        PreviewRowLimitCombo.DisplayMemberPath
            = nameof(PreviewRowLimitOption.Label);
        _searchDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _searchDebounceTimer.Tick += (_, _) =>
        {
            _searchDebounceTimer.Stop();
            if (!_loading)
            {
                ApplyFilters();
            }
        };
        _freshnessTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(5),
        };
        // Re-evaluates how stale the loaded data is every five minutes. Shutdown stops the timer
        // and Loaded restarts it.
        _freshnessTimer.Tick += (_, _) => UpdateDataFreshnessState();
        _freshnessTimer.Start();
        SetWindowTitle(null);

        // Each child is cast to Border, so a child of any other type would throw
        // InvalidCastException here. Only the inner element's size changes feed the toolbar
        // layout.
        foreach (Border child in ToolbarActionsPanel.Children)
        {
            if (child.Child is FrameworkElement element)
            {
                element.SizeChanged += ToolbarAction_SizeChanged;
            }
        }

        Loaded += DataManagerWindow_Loaded;
        Unloaded += DataManagerWindow_Unloaded;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handled in the preview phase so Escape is consumed before any focused child control
        // receives it.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RequestCloseOrCancelLoad();
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// Captures the pane layout into _settings first. With no context or during a load, the
    /// settings are saved straight to the active document. Otherwise saving goes through
    /// SaveScopeSettings.
    /// </summary>
    public void SavePaletteState()
    {
        CaptureNavigationPaneLayout();
        if (_currentContext is null || _loading)
        {
            DataManagerSettingsStore.Save(ActiveDocument(), _settings);
        }
        else
        {
            SaveScopeSettings();
        }
    }

    public void SetPaletteDocked(bool isDocked)
    {
        // Collapses only on a transition into docked. Examples: null to true collapses, true to
        // true does nothing, and any change to false does nothing.
        var changedToDocked = isDocked && _lastPaletteDocked != true;
        _lastPaletteDocked = isDocked;
        if (changedToDocked)
        {
            SetNavigationPaneCollapsed(
                collapsed: true,
                saveSettings: true);
        }
    }

    /// <summary>
    /// Order matters. The load is cancelled and state saved before the freshness timer stops, the
    /// workspace sessions are cleared and the AutoCAD events are detached, so saving still sees the
    /// live layout and context.
    /// </summary>
    public void Shutdown(bool saveState = true)
    {
        if (_shutdown)
        {
            return;
        }
        _shutdown = true;

        _rowsGridHorizontalWheel.Detach();

        if (_loading)
        {
            _loadCancellation?.Cancel();
        }

        if (saveState)
        {
            SavePaletteState();
        }

        _freshnessTimer.Stop();
        ClearWorkspaceSessions();
        acApp.SystemVariableChanged -= OnSystemVariableChanged;
        acApp.DocumentManager.DocumentActivated -=
            DocumentManager_DocumentActivated;
    }

    public void RefreshForActiveDocument()
    {
        QueueActiveDocumentRefresh();
    }

    void DataManagerWindow_Unloaded(
        object? sender,
        RoutedEventArgs e)
    {
        Shutdown();
    }

    void DataManagerWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Reverses Shutdown after an unload so the same instance keeps receiving AutoCAD events
        // and freshness ticks.
        if (_shutdown)
        {
            _shutdown = false;
            acApp.SystemVariableChanged += OnSystemVariableChanged;
            acApp.DocumentManager.DocumentActivated +=
                DocumentManager_DocumentActivated;
            _freshnessTimer.Start();
        }

        _rowsGridHorizontalWheel.Attach();
        QueueToolbarLayoutUpdate();

        if (_initialLoadStarted)
        {
            return;
        }

        // The flag makes the context load happen on the first Loaded only. ContextIdle priority
        // lets the window render before LoadContexts runs.
        _initialLoadStarted = true;
        // Render the window first, then load the contexts.
        Dispatcher.BeginInvoke(
            new Action(LoadContexts),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    void CollapseNavigationPane_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetNavigationPaneCollapsed(
            collapsed: true,
            saveSettings: true);
    }

    void ExpandNavigationPane_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetNavigationPaneCollapsed(
            collapsed: false,
            saveSettings: true);
    }

    void NavigationPaneSplitter_DragCompleted(
        object sender,
        DragCompletedEventArgs e)
    {
        SavePaletteState();
    }

    void SetNavigationPaneCollapsed(bool collapsed, bool saveSettings)
    {
        // Remembers the expanded width only when really going from expanded to collapsed with a
        // laid-out column. A column whose ActualWidth is still 0 therefore keeps the default 240.
        if (collapsed
            && !_navigationPaneCollapsed
            && NavigationPaneColumn.ActualWidth >= 170)
        {
            _expandedNavigationPaneWidth
                = DataManagerSettingsStore.NormalizeNavigationPaneWidth(
                    NavigationPaneColumn.ActualWidth);
        }

        _navigationPaneCollapsed = collapsed;
        NavigationTabs.Visibility = collapsed
            ? Visibility.Collapsed
            : Visibility.Visible;
        CollapseNavigationPaneButton.Visibility = collapsed
            ? Visibility.Collapsed
            : Visibility.Visible;
        ExpandNavigationPaneButton.Visibility = collapsed
            ? Visibility.Visible
            : Visibility.Collapsed;
        NavigationPaneSplitter.Visibility = collapsed
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (collapsed)
        {
            // MinWidth drops to 0 before MaxWidth becomes 28, and on expand MaxWidth rises to 600
            // before MinWidth becomes 170. This keeps the minimum no larger than the maximum at
            // each step.
            NavigationPaneColumn.MinWidth = 0;
            NavigationPaneColumn.MaxWidth = CollapsedNavigationPaneWidth;
        }
        else
        {
            NavigationPaneColumn.MaxWidth = 600;
            NavigationPaneColumn.MinWidth = 170;
        }

        NavigationPaneColumn.Width = new GridLength(
            collapsed
                ? CollapsedNavigationPaneWidth
                : _expandedNavigationPaneWidth);
        // The splitter column has no width while collapsed, so the pane cannot be dragged open.
        NavigationSplitterColumn.Width = new GridLength(
            collapsed ? 0 : 5);

        if (saveSettings)
        {
            SavePaletteState();
        }
    }

    /// <summary>
    /// Reads the live column width so a splitter drag is persisted. The 170 floor matches the
    /// expanded MinWidth, so a column in the middle of a collapse is ignored.
    /// </summary>
    void CaptureNavigationPaneLayout()
    {
        if (!_navigationPaneCollapsed
            && NavigationPaneColumn.ActualWidth >= 170)
        {
            _expandedNavigationPaneWidth
                = DataManagerSettingsStore.NormalizeNavigationPaneWidth(
                    NavigationPaneColumn.ActualWidth);
        }

        _settings.Window.NavigationPaneWidth
            = _expandedNavigationPaneWidth;
        _settings.Window.NavigationPaneCollapsed
            = _navigationPaneCollapsed;
    }

    void ToolbarHost_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        QueueToolbarLayoutUpdate();
    }

    void ToolbarAction_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        QueueToolbarLayoutUpdate();
    }

    /// <summary>
    /// Coalesces bursts of SizeChanged events into a single callback at Loaded priority. Requests
    /// are dropped while a layout pass runs, because that pass resizes controls and would otherwise
    /// queue itself again.
    /// </summary>
    void QueueToolbarLayoutUpdate()
    {
        if (_toolbarLayoutUpdateQueued
            || _updatingToolbarLayout
            || _shutdown)
        {
            return;
        }

        _toolbarLayoutUpdateQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _toolbarLayoutUpdateQueued = false;
            UpdateToolbarLayout();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void UpdateToolbarLayout()
    {
        var availableWidth = ToolbarHost.ActualWidth;
        // A width of 0 means the host has not been measured yet, so no layout is chosen.
        if (availableWidth <= 0 || _updatingToolbarLayout || _shutdown)
        {
            return;
        }

        _updatingToolbarLayout = true;
        try
        {
            // Example: in wide layout restoreAt is 620, so 615 switches to compact. Once compact,
            // restoreAt is 632, so 625 stays compact and 640 returns to wide.
            var restoreAt = CompactFiltersBreakpoint
                + (_isCompactLayout ? ToolbarRestorePadding : 0);
            var compact = availableWidth < restoreAt;
            // The first pass always applies a layout so the visuals match the measured width.
            // Later passes apply one only when the mode flips.
            if (!_toolbarLayoutInitialized || compact != _isCompactLayout)
            {
                ApplyResponsiveLayout(compact, availableWidth);
            }

            UpdateFilterControlWidths(availableWidth);
            UpdateToolbarActionLayout(availableWidth);
            _toolbarLayoutInitialized = true;
        }
        finally
        {
            _updatingToolbarLayout = false;
        }
    }

    void ApplyResponsiveLayout(bool compact, double availableWidth)
    {
        _isCompactLayout = compact;
        ScopeLabel.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;
        LoadScopeLabel.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;
        SearchLabel.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;
        // In compact layout the help button moves to row 1 and sits above the search box, which
        // then gives up the column the button occupies.
        Grid.SetRow(SearchHelpButton, compact ? 1 : 0);
        Grid.SetColumn(SearchHelpButton, 1);
        Grid.SetColumnSpan(
            SearchBox,
            compact ? 1 : 2);
        Panel.SetZIndex(
            SearchHelpButton,
            compact ? 2 : 0);
        if (compact)
        {
            SearchHelpButton.Background = Brushes.Transparent;
            SearchHelpButton.BorderThickness = new Thickness(0);
            SearchHelpButton.Width = 24;
            SearchHelpButton.Height = 24;
            SearchHelpButton.Margin = new Thickness(4, 0, 0, 0);
        }
        else
        {
            // ClearValue drops the local values set for compact layout, so the XAML or style
            // values apply again.
            SearchHelpButton.ClearValue(Control.BackgroundProperty);
            SearchHelpButton.ClearValue(Control.BorderThicknessProperty);
            SearchHelpButton.ClearValue(FrameworkElement.WidthProperty);
            SearchHelpButton.ClearValue(FrameworkElement.HeightProperty);
            SearchHelpButton.ClearValue(FrameworkElement.MarginProperty);
        }
        UpdateSearchPlaceholder();

        PendingChangesText.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;
        ReviewChangesButton.Content = compact
            ? "Review"
            : "Review changes";
        CommandNameText.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;
        EditLegendPanel.Visibility = compact
            ? Visibility.Collapsed
            : Visibility.Visible;

        // NaN lets the progress panel size automatically in compact layout.
        LoadProgressPanel.Width = compact ? double.NaN : 340;
        // Example: availableWidth 300 gives a maximum of 210, and 150 gives the floor of 100.
        LoadProgressPanel.MaxWidth = compact
            ? Math.Max(100, availableWidth - 90)
            : double.PositiveInfinity;

        if (compact)
        {
            // Collapse the navigation pane to make room in a narrow palette.
            SetNavigationPaneCollapsed(
                collapsed: true,
                saveSettings: false);
        }
    }

    void UpdateFilterControlWidths(double availableWidth)
    {
        // Width never goes below 280. Example: compact at 500 gives each scope group (500 - 8) / 2
        // = 246 and the search group 500. Wide at 800 gives the search group 800 - 311 = 489.
        var width = Math.Max(280, availableWidth);
        const double actionsTargetWidth = 311;

        ScopeGroup.Width = _isCompactLayout
            ? (width - 8) / 2
            : 150;
        LoadScopeGroup.Width = _isCompactLayout
            ? (width - 8) / 2
            : 145;
        SearchGroup.Width = _isCompactLayout
            ? width
            : width - actionsTargetWidth;

        ScopeGroup.Margin = new Thickness(0, 0, 8, 0);
        LoadScopeGroup.Margin = _isCompactLayout
            ? new Thickness(0)
            : new Thickness(0, 0, 8, 0);
        SearchGroup.Margin = new Thickness(
            0,
            _isCompactLayout ? 6 : 0,
            0,
            0);
        // Set again on every pass because ApplyResponsiveLayout runs only when the layout mode
        // flips, while the available width keeps changing.
        LoadProgressPanel.MaxWidth = _isCompactLayout
            ? Math.Max(100, availableWidth - 90)
            : double.PositiveInfinity;
    }
}
