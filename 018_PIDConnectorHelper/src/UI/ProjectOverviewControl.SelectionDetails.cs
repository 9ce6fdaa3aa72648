/*
 * Handles selection on the cluster map. It draws the dashed box-select rectangle on OpcCanvas,
 * toggles the selection of a single drawing, a drawing group or a bridge route, and fills the
 * details panel for whatever is selected. The selection state lives in _selectedDrawingPath,
 * _selectedClusterKey with _selectedClusterDrawingPaths, and _selectedRouteKey. Selecting one kind
 * clears the other kinds, fills or clears the details, then calls DrawOverview to redraw. The
 * details methods rebuild the flat _selectionRows and the grouped _selectionTree, set the title,
 * summary, inline comment and button visibility, and finish with ShowSelectionTab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// CLUSTER MAP
    /// </summary>
    public partial class ProjectOverviewControl : UserControl
    {
        // ---------------------------------------------------------------
        //  BOX SELECT VISUAL
        // ---------------------------------------------------------------
        private void EnsureBoxSelectVisual()
        {
            // The rectangle is created once and then reused, so repeated drag updates don't add
            // duplicate children to the canvas.
            if (_boxSelectVisual != null)
                return;

            // The fill is the outline colour at alpha 42 of 255, so items underneath stay visible.
            // IsHitTestVisible is false so the rectangle doesn't capture the mouse events that
            // drive the drag.
            _boxSelectVisual = new System.Windows.Shapes.Rectangle
            {
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(42, 79, 127, 155)),
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(79, 127, 155)),
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection(new[] { 4.0, 2.0 }),
                IsHitTestVisible = false
            };
            // A z-index of 100 keeps the rectangle drawn above canvas children that have a lower
            // z-index.
            Panel.SetZIndex(_boxSelectVisual, 100);
            OpcCanvas.Children.Add(_boxSelectVisual);
        }

        /// <summary>
        /// Moves and resizes the rectangle to a canvas-space Rect, typically one built by
        /// NormalizedRect from the drag start and the current point.
        /// </summary>
        private void UpdateBoxSelectVisual(Rect rect)
        {
            EnsureBoxSelectVisual();
            if (_boxSelectVisual == null)
                return;

            Canvas.SetLeft(_boxSelectVisual, rect.Left);
            Canvas.SetTop(_boxSelectVisual, rect.Top);
            // Rect.Empty reports negative-infinity sizes, and clamping to zero keeps Width and
            // Height valid for the shape.
            _boxSelectVisual.Width = Math.Max(0, rect.Width);
            _boxSelectVisual.Height = Math.Max(0, rect.Height);
        }

        private void RemoveBoxSelectVisual()
        {
            if (_boxSelectVisual == null)
                return;

            // Removing the shape and nulling the field lets the next EnsureBoxSelectVisual create
            // a fresh rectangle.
            OpcCanvas.Children.Remove(_boxSelectVisual);
            _boxSelectVisual = null;
        }

        /// <summary>
        /// Builds a rectangle from two corners given in any order, so a drag can go in any
        /// direction. For example, a=(50,10) and b=(20,40) give Left 20, Top 10, Width 30 and
        /// Height 30.
        /// </summary>
        private static Rect NormalizedRect(System.Windows.Point a, System.Windows.Point b)
        {
            return new Rect(
                Math.Min(a.X, b.X),
                Math.Min(a.Y, b.Y),
                Math.Abs(a.X - b.X),
                Math.Abs(a.Y - b.Y));
        }

        /// <summary>
        /// Handles a click on a route shape, which carries its route key in Tag. A missing,
        /// non-string or blank Tag returns without marking the event handled.
        /// </summary>
        private void RouteVisual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(sender is FrameworkElement fe) || !(fe.Tag is string routeKey) || string.IsNullOrWhiteSpace(routeKey))
                    return;
                SelectRoute(routeKey);
                // Marking the event handled stops it from bubbling up to ancestor mouse handlers
                // after the route is selected.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                // Any exception during selection stops the cluster map and carries the exception
                // message.
                StopClusterMapAfterError("OPC overview route selection failed: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        //  SELECT DRAWING
        // ---------------------------------------------------------------
        private void SelectDrawing(string path)
        {
            // Selecting a drawing clears any cluster and route selection first.
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            _selectedRouteKey = "";
            // The comparison ignores case, so clicking the selected drawing again toggles it off.
            // Selecting "A.dwg" and then "a.dwg" leaves no drawing selected.
            _selectedDrawingPath = string.Equals(_selectedDrawingPath, path, StringComparison.OrdinalIgnoreCase)
                ? ""
                : path;

            if (string.IsNullOrWhiteSpace(_selectedDrawingPath))
                ClearSelectionDetails();
            else
                SelectDrawingDetails(_selectedDrawingPath);

            // Redraws after the state changes so the highlight matches the new selection.
            DrawOverview();
        }

        // ---------------------------------------------------------------
        //  SELECT CLUSTER
        // ---------------------------------------------------------------
        private void SelectCluster(ForceCluster cluster)
        {
            // Clicking the selected group collapses it. This branch clears only the cluster state
            // and the details.
            if (IsSelectedCluster(cluster))
            {
                _selectedClusterKey = "";
                _selectedClusterDrawingPaths.Clear();
                ClearSelectionDetails();
                Report("Collapsed drawing group.");
            }
            else
            {
                _selectedDrawingPath = "";
                _selectedRouteKey = "";
                _selectedClusterKey = cluster.Key;
                // The path set uses a case-insensitive comparer, so later membership checks ignore
                // case like the other path comparisons.
                _selectedClusterDrawingPaths = cluster.Drawings.Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                SelectClusterDetails(cluster);
                // The status message lists the name of every drawing in the group.
                Report($"Group contains {cluster.Drawings.Count:n0} drawings: {string.Join(", ", cluster.Drawings.Select(d => d.Name))}");
            }
            DrawOverview();
        }

        // ---------------------------------------------------------------
        //  SELECT ROUTE
        // ---------------------------------------------------------------
        private void SelectRoute(string routeKey)
        {
            _selectedDrawingPath = "";
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            // This uses the same case-insensitive toggle as drawings: the same key again clears
            // the route selection.
            _selectedRouteKey = string.Equals(_selectedRouteKey, routeKey, StringComparison.OrdinalIgnoreCase)
                ? ""
                : routeKey;

            if (string.IsNullOrWhiteSpace(_selectedRouteKey))
            {
                ClearSelectionDetails();
                Report("Cleared pipe bridge selection.");
            }
            else
            {
                SelectRouteDetails(_selectedRouteKey);
            }

            DrawOverview();
        }

        // ---------------------------------------------------------------
        //  CLEAR SELECTION DETAILS
        // ---------------------------------------------------------------
        private void ClearSelectionDetails()
        {
            // Resets the panel to its placeholder state. Blanking _selectionCommentKey leaves
            // comment editing with no target.
            _selectionRows.Clear();
            _selectionTree.Clear();
            SelectionTitleText.Text = "Click a drawing group or route";
            SelectionSummaryText.Text = "Selection details will show here.";
            if (SelectionCommentText != null) { SelectionCommentText.Text = ""; SelectionCommentText.Visibility = Visibility.Collapsed; }
            if (ExpandAllButton != null)  ExpandAllButton.Visibility = Visibility.Collapsed;
            if (CollapseAllButton != null) CollapseAllButton.Visibility = Visibility.Collapsed;
            _selectionCommentKey = "";
            if (EditCommentButton != null) EditCommentButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A blank comment hides the text block, and any other comment is shown wrapped in double
        /// quotes. Passing "" always hides it.
        /// </summary>
        private void ShowInlineComment(string key)
        {
            if (SelectionCommentText == null) return;
            string comment = CommentFor(key);
            if (string.IsNullOrWhiteSpace(comment)) { SelectionCommentText.Text = ""; SelectionCommentText.Visibility = Visibility.Collapsed; return; }
            SelectionCommentText.Text = "\"" + comment + "\"";
            SelectionCommentText.Visibility = Visibility.Visible;
        }

        private static SelectionGroupNode MakeGroup(string header, string badge)
        {
            // Groups start expanded, so every connector row is visible as soon as a selection is
            // made.
            return new SelectionGroupNode { Header = header, Badge = badge, IsExpanded = true };
        }

        /// <summary>
        /// Builds one tree row for a connector. Each field is looked up under several alternative
        /// property names.
        /// </summary>
        private static SelectionLineNode LineFromOpc(OpcItem opc)
        {
            PipeSizeInfo? size = ResolvePipeSizeInfo(opc);
            string from = FirstProperty(opc, "From", "FromEquipment", "Start", "Source");
            string to = FirstProperty(opc, "To", "ToEquipment", "End", "Destination");
            string area = FirstGroupProperty(opc, "Area", "PipeLineGroupArea");
            // The line-level spec properties come first, and the group-level spec names are the
            // fallback through FirstNonEmpty.
            string spec = FirstNonEmpty(FirstProperty(opc, "PipeLineSpec", "PipeLineGroupNominalSpec"),
                                        FirstGroupProperty(opc, "Spec", "NominalSpec", "PipeLineGroupSpec", "PipeLineGroupNominalSpec"));
            string pipeGroup = FirstProperty(opc, "PipeLineGroupTag", "PipeLineGroup.Tag");
            // Only non-blank values go into Detail. A connector with From "P-101" and Spec "A1"
            // gives "From: P-101  |  Spec: A1".
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(from)) parts.Add("From: " + from);
            if (!string.IsNullOrWhiteSpace(to)) parts.Add("To: " + to);
            if (!string.IsNullOrWhiteSpace(area)) parts.Add("Area: " + area);
            if (!string.IsNullOrWhiteSpace(spec)) parts.Add("Spec: " + spec);
            if (!string.IsNullOrWhiteSpace(pipeGroup)) parts.Add("Group: " + pipeGroup);
            string insulation = FirstGroupProperty(opc, "Insulation", "InsulationType", "InsulationThickness", "PipeLineGroupInsulation", "PipeLineGroupInsulationType", "PipeLineGroupInsulationThickness");
            if (!string.IsNullOrWhiteSpace(insulation)) parts.Add("Insul: " + insulation);
            string heatTracing = FirstGroupProperty(opc, "HeatTracing", "HeatTracingType", "Tracing", "PipeLineGroupHeatTracing", "PipeLineGroupHeatTracingType", "PipeLineGroupTracing");
            if (!string.IsNullOrWhiteSpace(heatTracing)) parts.Add("Trace: " + heatTracing);

            // The size shows as "unknown" when ResolvePipeSizeInfo returns no value. The line
            // falls back to the pipe tag properties when LineNumber is empty.
            return new SelectionLineNode
            {
                Line = FirstNonEmpty(opc.LineNumber, FirstProperty(opc, "PipeLineTag", "PipeLineGroupTag")),
                Size = size.HasValue ? FormatSize(size.Value.Size) : "unknown",
                Connector = ConnectorLabel(opc),
                Status = opc.StatusLabel,
                Detail = string.Join("  |  ", parts)
            };
        }

        /// <summary>
        /// Builds a tree row for one paired line of a route. The Connector column holds the two
        /// drawing names joined by "-&gt;", and Status appears both as a column and in Detail.
        /// </summary>
        private static SelectionLineNode LineFromRoutePair(RoutePairDetail pair)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(pair.FromConnector)) parts.Add("From: " + pair.FromConnector);
            if (!string.IsNullOrWhiteSpace(pair.ToConnector)) parts.Add("To: " + pair.ToConnector);
            if (!string.IsNullOrWhiteSpace(pair.Status)) parts.Add("Status: " + pair.Status);

            return new SelectionLineNode
            {
                Line = pair.LineNumber,
                Size = pair.Size,
                Connector = pair.FromDrawing + " -> " + pair.ToDrawing,
                Status = pair.Status,
                Detail = string.Join("  |  ", parts)
            };
        }

        private void SelectDrawingDetails(string path)
        {
            // The drawing is found by path ignoring case. If it is no longer in _drawings, the
            // panel is cleared instead.
            DrawingNode? drawing = _drawings.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
            if (drawing == null) { ClearSelectionDetails(); return; }
            // Metrics are computed only over visible drawings and their logical routes, so the
            // summary counts follow the current visibility.
            List<DrawingNode> visible = VisibleDrawings();
            List<ConnectionRoute> logicalRoutes = BuildLogicalRoutes(visible);
            Dictionary<string, DrawingMetric> metrics = BuildDrawingMetrics(visible, logicalRoutes);
            _selectionRows.Clear(); _selectionTree.Clear();
            // Placeholder connectors are left out, and the rest are ordered with natural string
            // ordering by line number and then by connector label.
            var opcs = drawing.Connectors.Where(c => !c.IsPlaceholder)
                .OrderBy(c => c.LineNumber, LocalNaturalStringComparer.Instance)
                .ThenBy(ConnectorLabel, LocalNaturalStringComparer.Instance).ToList();
            // Groups are keyed by the line number, or by the pipe tag when that is empty. "(no
            // line)" applies only when FirstNonEmpty yields null.
            var byLine = opcs.GroupBy(o => FirstNonEmpty(o.LineNumber, FirstProperty(o, "PipeLineTag", "PipeLineGroupTag")) ?? "(no line)")
                .OrderBy(g => g.Key, LocalNaturalStringComparer.Instance);
            // lineCount counts the line groups, for use in the summary text.
            int lineCount = 0;
            foreach (var lineGroup in byLine)
            {
                lineCount++;
                SelectionGroupNode lineNode = MakeGroup(lineGroup.Key, $"{lineGroup.Count()} OPC");
                foreach (var opc in lineGroup.OrderBy(o => ConnectorLabel(o), LocalNaturalStringComparer.Instance))
                {
                    // Each connector is added both to the flat rows and as a child of its line
                    // group, so the two views hold the same connectors.
                    _selectionRows.Add(OverviewSelectionRow.FromOpc(opc)); lineNode.Children.Add(LineFromOpc(opc));
                }
                _selectionTree.Add(lineNode);
            }
            SelectionTitleText.Text = "Drawing " + drawing.Name;
            // The summary uses the computed metric when one exists for this path. Otherwise it
            // falls back to counting the non-placeholder connectors collected here.
            SelectionSummaryText.Text = metrics.TryGetValue(drawing.Path, out DrawingMetric? metric)
                ? $"{metric.TotalCount:n0} OPC, {metric.UnconnectedCount:n0} open, {metric.UniqueConnectedDrawings:n0} connected drawing(s), {lineCount:n0} line(s)."
                : $"{opcs.Count:n0} OPC connector(s) on {lineCount:n0} line(s).";
            // The drawing path becomes the comment key, so comment edits apply to this drawing.
            _selectionCommentKey = drawing.Path; ShowInlineComment(drawing.Path);
            // The button reads "Edit Comment..." only when a non-blank comment already exists for
            // the path.
            if (EditCommentButton != null) { EditCommentButton.Visibility = Visibility.Visible; EditCommentButton.Content = string.IsNullOrWhiteSpace(CommentFor(drawing.Path)) ? "Add Comment..." : "Edit Comment..."; }
            // The expand and collapse buttons appear only when the tree has at least one group.
            if (ExpandAllButton != null)  ExpandAllButton.Visibility  = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (CollapseAllButton != null) CollapseAllButton.Visibility = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowSelectionTab();
        }

        /// <summary>
        /// Builds one flat row per drawing but one tree group per drawing holding its connectors,
        /// with drawings ordered naturally by name. Metrics cover only visible drawings.
        /// </summary>
        private void SelectClusterDetails(ForceCluster cluster)
        {
            List<DrawingNode> visible = VisibleDrawings();
            List<ConnectionRoute> logicalRoutes = BuildLogicalRoutes(visible);
            Dictionary<string, DrawingMetric> metrics = BuildDrawingMetrics(visible, logicalRoutes);
            _selectionRows.Clear(); _selectionTree.Clear();
            foreach (var d in cluster.Drawings.OrderBy(d => d.Name, LocalNaturalStringComparer.Instance))
            {
                metrics.TryGetValue(d.Path, out DrawingMetric? metric);
                _selectionRows.Add(OverviewSelectionRow.FromDrawing(d, metric));
                var opcs = d.Connectors.Where(c => !c.IsPlaceholder)
                    .OrderBy(c => c.LineNumber, LocalNaturalStringComparer.Instance)
                    .ThenBy(ConnectorLabel, LocalNaturalStringComparer.Instance).ToList();
                // The badge shows total and open counts from the metric when the drawing has one.
                // Otherwise it shows only the non-placeholder connector count.
                string badge = metric == null ? $"{opcs.Count} OPC" : $"{metric.TotalCount} OPC / {metric.UnconnectedCount} open";
                SelectionGroupNode drawingNode = MakeGroup(d.Name, badge);
                foreach (var opc in opcs) drawingNode.Children.Add(LineFromOpc(opc));
                _selectionTree.Add(drawingNode);
            }
            SelectionTitleText.Text = $"{cluster.Drawings.Count:n0} drawing group";
            SelectionSummaryText.Text = $"{cluster.TotalConnectors:n0} OPC, {cluster.OpenConnectors:n0} open, {cluster.RouteCount:n0} bridge route(s).";
            // The cluster key becomes the comment key.
            _selectionCommentKey = cluster.Key; ShowInlineComment(cluster.Key);
            // The button label follows cluster.Comment, while the inline text comes from
            // CommentFor(cluster.Key).
            if (EditCommentButton != null) { EditCommentButton.Visibility = Visibility.Visible; EditCommentButton.Content = string.IsNullOrWhiteSpace(cluster.Comment) ? "Add Comment..." : "Edit Comment..."; }
            if (ExpandAllButton != null)  ExpandAllButton.Visibility  = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (CollapseAllButton != null) CollapseAllButton.Visibility = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowSelectionTab();
        }

        private void SelectRouteDetails(string routeKey)
        {
            // Routes are rebuilt from the visible drawings. A key that no longer matches any
            // route, for example after its drawings are hidden, clears the panel.
            ConnectionRoute? route = BuildLogicalRoutes(VisibleDrawings()).FirstOrDefault(r => string.Equals(r.RouteKey, routeKey, StringComparison.OrdinalIgnoreCase));
            if (route == null) { ClearSelectionDetails(); return; }
            _selectionRows.Clear(); _selectionTree.Clear();
            // Pairs are sorted before grouping. GroupBy keeps the source order within each group,
            // so the pairs under a line stay ordered by FromConnector.
            var byLine = route.Pairs.OrderBy(p => p.LineNumber, LocalNaturalStringComparer.Instance)
                .ThenBy(p => p.FromConnector, LocalNaturalStringComparer.Instance)
                .GroupBy(p => p.LineNumber)
                .OrderBy(g => g.Key, LocalNaturalStringComparer.Instance);
            foreach (var lineGroup in byLine)
            {
                SelectionGroupNode node = MakeGroup(lineGroup.Key, $"{lineGroup.Count()} pair");
                foreach (var pair in lineGroup) { _selectionRows.Add(OverviewSelectionRow.FromRoutePair(pair)); node.Children.Add(LineFromRoutePair(pair)); }
                _selectionTree.Add(node);
            }
            SelectionTitleText.Text = route.Route;
            // An empty size mix is shown as "unknown".
            SelectionSummaryText.Text = $"{route.PairCount:n0} paired line(s), max {route.MaxSizeLabel}, size mix {FirstNonEmpty(route.SizeMix, "unknown")}.";
            // Routes carry no comment key, so the inline comment and the Edit button are hidden
            // for them.
            ShowInlineComment("");
            _selectionCommentKey = "";
            if (EditCommentButton != null) EditCommentButton.Visibility = Visibility.Collapsed;
            if (ExpandAllButton != null)  ExpandAllButton.Visibility  = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (CollapseAllButton != null) CollapseAllButton.Visibility = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowSelectionTab();
            // Unlike drawing selection, route selection also reports its pair count to the status
            // line.
            Report($"Selected pipe bridge {route.Route}: {route.PairCount:n0} paired line(s).");
        }
    }
}
