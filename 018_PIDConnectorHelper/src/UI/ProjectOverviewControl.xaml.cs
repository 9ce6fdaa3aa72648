/*
 * Shows the drawings of the active Plant 3D P&ID project and their OPC connectors on a zoomable
 * canvas, with KPI counters, grids of unconnected connectors and pipe bridges, and a selection
 * detail pane. RefreshOverview resolves the project paths, restores saved positions, pins,
 * comments, pane width, layout mode and views for that project folder, scans the drawings, fills
 * the KPIs and then calls DrawOverview. Filter edits are debounced through a background-priority
 * timer, and zoom is one ScaleTransform shared by every zoom handler. Layout commands change the
 * shared manual-position, pin and force-node tables, persist them and redraw, and their errors go
 * to StopClusterMapAfterError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Autodesk.AutoCAD.Geometry;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI;

public partial class ProjectOverviewControl : UserControl
{
    private const double BoxWidth = 210;
    private const double BoxHeight = 166;
    private const double GapX = 78;
    private const double GapY = 72;
    private const double CanvasMargin = 34;
    private const double MinNodeRadius = 54;
    private const double MaxNodeRadius = 92;
    private const double ForceCanvasMinWidth = 1120;
    private const double ForceCanvasMinHeight = 680;

    /// <summary>
    /// Set by the first Loaded event so later Loaded events do not rescan. WPF can raise Loaded
    /// again when the control is re-added to a visual tree.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// While true, the layout-mode and line-label combo handlers return at once, so programmatic
    /// combo changes cause no redraw or save.
    /// </summary>
    private bool _suppressLayoutChange;
    private bool _isDrawingOverview;
    /// <summary>
    /// Cleared whenever the force-directed layout must run again: after a scan, on switching to
    /// ForceDirected, and on reset or relax.
    /// </summary>
    private bool _forceLayoutSettled;
    private Point _dragStartMouse;
    private Point _dragStartPosition;
    private bool _didDrag;
    private Point _clusterDragStartMouse;
    private Point _clusterDragStartElementPosition;
    private bool _didClusterDrag;
    private bool _isBoxSelecting;
    private bool _didBoxSelectDrag;
    private Point _boxSelectStart;
    private Rectangle _boxSelectVisual;
    private bool _isPanning;
    private Point _panStartMouse;
    private double _panStartOffsetX;
    private double _panStartOffsetY;
    /// <summary>
    /// Debounces filter redraws. Each change restarts it, and the tick stops it before drawing, so
    /// a burst of changes gives one redraw.
    /// </summary>
    private readonly DispatcherTimer _filterTimer;
    private bool _showOpenOnly;
    private LineLabelMode _lineLabelMode;
    private bool _suppressFilterAutoComplete;
    private bool _suppressViewComboSync;

    public event Action<OpcItem>? SourceRequested;
    public event Action<string>? StatusReported;

    private readonly ObservableCollection<UnconnectedOpcRow> _unconnectedRows = new();
    private readonly ObservableCollection<PipeBridgeRow> _pipeBridgeRows = new();
    private readonly ObservableCollection<OverviewSelectionRow> _selectionRows = new();
    private readonly ObservableCollection<SelectionGroupNode> _selectionTree = new();
    /// <summary>
    /// Drawing path to canvas position, matched case-insensitively. Positions loaded from the store
    /// are kept only when IsFinite accepts them.
    /// </summary>
    private readonly Dictionary<string, Point> _manualPositions = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pinnedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Force-layout nodes keyed by drawing path. Relax and release clear IsPinned on these as well
    /// as removing the path from _pinnedPaths.
    /// </summary>
    private readonly Dictionary<string, ForceNode> _forceNodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Comments keyed case-insensitively. Blank values are skipped on load.
    /// </summary>
    private readonly Dictionary<string, string> _comments = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used unless the store holds a width between 280 and 900 inclusive.
    /// </summary>
    private double _detailPaneWidth = 420;
    private IReadOnlyList<DrawingNode> _drawings = Array.Empty<DrawingNode>();
    private string _selectedDrawingPath = "";
    private string _selectedRouteKey = "";
    private string _selectedClusterKey = "";
    private string _projectFolder = "";
    private string _selectionCommentKey = "";
    private HashSet<string> _selectedClusterDrawingPaths = new(StringComparer.OrdinalIgnoreCase);
    private string _dragPath = "";
    private string _clusterDragKey = "";
    private Dictionary<string, Point> _clusterDragStartPositions = new(StringComparer.OrdinalIgnoreCase);
    private string _filterText = "";
    /// <summary>
    /// Kept between 0.30 and 3.0 by ApplyZoom, which every zoom path calls after changing it.
    /// </summary>
    private double _zoom = 1.0;
    private readonly ScaleTransform _zoomTransform = new ScaleTransform(1.0, 1.0);
    private readonly ObservableCollection<FilterFieldInfo> _filterFields = new ObservableCollection<FilterFieldInfo>();
    private readonly ObservableCollection<string> _filterValueSuggestions = new ObservableCollection<string>();
    /// <summary>
    /// Emptied on every refresh, so hidden drawings reappear after a rescan.
    /// </summary>
    private readonly HashSet<string> _hiddenPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<OverviewView> _views = new();

    public ProjectOverviewControl()
    {
        InitializeComponent();
        // Background priority lets input and rendering run before the tick. With keystrokes 100 ms
        // apart, the redraw happens 180 ms after the last one.
        _filterTimer = new DispatcherTimer(DispatcherPriority.Background);
        _filterTimer.Interval = TimeSpan.FromMilliseconds(180);
        _filterTimer.Tick += delegate(object _, EventArgs _)
        {
            _filterTimer.Stop();
            DrawOverview();
        };
        UnconnectedGrid.ItemsSource = _unconnectedRows;
        PipeBridgeGrid.ItemsSource = _pipeBridgeRows;
        SelectionGrid.ItemsSource = _selectionRows;
        SelectionTree.ItemsSource = _selectionTree;
        // The zoom is applied to the wrapper around the canvas.
        OpcCanvasWrapper.LayoutTransform = _zoomTransform;
        // Called once here so the zoom label matches the initial 100% before any zoom input.
        ApplyZoom();
        // Persists the layout when a detail-pane resize ends, not on every drag step.
        DetailPaneSplitter.DragCompleted += delegate(object _, System.Windows.Controls.Primitives.DragCompletedEventArgs _)
        {
            SaveManualLayout();
        };
        Loaded += delegate(object _, RoutedEventArgs _)
        {
            if (_loaded)
                return;

            _loaded = true;
            // First load uses force: false, so the layout mode comes from the store rather than
            // from the current combo.
            RefreshOverview(force: false);
        };
    }

    /// <summary>
    /// Public rescan. force: true keeps the current layout mode when the project folder has not
    /// changed.
    /// </summary>
    public void Reload()
    {
        RefreshOverview(force: true);
    }

    /// <summary>
    /// Replaces the theme brushes in this control's own resources. Each hex string is parsed by
    /// BrushConverter in the local function B. Only WindowBg and BorderBr differ between light and
    /// other mode.
    /// </summary>
    public void ApplyTheme(bool isLight)
    {
        static System.Windows.Media.SolidColorBrush B(string hex) =>
            (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFrom(hex);

        this.Resources["Theme.WindowBg"] = B(isLight ? "#F4F6F8" : "#E6EBF1");
        this.Resources["Theme.WindowFg"] = B("#1F2833");
        this.Resources["Theme.SurfaceBg"] = B("#FFFFFF");
        this.Resources["Theme.DeepBg"] = B("#ECEFF3");
        this.Resources["Theme.BorderBr"] = B(isLight ? "#C3CBD5" : "#AEB8C4");
        this.Resources["Theme.SecondBorder"] = B("#B6C0CC");
        this.Resources["Theme.SecondText"] = B("#56616F");
        this.Resources["Theme.ButtonBg"] = B("#FFFFFF");

        // Redraws only when a scan has produced drawings, so the canvas is rebuilt with the new
        // resources.
        if (_drawings.Count > 0)
            DrawOverview();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RefreshOverview(force: true);
    }

    /// <summary>
    /// Clamps first, so callers may multiply or divide freely. The label truncates, for example
    /// 1/1.2 ≈ 0.833 shows as "83%".
    /// </summary>
    private void ApplyZoom()
    {
        _zoom = MathCompatibility.Clamp(_zoom, 0.30, 3.0);
        _zoomTransform.ScaleX = _zoom;
        _zoomTransform.ScaleY = _zoom;
        if (ZoomLevelText != null)
            ZoomLevelText.Text = $"{(int)(_zoom * 100)}%";
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Steps are multiplicative: 1.0, then 1.2, then 1.44. At the 3.0 cap a zoom-out gives 2.5,
        // not the value before capping.
        _zoom *= 1.20;
        ApplyZoom();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _zoom /= 1.20;
        ApplyZoom();
    }

    private void ResetZoom_Click(object sender, RoutedEventArgs e)
    {
        _zoom = 1.0;
        ApplyZoom();
    }

    /// <summary>
    /// Scrolls after zooming so the content point under the pointer stays under it. For example,
    /// pointer X 100, offset 200, zoom 1.0 to 1.15 gives content X 300 × 1.15 = 345, so the new
    /// offset is 245.
    /// </summary>
    private void OpcCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel or Ctrl+wheel: zoom towards the pointer.
        if (Keyboard.Modifiers == ModifierKeys.Control || Keyboard.Modifiers == ModifierKeys.None)
        {
            var oldZoom = _zoom;
            _zoom *= e.Delta > 0 ? 1.15 : 1.0 / 1.15;
            ApplyZoom();

            // Skips scrolling when clamping left the zoom unchanged, so wheeling past a limit does
            // not shift the view.
            if (OpcScrollViewer != null && OpcCanvasWrapper != null && Math.Abs(_zoom - oldZoom) > 0.001)
            {
                var p = e.GetPosition(OpcScrollViewer);
                var scaledX = (p.X + OpcScrollViewer.HorizontalOffset) / oldZoom * _zoom;
                var scaledY = (p.Y + OpcScrollViewer.VerticalOffset) / oldZoom * _zoom;
                // Offsets are floored at zero because the ScrollViewer cannot scroll before the
                // content origin.
                OpcScrollViewer.ScrollToHorizontalOffset(Math.Max(0, scaledX - p.X));
                OpcScrollViewer.ScrollToVerticalOffset(Math.Max(0, scaledY - p.Y));
            }

            // Marks the event handled so the ScrollViewer does not also scroll on the same wheel
            // notch.
            e.Handled = true;
        }
    }

    private void OpenOnlyCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Goes through the debounce timer like text edits, not an immediate redraw.
        _showOpenOnly = OpenOnlyCheckBox.IsChecked == true;
        ScheduleFilterRedraw();
    }

    private void LineLabelModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLayoutChange)
            return;

        var item = LineLabelModeCombo.SelectedItem as ComboBoxItem;
        var tag = item?.Tag as string;
        // A missing item or an unknown tag falls back to MaxSize.
        _lineLabelMode = tag switch
        {
            "PipeTag" => LineLabelMode.PipeTag,
            "Both" => LineLabelMode.Both,
            _ => LineLabelMode.MaxSize
        };

        if (_drawings.Count > 0)
            DrawOverview();
    }

    /// <summary>
    /// Resets both the controls and the backing fields, then redraws immediately rather than
    /// waiting for the debounce.
    /// </summary>
    private void ClearFilter_Click(object sender, RoutedEventArgs e)
    {
        FilterTextBox.Text = "";
        OpenOnlyCheckBox.IsChecked = false;
        _filterText = "";
        _showOpenOnly = false;
        DrawOverview();
    }

    /// <summary>
    /// Static help text only. It describes the filter syntax but does not derive it from the
    /// matching code.
    /// </summary>
    private void FilterHelp_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show(
            "OPC Overview Filter\n" +
            "===================\n\n" +
            "The filter narrows the drawings and OPC connectors shown on the overview canvas.\n\n" +
            "TOKENS (AND logic)\n" +
            "  Type space-separated words. EVERY token must match for an item to be shown.\n" +
            "  Example:  \"6\"  steam   -> keeps only items containing both '6' AND 'steam'.\n\n" +
            "OR INSIDE A VALUE (|)\n" +
            "  Separate alternatives with '|' to match when ANY alternative matches.\n" +
            "  Works in both scoped and unscoped tokens.\n" +
            "  Examples:\n" +
            "    tag:HR|HS            -> tag contains HR OR HS.\n" +
            "    status:open|unconnected -> status is open OR unconnected.\n" +
            "    HR|HS                -> HR or HS anywhere (unscoped).\n" +
            "  Across tokens, AND logic still applies:\n" +
            "    tag:HR|HS line:6     -> (tag HR OR HS) AND (line contains 6).\n\n" +
            "EXCLUDE (NOT)\n" +
            "  Prefix a token with NOT (case-insensitive) to exclude items that match.\n" +
            "  Combines with Field:value and |.\n" +
            "  Examples:\n" +
            "    NOT tag:OPC-001      -> exclude any item whose tag contains OPC-001.\n" +
            "    NOT steam            -> exclude items containing 'steam' anywhere.\n" +
            "    NOT tag:HR|HS        -> exclude items whose tag contains HR or HS.\n" +
            "  Combines with AND:\n" +
            "    line:6 NOT tag:OPC-001 -> keeps items on line 6 except OPC-001.\n\n" +
            "FIELD-SCOPED TOKENS\n" +
            "  Use Field:value to search inside one field only. The field name is matched\n" +
            "  case-insensitively and ignores spaces, underscores, and hyphens.\n" +
            "  Example:  tag:OPC-001  line:6\"  connectedto:P-002\n" +
            "  Built-in fields:\n" +
            "    tag            - OPC tag\n" +
            "    line           - line number / display title\n" +
            "    connector       - connector number\n" +
            "    origin         - origin / destination\n" +
            "    drawing        - drawing name, path, or drawing number\n" +
            "    drawingnumber  - drawing number only\n" +
            "    connectedto    - connected-to tag\n" +
            "    connecteddrawing - connected-to drawing name\n" +
            "    flow           - flow direction icon\n" +
            "    status         - 'connected' or 'open'/'unconnected'\n" +
            "  Any other Plant 3D property name works too (e.g. Service:water, Area:6).\n\n" +
            "DISCOVERABILITY\n" +
            "  - Click the 'Fields ▾' button to browse every available field (built-in\n" +
            "    plus fields discovered in your loaded project data). Click 'Insert' to\n" +
            "    drop a Field: token into the filter, or click the example value to\n" +
            "    insert Field:value ready to run.\n" +
            "  - While typing, an autocomplete dropdown suggests matching field names\n" +
            "    (before the colon) and matching values from your data (after the colon).\n" +
            "    Use Up/Down + Enter to accept a suggestion, or Esc to dismiss it.\n\n" +
            "WHERE IT SEARCHES (unscoped tokens)\n" +
            "  A token without a colon is matched against:\n" +
            "    - drawing name and file path\n" +
            "    - OPC tag\n" +
            "    - line number\n" +
            "    - connector number\n" +
            "    - origin / destination\n" +
            "    - drawing number\n" +
            "    - connected-to tag and drawing name\n" +
            "    - any connector property value\n\n" +
            "HOW A DRAWING IS KEPT\n" +
            "  A drawing stays visible when it matches all tokens itself, OR when at least\n" +
            "  one of its OPC connectors matches all tokens. A drawing that matches on its\n" +
            "  own keeps ALL of its connectors; otherwise only the matching connectors show.\n\n" +
            "\"Open OPCs only\" CHECKBOX\n" +
            "  Hides drawings that have no unconnected OPCs. Combined with the filter it\n" +
            "  shows only the unconnected OPCs of the matching drawings.\n\n" +
            "TIPS\n" +
            "  - Matching is case-insensitive and matches anywhere in the text.\n" +
            "  - Tokens cannot contain spaces (use multiple tokens instead).\n" +
            "  - Click Clear to reset the filter and the checkbox.\n" +
            "  - Use the scrollbars or middle-mouse-drag to pan the canvas; Ctrl+wheel to zoom.",
            "OPC Filter Help", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// Restarting the timer pushes the pending redraw 180 ms past the latest call.
    /// </summary>
    private void ScheduleFilterRedraw()
    {
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    /// <summary>
    /// Async void, so every failure must be handled inside. The catch reports it and the finally
    /// always restores the cursor, including on the early return.
    /// </summary>
    private async void RefreshOverview(bool force = false)
    {
        Cursor = System.Windows.Input.Cursors.Wait;
        Report("Scanning P&ID OPC connections...");
        // Capture the current layout mode before the reset; a forced refresh of
        // the same project keeps it.
        var modeBeforeReset = CurrentLayoutMode().ToString();
        // A layout mode is kept only on a forced refresh when a project folder is already known
        // from an earlier scan.
        var keepLayout = force && !string.IsNullOrWhiteSpace(_projectFolder);
        var projectFolderBeforeReset = _projectFolder;
        // KPIs, grids, selection and canvas are emptied before scanning, so a failed or
        // project-less scan leaves an empty overview, not stale data.
        KpiDrawings.Text = "0";
        KpiConnectors.Text = "0";
        KpiConnected.Text = "0";
        KpiConnectedPct.Text = "";
        KpiUnconnected.Text = "0";
        _unconnectedRows.Clear();
        _pipeBridgeRows.Clear();
        ClearSelectionDetails();
        OpcCanvas.Children.Clear();

        try
        {
            var (dcfPath, projectFolder) = ConnectorScanner.GetProjectPaths();
            // Stored before the DCF check, so later saves and deletes target this folder even when
            // no project is found.
            _projectFolder = projectFolder;
            if (string.IsNullOrWhiteSpace(dcfPath))
            {
                Report("No active Plant 3D P&ID project was found.");
                return;
            }

            var saved = OverviewLayoutStore.Load(projectFolder);
            _manualPositions.Clear();
            foreach (var kv in saved.Positions)
            {
                if (IsFinite(kv.Value))
                    _manualPositions[kv.Key] = kv.Value;
            }
            _pinnedPaths.Clear();
            foreach (var path in saved.PinnedPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
                _pinnedPaths.Add(path);

            _comments.Clear();
            foreach (var kv in saved.Comments)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value))
                    _comments[kv.Key] = kv.Value;
            }

            // Out-of-range saved widths are ignored and the current width stays.
            if (saved.DetailPaneWidth >= 280 && saved.DetailPaneWidth <= 900)
            {
                _detailPaneWidth = saved.DetailPaneWidth;
                if (DetailPaneColumn != null)
                    DetailPaneColumn.Width = new GridLength(_detailPaneWidth);
            }

            // Example: Reload on the same project while in ForceDirected keeps ForceDirected even
            // if the store says Manual. A new folder, or a non-forced load, takes the stored mode.
            SetLayoutMode(
                keepLayout && string.Equals(projectFolderBeforeReset, projectFolder, StringComparison.OrdinalIgnoreCase)
                    ? modeBeforeReset
                    : saved.LayoutMode,
                suppressDraw: false);

            // Load the overview-view list and populate the view selector.
            _views.Clear();
            foreach (var v in OverviewViewStore.Load(projectFolder))
                _views.Add(v);
            RefreshViewCombo();

            _hiddenPaths.Clear();
            // Yields to the dispatcher so the wait cursor and status text can render before the
            // synchronous scan. The continuation resumes on the UI thread.
            await Task.Yield();

            // Runs on the UI thread, so the control does not respond during the scan.
            var drawings = ConnectorScanner.ScanFromPath(dcfPath, projectFolder);
            _drawings = drawings;
            // Selection is cleared after the scan as well, because selected paths may not exist in
            // the new drawing list.
            _selectedDrawingPath = "";
            _selectedRouteKey = "";
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            ClearSelectionDetails();
            _forceLayoutSettled = false;

            // Rebuilt from the newly scanned drawings so field and value suggestions match the
            // current data.
            RebuildFilterFieldCatalogue();

            // Placeholder connectors are excluded from every KPI and from the status message.
            var opcs = drawings.SelectMany(d => d.Connectors).Where(o => !o.IsPlaceholder).ToList();
            var connected = opcs.Count(c => c.IsConnected);
            var open = opcs.Count - connected;

            KpiDrawings.Text = drawings.Count.ToString("n0", CultureInfo.CurrentCulture);
            KpiConnectors.Text = opcs.Count.ToString("n0", CultureInfo.CurrentCulture);
            KpiConnected.Text = connected.ToString("n0", CultureInfo.CurrentCulture);
            // Whole percent. For example, 7 connected of 9 is 77.8, shown as "(78%)". It stays
            // blank when there are no connectors, avoiding division by zero.
            KpiConnectedPct.Text = opcs.Count == 0
                ? ""
                : $"({(connected * 100.0 / opcs.Count):0}%)";
            KpiUnconnected.Text = open.ToString("n0", CultureInfo.CurrentCulture);
            Report(opcs.Count == 0
                ? "No OPC connectors were found in the P&ID project database."
                : $"{ConnectedPairCount(opcs):n0} connected pair(s), {open:n0} unconnected connector(s).");

            DrawOverview();
        }
        catch (Exception ex)
        {
            Report("OPC scan failed: " + ex.Message);
        }
        finally
        {
            Cursor = null;
        }
    }

    private void PairRow_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries its row, and listeners receive that row's source OPC item.
        if (sender is Button btn && btn.Tag is UnconnectedOpcRow row)
            SourceRequested?.Invoke(row.Source);
    }

    /// <summary>
    /// Opens the drawing of the selected unconnected row and zooms to it. A failed result without a
    /// message shows a generic text.
    /// </summary>
    private async void UnconnectedGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (UnconnectedGrid.SelectedItem is not UnconnectedOpcRow row)
            return;

        Report($"Opening {row.DrawingDisplayName} and zooming to {row.ConnectorLabel}...");
        var result = await DrawingNavigationService.OpenAndZoomToOpcAsync(row.Source);
        Report(result.Success
            ? $"Opened {row.DrawingDisplayName} and zoomed to {row.ConnectorLabel}."
            : result.ErrorMessage ?? "Could not open selected OPC.");
    }

    private void LayoutModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Ignored while suppressed or before any drawings are scanned, so loading or setting
            // the combo does not save or draw.
            if (_suppressLayoutChange || _drawings.Count == 0)
                return;

            if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected)
                _forceLayoutSettled = false;

            // Switching to Manual with no stored positions first captures positions through
            // CaptureCurrentAutoLayout before saving.
            if (CurrentLayoutMode() == OverviewLayoutMode.Manual && _manualPositions.Count == 0)
                CaptureCurrentAutoLayout();

            SaveManualLayout();
            DrawOverview();
        }
        catch (Exception ex)
        {
            StopClusterMapAfterError("Could not change OPC overview layout: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears positions, pins, force nodes and comments, deletes the stored layout for the project
    /// folder, and returns to DrawingNumber mode.
    /// </summary>
    private void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _manualPositions.Clear();
            _pinnedPaths.Clear();
            _forceNodes.Clear();
            _comments.Clear();
            _forceLayoutSettled = false;
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            ClearSelectionDetails();
            OverviewLayoutStore.Delete(_projectFolder);
            SetLayoutMode(OverviewLayoutMode.DrawingNumber.ToString(), suppressDraw: false);
            DrawOverview();
            Report("Reset OPC overview layout.");
        }
        catch (Exception ex)
        {
            StopClusterMapAfterError("Could not reset OPC overview layout: " + ex.Message);
        }
    }

    /// <summary>
    /// Only drawings that have a force node are unpinned and lose their manual position. Pins for
    /// paths without a node stay.
    /// </summary>
    private void RelaxLayout_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            foreach (var path in _forceNodes.Keys.ToList())
            {
                _pinnedPaths.Remove(path);
                _manualPositions.Remove(path);
                _forceNodes[path].IsPinned = false;
            }

            _forceLayoutSettled = false;
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            ClearSelectionDetails();
            SaveManualLayout();
            DrawOverview();
            Report("Released pinned drawings and relaxed the OPC overview.");
        }
        catch (Exception ex)
        {
            StopClusterMapAfterError("Could not relax OPC overview layout: " + ex.Message);
        }
    }

    /// <summary>
    /// Needs a selected drawing. It removes that drawing's pin and manual position and clears its
    /// force node's pin flag before saving and redrawing.
    /// </summary>
    private void ReleaseSelected_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_selectedDrawingPath))
            {
                Report("Select a drawing sphere before releasing it.");
                return;
            }

            _pinnedPaths.Remove(_selectedDrawingPath);
            _manualPositions.Remove(_selectedDrawingPath);
            if (_forceNodes.TryGetValue(_selectedDrawingPath, out var node))
                node.IsPinned = false;

            SaveManualLayout();
            DrawOverview();
            Report($"Released {System.IO.Path.GetFileNameWithoutExtension(_selectedDrawingPath)} from its pinned overview position.");
        }
        catch (Exception ex)
        {
            StopClusterMapAfterError("Could not release selected OPC overview drawing: " + ex.Message);
        }
    }
}
