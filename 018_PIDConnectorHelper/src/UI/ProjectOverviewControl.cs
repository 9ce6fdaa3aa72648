/*
 * Lays out the project drawings on the overview canvas, groups them into clusters and drives the
 * filter box's field:value autocomplete. LayoutDrawings returns one rect per drawing path in
 * force-directed, manual or grid mode. BuildForceClusters merges drawings whose rects lie close
 * together into clusters, and BuildClusterLookup and ShouldDrawRoute use those clusters to hide
 * routes inside an unselected cluster. On the filter side, a catalogue of built-in and
 * connector-property fields is built, and as the caret moves through the text one shared
 * suggestion list is filled with either field names or values of the current field. Programmatic
 * edits raise _suppressFilterAutoComplete around the Text assignment, so TextChanged skips them
 * and each caller updates _filterText itself.
 */
using PIDConnectorHelper.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// Cross-Drawing Connection Overview
    ///
    /// Shows how drawings are connected to one another using OPC endpoints:
    ///   Drawing A OPC -> Drawing B OPC
    /// </summary>
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Places the element by the rect's top-left corner only; the rect's size is not applied,
        /// so the element keeps its own Width and Height. A higher zIndex draws above a lower one.
        /// </summary>
        private void AddCanvasElement(FrameworkElement element, Rect rect, int zIndex)
        {
            Canvas.SetLeft(element, rect.Left);
            Canvas.SetTop(element, rect.Top);
            Panel.SetZIndex(element, zIndex);
            OpcCanvas.Children.Add(element);
        }

        /// <summary>
        /// Groups the laid-out drawings with a union-find over path strings. Two drawings join when
        /// ForceSpheresTouch says their rects are close, and joins are transitive, so a chain A–B–C
        /// forms one cluster even if A and C are far apart. Every positioned drawing ends up in
        /// some cluster, at least a singleton. The result is sorted by member count, then Score,
        /// then Title.
        /// </summary>
        private List<ForceCluster> BuildForceClusters(
            IReadOnlyList<DrawingNode> drawings,
            IReadOnlyDictionary<string, Rect> positions,
            IReadOnlyDictionary<string, DrawingMetric> metrics,
            IReadOnlyList<ConnectionRoute> routes)
        {
            // Only drawings with a position take part; the pair loop below indexes positions
            // directly, so this filter must come first.
            List<string> allPaths = drawings
                .Select(d => d.Path)
                .Where(p => positions.ContainsKey(p))
                .ToList();

            // Every path starts as its own root. Paths must be unique ignoring case, otherwise
            // ToDictionary throws.
            Dictionary<string, string> parent = allPaths.ToDictionary(p => p, p => p, StringComparer.OrdinalIgnoreCase);

            // Returns the root of a path's set, or null for a path that was never added.
            string Find(string path)
            {
                if (!parent.TryGetValue(path, out string current))
                    return null;

                while (!StringComparer.OrdinalIgnoreCase.Equals(current, parent[current]))
                {
                    // Path halving: each visited entry is repointed to its grandparent, so later
                    // lookups walk shorter chains.
                    parent[current] = parent[parent[current]];
                    current = parent[current];
                }

                return current;
            }

            // Links two sets by pointing b's root at a's root; unknown paths and paths already in
            // the same set are ignored.
            void Union(string a, string b)
            {
                string rootA = Find(a);
                string rootB = Find(b);
                if (rootA == null || rootB == null || StringComparer.OrdinalIgnoreCase.Equals(rootA, rootB))
                    return;

                parent[rootB] = rootA;
            }

            // Tests every unordered pair once, n(n-1)/2 checks; 20 drawings give 190 checks.
            for (int i = 0; i < allPaths.Count; i++)
            {
                for (int j = i + 1; j < allPaths.Count; j++)
                {
                    if (ForceSpheresTouch(positions[allPaths[i]], positions[allPaths[j]]))
                        Union(allPaths[i], allPaths[j]);
                }
            }

            Dictionary<string, DrawingNode> drawingsByPath = drawings.ToDictionary(d => d.Path, StringComparer.OrdinalIgnoreCase);

            // Counts route endpoints per path, so a route between two drawings of the same cluster
            // adds 2 to that cluster. Example: routes A→B and A→C give A=2, B=1, C=1, and cluster
            // {A,B} then gets routeCount 3. Blank endpoints are skipped.
            Dictionary<string, int> routeCounts = routes
                .SelectMany(route => new[] { route.FromPath, route.ToPath })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .GroupBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Grouping by root yields one group per connected set.
            return allPaths
                .GroupBy(path => Find(path), StringComparer.OrdinalIgnoreCase)
                .Select(group =>
                {
                    List<DrawingNode> groupDrawings = group
                        .Select(path => drawingsByPath.TryGetValue(path, out DrawingNode drawing) ? drawing : null)
                        .Where(d => d != null)
                        .ToList();

                    int routeCount = group
                        .Where(path => routeCounts.ContainsKey(path))
                        .Sum(path => routeCounts[path]);

                    // Key is the alphabetically first path, so it stays the same no matter which
                    // order the unions happened in. Bounds enclose the members' laid-out rects.
                    string key = group.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).First();
                    // Each group holds at least one path, so Aggregate has a seed; Rect.Union
                    // gives the smallest rectangle enclosing all members.
                    Rect bounds = group.Select(path => positions[path]).Aggregate(Rect.Union);
                    // Score puts member count far above routes: cluster {A,B} with routeCount 3
                    // scores 2*100+3 = 203. Drawings missing from metrics add 0 to both totals.
                    return new ForceCluster(key, groupDrawings, bounds,
                        groupDrawings.Sum(d => metrics.TryGetValue(d.Path, out var m) ? m.TotalCount : 0),
                        groupDrawings.Sum(d => metrics.TryGetValue(d.Path, out var m) ? m.UnconnectedCount : 0),
                        groupDrawings.Count * 100 + routeCount, routeCount, CommentFor(key));
                })
                .OrderByDescending(c => c.Drawings.Count)
                .ThenByDescending(c => c.Score)
                .ThenBy(c => c.Title, LocalNaturalStringComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Treats each rect as a circle centred on it, with a radius of half its shorter side. Two
        /// circles count as touching when the gap between them is at most 28. Example: two 100×100
        /// rects with centres 120 apart have radii 50+50, and 120 ≤ 128, so they touch; at 130
        /// apart they do not.
        /// </summary>
        private static bool ForceSpheresTouch(Rect a, Rect b)
        {
            Point centerA = Center(a);
            Point centerB = Center(b);
            double radiusA = Math.Min(a.Width, a.Height) / 2.0;
            double radiusB = Math.Min(b.Width, b.Height) / 2.0;
            return (centerA - centerB).Length <= radiusA + radiusB + 28.0;
        }

        /// <summary>
        /// Builds a square around a set of rects. It is centred on the mean of their centres, and
        /// its radius reaches the farthest circle edge plus 24, but is never under 118. Example:
        /// one 100×100 rect centred at (200,200) gives 0+50+24 = 74, raised to 118, so a 236-wide
        /// square starting at (82,82) unless CanvasMargin is larger. The rects must be non-empty,
        /// because Average and Max throw on an empty sequence.
        /// </summary>
        private static Rect BuildClusterBounds(IReadOnlyList<Rect> rects)
        {
            Point center = new Point(
                rects.Average(r => Center(r).X),
                rects.Average(r => Center(r).Y));

            double radius = Math.Max(118.0, rects.Max(r =>
            {
                Point c = Center(r);
                double shapeRadius = Math.Min(r.Width, r.Height) / 2.0;
                return (c - center).Length + shapeRadius + 24.0;
            }));

            // Left and top are pushed to CanvasMargin without shrinking the square, so near the
            // edge it is no longer centred on the rects.
            double left = Math.Max(CanvasMargin, center.X - radius);
            double top = Math.Max(CanvasMargin, center.Y - radius);
            return new Rect(left, top, radius * 2.0, radius * 2.0);
        }

        /// <summary>
        /// Maps each drawing path to its cluster key, only for clusters with more than one drawing.
        /// Singletons get no entry, so ShouldDrawRoute treats them as unclustered.
        /// </summary>
        private static Dictionary<string, string> BuildClusterLookup(IReadOnlyList<ForceCluster> clusters)
        {
            Dictionary<string, string> lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (ForceCluster cluster in clusters.Where(c => c.Drawings.Count > 1))
            {
                foreach (DrawingNode drawing in cluster.Drawings)
                    lookup[drawing.Path] = cluster.Key;
            }

            return lookup;
        }

        /// <summary>
        /// A route is drawn when either end is unclustered or the two ends sit in different
        /// clusters. A route inside one cluster is drawn only while that cluster is the one in
        /// _selectedClusterKey; with no selection, all intra-cluster routes are hidden.
        /// </summary>
        private bool ShouldDrawRoute(OpcConnectionVisual route, IReadOnlyDictionary<string, string> clusterByPath)
        {
            bool fromInCluster = clusterByPath.TryGetValue(route.FromPath, out string fromCluster);
            bool toInCluster = clusterByPath.TryGetValue(route.ToPath, out string toCluster);

            if (!fromInCluster || !toInCluster || !StringComparer.OrdinalIgnoreCase.Equals(fromCluster, toCluster))
                return true;

            return !string.IsNullOrWhiteSpace(_selectedClusterKey)
                   && StringComparer.OrdinalIgnoreCase.Equals(fromCluster, _selectedClusterKey);
        }

        /// <summary>
        /// Returns one rect per drawing path, keyed ignoring case, and sizes OpcCanvas to fit.
        /// Force-directed and manual modes read positions kept between calls in _forceNodes and
        /// _manualPositions; any other mode lays out a fresh grid.
        /// </summary>
        private Dictionary<string, Rect> LayoutDrawings(
            IReadOnlyList<DrawingNode> visibleDrawings,
            IReadOnlyDictionary<string, DrawingMetric> metrics,
            IReadOnlyList<ConnectionRoute> routes)
        {
            List<DrawingNode> drawings = OrderedDrawings(visibleDrawings, metrics, routes);
            Dictionary<string, Rect> positions = new Dictionary<string, Rect>(StringComparer.OrdinalIgnoreCase);

            if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected)
            {
                EnsureForceNodes(drawings, metrics, routes);

                // The force step runs only while _forceLayoutSettled is false; once it is set,
                // later calls reuse the stored node positions unchanged.
                if (!_forceLayoutSettled)
                {
                    StepForceLayout(drawings, routes, metrics, 90);
                    _forceLayoutSettled = true;
                }

                foreach (DrawingNode drawing in drawings)
                {
                    // A node's Position is its circle centre, so the rect is offset by the radius
                    // on each axis to get its top-left corner.
                    ForceNode node = _forceNodes[drawing.Path];
                    double diameter = node.Radius * 2.0;
                    positions[drawing.Path] = new Rect(node.Position.X - node.Radius, node.Position.Y - node.Radius, diameter, diameter);
                }

                ResizeCanvasToPositions(positions);
                return positions;
            }

            if (CurrentLayoutMode() == OverviewLayoutMode.Manual)
            {
                EnsureManualPositions(drawings, metrics, routes);

                foreach (DrawingNode drawing in drawings)
                {
                    // A drawing with no stored point falls back to the top-left margin corner.
                    Point point = _manualPositions.TryGetValue(drawing.Path, out Point p) ? p : new Point(CanvasMargin, CanvasMargin);
                    positions[drawing.Path] = new Rect(point.X, point.Y, BoxWidth, BoxHeight);
                }

                ResizeCanvasToPositions(positions);
                return positions;
            }

            // Grid mode uses ceil(sqrt(n)) columns, at least 1. Example: 10 drawings give 4
            // columns and ceil(10/4) = 3 rows, and drawing index 5 lands at row 1, column 1.
            int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(drawings.Count)));

            for (int i = 0; i < drawings.Count; i++)
            {
                int row = i / columns;
                int column = i % columns;

                double x = CanvasMargin + column * (BoxWidth + GapX);
                double y = CanvasMargin + row * (BoxHeight + GapY);

                positions[drawings[i].Path] = new Rect(x, y, BoxWidth, BoxHeight);
            }

            // The canvas is kept at least 900 wide and 520 high, so a few drawings, or none, still
            // get a usable area.
            OpcCanvas.Width = Math.Max(900, CanvasMargin * 2 + columns * BoxWidth + (columns - 1) * GapX);

            int rows = (int)Math.Ceiling(drawings.Count / (double)columns);
            OpcCanvas.Height = Math.Max(520, CanvasMargin * 2 + rows * BoxHeight + (rows - 1) * GapY);

            return positions;
        }

        // ------------------------------------------------------------------
        // Filter field catalogue and autocomplete
        // ------------------------------------------------------------------

        private void RebuildFilterFieldCatalogue()
        {
            // Rebuilds _filterFields from scratch: built-in fields come first in their given
            // order, then one entry per distinct connector property name, sorted. seen holds
            // normalized names, so a property that normalizes to a built-in name is skipped.
            _filterFields.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (FilterFieldInfo builtin in BuiltInFilterFields)
            {
                _filterFields.Add(builtin);
                seen.Add(NormalizeField(builtin.Field));
            }

            // All other fields come from the connectors' properties, each with an
            // example value taken from the data.
            Dictionary<string, string> dataFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Placeholder connectors are left out here and in every value lookup below.
            foreach (OpcItem opc in _drawings
                .SelectMany(d => d.Connectors)
                .Where(c => !c.IsPlaceholder))
            {
                foreach (KeyValuePair<string, string> property in opc.Properties)
                {
                    string key = property.Key;
                    string value = property.Value;
                    if (string.IsNullOrWhiteSpace(key))
                        continue;

                    string norm = NormalizeField(key);
                    // The first value met for a normalized name becomes its example; later values
                    // for that name are ignored.
                    if (!seen.Contains(norm) && !dataFields.ContainsKey(norm))
                        dataFields[norm] = value;
                }
            }

            foreach (KeyValuePair<string, string> kv in dataFields.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                string norm = kv.Key;
                string example = kv.Value;
                // Shows the first raw spelling of the key found in the data rather than the
                // normalized form, falling back to the normalized name. This rescans all
                // connectors once per field.
                string display = _drawings
                    .SelectMany(d => d.Connectors)
                    .Where(c => !c.IsPlaceholder)
                    .SelectMany(c => c.Properties.Keys)
                    .FirstOrDefault(k => NormalizeField(k) == norm) ?? norm;

                _filterFields.Add(new FilterFieldInfo
                {
                    Field = display,
                    Description = "Project property",
                    Example = example ?? "",
                    IsBuiltIn = false
                });
                seen.Add(norm);
            }
        }

        /// <summary>
        /// True when the caret is sitting inside a <c>field:value</c> token.
        /// </summary>
        private static bool CaretIsInFieldValue(string text, int caret)
        {
            // caret is an index between characters, from 0 to text.Length; at 0 there is nothing
            // before it to inspect.
            if (caret <= 0 || caret > text.Length)
                return false;

            // The token starts just after the last space before the caret, or at 0 when there is
            // none. Example: in "tag:P-1 line:10" with the caret at index 14, between 1 and 0, the
            // space at 7 gives tokenStart 8, and the colon at 12 lies before the caret, so the
            // result is true. With the caret at 12, just before the colon, no colon is found and
            // the result is false.
            int tokenStart = text.LastIndexOf(' ', caret - 1) + 1;
            int before = Math.Min(caret - tokenStart, text.Length - tokenStart);
            if (before <= 0)
                return false;

            int colon = text.IndexOf(':', tokenStart, before);
            return colon >= 0 && colon < caret;
        }

        /// <summary>
        /// Uses the first colon in the caret's token, so "line:10" yields "line". Returns empty
        /// when no colon precedes the caret in that token.
        /// </summary>
        private static string CurrentFieldBeforeCaret(string text, int caret)
        {
            if (caret <= 0 || caret > text.Length)
                return "";

            int tokenStart = text.LastIndexOf(' ', caret - 1) + 1;
            int before = Math.Min(caret - tokenStart, text.Length - tokenStart);
            if (before <= 0)
                return "";

            int colon = text.IndexOf(':', tokenStart, before);
            if (colon < 0)
                return "";

            return text.Substring(tokenStart, colon - tokenStart).Trim();
        }

        /// <summary>
        /// Fills _filterValueSuggestions with the distinct, non-blank values of field across all
        /// real connectors, deduplicated ignoring case. When typed is given, only values containing
        /// it as an ordinal, case-sensitive substring remain. The list is sorted ignoring case and
        /// capped at 30, and an empty field leaves it empty.
        /// </summary>
        private void UpdateValueSuggestions(string field, string typed)
        {
            _filterValueSuggestions.Clear();
            if (string.IsNullOrEmpty(field))
                return;

            string norm = NormalizeField(field);
            HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OpcItem opc in _drawings.SelectMany(d => d.Connectors).Where(c => !c.IsPlaceholder))
            {
                foreach (string value in OpcFieldValues(opc, norm))
                {
                    if (!string.IsNullOrWhiteSpace(value))
                        values.Add(value);
                }
            }

            foreach (string value in (string.IsNullOrEmpty(typed)
                ? values.OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                : values.Where(v => v.Contains(typed)).OrderBy(v => v, StringComparer.OrdinalIgnoreCase)).Take(30))
            {
                _filterValueSuggestions.Add(value);
            }
        }

        /// <summary>
        /// Maps a normalized field name to the values a connector offers for it; several aliases
        /// share one case, and some fields yield two values. Any other name is looked up in the
        /// connector's Properties by comparing normalized keys.
        /// </summary>
        private static IEnumerable<string> OpcFieldValues(OpcItem opc, string norm)
        {
            switch (norm)
            {
                case "tag":
                    yield return opc.Tag ?? "";
                    break;
                case "line":
                case "linenumber":
                case "displaytitle":
                    // Line fields offer both the line number and the display title.
                    yield return opc.LineNumber ?? "";
                    yield return opc.DisplayTitle ?? "";
                    break;
                case "connector":
                case "connectornumber":
                    yield return opc.ConnectorNumber ?? "";
                    break;
                case "origin":
                case "destination":
                case "originordestination":
                    yield return opc.OriginOrDestination ?? "";
                    break;
                case "drawingnumber":
                    yield return opc.DrawingNumber ?? "";
                    break;
                case "connectedto":
                case "connectedtotag":
                    yield return opc.ConnectedToTag ?? "";
                    break;
                case "connecteddrawing":
                case "connectedtodrawing":
                case "connectedtodrawingname":
                    yield return opc.ConnectedToDrawingDisplayName ?? "";
                    break;
                case "flow":
                case "flowdirection":
                    yield return opc.FlowDirectionIcon ?? "";
                    break;
                case "status":
                case "connected":
                    // Status offers two words per connector. A disconnected one yields "open" and
                    // "unconnected"; a connected one yields "connected" twice, which the caller's
                    // set collapses into one.
                    yield return opc.IsConnected ? "connected" : "open";
                    yield return opc.IsConnected ? "connected" : "unconnected";
                    break;
                default:
                    foreach (KeyValuePair<string, string> property in opc.Properties)
                    {
                        string key = property.Key;
                        string value = property.Value;
                        if (NormalizeField(key) == norm)
                            yield return value ?? "";
                    }
                    break;
            }
        }

        /// <summary>
        /// Fills the same list used for value suggestions with up to 30 catalogue entries whose
        /// field name contains typed, ignoring case, or with the first 30 when typed is empty.
        /// Entries read "Field:  (Description)", the format that AcceptSuggestion takes apart
        /// again.
        /// </summary>
        private void UpdateFieldSuggestions(string typed)
        {
            _filterValueSuggestions.Clear();
            foreach (FilterFieldInfo info in (string.IsNullOrEmpty(typed)
                    ? _filterFields.AsEnumerable()
                    : _filterFields.Where(info => info.Field.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0))
                .Take(30))
            {
                _filterValueSuggestions.Add(info.Field + ":  (" + info.Description + ")");
            }
        }

        // ------------------------------------------------------------------
        // Autocomplete for field / value
        // ------------------------------------------------------------------

        private void RefreshFilterAutoComplete()
        {
            // During programmatic edits the popup is closed instead of refreshed.
            if (_suppressFilterAutoComplete)
            {
                if (FilterAutoCompletePopup != null)
                    FilterAutoCompletePopup.IsOpen = false;
                return;
            }

            if (FilterAutoCompletePopup == null)
                return;

            string text = FilterTextBox.Text ?? "";
            int caret = FilterTextBox.CaretIndex;

            if (CaretIsInFieldValue(text, caret))
            {
                string field = CurrentFieldBeforeCaret(text, caret);
                // The value starts after the last colon before the caret, and only the segment
                // after the last pipe is completed. Example: "tag:P-1|P-" with the caret at the
                // end gives field "tag" and typed "P-".
                int tokenStart = text.LastIndexOf(':', Math.Max(0, caret - 1)) + 1;
                string fullValue = text.Substring(tokenStart, caret - tokenStart);
                int lastPipe = fullValue.LastIndexOf('|');
                string typed = lastPipe >= 0 ? fullValue.Substring(lastPipe + 1) : fullValue;
                UpdateValueSuggestions(field, typed);
                FilterAutoCompleteList.ItemsSource = _filterValueSuggestions;
                FilterAutoCompletePopup.IsOpen = _filterValueSuggestions.Count > 0;
                return;
            }

            // Typing a field name: look at the text between the last space
            // before the caret and the caret.
            int wordStart = text.LastIndexOf(' ', Math.Max(0, caret - 1));
            // With no space before the caret, LastIndexOf returns -1, so the whole text up to the
            // caret is the typed field.
            string typedField = text.Substring(wordStart + 1, caret - wordStart - 1);
            UpdateFieldSuggestions(typedField);
            FilterAutoCompleteList.ItemsSource = _filterValueSuggestions;
            FilterAutoCompletePopup.IsOpen = _filterValueSuggestions.Count > 0;
        }

        private void FilterTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text set by AcceptSuggestion and the field-panel handlers is skipped here; those
            // callers store _filterText and trigger their own refresh.
            if (_suppressFilterAutoComplete)
                return;

            _filterText = FilterTextBox.Text ?? "";
            ScheduleFilterRedraw();
            RefreshFilterAutoComplete();
        }

        private void FilterTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys go to the text box as usual unless the popup is open.
            if (!FilterAutoCompletePopup.IsOpen)
                return;

            if (e.Key == Key.Down)
            {
                // Selection stops at the last item instead of wrapping; from no selection (-1),
                // Down moves to the first item.
                if (FilterAutoCompleteList.SelectedIndex < FilterAutoCompleteList.Items.Count - 1)
                    FilterAutoCompleteList.SelectedIndex++;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up)
            {
                if (FilterAutoCompleteList.SelectedIndex > 0)
                    FilterAutoCompleteList.SelectedIndex--;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                // With nothing selected, Return and Tab are left unhandled and keep their normal
                // behaviour.
                if (FilterAutoCompleteList.SelectedItem is string suggestion)
                {
                    AcceptSuggestion(suggestion);
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Escape)
            {
                FilterAutoCompletePopup.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Mouse click accepts an autocomplete entry.
        /// </summary>
        private void FilterAutoCompleteList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click source may be an element nested inside the item, so the visual tree is
            // walked up to the ListBoxItem whose DataContext is the suggestion string. The click
            // is then marked handled so later handlers of it do not act.
            if (FindVisualAncestor<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext is string suggestion)
            {
                AcceptSuggestion(suggestion);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with source itself, or null once the
        /// root is passed.
        /// </summary>
        private static T FindVisualAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null)
            {
                if (source is T target)
                    return target;
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return null;
        }

        /// <summary>
        /// Inserts a chosen suggestion at the caret. Whether it is a value or a field name is
        /// decided again from the caret position, the same way RefreshFilterAutoComplete decided
        /// it.
        /// </summary>
        private void AcceptSuggestion(string suggestion)
        {
            string text = FilterTextBox.Text ?? "";
            int caret = FilterTextBox.CaretIndex;

            if (CaretIsInFieldValue(text, caret))
            {
                // Replaces only the text from the last pipe (or the colon) up to the caret,
                // keeping earlier pipe segments and everything after the caret. Example:
                // "tag:P-1|P-" with the caret at the end and suggestion "P-20" becomes
                // "tag:P-1|P-20", with the caret at the end.
                int colon = text.LastIndexOf(':', Math.Max(0, caret - 1));
                string before = text.Substring(0, colon + 1);
                string after = text.Substring(caret);
                string fullValue = text.Substring(colon + 1, caret - colon - 1);
                int lastPipe = fullValue.LastIndexOf('|');
                string prefixPart = lastPipe >= 0 ? fullValue.Substring(0, lastPipe + 1) : "";

                // The flag makes TextChanged ignore this assignment, which WPF raises
                // synchronously, so _filterText is updated here by hand.
                _suppressFilterAutoComplete = true;
                FilterTextBox.Text = before + prefixPart + suggestion + after;
                FilterTextBox.CaretIndex = (before + prefixPart + suggestion).Length;
                _filterText = FilterTextBox.Text;
                _suppressFilterAutoComplete = false;
                FilterAutoCompletePopup.IsOpen = false;
                ScheduleFilterRedraw();
                return;
            }

            // A field name suggestion: strip the "(Description)" suffix.
            int parenIndex = suggestion.IndexOf('(');
            // "line:  (Project property)" becomes "line": everything from the parenthesis is cut,
            // then the spaces and the trailing colon are trimmed.
            string fieldName = (parenIndex > 0 ? suggestion.Substring(0, parenIndex) : suggestion).Trim().TrimEnd(':');

            // The word being typed, from just after the last space up to the caret, is replaced by
            // "field:".
            int wordStart = text.LastIndexOf(' ', Math.Max(0, caret - 1)) + 1;
            string prefix = text.Substring(0, wordStart);
            string suffix = text.Substring(caret);

            _suppressFilterAutoComplete = true;
            FilterTextBox.Text = prefix + fieldName + ":" + suffix;
            FilterTextBox.CaretIndex = (prefix + fieldName + ":").Length;
            _filterText = FilterTextBox.Text;
            _suppressFilterAutoComplete = false;

            // The caret now sits after the new colon, so this refresh switches the popup to value
            // suggestions for that field.
            RefreshFilterAutoComplete();
        }

        // ------------------------------------------------------------------
        // "Available fields" side panel
        // ------------------------------------------------------------------

        private void FilterFieldsButton_Click(object sender, RoutedEventArgs e)
        {
            if (FilterFieldsPopup == null)
                return;

            FilterFieldsList.ItemsSource = _filterFields;
            // Toggles the side panel; its ItemsSource points at the live catalogue list.
            FilterFieldsPopup.IsOpen = !FilterFieldsPopup.IsOpen;
        }

        private void FilterField_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext carries the FilterFieldInfo for that row.
            if (!(sender is FrameworkElement element) || !(element.DataContext is FilterFieldInfo info))
                return;

            // Append "field:" to the end of the filter text.
            string current = FilterTextBox.Text ?? "";
            // A space is added only between existing text and the new token. Example: "tag:P-1"
            // plus field line becomes "tag:P-1 line:", while empty text or text ending in a space
            // gets no extra space.
            string separator = current.Length > 0 && !current.EndsWith(" ", StringComparison.Ordinal) ? " " : "";
            _suppressFilterAutoComplete = true;
            FilterTextBox.Text = current + separator + info.Field + ":";
            FilterTextBox.CaretIndex = FilterTextBox.Text.Length;
            FilterTextBox.Focus();
            _filterText = FilterTextBox.Text;
            _suppressFilterAutoComplete = false;

            FilterFieldsPopup.IsOpen = false;
            // The caret is past the new colon, so the refresh opens value suggestions for the
            // inserted field.
            RefreshFilterAutoComplete();
        }

        /// <summary>
        /// Appends a complete field:example token, so the filter redraw is scheduled directly
        /// instead of opening autocomplete.
        /// </summary>
        private void FilterFieldInsertExample_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.DataContext is FilterFieldInfo info))
                return;

            string current = FilterTextBox.Text ?? "";
            string separator = current.Length > 0 && !current.EndsWith(" ", StringComparison.Ordinal) ? " " : "";
            _suppressFilterAutoComplete = true;
            FilterTextBox.Text = current + separator + info.Field + ":" + info.Example;
            FilterTextBox.CaretIndex = FilterTextBox.Text.Length;
            FilterTextBox.Focus();
            _filterText = FilterTextBox.Text;
            _suppressFilterAutoComplete = false;

            FilterFieldsPopup.IsOpen = false;
            ScheduleFilterRedraw();
        }
    }
}
