/*
 * Handles window (box) selection on the project overview, comment storage and HTML export for the
 * control. SelectBoxDetails rebuilds routes, metrics and layout positions from the visible
 * drawings, then hit-tests drawing rectangles and route segments against the selection rectangle.
 * It fills the selection rows and tree, and stores the chosen drawing paths in
 * _selectedClusterDrawingPaths, which IsSelectedConnection reads. Those fields are set before
 * DrawOverview runs. Comments live in _comments, keyed by drawing path or cluster key, and each
 * accepted change is persisted through SaveManualLayout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Recomputes routes, metrics and positions from the visible drawings, so the hit test uses
        /// a layout built from the same inputs as the route segments.
        /// </summary>
        private void SelectBoxDetails(Rect selection)
        {
            var visibleDrawings = VisibleDrawings();
            if (visibleDrawings.Count == 0)
            {
                // With nothing visible, the details are cleared and the method returns before the
                // selection fields are touched or anything is redrawn.
                ClearSelectionDetails();
                return;
            }

            var routes = BuildLogicalRoutes(visibleDrawings);
            var metricsByPath = BuildDrawingMetrics(visibleDrawings, routes);
            var positions = LayoutDrawings(visibleDrawings, metricsByPath, routes);

            // A drawing counts when any part of its layout rectangle meets the selection, not only
            // when fully enclosed; drawings with no position are skipped.
            var selectedDrawings = visibleDrawings
                .Where(d => positions.TryGetValue(d.Path, out var rect) && selection.IntersectsWith(rect))
                .OrderBy(d => d.Name, LocalNaturalStringComparer.Instance)
                .ToList();

            var visualRoutes = BuildVisualRoutes(routes, positions);
            // A route counts when its segment crosses or lies inside the selection. Keys are
            // compared case-insensitively, so keys differing only by case are selected together.
            var selectedRouteKeys = visualRoutes
                .Where(v => LineIntersectsRect(v.Start, v.End, selection))
                .Select(v => v.RouteKey)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Highest score comes first, and ties fall back to natural ordering of the route name.
            var selectedRoutes = routes
                .Where(r => selectedRouteKeys.Contains(r.RouteKey))
                .OrderByDescending(r => r.Score)
                .ThenBy(r => r.Route, LocalNaturalStringComparer.Instance)
                .ToList();

            // Clearing the single drawing, route and cluster keys leaves the box's path set as the
            // only selection, so connections touching any selected drawing are highlighted.
            _selectedDrawingPath = "";
            _selectedRouteKey = "";
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths = selectedDrawings.Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

            _selectionRows.Clear();
            _selectionTree.Clear();

            foreach (var drawing in selectedDrawings)
            {
                // The metric stays null when the path has no entry; the group label then falls
                // back to the connector count, e.g. three non-placeholder connectors give "3 OPC".
                metricsByPath.TryGetValue(drawing.Path, out var metric);
                _selectionRows.Add(OverviewSelectionRow.FromDrawing(drawing, metric));

                // Placeholder connectors are left out, and the rest are sorted naturally by line
                // number, then by label.
                var opcItems = drawing.Connectors
                    .Where(c => !c.IsPlaceholder)
                    .OrderBy(c => c.LineNumber, LocalNaturalStringComparer.Instance)
                    .ThenBy(ConnectorLabel, LocalNaturalStringComparer.Instance)
                    .ToList();

                var meta = metric is null
                    ? $"{opcItems.Count} OPC"
                    : $"{metric.TotalCount} OPC / {metric.UnconnectedCount} open";

                var group = MakeGroup(drawing.Name, meta);
                foreach (var opc in opcItems)
                    group.Children.Add(LineFromOpc(opc));
                _selectionTree.Add(group);
            }

            // Route groups follow the drawing groups, and each pair adds one row, so the row count
            // equals the selected drawings plus all pairs of the selected routes.
            foreach (var route in selectedRoutes)
            {
                var group = MakeGroup(route.Route, $"{route.PairCount} pair");
                foreach (var pair in route.Pairs)
                {
                    _selectionRows.Add(OverviewSelectionRow.FromRoutePair(pair));
                    group.Children.Add(LineFromRoutePair(pair));
                }
                _selectionTree.Add(group);
            }

            SelectionTitleText.Text = "Window selection";
            SelectionSummaryText.Text =
                $"{selectedDrawings.Count:n0} drawing(s), {selectedRoutes.Count:n0} route(s), {_selectionRows.Count:n0} row(s).";

            ShowInlineComment("");

            // The expand and collapse buttons are shown only when the tree holds at least one
            // group.
            if (ExpandAllButton is not null)
                ExpandAllButton.Visibility = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (CollapseAllButton is not null)
                CollapseAllButton.Visibility = _selectionTree.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            ShowSelectionTab();
            DrawOverview();
            Report($"Window selected {selectedDrawings.Count:n0} drawing(s) and {selectedRoutes.Count:n0} pipe bridge route(s).");
        }

        /// <summary>
        /// If either endpoint lies inside the rectangle, the line counts; otherwise it is tested
        /// against the four edges. For rect (0,0,10,10), segment (-5,5)-(15,5) has no endpoint
        /// inside but crosses the left edge.
        /// </summary>
        private static bool LineIntersectsRect(Point a, Point b, Rect rect)
        {
            if (rect.Contains(a) || rect.Contains(b))
                return true;

            var topLeft = new Point(rect.Left, rect.Top);
            var topRight = new Point(rect.Right, rect.Top);
            var bottomRight = new Point(rect.Right, rect.Bottom);
            var bottomLeft = new Point(rect.Left, rect.Bottom);

            return SegmentsIntersect(a, b, topLeft, topRight)
                || SegmentsIntersect(a, b, topRight, bottomRight)
                || SegmentsIntersect(a, b, bottomRight, bottomLeft)
                || SegmentsIntersect(a, b, bottomLeft, topLeft);
        }

        /// <summary>
        /// Orientation test. d1 and d2 give the sides of c and d relative to ab, and d3 and d4 the
        /// sides of a and b relative to cd. A product of zero or less means opposite sides or
        /// touching.
        /// </summary>
        private static bool SegmentsIntersect(Point a, Point b, Point c, Point d)
        {
            static double Cross(Point p, Point q, Point r) =>
                (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

            static bool Overlaps(double a1, double a2, double b1, double b2) =>
                Math.Max(Math.Min(a1, a2), Math.Min(b1, b2))
                <= Math.Min(Math.Max(a1, a2), Math.Max(b1, b2)) + 0.001;

            var d1 = Cross(a, b, c);
            var d2 = Cross(a, b, d);
            var d3 = Cross(c, d, a);
            var d4 = Cross(c, d, b);

            // When all four cross products are within 0.001, the segments are treated as collinear
            // and must overlap on both axes, allowing 0.001 slack.
            if (Math.Abs(d1) < 0.001 && Math.Abs(d2) < 0.001 && Math.Abs(d3) < 0.001 && Math.Abs(d4) < 0.001)
                return Overlaps(a.X, b.X, c.X, d.X) && Overlaps(a.Y, b.Y, c.Y, d.Y);

            // For a(0,0) b(10,0) c(5,-1) d(5,1): d1=-10, d2=10, d3=10, d4=-10, so both products
            // are negative and the segments intersect.
            return d1 * d2 <= 0 && d3 * d4 <= 0;
        }

        /// <summary>
        /// The tab is found by header text "Selection", ignoring case; if no header matches, the
        /// current tab stays.
        /// </summary>
        private void ShowSelectionTab()
        {
            foreach (var item in OverviewDetailsTabs.Items.OfType<TabItem>())
            {
                if (string.Equals(item.Header?.ToString(), "Selection", StringComparison.OrdinalIgnoreCase))
                {
                    OverviewDetailsTabs.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// A blank stored path means no drawing is selected, so it never matches.
        /// </summary>
        private bool IsSelectedDrawing(string path)
            => !string.IsNullOrWhiteSpace(_selectedDrawingPath)
               && string.Equals(path, _selectedDrawingPath, StringComparison.OrdinalIgnoreCase);

        private bool IsSelectedCluster(ForceCluster cluster)
            => !string.IsNullOrWhiteSpace(_selectedClusterKey)
               && string.Equals(_selectedClusterKey, cluster.Key, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null key is looked up as an empty string, and a missing key yields an empty comment.
        /// </summary>
        private string CommentFor(string key)
            => _comments.TryGetValue(key ?? "", out var value) ? value : "";

        /// <summary>
        /// A blank key is ignored. The value is trimmed and cut to its first 150 characters, an
        /// empty result removes the entry, and each accepted change saves the layout.
        /// </summary>
        private void SetComment(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            var text = (value ?? "").Trim();
            if (text.Length > 150)
                text = text[..150];

            if (string.IsNullOrEmpty(text))
                _comments.Remove(key);
            else
                _comments[key] = text;

            SaveManualLayout();
        }

        /// <summary>
        /// The cluster comment comes first, then drawing comments in natural name order, skipping
        /// case-insensitive duplicates. Cluster "Check" plus drawings "check" and "Valve" give
        /// "Check | Valve".
        /// </summary>
        private string CombinedClusterComment(IReadOnlyList<DrawingNode> drawings, string clusterKey)
        {
            var parts = new List<string>();
            var clusterComment = CommentFor(clusterKey);
            if (!string.IsNullOrWhiteSpace(clusterComment))
                parts.Add(clusterComment);

            foreach (var drawing in drawings.OrderBy(d => d.Name, LocalNaturalStringComparer.Instance))
            {
                var comment = CommentFor(drawing.Path);
                if (!string.IsNullOrWhiteSpace(comment) && !parts.Contains(comment, StringComparer.OrdinalIgnoreCase))
                    parts.Add(comment);
            }

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Matches on the selected route key first, then the box or cluster path set, then the
        /// single selected drawing at either end.
        /// </summary>
        private bool IsSelectedConnection(OpcConnectionVisual connection)
        {
            if (!string.IsNullOrWhiteSpace(_selectedRouteKey)
                && string.Equals(connection.RouteKey, _selectedRouteKey, StringComparison.OrdinalIgnoreCase))
                return true;

            if (_selectedClusterDrawingPaths.Count > 0
                && (_selectedClusterDrawingPaths.Contains(connection.FromPath)
                    || _selectedClusterDrawingPaths.Contains(connection.ToPath)))
                return true;

            return IsSelectedDrawing(connection.FromPath) || IsSelectedDrawing(connection.ToPath);
        }

        /// <summary>
        /// Exports without views; the empty check uses VisibleDrawings. Write errors are reported
        /// rather than thrown, and cancelling the dialog does nothing.
        /// </summary>
        private void ExportHtml_Click(object sender, RoutedEventArgs e)
        {
            if (VisibleDrawings().Count == 0)
            {
                Report("Nothing to export. Refresh first.");
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export OPC Overview",
                Filter = "HTML files (*.html)|*.html",
                FileName = $"OPC Overview {DateTime.Now:yyyy-MM-dd HHmm}.html"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                File.WriteAllText(dlg.FileName, BuildHtml(false), Encoding.UTF8);
                Report("Exported OPC overview: " + dlg.FileName);
            }
            catch (Exception ex)
            {
                Report("HTML export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Passes true to BuildHtml, and its empty check uses the full _drawings list rather than
        /// VisibleDrawings.
        /// </summary>
        private void ExportHtmlWithViews_Click(object sender, RoutedEventArgs e)
        {
            if (_drawings.Count == 0)
            {
                Report("Nothing to export. Refresh first.");
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export OPC Overview with Views",
                Filter = "HTML files (*.html)|*.html",
                FileName = $"OPC Overview {DateTime.Now:yyyy-MM-dd HHmm}.html"
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            try
            {
                File.WriteAllText(dlg.FileName, BuildHtml(true), Encoding.UTF8);
                Report("Exported OPC overview with views: " + dlg.FileName);
            }
            catch (Exception ex)
            {
                Report("HTML export failed: " + ex.Message);
            }
        }
    }
}
