/*
 * Builds the visuals and mouse handling for the OPC overview canvas. Clusters become round
 * bordered "spheres" with counts, a name preview and an optional comment badge, and each cluster
 * and drawing gets tooltip text. The handlers cover five gestures: left-drag a drawing box,
 * right-drag a whole cluster, double-click to open a drawing or edit a cluster comment,
 * rubber-band selection on empty canvas, and middle-button panning. Each drag stores its start
 * point and start positions on button-down; move and button-up read them back, so the three calls
 * must arrive in that order. A move past 3 pixels counts as a drag, and the release then pins the
 * nodes, saves the manual layout and redraws; a release without a drag selects instead.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using PIDConnectorHelper.Core;
using PIDConnectorHelper.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PIDConnectorHelper.UI
{
    public partial class ProjectOverviewControl : UserControl
    {
        /// <summary>
        /// Returns a Border sized to the cluster bounds with a stacked text panel inside. Its Tag
        /// holds the cluster, which every cluster handler reads back from the sender.
        /// </summary>
        private Border CreateClusterSphere(ForceCluster cluster)
        {
            // Selection changes the middle gradient stop, the border colour and the border
            // thickness.
            bool selected = IsSelectedCluster(cluster);
            // The preview lists at most four drawing names and adds a count for the rest. For
            // example, seven drawings give the first four names followed by ", +3".
            string preview = string.Join(", ", cluster.Drawings.Take(4).Select(d => d.Name));
            if (cluster.Drawings.Count > 4)
                preview += string.Format(", +{0:n0}", cluster.Drawings.Count - 4);

            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 16, 0)
            };
            // The headline font is 18 when the cluster is wider than 260, otherwise 15.
            content.Children.Add(new TextBlock
            {
                Text = string.Format("{0:n0} drawings", cluster.Drawings.Count),
                FontSize = cluster.Bounds.Width > 260 ? 18 : 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = Resources["Theme.WindowFg"] as Brush ?? Brushes.Black,
                TextAlignment = TextAlignment.Center
            });
            // The connector line turns amber while any connector is open and green when the open
            // count is zero.
            content.Children.Add(new TextBlock
            {
                Text = string.Format("{0:n0} OPC / {1:n0} open", cluster.TotalConnectors, cluster.OpenConnectors),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = cluster.OpenConnectors > 0 ? new SolidColorBrush(Color.FromRgb(180, 110, 11)) : new SolidColorBrush(Color.FromRgb(27, 139, 112)),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 4, 0, 2)
            });
            // The wrap width is the bounds width minus 50, with a floor of 120. A width of 300
            // gives 250 and a width of 150 gives 120. MaxHeight 46 cuts off long previews.
            content.Children.Add(new TextBlock
            {
                Text = preview,
                FontSize = 11,
                Foreground = Resources["Theme.SecondText"] as Brush ?? Brushes.Gray,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = Math.Max(120, cluster.Bounds.Width - 50),
                MaxHeight = 46
            });
            // A badge is added only for a non-blank comment. Its width follows the same floor of
            // 120, with 60 taken off the bounds width.
            if (!string.IsNullOrWhiteSpace(cluster.Comment))
                content.Children.Add(CreateCommentBadge(cluster.Comment, true, Math.Max(120, cluster.Bounds.Width - 60)));

            // A corner radius of half the width rounds the border into a sphere shape. An
            // unselected border is 3 + count/4 with bounds of 4 and 9. For example, 2 drawings
            // give 3.5, raised to 4; 12 give 6; 40 give 13, capped at 9. A selected cluster always
            // uses 5.
            var sphere = new Border
            {
                Width = cluster.Bounds.Width,
                Height = cluster.Bounds.Height,
                Background = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.34, 0.24),
                    Center = new Point(0.46, 0.38),
                    RadiusX = 0.82,
                    RadiusY = 0.82,
                    GradientStops =
                    {
                        new GradientStop(Color.FromRgb(255, 255, 255), 0.0),
                        new GradientStop(selected ? Color.FromRgb(255, 243, 222) : Color.FromRgb(233, 242, 248), 0.58),
                        new GradientStop(Color.FromRgb(191, 206, 218), 1.0)
                    }
                },
                BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(180, 110, 11)) : new SolidColorBrush(Color.FromRgb(79, 127, 155)),
                BorderThickness = new Thickness(selected ? 5 : System.MathCompatibility.Clamp(3 + cluster.Drawings.Count / 4.0, 4, 9)),
                CornerRadius = new CornerRadius(cluster.Bounds.Width / 2.0),
                Padding = new Thickness(12),
                Cursor = Cursors.Hand,
                ToolTip = BuildClusterToolTip(cluster),
                Tag = cluster,
                Child = content,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(84, 99, 112),
                    Direction = 270,
                    ShadowDepth = 3,
                    BlurRadius = 16,
                    Opacity = 0.28
                }
            };
            // Left-up selects the cluster, and left-down with a double click edits its comment.
            // Right-down, move and right-up together drag the whole group.
            sphere.MouseLeftButtonUp += ClusterSphere_MouseLeftButtonUp;
            sphere.MouseRightButtonDown += ClusterSphere_MouseRightButtonDown;
            sphere.MouseMove += ClusterSphere_MouseMove;
            sphere.MouseRightButtonUp += ClusterSphere_MouseRightButtonUp;
            sphere.MouseLeftButtonDown += ClusterSphere_MouseLeftButtonDown;

            return sphere;
        }

        /// <summary>
        /// The outline is a faint circle with a fixed 3-pixel border. IsHitTestVisible is false, so
        /// clicks pass through to the elements underneath.
        /// </summary>
        private Border CreateClusterOutline(ForceCluster cluster)
        {
            return new Border
            {
                Width = cluster.Bounds.Width,
                Height = cluster.Bounds.Height,
                Background = new SolidColorBrush(Color.FromArgb(24, 79, 127, 155)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(79, 127, 155)),
                BorderThickness = new Thickness(3),
                CornerRadius = new CornerRadius(cluster.Bounds.Width / 2.0),
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// The first lines repeat the sphere's counts plus the route count and usage hints, then a
        /// blank line. After that come all drawing names, with no four-name cap, and finally the
        /// comment if one exists.
        /// </summary>
        private string BuildClusterToolTip(ForceCluster cluster)
        {
            var lines = new List<string>
            {
                string.Format("{0:n0} drawings", cluster.Drawings.Count),
                string.Format("{0:n0} OPC / {1:n0} open", cluster.TotalConnectors, cluster.OpenConnectors),
                string.Format("Bridge routes: {0:n0}", cluster.RouteCount),
                "Left-click: show drawings inside",
                "Right-drag: move the whole group",
                ""
            };
            lines.AddRange(cluster.Drawings.Select(d => d.Name));
            if (!string.IsNullOrWhiteSpace(cluster.Comment))
            {
                lines.Add("");
                lines.Add("Comment: " + cluster.Comment);
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The heading is the path, or the name when the path is blank. Metric rows are added only
        /// when a metric is given, and the score format "0.#" turns 12.34 into "12.3" and 5 into
        /// "5".
        /// </summary>
        private string BuildDrawingToolTip(DrawingNode drawing, DrawingMetric metric)
        {
            var lines = new List<string> { string.IsNullOrWhiteSpace(drawing.Path) ? drawing.Name : drawing.Path };
            if (metric != null)
            {
                lines.Add(string.Format("Bridge score: {0:0.#}", metric.Score));
                lines.Add(string.Format("External routes: {0:n0}", metric.UniqueConnectedDrawings));
                lines.Add(metric.LargestSize > 0 ? "Largest known pipe: " + FormatSize(metric.LargestSize) : "Largest known pipe: unknown");
                lines.Add(string.Format("Known size connectors: {0:n0}", metric.KnownSizeCount));
                lines.Add(string.IsNullOrWhiteSpace(metric.SizeMix) ? "Size mix: unknown" : "Size mix: " + metric.SizeMix);
            }
            // The pipeline-group block and its blank separator appear only when the summary has at
            // least one line.
            string groups = BuildDrawingGroupSummary(drawing);
            if (!string.IsNullOrWhiteSpace(groups))
            {
                lines.Add("");
                lines.Add("Pipeline groups:");
                lines.Add(groups);
            }
            // Comments are looked up by drawing path, not by name.
            string comment = CommentFor(drawing.Path);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                lines.Add("");
                lines.Add("Comment: " + comment);
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Collects the distinct values of five categories across all non-placeholder connectors.
        /// Each set ignores case, so "A1" and "a1" count once, and the first spelling seen is kept.
        /// </summary>
        private static string BuildDrawingGroupSummary(DrawingNode drawing)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var areas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var specs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var insulation = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var heatTracing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (OpcItem opc in drawing.Connectors.Where(c => !c.IsPlaceholder))
            {
                AddIfNotBlank(areas, FirstGroupProperty(opc, "Area", "PipeLineGroupArea"));
                // A spec set directly on the connector wins over any group-level spec value.
                AddIfNotBlank(specs, FirstNonEmpty(
                    FirstProperty(opc, "PipeLineSpec", "PipeLineGroupNominalSpec"),
                    FirstGroupProperty(opc, "Spec", "NominalSpec", "PipeLineGroupSpec", "PipeLineGroupNominalSpec")));
                AddIfNotBlank(insulation, FirstGroupProperty(opc, "Insulation", "InsulationType", "InsulationThickness",
                    "PipeLineGroupInsulation", "PipeLineGroupInsulationType", "PipeLineGroupInsulationThickness"));
                AddIfNotBlank(heatTracing, FirstGroupProperty(opc, "HeatTracing", "HeatTracingType", "Tracing",
                    "PipeLineGroupHeatTracing", "PipeLineGroupHeatTracingType", "PipeLineGroupTracing"));
                // Tags are read only from these two property names, without the per-name
                // "PipeLineGroup." prefix search the other categories use.
                AddIfNotBlank(names, FirstProperty(opc, "PipeLineGroupTag", "PipeLineGroup.Tag"));
            }

            var lines = new List<string>();
            if (names.Count > 0)
                lines.Add("Tags: " + string.Join(", ", names.OrderBy(t => t, LocalNaturalStringComparer.Instance)));
            if (areas.Count > 0)
                lines.Add("Areas: " + string.Join(", ", areas.OrderBy(a => a)));
            if (specs.Count > 0)
                lines.Add("Specs: " + string.Join(", ", specs.OrderBy(s => s)));
            if (insulation.Count > 0)
                lines.Add("Insulation: " + string.Join(", ", insulation.OrderBy(i => i)));
            if (heatTracing.Count > 0)
                lines.Add("Heat tracing: " + string.Join(", ", heatTracing.OrderBy(h => h)));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Tries each name as given and then with the "PipeLineGroup." prefix, and returns the
        /// first non-blank value. Names "Area", "PipeLineGroupArea" are tried as Area,
        /// PipeLineGroup.Area, PipeLineGroupArea, PipeLineGroup.PipeLineGroupArea. If none has a
        /// value, the result is "".
        /// </summary>
        private static string FirstGroupProperty(OpcItem opc, params string[] names)
        {
            foreach (string name in names)
            {
                string value = FirstProperty(opc, name, "PipeLineGroup." + name);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }

        /// <summary>
        /// The box Tag carries the drawing path. Capturing the mouse keeps move and up events
        /// coming to this box even if the pointer leaves it.
        /// </summary>
        private void DrawingBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var box = sender as FrameworkElement;
                var path = box != null ? box.Tag as string : null;
                // Boxes without a path leave no drag state, so the move and up handlers do nothing
                // for them.
                if (path == null || string.IsNullOrWhiteSpace(path)) return;
                _dragPath = path;
                _dragStartMouse = e.GetPosition(OpcCanvas);
                _dragStartPosition = new Point(Canvas.GetLeft(box), Canvas.GetTop(box));
                // Reset here so that a plain click, which never crosses the threshold, is treated
                // as a selection on release.
                _didDrag = false;
                box.CaptureMouse();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not start OPC overview drag: " + ex.Message);
            }
        }

        private void DrawingBox_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Without a path from the down handler, no drag is running.
                if (string.IsNullOrWhiteSpace(_dragPath)) return;
                var box = sender as FrameworkElement;
                if (box == null) return;
                // Guards against a stale drag if the button was released outside the capture.
                if (e.LeftButton != MouseButtonState.Pressed) return;

                Point now = e.GetPosition(OpcCanvas);
                double dx = now.X - _dragStartMouse.X;
                double dy = now.Y - _dragStartMouse.Y;
                // Jitter under 3 pixels does not count as a drag. Once set, the flag stays true
                // until the next button-down.
                if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) _didDrag = true;

                // Only the left and top edges are clamped, to CanvasMargin. With a margin of 20, a
                // start X of 40 and dx of -50, the raw -10 becomes 20.
                double newLeft = Math.Max(CanvasMargin, _dragStartPosition.X + dx);
                double newTop = Math.Max(CanvasMargin, _dragStartPosition.Y + dy);
                // The position is recorded on every move, even below the drag threshold.
                _manualPositions[_dragPath] = new Point(newLeft, newTop);
                Canvas.SetLeft(box, newLeft);
                Canvas.SetTop(box, newTop);
                ForceNode node;
                // Force nodes are positioned by their centre, boxes by their top-left, hence the
                // half-size offsets. Zeroing the velocity stops the simulation from carrying the
                // node away from the pointer.
                if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected && _forceNodes.TryGetValue(_dragPath, out node))
                {
                    node.Position = new Point(newLeft + box.ActualWidth / 2.0, newTop + box.ActualHeight / 2.0);
                    node.Velocity = new Vector();
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not move OPC overview drawing: " + ex.Message);
            }
        }

        /// <summary>
        /// On release this handler either ends a drag, or selects the drawing and opens it on a
        /// double click.
        /// </summary>
        private async void DrawingBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var box = sender as FrameworkElement;
                var path = box != null ? box.Tag as string : null;
                if (path == null || string.IsNullOrWhiteSpace(path)) return;

                // A non-blank _dragPath means the down handler started a drag on a box.
                if (!string.IsNullOrWhiteSpace(_dragPath))
                {
                    box.ReleaseMouseCapture();
                    string movedPath = _dragPath;
                    // Cleared before the follow-up work, so any later moves are ignored.
                    _dragPath = "";
                    if (_didDrag)
                    {
                        // Dragging in any layout other than force-directed or manual switches the
                        // view to manual, so the stored position takes effect.
                        if (CurrentLayoutMode() != OverviewLayoutMode.ForceDirected && CurrentLayoutMode() != OverviewLayoutMode.Manual)
                            SetLayoutMode(OverviewLayoutMode.Manual.ToString(), true);
                        _pinnedPaths.Add(movedPath);
                        ForceNode node;
                        if (_forceNodes.TryGetValue(movedPath, out node))
                        {
                            node.IsPinned = true;
                            node.Position = new Point(Canvas.GetLeft(box) + box.ActualWidth / 2.0, Canvas.GetTop(box) + box.ActualHeight / 2.0);
                            node.Velocity = new Vector();
                        }
                        // Marking the layout unsettled lets the simulation run again around the
                        // newly pinned node.
                        if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected)
                            _forceLayoutSettled = false;
                        SaveManualLayout();
                        // Canvas extent is computed from all manual top-left positions using the
                        // fixed BoxWidth and BoxHeight, not each box's actual size.
                        ResizeCanvasToPositions(_manualPositions.ToDictionary(p => p.Key, p => new Rect(p.Value.X, p.Value.Y, BoxWidth, BoxHeight), StringComparer.OrdinalIgnoreCase));
                        DrawOverview();
                        Report("Saved manual overview position for " + Path.GetFileNameWithoutExtension(movedPath) + ".");
                        e.Handled = true;
                        return;
                    }
                }

                // Reached for a plain click or a movement under the threshold.
                SelectDrawing(path);
                e.Handled = true;

                // Only the second click of a double click goes on to open the file.
                if (e.ClickCount < 2) return;
                Report("Opening " + Path.GetFileNameWithoutExtension(path) + "...");
                // The file must be available locally first. On failure the service message is
                // shown, or a generic text if there is none.
                DrawingFileResult result = await DrawingFileService.EnsureDownloadedAsync(path);
                if (!result.Success)
                {
                    Report(result.ErrorMessage ?? "Drawing is not available.");
                    return;
                }
                Document doc = OpenDrawing(path);
                if (doc == null)
                {
                    Report("Could not open " + Path.GetFileName(path) + ".");
                    return;
                }
                // Makes the opened drawing the active AutoCAD document.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
                Report("Opened " + Path.GetFileNameWithoutExtension(path) + ".");
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("OPC overview click failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A left release on a cluster selects it, which per the tooltip shows the drawings inside.
        /// </summary>
        private void ClusterSphere_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var box = sender as FrameworkElement;
                var cluster = box != null ? box.Tag as ForceCluster : null;
                if (cluster == null) return;
                SelectCluster(cluster);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("OPC overview cluster failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only a double click gets past this check. The comment key is set before selecting, so
        /// EditComment_Click targets this cluster.
        /// </summary>
        private void ClusterSphere_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ClickCount < 2) return;
                var box = sender as FrameworkElement;
                var cluster = box != null ? box.Tag as ForceCluster : null;
                if (cluster == null) return;
                _selectionCommentKey = cluster.Key;
                SelectCluster(cluster);
                EditComment_Click(sender, e);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("OPC overview comment edit failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Snapshots the force-node centres of the cluster's drawings so moves can apply an offset
        /// from fixed starts. Drawings without a node are left out and therefore not moved.
        /// </summary>
        private void ClusterSphere_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var box = sender as FrameworkElement;
                var cluster = box != null ? box.Tag as ForceCluster : null;
                if (cluster == null) return;

                _clusterDragKey = cluster.Key;
                _clusterDragStartMouse = e.GetPosition(OpcCanvas);
                _clusterDragStartElementPosition = new Point(Canvas.GetLeft(box), Canvas.GetTop(box));
                _clusterDragStartPositions = cluster.Drawings
                    .Select(d => d.Path)
                    .Where(path => _forceNodes.ContainsKey(path))
                    .ToDictionary(path => path, path => _forceNodes[path].Position, StringComparer.OrdinalIgnoreCase);
                _didClusterDrag = false;
                box.CaptureMouse();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not start OPC overview group drag: " + ex.Message);
            }
        }

        private void ClusterSphere_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Group drags use the right button only, and only after a right-down on a cluster
                // set the key.
                if (string.IsNullOrWhiteSpace(_clusterDragKey) || e.RightButton != MouseButtonState.Pressed) return;

                Point now = e.GetPosition(OpcCanvas);
                double dx = now.X - _clusterDragStartMouse.X;
                double dy = now.Y - _clusterDragStartMouse.Y;
                if (Math.Abs(dx) > 3 || Math.Abs(dy) > 3) _didClusterDrag = true;

                // The sphere moves by the same offset, clamped to the canvas margin.
                var sphere = sender as FrameworkElement;
                if (sphere != null)
                {
                    Canvas.SetLeft(sphere, Math.Max(CanvasMargin, _clusterDragStartElementPosition.X + dx));
                    Canvas.SetTop(sphere, Math.Max(CanvasMargin, _clusterDragStartElementPosition.Y + dy));
                }

                // Each node moves from its snapshot rather than by steps, so offsets never add up.
                // Centres are kept at least CanvasMargin plus the radius from the edges: with a
                // margin of 20 and a radius of 30, the minimum X is 50. The manual position stores
                // the top-left corner as the centre minus the radius.
                foreach (var start in _clusterDragStartPositions)
                {
                    ForceNode node;
                    if (!_forceNodes.TryGetValue(start.Key, out node)) continue;
                    node.Position = new Point(
                        Math.Max(CanvasMargin + node.Radius, start.Value.X + dx),
                        Math.Max(CanvasMargin + node.Radius, start.Value.Y + dy));
                    node.Velocity = new Vector();
                    node.IsPinned = true;
                    _pinnedPaths.Add(start.Key);
                    _manualPositions[start.Key] = new Point(node.Position.X - node.Radius, node.Position.Y - node.Radius);
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not move OPC overview group: " + ex.Message);
            }
        }

        /// <summary>
        /// Capture, key and snapshot are cleared first, so the state is reset whether this release
        /// was a drag or a click.
        /// </summary>
        private void ClusterSphere_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var sphere = sender as FrameworkElement;
                if (sphere != null && sphere.IsMouseCaptured) sphere.ReleaseMouseCapture();

                string key = _clusterDragKey;
                _clusterDragKey = "";
                _clusterDragStartPositions.Clear();

                // After a real drag the pinned positions are saved and the whole overview is
                // redrawn.
                if (_didClusterDrag)
                {
                    if (CurrentLayoutMode() == OverviewLayoutMode.ForceDirected)
                        _forceLayoutSettled = false;
                    SaveManualLayout();
                    DrawOverview();
                    Report("Moved and pinned drawing group. Left-click the group to open the individual spheres, then left-drag one sphere to move only that drawing.");
                    e.Handled = true;
                    return;
                }

                // A right click without movement on a cluster selects it, just as a left click
                // would.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    var box = sender as FrameworkElement;
                    var cluster = box != null ? box.Tag as ForceCluster : null;
                    if (cluster != null)
                    {
                        SelectCluster(cluster);
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not finish OPC overview group drag: " + ex.Message);
            }
        }

        /// <summary>
        /// Box selection starts only when the press lands on the canvas itself, not on a child
        /// element. It begins as a zero-size rectangle at the press point.
        /// </summary>
        private void OpcCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.Source != OpcCanvas) return;
                _isBoxSelecting = true;
                _didBoxSelectDrag = false;
                _boxSelectStart = e.GetPosition(OpcCanvas);
                EnsureBoxSelectVisual();
                UpdateBoxSelectVisual(new Rect(_boxSelectStart, _boxSelectStart));
                OpcCanvas.CaptureMouse();
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not start OPC overview box selection: " + ex.Message);
            }
        }

        /// <summary>
        /// The middle button starts panning. The start mouse point is taken relative to the
        /// ScrollViewer, and the current scroll offsets are saved.
        /// </summary>
        private void OpcCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle) return;
            _isPanning = true;
            _panStartMouse = e.GetPosition(OpcScrollViewer);
            _panStartOffsetX = OpcScrollViewer.HorizontalOffset;
            _panStartOffsetY = OpcScrollViewer.VerticalOffset;
            OpcCanvas.CaptureMouse();
            Cursor = System.Windows.Input.Cursors.ScrollAll;
            e.Handled = true;
        }

        /// <summary>
        /// Only the middle-button release ends a pan. Other buttons leave panning running.
        /// </summary>
        private void OpcCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle) return;
            if (_isPanning)
            {
                _isPanning = false;
                if (OpcCanvas.IsMouseCaptured) OpcCanvas.ReleaseMouseCapture();
                Cursor = null;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Panning takes precedence over box selection. The offset moves against the mouse: a start
        /// offset of 200 and a 50-pixel drag to the right give 150, never below 0. Mouse points
        /// come from the ScrollViewer because canvas coordinates shift as the content scrolls.
        /// </summary>
        private void OpcCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (_isPanning)
                {
                    Point now = e.GetPosition(OpcScrollViewer);
                    OpcScrollViewer.ScrollToHorizontalOffset(Math.Max(0, _panStartOffsetX - (now.X - _panStartMouse.X)));
                    OpcScrollViewer.ScrollToVerticalOffset(Math.Max(0, _panStartOffsetY - (now.Y - _panStartMouse.Y)));
                    e.Handled = true;
                    return;
                }

                // The selection rectangle is rebuilt from the fixed start point and the current
                // point on each move.
                if (!_isBoxSelecting || e.LeftButton != MouseButtonState.Pressed) return;

                Point current = e.GetPosition(OpcCanvas);
                if (Math.Abs(current.X - _boxSelectStart.X) > 3 || Math.Abs(current.Y - _boxSelectStart.Y) > 3)
                    _didBoxSelectDrag = true;

                UpdateBoxSelectVisual(NormalizedRect(_boxSelectStart, current));
                e.Handled = true;
            }
            catch (Exception ex)
            {
                StopClusterMapAfterError("Could not update OPC overview box selection: " + ex.Message);
            }
        }

        /// <summary>
        /// State, capture and the visual are cleared before selecting. Details are selected only
        /// after a real drag of at least 6 by 6 pixels, so smaller drags just end.
        /// </summary>
        private void OpcCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!_isBoxSelecting) return;

                Point end = e.GetPosition(OpcCanvas);
                Rect selectionRect = NormalizedRect(_boxSelectStart, end);
                _isBoxSelecting = false;
                if (OpcCanvas.IsMouseCaptured) OpcCanvas.ReleaseMouseCapture();
                RemoveBoxSelectVisual();

                if (_didBoxSelectDrag && selectionRect.Width >= 6 && selectionRect.Height >= 6)
                    SelectBoxDetails(selectionRect);

                e.Handled = true;
            }
            catch (Exception ex)
            {
                // The rubber-band visual is also removed on error, so it does not stay on the
                // canvas.
                RemoveBoxSelectVisual();
                StopClusterMapAfterError("Could not finish OPC overview box selection: " + ex.Message);
            }
        }
    }
}
