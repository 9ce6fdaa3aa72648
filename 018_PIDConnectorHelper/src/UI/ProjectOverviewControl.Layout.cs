/*
 * Orders, positions and animates drawing nodes on the overview canvas. OrderedDrawings picks a
 * sort for the current layout mode, and BridgeClusters chains drawings along their routes. For the
 * force view, EnsureForceNodes keeps _forceNodes in step with the visible drawings and sizes
 * OpcCanvas, then StepForceLayout moves nodes by repulsion, route springs and a pull to the
 * centre. _manualPositions holds top-left corners while force nodes hold centres, so every
 * hand-off adds or subtracts the node radius. Default positions come from LayoutDrawings after
 * briefly switching the mode to PipeImportance without a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PIDConnectorHelper.Models;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Drawings with no metric sort as score 0. DrawingNumber sorts by natural name order.
        /// OpenOpc sorts by unconnected count, then score, then name. Any mode not listed falls to
        /// score descending, then name.
        /// </summary>
        private List<DrawingNode> OrderedDrawings(IReadOnlyList<DrawingNode> drawings, IReadOnlyDictionary<string, DrawingMetric> metrics, IReadOnlyList<ConnectionRoute> routes)
        {
            return CurrentLayoutMode() switch
            {
                OverviewLayoutMode.DrawingNumber => drawings.OrderBy(d => d.Name, LocalNaturalStringComparer.Instance).ToList(),
                OverviewLayoutMode.OpenOpc => drawings.OrderByDescending(d => metrics.TryGetValue(d.Path, out var metric) ? metric.UnconnectedCount : 0)
                    .ThenByDescending(d => metrics.TryGetValue(d.Path, out var metric) ? metric.Score : 0)
                    .ThenBy(d => d.Name, LocalNaturalStringComparer.Instance)
                    .ToList(),
                OverviewLayoutMode.BridgeClusters => ClusteredDrawings(drawings, metrics, routes),
                _ => drawings.OrderByDescending(d => metrics.TryGetValue(d.Path, out var metric) ? metric.Score : 0)
                    .ThenBy(d => d.Name, LocalNaturalStringComparer.Instance)
                    .ToList()
            };
        }

        /// <summary>
        /// Greedy chain: start at the highest-scored drawing, then repeatedly move to the unplaced
        /// path that the highest-scoring route's OtherPath gives for the current one. When no route
        /// leads to an unplaced drawing, jump to the best remaining drawing, so groups without
        /// links still appear, each starting at its top-scored member.
        /// </summary>
        private static List<DrawingNode> ClusteredDrawings(
            IReadOnlyList<DrawingNode> drawings,
            IReadOnlyDictionary<string, DrawingMetric> metrics,
            IReadOnlyList<ConnectionRoute> routes)
        {
            // ToDictionary throws if two drawings share a path, ignoring case.
            var byPath = drawings.ToDictionary(d => d.Path, StringComparer.OrdinalIgnoreCase);
            var remaining = new HashSet<string>(byPath.Keys, StringComparer.OrdinalIgnoreCase);
            var ordered = new List<DrawingNode>();
            var current = drawings
                .OrderByDescending(d => metrics.TryGetValue(d.Path, out var metric) ? metric.Score : 0)
                .ThenBy(d => d.Name, LocalNaturalStringComparer.Instance)
                .Select(d => d.Path)
                .FirstOrDefault();

            // Remove returns false for a path already placed, so no drawing is added twice. Each
            // pass removes one path, so the loop ends within drawings.Count passes. An empty list
            // gives a null start and an empty result.
            while (!string.IsNullOrWhiteSpace(current) && remaining.Remove(current))
            {
                ordered.Add(byPath[current]);
                current = routes
                    .Where(r => remaining.Contains(r.OtherPath(current)))
                    .OrderByDescending(r => r.Score)
                    .ThenBy(r => r.Route, LocalNaturalStringComparer.Instance)
                    .Select(r => r.OtherPath(current))
                    .FirstOrDefault();

                if (string.IsNullOrWhiteSpace(current) && remaining.Count > 0)
                {
                    current = remaining
                        .OrderByDescending(path => metrics.TryGetValue(path, out var metric) ? metric.Score : 0)
                        .ThenBy(path => byPath[path].Name, LocalNaturalStringComparer.Instance)
                        .First();
                }
            }

            return ordered;
        }

        /// <summary>
        /// Fills a default top-left corner only for drawings without a saved position; existing
        /// entries are never overwritten. A drawing that LayoutDrawings leaves out stays without an
        /// entry.
        /// </summary>
        private void EnsureManualPositions(IReadOnlyList<DrawingNode> drawings, IReadOnlyDictionary<string, DrawingMetric> metrics, IReadOnlyList<ConnectionRoute> routes)
        {
            var missing = drawings.Where(d => !_manualPositions.ContainsKey(d.Path)).ToList();
            if (missing.Count == 0)
            {
                return;
            }

            // LayoutDrawings lays out by the current mode, so the mode is switched to
            // PipeImportance temporarily to get default positions. It is then restored, without a
            // redraw either time.
            var previousMode = CurrentLayoutMode();
            SetLayoutMode(OverviewLayoutMode.PipeImportance.ToString(), suppressDraw: true);
            var defaults = LayoutDrawings(drawings, metrics, routes);
            SetLayoutMode(previousMode.ToString(), suppressDraw: true);
            foreach (var drawing in missing)
            {
                if (defaults.TryGetValue(drawing.Path, out var rect))
                {
                    _manualPositions[drawing.Path] = new Point(rect.Left, rect.Top);
                }
            }
        }

        private void EnsureForceNodes(IReadOnlyList<DrawingNode> drawings, IReadOnlyDictionary<string, DrawingMetric> metrics, IReadOnlyList<ConnectionRoute> routes)
        {
            var visiblePaths = drawings.Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The stale keys are copied to a list first, because removing entries while
            // enumerating the dictionary's keys would throw.
            foreach (var stale in _forceNodes.Keys.Where(path => !visiblePaths.Contains(path)).ToList())
            {
                _forceNodes.Remove(stale);
            }

            // The floor of 1, with DefaultIfEmpty for empty metrics, keeps score / maxScore from
            // dividing by zero.
            var maxScore = Math.Max(1, metrics.Values.Select(m => m.Score).DefaultIfEmpty(1).Max());
            var count = Math.Max(1, drawings.Count);
            // The canvas grows with the square root of the count. For 16 drawings it is 68 + 4 ×
            // 260 = 1108 wide and 68 + 4 × 190 = 828 tall, unless the minimums are larger.
            var canvasWidth = Math.Max(ForceCanvasMinWidth, 68 + Math.Sqrt(count) * 260);
            var canvasHeight = Math.Max(ForceCanvasMinHeight, 68 + Math.Sqrt(count) * 190);
            OpcCanvas.Width = canvasWidth;
            OpcCanvas.Height = canvasHeight;
            var center = new Point(canvasWidth / 2, canvasHeight / 2);
            // With a 1108 × 828 canvas the spawn circle radius is 828 × 0.34 = 281.52; it never
            // drops below 180.
            var spawnRadius = Math.Max(180, Math.Min(canvasWidth, canvasHeight) * 0.34);
            var added = false;

            for (var index = 0; index < drawings.Count; index++)
            {
                var drawing = drawings[index];
                metrics.TryGetValue(drawing.Path, out var metric);
                // Without a metric, the count of unconnected connectors stands in as the score.
                // The clamp keeps the radius between MinNodeRadius + 38 × √0.08 (about +10.7) and
                // MinNodeRadius + 38.
                var score = metric?.Score ?? drawing.Connectors.Count(c => !c.IsConnected);
                var radius = MinNodeRadius + 38 * Math.Sqrt(MathCompatibility.Clamp(score / maxScore, 0.08, 1));

                if (!_forceNodes.TryGetValue(drawing.Path, out var node))
                {
                    // New nodes are spread evenly on the spawn circle by index: with 4 drawings,
                    // index 0 sits right of centre and index 1 a quarter turn on.
                    var angle = Math.PI * 2 * index / count;
                    // A saved position is a top-left corner, so adding the radius turns it into
                    // the node centre.
                    var position = _manualPositions.TryGetValue(drawing.Path, out var saved)
                        ? new Point(saved.X + radius, saved.Y + radius)
                        : new Point(center.X + Math.Cos(angle) * spawnRadius, center.Y + Math.Sin(angle) * spawnRadius);
                    node = new ForceNode(drawing.Path, position, radius)
                    {
                        IsPinned = _pinnedPaths.Contains(drawing.Path)
                    };
                    _forceNodes[drawing.Path] = node;
                    added = true;
                }
                else if (!IsFinite(node.Position) || !IsFinite(node.Velocity))
                {
                    var angle = Math.PI * 2 * index / count;
                    node.Position = new Point(center.X + Math.Cos(angle) * spawnRadius, center.Y + Math.Sin(angle) * spawnRadius);
                    node.Velocity = new Vector(0, 0);
                }

                // Radius and pin state are refreshed for existing nodes too, because scores and
                // pins can change between calls.
                node.Radius = radius;
                node.IsPinned = _pinnedPaths.Contains(drawing.Path);
                // Pinned nodes snap back to their saved corner, converted to a centre, and stop
                // moving.
                if (node.IsPinned && _manualPositions.TryGetValue(drawing.Path, out var pinned) && IsFinite(pinned))
                {
                    node.Position = new Point(pinned.X + radius, pinned.Y + radius);
                    node.Velocity = new Vector(0, 0);
                }
            }

            // Pre-settling runs only when new nodes appeared and there are routes to pull them
            // together.
            if (!added || routes.Count == 0)
            {
                return;
            }

            // 36 single-iteration steps settle the new nodes. allowPinnedSave is false, so these
            // passes write nothing to _manualPositions. StepForceLayout does nothing unless the
            // mode is PipeImportance.
            for (var pass = 0; pass < 36; pass++)
            {
                StepForceLayout(drawings, routes, metrics, 1, allowPinnedSave: false);
            }
        }

        /// <summary>
        /// Each iteration sums the pairwise repulsion, the route springs and the centre pull into a
        /// force per node, then integrates velocity with damping and a speed cap. Nodes without an
        /// entry in _forceNodes are skipped.
        /// </summary>
        private void StepForceLayout(IReadOnlyList<DrawingNode> drawings, IReadOnlyList<ConnectionRoute> routes, IReadOnlyDictionary<string, DrawingMetric> metrics, int iterations, bool allowPinnedSave = true)
        {
            if (CurrentLayoutMode() != OverviewLayoutMode.PipeImportance)
            {
                return;
            }

            var canvasWidth = Math.Max(ForceCanvasMinWidth, OpcCanvas.Width);
            var canvasHeight = Math.Max(ForceCanvasMinHeight, OpcCanvas.Height);
            var center = new Point(canvasWidth / 2, canvasHeight / 2);
            var forces = drawings.ToDictionary(d => d.Path, _ => new Vector(0, 0), StringComparer.OrdinalIgnoreCase);

            for (var iteration = 0; iteration < iterations; iteration++)
            {
                // Forces are reset every iteration; the keys are copied before their values are
                // overwritten.
                foreach (var path in forces.Keys.ToList())
                {
                    forces[path] = new Vector(0, 0);
                }

                for (var i = 0; i < drawings.Count; i++)
                {
                    if (!_forceNodes.TryGetValue(drawings[i].Path, out var nodeA))
                    {
                        continue;
                    }

                    for (var j = i + 1; j < drawings.Count; j++)
                    {
                        if (!_forceNodes.TryGetValue(drawings[j].Path, out var nodeB))
                        {
                            continue;
                        }

                        var delta = nodeA.Position - nodeB.Position;
                        var distance = delta.Length;
                        // Coincident or non-finite pairs are pushed apart along x, so they cannot
                        // stay stacked.
                        if (!IsFinite(distance) || distance < 0.001)
                        {
                            delta = new Vector(1, 0);
                            distance = 1;
                        }
                        else
                        {
                            delta.Normalize();
                        }

                        // Repulsion is (minDistance / distance)² clamped to 0.04–2.4. For two
                        // radius-30 nodes 156 apart, minDistance is 78, the ratio is 0.25 and each
                        // node is pushed 1.15 away from the other. The floor of 24 bounds the
                        // ratio when nodes nearly overlap.
                        var safeDistance = Math.Max(24, distance);
                        var minDistance = nodeA.Radius + nodeB.Radius + 18;
                        var repulsion = MathCompatibility.Clamp((minDistance * minDistance) / (safeDistance * safeDistance), 0.04, 2.4);
                        var push = delta * repulsion * 4.6;
                        forces[nodeA.Path] += push;
                        forces[nodeB.Path] -= push;
                    }
                }

                foreach (var route in routes)
                {
                    if (!_forceNodes.TryGetValue(route.FromPath, out var from) || !_forceNodes.TryGetValue(route.ToPath, out var to))
                    {
                        continue;
                    }

                    // Pointing from one end of the route to the other, a positive pull draws from
                    // toward to and a negative one pushes them apart.
                    var delta = to.Position - from.Position;
                    var distance = delta.Length;
                    // Coincident ends have no direction, so the spring is skipped and the
                    // repulsion separates them.
                    if (!IsFinite(distance) || distance < 0.001)
                    {
                        continue;
                    }

                    delta.Normalize();
                    var safeDistance = Math.Max(1, distance);
                    // Stronger routes want a shorter gap, and a score of 24 or more adds no extra
                    // gap. For radii 30 + 30 and score 10, desired is 60 + 12 + 40 = 112. At a
                    // distance of 212 the pull is 100 × (0.018 + 0.02) = 3.8, within the ±7.5
                    // clamp.
                    var desired = from.Radius + to.Radius + 12 + MathCompatibility.Clamp(70 - route.Score * 3, 0, 70);
                    var pull = MathCompatibility.Clamp((safeDistance - desired) * (0.018 + Math.Min(route.Score, 20) * 0.002), -7.5, 7.5);
                    var force = delta * pull;
                    forces[from.Path] += force;
                    forces[to.Path] -= force;
                }

                foreach (var drawing in drawings)
                {
                    if (!_forceNodes.TryGetValue(drawing.Path, out var node))
                    {
                        continue;
                    }

                    var centerDelta = center - node.Position;
                    // The weak pull toward the centre, 0.4% of the offset, keeps unlinked groups
                    // from drifting to the edges.
                    forces[drawing.Path] += centerDelta * 0.004;
                    // Pinned nodes ignore their own force and keep still, though they still repel
                    // the others.
                    if (node.IsPinned)
                    {
                        node.Velocity = new Vector(0, 0);
                        continue;
                    }

                    // A damping factor of 0.82 bleeds energy each step. Speed is capped at 22 per
                    // step, and a non-finite velocity resets to zero.
                    node.Velocity = (node.Velocity + forces[drawing.Path]) * 0.82;
                    if (!IsFinite(node.Velocity))
                    {
                        node.Velocity = new Vector(0, 0);
                    }
                    else if (node.Velocity.Length > 22)
                    {
                        var capped = node.Velocity;
                        capped.Normalize();
                        node.Velocity = capped * 22;
                    }
                    node.Position += node.Velocity;
                    // The clamp keeps the whole circle inside the canvas margins.
                    node.Position = ClampNodePosition(node.Position, node.Radius, canvasWidth, canvasHeight);
                }
            }

            if (allowPinnedSave)
            {
                // Pinned centres are written back as top-left corners by subtracting the radius.
                foreach (var node in _forceNodes.Values.Where(n => n.IsPinned && IsFinite(n.Position)))
                {
                    _manualPositions[node.Path] = new Point(node.Position.X - node.Radius, node.Position.Y - node.Radius);
                }
            }
        }

        private static Point ClampNodePosition(Point position, double radius, double width, double height)
        {
            // A non-finite position falls back to the canvas centre.
            if (!IsFinite(position))
            {
                return new Point(width / 2, height / 2);
            }

            return new Point(
                MathCompatibility.Clamp(position.X, CanvasMargin + radius, width - CanvasMargin - radius),
                MathCompatibility.Clamp(position.Y, CanvasMargin + radius, height - CanvasMargin - radius));
        }

        private static bool IsFinite(Point point) => IsFinite(point.X) && IsFinite(point.Y);
        private static bool IsFinite(Rect rect) => IsFinite(rect.Left) && IsFinite(rect.Top) && IsFinite(rect.Width) && IsFinite(rect.Height);
        private static bool IsFinite(Vector vector) => IsFinite(vector.X) && IsFinite(vector.Y);
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        private void StopClusterMapAfterError(string message)
        {
            // Clears the drawing flag before reporting, so the overview is no longer marked as
            // drawing after the error.
            _isDrawingOverview = false;
            Report(message);
        }

        /// <summary>
        /// Rebuilds routes and metrics for the visible drawings and replaces every manual position
        /// with the PipeImportance layout. Clearing first drops the saved positions of drawings
        /// that are not visible.
        /// </summary>
        private void CaptureCurrentAutoLayout()
        {
            var drawings = VisibleDrawings();
            var routes = BuildLogicalRoutes(drawings);
            var metrics = BuildDrawingMetrics(drawings, routes);
            var previousMode = CurrentLayoutMode();
            SetLayoutMode(OverviewLayoutMode.PipeImportance.ToString(), suppressDraw: true);
            var positions = LayoutDrawings(drawings, metrics, routes);
            SetLayoutMode(previousMode.ToString(), suppressDraw: true);
            _manualPositions.Clear();
            foreach (var position in positions)
            {
                _manualPositions[position.Key] = new Point(position.Value.Left, position.Value.Top);
            }
        }

        private void ResizeCanvasToPositions(IReadOnlyDictionary<string, Rect> positions)
        {
            // The canvas extends to the farthest right and bottom edges plus the margin, at least
            // 900 × 520. No positions gives exactly 900 × 520.
            var width = positions.Count == 0 ? 900 : positions.Values.Max(r => r.Right) + CanvasMargin;
            var height = positions.Count == 0 ? 520 : positions.Values.Max(r => r.Bottom) + CanvasMargin;
            OpcCanvas.Width = Math.Max(900, width);
            OpcCanvas.Height = Math.Max(520, height);
        }
    }
}
