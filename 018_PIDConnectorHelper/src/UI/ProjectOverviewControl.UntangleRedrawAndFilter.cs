/*
 * Implements the OPC overview canvas: an untangle command, a full redraw, and the text filter that
 * decides which drawings and connectors take part in both. Untangle and redraw each start from
 * VisibleDrawings, then build logical routes, per-drawing metrics and a position per drawing path
 * before measuring or drawing route segments. Untangle runs a randomized search on those
 * positions, stores the best result in the manual or force-directed layout state and then calls
 * DrawOverview. The filter parses the filter text into AND-ed terms, first tries to match a whole
 * drawing on drawing-level terms alone, and otherwise checks every connector row against every
 * term.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI;

public partial class ProjectOverviewControl : UserControl
{
    /// <summary>
    /// Searches for drawing positions with fewer route crossings through random moves and swaps. A
    /// move is kept when it does not raise the crossing count above the best found so far, or by
    /// chance while the temperature is still high. Only unpinned drawings move, but pinned ones
    /// still count toward crossings. Any exception goes to StopClusterMapAfterError.
    /// </summary>
    private async void Untangle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var visibleDrawings = VisibleDrawings();
            // Fewer than two drawings cannot produce a crossing, so the search is skipped.
            if (visibleDrawings.Count < 2) { Report("Not enough drawings to untangle."); return; }

            var logicalRoutes = BuildLogicalRoutes(visibleDrawings);
            var metrics = BuildDrawingMetrics(visibleDrawings, logicalRoutes);
            var mode = CurrentLayoutMode();

            // Starting positions come from the current layout, keyed by drawing path, and the
            // search changes this dictionary in place.
            var positions = LayoutDrawings(visibleDrawings, metrics, logicalRoutes);
            var movable = visibleDrawings
                .Where(d => !_pinnedPaths.Contains(d.Path))
                .Select(d => d.Path)
                .ToList();

            // The random pick at the start of each iteration indexes into this list, so the list
            // must not be empty.
            if (movable.Count == 0)
            {
                Report("All drawings are pinned; nothing to untangle.");
                return;
            }

            // Baseline count, reported at the end next to the best count.
            int beforeCrossings = CountRouteCrossings(BuildVisualRoutes(logicalRoutes, positions));

            // The seed mixes the drawing count with the tick count, so repeated clicks generally
            // try different move sequences.
            var rng = new Random(visibleDrawings.Count ^ Environment.TickCount);
            int maxIterations = 400;
            double temperature = 1.0;
            // The temperature drops linearly by 1/400 = 0.0025 per counted iteration and reaches
            // zero at the last one.
            double cooling = 1.0 / maxIterations;
            // The canvas size is floored at 900 by 520 so the move radius and the clamp range stay
            // usable on a small canvas.
            double canvasWidth = Math.Max(900, OpcCanvas.Width);
            double canvasHeight = Math.Max(520, OpcCanvas.Height);

            int bestCrossings = beforeCrossings;
            // This is a copy, so later moves on positions do not alter the best layout.
            var bestPositions = positions.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);

            for (int iter = 0; iter < maxIterations; iter++)
            {
                // Yield to the message pump every iteration so the UI stays responsive.
                await Task.Yield();
                // Picks one movable drawing. Half the time it trades centres with another movable
                // drawing; otherwise it jumps a short random distance.
                string id = movable[rng.Next(movable.Count)];
                if (!positions.TryGetValue(id, out var current)) continue;
                var parentCenter = Center(current);

                string? swapId = null;
                Rect swapOld = default;

                if (rng.NextDouble() < 0.5 && movable.Count > 1)
                {
                    string candidate = movable[rng.Next(movable.Count)];
                    // Picking itself as the partner ends the iteration with no move, and the
                    // continue also skips the cooling step at the end of the loop.
                    if (string.Equals(candidate, id, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!positions.TryGetValue(candidate, out var candidateOld)) continue;
                    var candidateCenter = Center(candidateOld);
                    swapId = candidate;
                    swapOld = candidateOld;
                    // Centres are swapped rather than corners, so drawings of different sizes end
                    // up centred on each other's old spot.
                    positions[id] = new Rect(candidateCenter.X - current.Width / 2, candidateCenter.Y - current.Height / 2, current.Width, current.Height);
                    positions[candidate] = new Rect(parentCenter.X - candidateOld.Width / 2, parentCenter.Y - candidateOld.Height / 2, candidateOld.Width, candidateOld.Height);
                }
                else
                {
                    double angle = rng.NextDouble() * 2 * Math.PI;
                    double maxDist = Math.Min(canvasWidth, canvasHeight) * 0.18;
                    // Example: with the 900 by 520 floor, maxDist is 520 x 0.18 = 93.6, so the
                    // jump is between 9.36 and 56.16 units in a random direction.
                    double dist = (rng.NextDouble() * 0.5 + 0.1) * maxDist;
                    double nx = parentCenter.X + Math.Cos(angle) * dist;
                    double ny = parentCenter.Y + Math.Sin(angle) * dist;
                    // Only the new centre is clamped inside the margins; the rectangle built from
                    // it can still extend past them by half its size.
                    nx = System.MathCompatibility.Clamp(nx, CanvasMargin, canvasWidth - CanvasMargin);
                    ny = System.MathCompatibility.Clamp(ny, CanvasMargin, canvasHeight - CanvasMargin);
                    var newCenter = new Point(nx, ny);
                    positions[id] = new Rect(newCenter.X - current.Width / 2, newCenter.Y - current.Height / 2, current.Width, current.Height);
                }

                int newCrossings = CountRouteCrossings(BuildVisualRoutes(logicalRoutes, positions));

                // Ties are accepted so drawings can drift across flat stretches. Worse layouts
                // pass with probability temperature x 0.12, for example 0.06 halfway through the
                // run.
                if (newCrossings <= bestCrossings || rng.NextDouble() < temperature * 0.12)
                {
                    // Only a strict improvement replaces the best snapshot, so an accepted worse
                    // move affects later moves but never the final result.
                    if (newCrossings < bestCrossings)
                    {
                        bestCrossings = newCrossings;
                        bestPositions = positions.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                    }
                    // keep swap
                }
                else
                {
                    // revert
                    positions[id] = current;
                    // Undoing a swap needs both old rectangles; swapId stays null for a plain
                    // move.
                    if (swapId != null) positions[swapId] = swapOld;
                }

                // Clamped at zero so that acceptance of worse moves stops completely by the end.
                temperature = Math.Max(0, temperature - cooling);
            }

            // The applied layout is the best snapshot, not the last state of the search.
            positions = bestPositions;

            // Manual mode and the other modes that are not force-directed both store the top-left
            // corner of each unpinned drawing as its manual position.
            if (mode == OverviewLayoutMode.Manual)
            {
                foreach (var drawing in visibleDrawings)
                    if (positions.TryGetValue(drawing.Path, out var rect) && !_pinnedPaths.Contains(drawing.Path))
                        _manualPositions[drawing.Path] = new Point(rect.Left, rect.Top);
            }
            else if (mode == OverviewLayoutMode.ForceDirected)
            {
                // Force nodes take the rectangle centre and lose their velocity, so the simulation
                // restarts from rest at the untangled spot. Pinned drawings are not excluded in
                // this branch.
                foreach (var drawing in visibleDrawings)
                {
                    if (_forceNodes.TryGetValue(drawing.Path, out var fn) && positions.TryGetValue(drawing.Path, out var rect))
                    { fn.Position = Center(rect); fn.Velocity = new Vector(); }
                }
            }
            else
            {
                foreach (var drawing in visibleDrawings)
                    if (positions.TryGetValue(drawing.Path, out var rect) && !_pinnedPaths.Contains(drawing.Path))
                        _manualPositions[drawing.Path] = new Point(rect.Left, rect.Top);
            }

            // The canvas is resized to the chosen rectangles, the layout is saved, and the
            // overview is redrawn from the new positions.
            ResizeCanvasToPositions(positions);
            SaveManualLayout();
            DrawOverview();
            Report($"Untangled OPC overview: {beforeCrossings} -> {bestCrossings} crossings.");
        }
        catch (Exception exception)
        {
            StopClusterMapAfterError("OPC overview untangle failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Counts the pairs of route segments that intersect, checking each unordered pair once. Each
    /// route is treated as one straight segment from Start to End. n routes give n(n-1)/2 checks,
    /// so 10 routes mean 45 checks per call.
    /// </summary>
    private static int CountRouteCrossings(IReadOnlyList<OpcConnectionVisual> routes)
    {
        if (routes.Count < 2) return 0;
        int crossings = 0;
        for (int a = 0; a < routes.Count; a++)
        {
            for (int b = a + 1; b < routes.Count; b++)
            {
                var left = routes[a];
                var right = routes[b];
                if (SegmentsIntersect(left.Start, left.End, right.Start, right.End))
                    crossings++;
            }
        }
        return crossings;
    }

    private void PipeBridgeGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Returns when the selected item is not a pipe bridge row, which includes a selection
            // cleared to null.
            if (PipeBridgeGrid.SelectedItem is not PipeBridgeRow row) return;

            // Clearing the drawing and cluster selection leaves the route as the only selection,
            // which the redraw then highlights.
            _selectedDrawingPath = "";
            _selectedClusterKey = "";
            _selectedClusterDrawingPaths.Clear();
            _selectedRouteKey = row.RouteKey;
            SelectRouteDetails(row.RouteKey);
            DrawOverview();
        }
        catch (Exception exception)
        {
            StopClusterMapAfterError("Could not highlight OPC pipe bridge: " + exception.Message);
        }
    }

    /// <summary>
    /// Rebuilds the whole canvas from the current filter, layout mode and selection. A flag blocks
    /// reentrant calls made while a redraw is running, and the finally block clears that flag even
    /// after an error.
    /// </summary>
    private void DrawOverview()
    {
        if (_isDrawingOverview) return;

        _isDrawingOverview = true;
        try
        {
            var visibleDrawings = VisibleDrawings();
            if (visibleDrawings.Count == 0)
            {
                // With nothing visible, the canvas falls back to an empty 900 by 420 area and the
                // grids and filter status are emptied.
                OpcCanvas.Children.Clear();
                OpcCanvas.Width = 900;
                OpcCanvas.Height = 420;
                _pipeBridgeRows.Clear();
                _unconnectedRows.Clear();
                UpdateFilterStatus(0);
                return;
            }

            var logicalRoutes = BuildLogicalRoutes(visibleDrawings);
            var drawingMetrics = BuildDrawingMetrics(visibleDrawings, logicalRoutes);
            var positions = LayoutDrawings(visibleDrawings, drawingMetrics, logicalRoutes);
            // Clusters are built only in force-directed mode. The empty list used in other modes
            // also makes the cluster lookup empty.
            var forceClusters = CurrentLayoutMode() == OverviewLayoutMode.ForceDirected
                ? BuildForceClusters(visibleDrawings, positions, drawingMetrics, logicalRoutes)
                : new List<ForceCluster>();

            // In force-directed mode the canvas is sized to the cluster bounds instead of to
            // single drawings.
            if (forceClusters.Count > 0)
                ResizeCanvasToPositions(forceClusters.ToDictionary(
                    c => c.Key,
                    c => c.Bounds,
                    StringComparer.OrdinalIgnoreCase));
            var clusterByPath = BuildClusterLookup(forceClusters);
            var visualRoutes = BuildVisualRoutes(logicalRoutes, positions)
                .Where(route => ShouldDrawRoute(route, clusterByPath))
                .ToList();

            // The grids are filled from all logical routes and visible drawings, independent of
            // the ShouldDrawRoute filter applied to the lines.
            PopulatePipeBridgeRows(logicalRoutes);
            PopulateUnconnectedRows(visibleDrawings);
            UpdateFilterStatus(visibleDrawings.Count);

            OpcCanvas.Children.Clear();
            // Connection lines are drawn in two passes: this first pass runs before any drawing
            // element is added, and the highlight pass runs after them.
            DrawConnectionLines(visualRoutes, highlightOnly: false);

            if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected)
            {
                foreach (var cluster in forceClusters)
                {
                    // A one-drawing cluster is shown as that drawing's sphere. A selected larger
                    // cluster opens into an outline with one sphere per member. Any other cluster
                    // collapses into a single cluster sphere.
                    if (cluster.Drawings.Count == 1)
                    {
                        var drawing = cluster.Drawings[0];
                        var rect = positions[drawing.Path];
                        // If a path has no metrics entry, the create method receives the default
                        // value of the metrics type.
                        drawingMetrics.TryGetValue(drawing.Path, out var metrics);
                        AddCanvasElement(CreateDrawingSphere(drawing, rect, IsSelectedDrawing(drawing.Path), metrics), rect, 10);
                    }
                    else if (IsSelectedCluster(cluster))
                    {
                        AddCanvasElement(CreateClusterOutline(cluster), cluster.Bounds, 8);
                        foreach (var drawing in cluster.Drawings)
                        {
                            var rect = positions[drawing.Path];
                            drawingMetrics.TryGetValue(drawing.Path, out var metrics);
                            AddCanvasElement(CreateDrawingSphere(drawing, rect, IsSelectedDrawing(drawing.Path), metrics), rect, 12);
                        }
                    }
                    else
                    {
                        AddCanvasElement(CreateClusterSphere(cluster), cluster.Bounds, 11);
                    }
                }
            }
            else
            {
                // In the other layout modes every visible drawing gets a box at its layout
                // rectangle.
                foreach (var drawing in visibleDrawings)
                {
                    var rect = positions[drawing.Path];
                    drawingMetrics.TryGetValue(drawing.Path, out var metrics);
                    AddCanvasElement(CreateDrawingBox(drawing, rect, IsSelectedDrawing(drawing.Path), metrics), rect, 10);
                }
            }

            DrawConnectionLines(visualRoutes, highlightOnly: true);
        }
        catch (Exception exception)
        {
            StopClusterMapAfterError("OPC overview drawing failed: " + exception.Message);
        }
        finally
        {
            _isDrawingOverview = false;
        }
    }

    /// <summary>
    /// Drops every drawing whose connectors are all placeholders. With no filter text and no
    /// open-only flag, a drawing passes unchanged. Otherwise a new node keeps only the
    /// non-placeholder connectors that pass the open-only check and all terms, and a drawing with
    /// none left is dropped. The result is sorted by name, ignoring case.
    /// </summary>
    private List<DrawingNode> VisibleDrawings()
    {
        var terms = ParseFilterTerms(_filterText);
        bool hasFilter = terms.Count > 0 || _showOpenOnly;
        var result = new List<DrawingNode>();

        foreach (var drawing in _drawings)
        {
            var activeConnectors = drawing.Connectors.Where(c => !c.IsPlaceholder).ToList();
            if (activeConnectors.Count == 0) continue;

            if (!hasFilter)
            {
                result.Add(drawing);
                continue;
            }

            // Computed once per drawing. When it is true, every term is drawing-level and already
            // matched, so each connector passes the term check.
            bool drawingMatches = DrawingMatchesAllTerms(drawing, terms);
            var matchingConnectors = activeConnectors
                .Where(c => !_showOpenOnly || !c.IsConnected)
                .Where(c => terms.Count == 0 || OpcMatchesAllTerms(drawing, c, terms, drawingMatches))
                .ToList();

            if (matchingConnectors.Count == 0) continue;
            result.Add(new DrawingNode(drawing.Path, drawing.Name, matchingConnectors));
        }

        return result.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Splits on spaces and tabs only and drops empty parts, so "a  b" gives two tokens.
    /// </summary>
    private static string[] TokenizeFilter(string? text) =>
        (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .ToArray();

    /// <summary>
    /// Parses the filter line into AND-ed terms, one per whitespace-separated token. A lone NOT
    /// negates the token after it, as in "NOT tag:OPC-001".
    ///
    ///   pump                  -> rows containing "pump" in any column
    ///   line:P-57-060         -> column match
    ///   NOT:line:P-18-752     -> exclude matching rows
    ///   drawing:D915          -> drawing name/path contains D915
    ///   connector:0123        -> connector number contains
    ///
    /// Alternatives are "|" separated: drawing:D915|0000 matches rows
    /// whose drawing contains either value.
    /// </summary>
    private static List<OpcSearchTerm> ParseFilterTerms(string? text)
    {
        var terms = new List<OpcSearchTerm>();
        var tokens = TokenizeFilter(text);
        // Example: "NOT tag:OPC-001 pump" gives the tokens NOT, tag:OPC-001 and pump. The first
        // two are joined into "NOT tag:OPC-001", which yields a negated tag term and a plain pump
        // term. A trailing NOT with nothing after it stays a plain search for the text NOT.
        for (int i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (token.Equals("NOT", StringComparison.OrdinalIgnoreCase) && i + 1 < tokens.Length)
                token = "NOT " + tokens[++i];
            var term = ParseSearchTerm(token);
            // Tokens that parse to null, such as "drawing:", are dropped without a message.
            if (term != null) terms.Add(term);
        }
        return terms;
    }

    private static OpcSearchTerm? ParseSearchTerm(string token)
    {
        bool negated = false;

        // Strip a leading NOT (case-insensitive) when it is followed by whitespace or ":".
        if (token.Length >= 4)
        {
            var prefix = token.Substring(0, 3);
            if (prefix.Equals("NOT", StringComparison.OrdinalIgnoreCase))
            {
                // "NOTE" has a letter after NOT, so it stays a plain search term rather than a
                // negated "E".
                if (token.Length == 3 || char.IsWhiteSpace(token[3]) || token[3] == ':')
                {
                    negated = true;
                    // The three letters and a separating ":" are removed, so "NOT:line:x"
                    // continues as "line:x".
                    token = token.Substring(3).TrimStart().TrimStart(':');
                    // A NOT with nothing left after it, such as "NOT:", becomes a negated
                    // unfielded term with one empty value.
                    if (token.Length == 0)
                        return new OpcSearchTerm(null, new[] { "" }, true);
                }
            }
        }

        int colon = token.IndexOf(':');
        // Reject malformed token at end (e.g. "drawing:" with nothing after colon)
        if (colon > 0 && colon == token.Length - 1) return null;

        // A colon at index 0, as in ":abc", is not a field separator; the whole token, colon
        // included, is searched as text.
        if (colon <= 0)
        {
            // Plain substring alternative set, no field name
            return new OpcSearchTerm(null, SplitAlternatives(token), negated);
        }

        // Only the first colon splits the token, so "tag:A:B" searches the tag field for "A:B".
        var field = token.Substring(0, colon).Trim();
        var value = token.Substring(colon + 1).Trim();

        // Field with an empty value is rejected.
        if (!string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(value)) return null;

        if (!string.IsNullOrWhiteSpace(field)) return new OpcSearchTerm(field, SplitAlternatives(value), negated);

        // Empty field name: treat the whole token as unfielded.
        return new OpcSearchTerm(null, SplitAlternatives(token), negated);
    }

    /// <summary>
    /// Splits on '|' and trims the parts. If nothing remains, as for "|", the original value is
    /// kept as the single alternative, so the result always has at least one entry.
    /// </summary>
    private static string[] SplitAlternatives(string value)
    {
        var parts = (value ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()).ToArray();
        return parts.Length == 0 ? new[] { value ?? "" } : parts;
    }

    /// <summary>Case- and separator-insensitive field key for aliases (line == linenumber == "Line Number").</summary>
    private static string NormalizeField(string field) =>
        field.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
             .Replace("_", "", StringComparison.OrdinalIgnoreCase)
             .Replace("-", "", StringComparison.OrdinalIgnoreCase)
             .ToLowerInvariant();

    /// <summary>
    /// The whole sheet counts as matched only when every term is drawing-level and the drawing
    /// satisfies each one. Example: "D915 NOT dwg:0000" matches drawing D915-A when neither its
    /// name nor its path contains 0000. "D915 line:P-57" always returns false here.
    /// </summary>
    private static bool DrawingMatchesAllTerms(DrawingNode drawing, IReadOnlyList<OpcSearchTerm> terms)
    {
        if (terms.Count == 0) return true;

        // Every term must be classifiable as drawing-scope before we can trust
        // the "entire sheet matches" optimisation. Field terms that are NOT
        // drawing aliases (e.g. line:P-57-060) must evaluate on their own
        // rows, so they force per-row evaluation and disable sheet-level grant.
        foreach (var term in terms)
        {
            if (!TermIsDrawingLevel(term)) return false;
        }

        foreach (var term in terms)
        {
            if (!DrawingSatisfiesTerm(drawing, term)) return false;
        }
        return true;
    }

    /// <summary>
    /// True when the term refers to the sheet itself (bare keyword or drawing/dwg alias),
    /// not to individual OPC connections. Drives DrawingMatchesAllTerms.
    /// </summary>
    private static bool TermIsDrawingLevel(OpcSearchTerm term)
    {
        // A bare term counts as drawing-level; among fielded terms, only the four drawing aliases
        // do.
        if (term.Field == null) return true;
        var f = NormalizeField(term.Field);
        return f == "drawing" || f == "drawingname" || f == "dwg" || f == "drawingnumber";
    }

    /// <summary>Drawing-level term: positive satisfied by drawing/path match; negated inverts.</summary>
    private static bool DrawingSatisfiesTerm(DrawingNode drawing, OpcSearchTerm term)
    {
        bool positive = DrawingContainsTermPositive(drawing, term);
        return term.Negated ? !positive : positive;
    }

    /// <summary>
    /// Evaluates a single term against drawing-level data only. Field terms on a
    /// non-drawing field are intentionally not evaluated here so that
    /// TermIsDrawingLevel gates them away from DrawingMatchesAllTerms;
    /// we do NOT keyword-fallback on e.g. "line:P-57-060".
    /// </summary>
    private static bool DrawingContainsTermPositive(DrawingNode drawing, OpcSearchTerm term)
    {
        if (term.Field == null)
        {
            // A bare term matches when any alternative appears in the drawing name or path,
            // ignoring case.
            return term.Values.Any(v => DrawingContainsToken(drawing, v));
        }

        var f = NormalizeField(term.Field);
        // drawingnumber counts as drawing-level and is checked here against name and path, while
        // the row check reads it from the connector's drawing number.
        if (f != "drawing" && f != "drawingname" && f != "dwg" && f != "drawingnumber")
            return false;
        return term.Values.Any(v => drawing.Name?.Contains(v, StringComparison.OrdinalIgnoreCase) == true
                                 || drawing.Path?.Contains(v, StringComparison.OrdinalIgnoreCase) == true);
    }

    /// <summary>
    /// Shared by the bare-term checks at drawing level and at row level, so a bare term that names
    /// a drawing matches every row of that drawing.
    /// </summary>
    private static bool DrawingContainsToken(DrawingNode drawing, string token)
        => drawing.Name.Contains(token, StringComparison.OrdinalIgnoreCase)
        || drawing.Path.Contains(token, StringComparison.OrdinalIgnoreCase);

    private static bool OpcMatchesAllTerms(DrawingNode drawing, OpcItem opc, IReadOnlyList<OpcSearchTerm> terms, bool drawingMatches)
    {
        if (terms.Count == 0) return true;
        // If drawingMatches is true, every term is drawing-level and the whole sheet
        // already matched. Otherwise each row is evaluated against all terms.
        if (drawingMatches) return true;

        // Example: the terms "pump NOT line:P-18" keep a row when any listed column or property
        // contains pump, and both its line number and display title lack P-18.
        foreach (var term in terms)
        {
            if (!RowContainsTerm(drawing, opc, term)) return false;
        }
        return true;
    }

    private static bool RowContainsTerm(DrawingNode drawing, OpcItem opc, OpcSearchTerm term)
    {
        bool positive = RowContainsTermPositive(drawing, opc, term);
        return term.Negated ? !positive : positive;
    }

    private static bool RowContainsTermPositive(DrawingNode drawing, OpcItem opc, OpcSearchTerm term)
    {
        // Bare term: any alternative may match any column of this row.
        if (term.Field == null)
        {
            // Bare values are searched in the drawing name and path, the listed connector fields
            // and every property value; null connector fields simply fail to match.
            return term.Values.Any(value =>
                DrawingContainsToken(drawing, value)
                || opc.Tag?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.LineNumber?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.ConnectorNumber?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.OriginOrDestination?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.DrawingNumber?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.ConnectedToTag?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.ConnectedToDrawingDisplayName?.Contains(value, StringComparison.OrdinalIgnoreCase) == true
                || opc.Properties.Values.Any(v => v.Contains(value, StringComparison.OrdinalIgnoreCase)));
        }

        // Field:value term: any alternative must match the corresponding field of this row.
        bool isStatus = NormalizeField(term.Field) is "status" or "connected";
        // Status fields use a prefix match. status:open and status:un select unconnected rows,
        // while status:con selects only connected rows, because "unconnected" does not start with
        // it.
        return term.Values.Any(value => FieldValues(drawing, opc, term.Field)
            .Any(v => v != null && (isStatus
                ? v.StartsWith(value, StringComparison.OrdinalIgnoreCase)
                : v.Contains(value, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Yields the texts a field name refers to, and the term matches if any of them contains a
    /// value (status words must start with it). Null members become "".
    /// </summary>
    private static IEnumerable<string?> FieldValues(DrawingNode drawing, OpcItem opc, string field)
    {
        // Fields are compared after NormalizeField, so "Line Number", "line_number" and
        // "LINE-NUMBER" all reach the line branch.
        var f = NormalizeField(field);
        if (f == "tag") { yield return opc.Tag ?? ""; yield break; }
        if (f == "line" || f == "linenumber" || f == "displaytitle")
        {
            yield return opc.LineNumber ?? "";
            yield return opc.DisplayTitle ?? "";
            yield break;
        }
        if (f == "connector" || f == "connectornumber") { yield return opc.ConnectorNumber ?? ""; yield break; }
        if (f == "origin" || f == "destination" || f == "originordestination") { yield return opc.OriginOrDestination ?? ""; yield break; }
        // The drawing alias yields three texts, so drawing:D915 matches a row whose drawing name,
        // path or connector drawing number contains D915.
        if (f == "drawing" || f == "drawingname" || f == "dwg")
        {
            yield return drawing.Name ?? "";
            yield return drawing.Path ?? "";
            yield return opc.DrawingNumber ?? "";
            yield break;
        }
        if (f == "drawingnumber") { yield return opc.DrawingNumber ?? ""; yield break; }
        if (f == "connectedto" || f == "connectedtotag") { yield return opc.ConnectedToTag ?? ""; yield break; }
        if (f == "connecteddrawing" || f == "connectedtodrawing" || f == "connectedtodrawingname") { yield return opc.ConnectedToDrawingDisplayName ?? ""; yield break; }
        if (f == "flow" || f == "flowdirection") { yield return opc.FlowDirectionIcon ?? ""; yield break; }
        // Two texts per status let both open and unconnected describe an unconnected row.
        if (f == "status" || f == "connected") { yield return opc.IsConnected ? "connected" : "open"; yield return opc.IsConnected ? "connected" : "unconnected"; yield break; }

        // Unknown field names fall back to connector properties whose normalized key equals the
        // field. With no such property nothing is yielded and the term does not match, so its
        // negated form keeps the row.
        foreach (var kvp in opc.Properties)
        {
            if (NormalizeField(kvp.Key) == f) yield return kvp.Value ?? "";
        }
    }
}
