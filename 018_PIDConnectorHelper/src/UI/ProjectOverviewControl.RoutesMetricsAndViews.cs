/*
 * Turns connector rows from several drawings into routes between pairs of drawings, then into
 * per-drawing metrics, canvas line visuals and table rows, and saves or restores layouts and named
 * views. BuildLogicalRoutes produces the route list that BuildDrawingMetrics, BuildVisualRoutes
 * and PopulatePipeBridgeRows all consume. Layout and view code share _manualPositions,
 * _hiddenPaths, the filter fields and _views, and write them to the project folder through
 * OverviewLayoutStore and OverviewViewStore. The _suppressViewComboSync flag is raised around
 * programmatic combo changes so that refreshing or selecting a view does not apply it again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Keys that differ only in case get the same id, because the hash ignores case; distinct
        /// keys can still share a hash and therefore an id.
        /// </summary>
        private static string RouteId(string routeKey)
        {
            return "r" + Math.Abs(StringComparer.OrdinalIgnoreCase.GetHashCode(routeKey)).ToString(CultureInfo.InvariantCulture);
        }


        private List<ConnectionRoute> BuildLogicalRoutes(IReadOnlyList<DrawingNode> drawings)
        {
            // Placeholder connectors are left out of every route, so they never count as
            // endpoints.
            var rows = drawings
                .SelectMany(d => d.Connectors)
                .Where(o => !o.IsPlaceholder)
                .ToList();

            // Only rows with a positive RowId can be looked up as connection targets, and for a
            // duplicated RowId the first row wins.
            var rowsById = rows
                .Where(o => o.RowId > 0)
                .GroupBy(o => o.RowId)
                .ToDictionary(g => g.Key, g => g.First());

            var builders = new Dictionary<string, ConnectionRouteBuilder>(StringComparer.OrdinalIgnoreCase);
            var usedPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Every connected row is a candidate, so a link recorded on both ends is seen twice
            // and is filtered by the pair key below.
            foreach (var first in rows.Where(o => o.IsConnected && o.ConnectedToRowId.HasValue))
            {
                int secondId = first.ConnectedToRowId.GetValueOrDefault();
                OpcItem second;
                if (!rowsById.TryGetValue(secondId, out second))
                {
                    continue;
                }

                if (string.Equals(first.DrawingPath, second.DrawingPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // Internal P&ID connection, not external network clutter.
                }

                // The smaller RowId goes first, so rows 7 and 3 give "3:7" whichever end is
                // visited first, and the second visit is skipped.
                string pairKey = first.RowId < second.RowId ? first.RowId + ":" + second.RowId : second.RowId + ":" + first.RowId;
                if (!usedPairs.Add(pairKey))
                {
                    continue;
                }

                // The path that sorts first case-insensitively becomes the "from" side, so "B.dwg"
                // linked to "A.dwg" and the reverse both map to the route from A to B and share
                // one builder.
                string fromPath = string.Compare(first.DrawingPath, second.DrawingPath, StringComparison.OrdinalIgnoreCase) <= 0
                    ? first.DrawingPath
                    : second.DrawingPath;
                string toPath = string.Equals(fromPath, first.DrawingPath, StringComparison.OrdinalIgnoreCase) ? second.DrawingPath : first.DrawingPath;
                string routeKey = RouteKey(fromPath, toPath);

                ConnectionRouteBuilder builder;
                // Drawing names are resolved only once, when the first pair between these two
                // drawings creates the builder.
                if (!builders.TryGetValue(routeKey, out builder))
                {
                    OpcItem fromItem = string.Equals(fromPath, first.DrawingPath, StringComparison.OrdinalIgnoreCase) ? first : second;
                    OpcItem toItem = ReferenceEquals(fromItem, first) ? second : first;
                    builder = new ConnectionRouteBuilder(routeKey,
                        fromPath,
                        toPath,
                        ResolveDrawingName(fromPath, fromItem),
                        ResolveDrawingName(toPath, toItem));
                    builders[routeKey] = builder;
                }

                // The size from the first row is preferred, and the other end's size is used only
                // when the first has none.
                PipeSizeInfo? firstEndSize = ResolvePipeSizeInfo(first);
                PipeSizeInfo? pipeSize = firstEndSize.HasValue ? firstEndSize : ResolvePipeSizeInfo(second);
                // The tag falls back in order: the pipeline properties on either end, then either
                // line number, then the first connector's label.
                string pipeTag = FirstNonEmpty(
                    FirstProperty(first, new[] { "PipeLineTag", "PipeLineGroupTag" }),
                    FirstProperty(second, new[] { "PipeLineTag", "PipeLineGroupTag" }),
                    first.LineNumber, second.LineNumber, ConnectorLabel(first));

                // The pair is reordered so its first item always lies in the route's "from"
                // drawing, matching the builder's direction.
                OpcItem routeFirst = string.Equals(fromPath, first.DrawingPath, StringComparison.OrdinalIgnoreCase) ? first : second;
                OpcItem routeSecond = ReferenceEquals(routeFirst, first) ? second : first;
                builder.AddPair(routeFirst, routeSecond, pipeTag, ConnectorLabel(first) + " -> " + ConnectorLabel(second), pipeSize);
            }

            // Highest score comes first; equal scores are ordered by route text using natural
            // ordering.
            return builders.Values
                .Select(b => b.Build())
                .OrderByDescending(r => r.Score)
                .ThenBy(r => r.Route, LocalNaturalStringComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// One metric per drawing path, keyed case-insensitively; a drawing that shares a path with
        /// an earlier one replaces its entry.
        /// </summary>
        private Dictionary<string, DrawingMetric> BuildDrawingMetrics(IReadOnlyList<DrawingNode> drawings, IReadOnlyList<ConnectionRoute> routes)
        {
            var metrics = new Dictionary<string, DrawingMetric>(StringComparer.OrdinalIgnoreCase);
            foreach (DrawingNode drawing in drawings)
            {
                List<OpcItem> visible = drawing.Connectors.Where(c => !c.IsPlaceholder).ToList();
                // Routes touching this drawing are sorted by score so the Take(3) in the score
                // below uses the strongest ones.
                List<ConnectionRoute> drawingRoutes = routes
                    .Where(r => r.Involves(drawing.Path))
                    .OrderByDescending(r => r.Score)
                    .ToList();
                List<double> sizes = visible
                    .Select(ResolvePipeSizeInfo)
                    .Where(s => s.HasValue)
                    .Select(s => s.Value.Size)
                    .ToList();
                string sizeMix = SizeMixLabel(sizes);
                // The largest size comes from either the drawing's own connectors or its routes,
                // with an unknown route size read as 0, and is 0 when neither has any.
                double maxSize = Math.Max(sizes.Count == 0 ? 0 : sizes.Max(),
                    drawingRoutes.Count == 0 ? 0 : drawingRoutes.Max(r => r.MaxSize ?? 0));
                int pairCount = drawingRoutes.Sum(r => r.PairCount);
                // Several routes can lead to the same other drawing, so targets are counted once
                // per distinct path.
                int externalPipeTargets = drawingRoutes.Select(r => r.OtherPath(drawing.Path)).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // Example: 10 visible connectors with 4 unconnected, 3 pairs and 2 targets give 10
                // + 6 + 6 + 4 = 26, plus twice SizeWeight(maxSize), plus 0.35 of the top three
                // route scores (routes scoring 8 and 4 add 4.2).
                double score = visible.Count + visible.Count(c => !c.IsConnected) * 1.5 + pairCount * 2 + externalPipeTargets * 2 + SizeWeight(maxSize) * 2 + drawingRoutes.Take(3).Sum(r => r.Score * 0.35);
                // Each route is listed as the other drawing's name with its pair count in
                // parentheses.
                string routeText = drawingRoutes.Count == 0
                    ? "No external routes"
                    : string.Join(", ", drawingRoutes.Select(r => r.OtherName(drawing.Path) + " (" + r.PairCount + ")"));
                metrics[drawing.Path] = new DrawingMetric(
                    drawing.Path,
                    visible.Count,
                    visible.Count(c => !c.IsConnected),
                    pairCount,
                    externalPipeTargets,
                    sizes.Count,
                    maxSize,
                    score,
                    routeText,
                    sizeMix);
            }
            return metrics;
        }


        private string BuildLineLabel(ConnectionRoute route)
        {
            return BuildLineLabel(route, _lineLabelMode);
        }

        /// <summary>
        /// Any mode that is neither PipeTag nor Both shows only the route's display label.
        /// </summary>
        private static string BuildLineLabel(ConnectionRoute route, LineLabelMode mode)
        {
            switch (mode)
            {
                case LineLabelMode.PipeTag:
                    if (route.Lines.Count > 0)
                    {
                        string joined = string.Join(", ", route.Lines);
                        // The full list is kept when it fits in 80 characters or has at most two
                        // lines; otherwise five long lines become "a, b +3 more".
                        if (joined.Length <= 80 || route.Lines.Count <= 2) return joined;
                        return string.Join(", ", route.Lines.Take(2)) + " +" + (route.Lines.Count - 2) + " more";
                    }
                    // A route with no lines falls back to FirstNonEmpty of LargestLine and then
                    // DisplayLabel.
                    return FirstNonEmpty(route.LargestLine, route.DisplayLabel);
                case LineLabelMode.Both:
                {
                    string first = route.DisplayLabel;
                    string second = "";
                    // Only the first line is shown beside the label, to keep the combined text
                    // short.
                    if (route.Lines.Count > 0)
                    {
                        second = route.Lines[0];
                    }
                    else
                    {
                        second = FirstNonEmpty(route.LargestLine, "");
                    }

                    if (!string.IsNullOrEmpty(second))
                    {
                        return first + "  |  " + second;
                    }

                    return first;
                }
                default:
                    return route.DisplayLabel;
            }
        }

        private List<OpcConnectionVisual> BuildVisualRoutes(IReadOnlyList<ConnectionRoute> routes, IReadOnlyDictionary<string, Rect> positions)
        {
            var output = new List<OpcConnectionVisual>();
            foreach (ConnectionRoute route in routes)
            {
                Rect from;
                Rect to;
                // A route is dropped when either drawing has no position rectangle or one of the
                // rectangles is not finite.
                if (!positions.TryGetValue(route.FromPath, out from) || !positions.TryGetValue(route.ToPath, out to) || !IsFinite(from) || !IsFinite(to)) continue;

                Point fromCenter = Center(from);
                Point toCenter = Center(to);
                // The force-directed layout draws nodes as circles, so the line starts on the
                // circle edge; other layouts use the rectangle edge facing the other node's
                // center.
                Point start = CurrentLayoutMode() == OverviewLayoutMode.ForceDirected ? CircleEdgePoint(from, toCenter) : EdgePoint(from, toCenter);
                Point end = CurrentLayoutMode() == OverviewLayoutMode.ForceDirected ? CircleEdgePoint(to, fromCenter) : EdgePoint(to, fromCenter);
                if (!IsFinite(start) || !IsFinite(end)) continue;
                // The cluster map uses a 4-unit offset from the edge, and other layouts use 6.
                bool compact = CurrentLayoutMode() == OverviewLayoutMode.ClusterMap;
                start = OffsetFromEdge(start, fromCenter, compact ? 4 : 6);
                end = OffsetFromEdge(end, toCenter, compact ? 4 : 6);
                // Finiteness is checked again because the offset step can itself produce invalid
                // points.
                if (!IsFinite(start) || !IsFinite(end)) continue;

                output.Add(new OpcConnectionVisual(
                    route.RouteKey,
                    route.FromPath,
                    route.ToPath,
                    start,
                    end,
                    BuildLineLabel(route),
                    route.Score,
                    MathCompatibility.Clamp(1.2 + route.Score / 8.0, 1.5, 7.0),
                    SizeBrush(route.MaxSize),
                    !route.MaxSize.HasValue));
            }
            return output;
        }

        private void PopulatePipeBridgeRows(IReadOnlyList<ConnectionRoute> routes)
        {
            // The collection is rebuilt from scratch on every call, and its rows follow the same
            // ordering as BuildLogicalRoutes.
            _pipeBridgeRows.Clear();
            foreach (ConnectionRoute route in routes.OrderByDescending(r => r.Score).ThenBy(r => r.Route, LocalNaturalStringComparer.Instance))
            {
                _pipeBridgeRows.Add(new PipeBridgeRow(route));
            }
        }

        private void PopulateUnconnectedRows(IReadOnlyList<DrawingNode> drawings)
        {
            _unconnectedRows.Clear();
            // The list holds only real connectors with no connection, sorted by drawing display
            // name and then by connector label.
            foreach (OpcItem connector in drawings
                .SelectMany(d => d.Connectors)
                .Where(o => !o.IsPlaceholder && !o.IsConnected)
                .OrderBy(o => o.DrawingDisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(ConnectorLabel, StringComparer.OrdinalIgnoreCase))
            {
                _unconnectedRows.Add(new UnconnectedOpcRow(connector));
            }
        }

        /// <summary>
        /// Updates the filter status text so users can always tell
        /// whether what they are looking at is filtered or complete.
        /// </summary>
        private void UpdateFilterStatus(int visibleCount)
        {
            // The total counts only drawings that have at least one non-placeholder connector, the
            // same set the counts elsewhere in this class use.
            int total = _drawings.Count(d => d.Connectors.Any(c => !c.IsPlaceholder));
            bool anyFilter = !string.IsNullOrWhiteSpace(_filterText) || _showOpenOnly;
            // With neither a text filter nor the open-only option active, the status is cleared.
            FilterStatusText.Text = anyFilter
                ? string.Format("{0:n0} of {1:n0} drawings shown", visibleCount, total)
                : "";
        }

        private void SaveManualLayout()
        {
            // Without a project folder there is nowhere to store the layout, so nothing is saved.
            if (string.IsNullOrWhiteSpace(_projectFolder)) return;
            try
            {
                double currentPaneWidth = DetailPaneColumn?.ActualWidth ?? _detailPaneWidth;
                // A pane width outside 280 to 900 is ignored, and the last accepted width is saved
                // instead.
                if (currentPaneWidth >= 280 && currentPaneWidth <= 900)
                {
                    _detailPaneWidth = currentPaneWidth;
                }

                // The positions and comments are copied into new dictionaries, so later edits to
                // the live fields do not change the snapshot.
                OverviewLayoutStore.Save(_projectFolder, new OverviewLayoutSnapshot
                {
                    LayoutMode = CurrentLayoutMode().ToString(),
                    Positions = new Dictionary<string, Point>(_manualPositions, StringComparer.OrdinalIgnoreCase),
                    PinnedPaths = _pinnedPaths.ToList(),
                    Comments = new Dictionary<string, string>(_comments, StringComparer.OrdinalIgnoreCase),
                    DetailPaneWidth = _detailPaneWidth
                });
            }
            catch (Exception ex)
            {
                // A failed save is reported to the user instead of being thrown.
                Report("Could not save OPC overview layout: " + ex.Message);
            }
        }

        private OverviewView CaptureCurrentView(string name)
        {
            // Without a scroll viewer, the viewport is stored as 0, 0.
            double viewportX = OpcScrollViewer?.HorizontalOffset ?? 0;
            double viewportY = OpcScrollViewer?.VerticalOffset ?? 0;
            return new OverviewView
            {
                Name = name,
                Filter = _filterText ?? "",
                OpenOnly = _showOpenOnly,
                HiddenPaths = _hiddenPaths.ToList(),
                Positions = new Dictionary<string, Point>(_manualPositions, StringComparer.OrdinalIgnoreCase),
                LayoutMode = CurrentLayoutMode().ToString(),
                LabelMode = _lineLabelMode.ToString(),
                ViewportX = viewportX,
                ViewportY = viewportY,
                Zoom = _zoom
            };
        }

        private void ApplyView(OverviewView view)
        {
            // Steps run in this order: filter and hidden drawings, positions, layout mode, label
            // mode, one redraw, then zoom and scroll.
            if (view == null) return;
            _filterText = view.Filter ?? "";
            _showOpenOnly = view.OpenOnly;
            if (FilterTextBox != null) FilterTextBox.Text = _filterText;
            if (OpenOnlyCheckBox != null) OpenOnlyCheckBox.IsChecked = _showOpenOnly;

            _hiddenPaths.Clear();
            foreach (string hidden in view.HiddenPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                _hiddenPaths.Add(hidden);
            }

            _manualPositions.Clear();
            foreach (KeyValuePair<string, Point> kv in view.Positions)
            {
                // Positions with non-finite coordinates are dropped, so the redraw never receives
                // invalid points.
                if (IsFinite(kv.Value)) _manualPositions[kv.Key] = kv.Value;
            }

            OverviewLayoutMode targetMode;
            // An unknown layout name leaves the current layout mode as it is.
            if (Enum.TryParse(view.LayoutMode, out targetMode))
            {
                SetLayoutMode(view.LayoutMode, true);
            }

            LineLabelMode labelMode;
            // An unknown label name leaves the current label mode and the combo selection as they
            // are.
            if (Enum.TryParse(view.LabelMode, out labelMode))
            {
                _lineLabelMode = labelMode;
                if (LineLabelModeCombo != null)
                {
                    foreach (ComboBoxItem item in LineLabelModeCombo.Items.OfType<ComboBoxItem>())
                    {
                        string tag = item.Tag as string;
                        LineLabelMode mode;
                        if (tag != null && Enum.TryParse(tag, out mode) && mode == labelMode)
                        {
                            // The flag stays raised only while the selected combo item is
                            // assigned.
                            _suppressLayoutChange = true;
                            LineLabelModeCombo.SelectedItem = item;
                            _suppressLayoutChange = false;
                            break;
                        }
                    }
                }
            }

            // The overview is redrawn once here, after all state has been set.
            DrawOverview();

            // Restore zoom and viewport.
            if (OpcScrollViewer != null)
            {
                // Zoom is limited to 0.3 to 3.0, and negative scroll offsets are raised to 0.
                _zoom = MathCompatibility.Clamp(view.Zoom, 0.3, 3.0);
                ApplyZoom();
                OpcScrollViewer.ScrollToHorizontalOffset(Math.Max(0, view.ViewportX));
                OpcScrollViewer.ScrollToVerticalOffset(Math.Max(0, view.ViewportY));
            }
        }

        private void SaveView_Click(object sender, RoutedEventArgs e)
        {
            // A blank or cancelled name saves nothing.
            string name = PromptForText("Save View", "View name:", "");
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Names match case-insensitively, so "Main" overwrites an existing "main" in place,
            // and the stored name keeps its original casing.
            OverviewView existing = _views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Fields are copied onto the existing object instead of replacing it, so the list
                // and combo keep the same instance.
                OverviewView fresh = CaptureCurrentView(name);
                existing.Filter = fresh.Filter;
                existing.OpenOnly = fresh.OpenOnly;
                existing.HiddenPaths = fresh.HiddenPaths;
                existing.Positions = fresh.Positions;
                existing.LayoutMode = fresh.LayoutMode;
                existing.LabelMode = fresh.LabelMode;
                existing.ViewportX = fresh.ViewportX;
                existing.ViewportY = fresh.ViewportY;
                existing.Zoom = fresh.Zoom;
            }
            else
            {
                _views.Add(CaptureCurrentView(name));
            }
            // After saving to disk, the combo is refreshed and the saved view is reselected, with
            // the suppression flag keeping it from being applied again.
            PersistViews();
            RefreshViewCombo();
            SelectViewInCombo(name);
            Report("Saved view '" + name + "'.");
        }

        private void DeleteView_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, nothing is deleted.
            OverviewView view = ViewCombo?.SelectedItem as OverviewView;
            if (view == null) return;
            _views.Remove(view);
            PersistViews();
            RefreshViewCombo();
            Report("Deleted view '" + view.Name + "'.");
        }

        private void ViewCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Refreshing or reselecting the combo in code raises this flag, so only a change made
            // by the user applies a view.
            if (_suppressViewComboSync) return;
            OverviewView view = ViewCombo?.SelectedItem as OverviewView;
            if (view != null)
            {
                ApplyView(view);
            }
        }

        private void PersistViews()
        {
            // Views are persisted only when a project folder is known, and failures are reported
            // instead of thrown.
            if (string.IsNullOrWhiteSpace(_projectFolder)) return;
            try
            {
                OverviewViewStore.Save(_projectFolder, _views);
            }
            catch (Exception ex)
            {
                Report("Could not save views: " + ex.Message);
            }
        }

        private void RefreshViewCombo()
        {
            if (ViewCombo == null) return;
            _suppressViewComboSync = true;
            // Clearing ItemsSource first makes the combo rebuild its items even though the same
            // list instance is assigned again.
            ViewCombo.ItemsSource = null;
            ViewCombo.ItemsSource = _views;
            _suppressViewComboSync = false;
        }

        private void SelectViewInCombo(string name)
        {
            if (ViewCombo == null) return;
            _suppressViewComboSync = true;
            // The lookup ignores case, like SaveView_Click, and an unknown name leaves the current
            // selection unchanged.
            OverviewView view = _views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            if (view != null) ViewCombo.SelectedItem = view;
            _suppressViewComboSync = false;
        }
    }
}
