/*
 * A WPF user control that hosts the OPC connector manager: it creates a ConnectorManagerViewModel
 * as its DataContext and passes button, context-menu, tree and drag-drop events to it. An OPC can
 * become source or target through tree selection, Ctrl+click, buttons, menus, drops onto the
 * source and target chips, or a drop onto another row, which pairs the two directly. The project
 * overview control is built on the first visit to tab index 1, or on ShowProjectTab, and its
 * events are forwarded to the view model. When the view model requests it, the control re-selects
 * the matching tree item on a deferred dispatcher pass. A flag makes the tree's selection handler
 * ignore that pass. Unloaded runs Shutdown, which detaches the request handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// Host-embeddable P&amp;ID OPC connector-manager UI: connector tree, source/target
    /// selection, connect and disconnect, plus a project overview tab.
    /// </summary>
    public partial class OpcManagerControl : UserControl
    {
        public event Action<string> TitleChanged;
        public event Action CloseRequested;

        private readonly ConnectorManagerViewModel _vm;
        /// <summary>
        /// Set while RestoreTreeSelections runs, so programmatic re-selection is not reported back
        /// to the view model as a user pick.
        /// </summary>
        private bool _restoringTreeSelection;
        /// <summary>
        /// Armed together with _dragCandidate by a plain left press on an OPC row. It is cleared
        /// when the button is released, when the press lands on a placeholder or outside any row,
        /// or when a drag starts.
        /// </summary>
        private Point? _dragStartPoint;
        private OpcItem _dragCandidate;
        private ProjectOverviewControl _projectTab;
        /// <summary>
        /// True only while EnsureProjectTabCreated runs, so a SelectionChanged raised during
        /// construction does not start a second build.
        /// </summary>
        private bool _projectTabCreating;

        public OpcManagerControl()
        {
            InitializeComponent();
            _vm = new ConnectorManagerViewModel();
            DataContext = _vm;
            // Detached in Shutdown, which the Unloaded handler below calls.
            _vm.TreeSelectionRefreshRequested += RestoreTreeSelections;
            MainTabs.SelectionChanged += MainTabs_SelectionChanged;
            Unloaded += (_, _) => Shutdown();
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 is the project overview tab, which is built on its first visit instead of at
            // startup.
            if (MainTabs.SelectedIndex == 1 && _projectTab == null && !_projectTabCreating)
                EnsureProjectTabCreated();
        }

        private void EnsureProjectTabCreated()
        {
            if (_projectTab != null) return;
            _projectTabCreating = true;
            var tab = new ProjectOverviewControl();
            tab.SourceRequested += OnProjectSourceRequested;
            tab.StatusReported += OnProjectStatusReported;
            tab.ApplyTheme(true);
            ProjectTabHost.Content = tab;
            _projectTab = tab;
            _projectTabCreating = false;
        }

        public void ShowProjectTab()
        {
            // If there is only one tab, the switch is skipped but the overview control is still
            // created.
            if (MainTabs.Items.Count > 1)
                MainTabs.SelectedIndex = 1;
            if (_projectTab == null)
                EnsureProjectTabCreated();
        }

        private async void OnProjectSourceRequested(OpcItem opc)
        {
            // Jump to the manager with this OPC as the source and
            // its cross-drawing candidates scanned.
            MainTabs.SelectedIndex = 0;
            // The manager tab, index 0, is shown before the scan is awaited, so the user sees the
            // result appear.
            await _vm.SelectAsSourceCrossScanAsync(opc);
        }

        private void OnProjectStatusReported(string message)
        {
            _vm.StatusText = message;
        }

        /// <summary>Rescan the project.</summary>
        public void Refresh()
        {
            _vm.Refresh();
        }

        /// <summary>
        /// One-click "load everything" — same as the button.
        /// </summary>
        public void LoadAllOnStart()
        {
            _vm.StatusText = "Loading all OPCs — this can take up to a minute on large projects...";
            // The discarded task lets this return at once, while loading goes on in the
            // background.
            _ = _vm.LoadAllDrawingsAsync();
        }

        /// <summary>Kept as a no-op for API compatibility.</summary>
        public void SavePaletteState() { }

        public void Shutdown()
        {
            _vm.TreeSelectionRefreshRequested -= RestoreTreeSelections;
        }

        /// <summary>Hosted in a dock panel — closing is host-owned via <see cref="CloseRequested"/>.</summary>
        protected void RequestClose() => CloseRequested?.Invoke();

        protected void NotifyTitleChanged(string title) => TitleChanged?.Invoke(title);

        private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.Refresh();

        private async void LoadAllDrawings_Click(object sender, RoutedEventArgs e) => await _vm.LoadAllDrawingsAsync();

        private void Config_Click(object sender, RoutedEventArgs e) => _vm.EditConfig(Window.GetWindow(this));

        private void ClearSource_Click(object sender, RoutedEventArgs e) => _vm.ClearSource();

        private void ClearTarget_Click(object sender, RoutedEventArgs e) => _vm.ClearTarget();

        private async void Connect_Click(object sender, RoutedEventArgs e) => await _vm.ConnectAsync();

        private void ConnectorTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Skip selections made by RestoreTreeSelections, otherwise the re-selection would feed
            // back into SelectFromTree.
            if (_restoringTreeSelection) return;
            if (e.NewValue is OpcItem opc) _vm.SelectFromTree(opc);
        }

        // Ctrl+click picks the target; a plain press arms a drag.
        private void ConnectorTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to the nearest element whose DataContext is an
            // OpcItem. A press outside any OPC row yields null and disarms the drag.
            OpcItem opc = FindOpcFromVisual(e.OriginalSource as DependencyObject);
            if (opc == null || opc.IsPlaceholder)
            {
                _dragStartPoint = null;
                _dragCandidate = null;
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                _vm.SelectAsTarget(opc);
                // Marking the preview handled keeps the tree from processing the press, so the
                // item becomes target without being armed for a drag.
                e.Handled = true;
                return;
            }

            // Stored relative to ConnectorTree so that the move handler compares positions in the
            // same coordinates.
            _dragStartPoint = e.GetPosition(ConnectorTree);
            _dragCandidate = opc;
        }

        private void ConnectorTree_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragStartPoint == null || _dragCandidate == null) return;
            // A released button means the press ended without a drag, so the armed state is
            // dropped.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragStartPoint = null;
                _dragCandidate = null;
                return;
            }

            Point point = e.GetPosition(ConnectorTree);
            // A drag starts only once the movement reaches the system minimum on either axis. If
            // both minimums were 4, a move of (3,3) stays a click, while (5,0) starts a drag.
            if (Math.Abs(point.X - _dragStartPoint.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(point.Y - _dragStartPoint.Value.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            OpcItem dragged = _dragCandidate;
            // Cleared before DoDragDrop, which blocks until the drop ends, so mouse moves during
            // the drag cannot start a second one.
            _dragStartPoint = null;
            _dragCandidate = null;
            // The payload is keyed by the OpcItem type, which is what TryGetDraggedOpc looks for.
            DragDrop.DoDragDrop(ConnectorTree, new DataObject(typeof(OpcItem), dragged), DragDropEffects.Move);
        }

        // Lazy load – drawings load as their nodes expand.
        private async void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem tvi && tvi.DataContext is DrawingNode node)
                await _vm.EnsureDrawingLoadedAsync(node);
        }

        private void PickSuggestion_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is SuggestedPartner s)
                _vm.SelectAsTarget(s.Opc);
        }

        private void SetAsSource_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedOpc != null) _vm.SelectAsSource(_vm.SelectedOpc);
        }

        private void SetAsTarget_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.SelectedOpc != null) _vm.SelectAsTarget(_vm.SelectedOpc);
        }

        private async void DisconnectSelected_Click(object sender, RoutedEventArgs e) => await _vm.DisconnectAsync();

        private void ContextSetSource_Click(object sender, RoutedEventArgs e)
        {
            OpcItem opc = OpcFromMenu(sender);
            if (opc != null) _vm.SelectAsSource(opc);
        }

        private void ContextSetTarget_Click(object sender, RoutedEventArgs e)
        {
            OpcItem opc = OpcFromMenu(sender);
            if (opc != null) _vm.SelectAsTarget(opc);
        }

        private async void ContextClearLine_Click(object sender, RoutedEventArgs e)
        {
            OpcItem opc = OpcFromMenu(sender);
            if (opc == null) return;
            // Reference equality chooses which slot to clear. Any other item first becomes the
            // source, replacing the current one, and then has its line cleared.
            if (ReferenceEquals(opc, _vm.Source))
                await _vm.ClearLineNumberSourceAsync();
            else if (ReferenceEquals(opc, _vm.Target))
                await _vm.ClearLineNumberTargetAsync();
            else
            {
                _vm.SelectAsSource(opc);
                await _vm.ClearLineNumberSourceAsync();
            }
        }

        private async void ContextDisconnect_Click(object sender, RoutedEventArgs e)
        {
            OpcItem opc = OpcFromMenu(sender);
            if (opc == null) return;
            // DisconnectAsync acts on SelectedOpc, so the menu's item is made the selection first.
            _vm.SelectedOpc = opc;
            await _vm.DisconnectAsync();
        }

        private static OpcItem OpcFromMenu(object sender)
        {
            // Depends on the menu item's DataContext being the row's OpcItem; anything else yields
            // null, and the callers then do nothing.
            return (sender as FrameworkElement)?.DataContext as OpcItem;
        }

        private void Chip_DragEnter(object sender, DragEventArgs e)
        {
            // The chip is highlighted only when the drag carries an OpcItem; DragLeave and the
            // drop handlers reset the border to 1.
            if (TryGetDraggedOpc(e) != null && sender is Border b)
                b.BorderThickness = new Thickness(2);
        }

        private void Chip_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is Border b) b.BorderThickness = new Thickness(1);
        }

        private void Chip_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = TryGetDraggedOpc(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            // Handled stops outer elements from replacing the effect, so the cursor shows whether
            // a drop will be accepted.
            e.Handled = true;
        }

        private void SourceChip_Drop(object sender, DragEventArgs e)
        {
            if (sender is Border b) b.BorderThickness = new Thickness(1);
            OpcItem opc = TryGetDraggedOpc(e);
            if (opc != null) _vm.SelectAsSource(opc);
        }

        private void TargetChip_Drop(object sender, DragEventArgs e)
        {
            if (sender is Border b) b.BorderThickness = new Thickness(1);
            OpcItem opc = TryGetDraggedOpc(e);
            if (opc != null) _vm.SelectAsTarget(opc);
        }

        private void OpcRow_DragOver(object sender, DragEventArgs e)
        {
            OpcItem dragged = TryGetDraggedOpc(e);
            OpcItem target = (sender as FrameworkElement)?.DataContext as OpcItem;
            // Uses the same test as OpcRow_Drop, so the cursor matches whether the drop will act.
            bool ok = dragged != null && target != null && CanPairFromRowDrop(dragged, target);
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void OpcRow_Drop(object sender, DragEventArgs e)
        {
            OpcItem dragged = TryGetDraggedOpc(e);
            OpcItem target = (sender as FrameworkElement)?.DataContext as OpcItem;
            if (dragged != null && target != null && CanPairFromRowDrop(dragged, target))
            {
                _vm.PairFromDrop(dragged, target);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pairing needs two distinct items, neither a placeholder nor already connected, on
        /// different drawings. Paths are compared ignoring case, so "A.dwg" and "a.DWG" count as
        /// one drawing and are refused.
        /// </summary>
        private static bool CanPairFromRowDrop(OpcItem source, OpcItem target)
        {
            if (ReferenceEquals(source, target)) return false;
            if (source.IsPlaceholder || target.IsPlaceholder) return false;
            if (source.IsConnected || target.IsConnected) return false;
            return !string.Equals(source.DrawingPath, target.DrawingPath, StringComparison.OrdinalIgnoreCase);
        }

        private static OpcItem TryGetDraggedOpc(DragEventArgs e)
        {
            // Drags from outside this control, such as files, carry no OpcItem and return null.
            if (!e.Data.GetDataPresent(typeof(OpcItem))) return null;
            return e.Data.GetData(typeof(OpcItem)) as OpcItem;
        }

        private void RestoreTreeSelections()
        {
            // Queued at Background priority so that it runs after pending layout, when the
            // containers for refreshed items can exist.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    _restoringTreeSelection = true;
                    // The preference order is the selected item, then the source, then the target.
                    OpcItem target = _vm.SelectedOpc ?? _vm.Source ?? _vm.Target;
                    if (target != null)
                        SelectTreeItem(ConnectorTree, target);
                }
                finally
                {
                    // The finally block resets the flag even if selection throws, so later user
                    // clicks still reach the view model.
                    _restoringTreeSelection = false;
                }
            }), DispatcherPriority.Background);
        }

        private static bool SelectTreeItem(ItemsControl parent, object target)
        {
            if (target == null) return false;
            // Forces layout so that containers for the current items are generated before they are
            // looked up.
            parent.UpdateLayout();

            foreach (object item in parent.Items)
            {
                // Items without a generated container are skipped, so their subtrees are not
                // searched.
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem tvi)
                    continue;

                if (ReferenceEquals(item, target))
                {
                    tvi.IsSelected = true;
                    tvi.BringIntoView();
                    return true;
                }

                // Expanding the drawing that holds the target generates its child containers, so
                // the recursive call below can find and select it.
                if (target is OpcItem opc && item is DrawingNode dn && dn.Connectors.Contains(opc))
                {
                    tvi.IsExpanded = true;
                    tvi.UpdateLayout();
                }

                // A depth-first search that stops at the first match anywhere beneath this item.
                if (SelectTreeItem(tvi, target))
                    return true;
            }

            return false;
        }

        private static OpcItem FindOpcFromVisual(DependencyObject source)
        {
            while (source != null)
            {
                if (source is FrameworkElement fe && fe.DataContext is OpcItem opc)
                    return opc;

                // VisualTreeHelper.GetParent throws for elements that are not visuals, such as
                // text content elements, so those climb the logical tree instead.
                source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }

            return null;
        }
    }
}
