/*
 * Draws the project overview canvas: the connection lines between drawings, each with a label box,
 * and each drawing as either a rectangular card or a round sphere. DrawConnectionLines filters
 * connections by selection state and fans out segments that overlap on identical endpoints. It
 * then adds a Line and a label Border for each segment to OpcCanvas, with the route key in Tag and
 * the same click handler on both. CreateDrawingBox and CreateDrawingSphere build node visuals from
 * a DrawingNode plus an optional DrawingMetric, and both attach the same three drag handlers.
 * CreateCommentBadge is the shared comment badge; theme brushes come from Resources, with fixed
 * fallbacks when a key is absent or not a Brush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using PIDConnectorHelper.Models;
namespace PIDConnectorHelper.UI
{
	public partial class ProjectOverviewControl : UserControl, IComponentConnector, IStyleConnector
	{
		/// <summary>
		/// With highlightOnly set, only selected connections are drawn; without it, only unselected
		/// ones are. The two modes split the list, so each connection belongs to exactly one of
		/// them.
		/// </summary>
		private void DrawConnectionLines(IReadOnlyList<OpcConnectionVisual> connections, bool highlightOnly)
		{
			// Snapshot the rendered coordinates before any offset correction.
			// Drawing then mutates a tuple copy, not the original layout model.
			List<(OpcConnectionVisual Model, Point Start, Point End)> segments = new List<(OpcConnectionVisual, Point, Point)>();
			foreach (OpcConnectionVisual connection in connections)
			{
				bool isSelected = IsSelectedConnection(connection);
				if (highlightOnly && !isSelected)
					continue;
				if (!highlightOnly && isSelected)
					continue;
				segments.Add((connection, connection.Start, connection.End));
			}

			// Groups segments whose endpoints match after rounding to whole pixels; for example
			// (10.4, 20.6)-(100.2, 50) keys as "10|21|100|50". Direction is part of the key, so
			// A→B and B→A fall into separate groups, and Math.Round's default midpoint rounding
			// sends 10.5 to 10.
			Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
			for (int index = 0; index < segments.Count; index++)
			{
				(OpcConnectionVisual Model, Point Start, Point End) entry = segments[index];
				Point start = entry.Start;
				Point end = entry.End;
				string key = $"{Math.Round(start.X)}|{Math.Round(start.Y)}|{Math.Round(end.X)}|{Math.Round(end.Y)}";
				if (!groups.ContainsKey(key))
				{
					groups[key] = new List<int>();
				}

				groups[key].Add(index);
			}

			foreach (List<int> indexes in groups.Values)
			{
				// A segment alone in its group keeps its original coordinates.
				if (indexes.Count <= 1)
					continue;

				int count = indexes.Count;
				for (int j = 0; j < count; j++)
				{
					int index = indexes[j];
					double dx = segments[index].End.X - segments[index].Start.X;
					double dy = segments[index].End.Y - segments[index].Start.Y;
					double length = Math.Sqrt(dx * dx + dy * dy);
					// Segments shorter than 0.001 have no usable direction and would divide by
					// nearly zero, so they stay where they are even when duplicated.
					if (!(length < 0.001))
					{
						// (normalX, normalY) is the unit normal to the line, so each duplicate is
						// shifted sideways by exactly `offset` pixels.
						double normalX = -dy / length;
						double normalY = dx / length;
						// Slots are centred on the original line, in input order: three duplicates
						// get slots -1, 0, 1, giving offsets of -8, 0 and +8 pixels. Two
						// duplicates get -0.5 and +0.5, giving -4 and +4.
						double slot = j - (count - 1) / 2.0;
						double offset = slot * 8.0;
						Point shiftedStart = new Point(segments[index].Start.X + normalX * offset, segments[index].Start.Y + normalY * offset);
						Point shiftedEnd = new Point(segments[index].End.X + normalX * offset, segments[index].End.Y + normalY * offset);
						// The shifted tuple replaces the list entry, so the drawing loop below and
						// the label midpoint both use the fanned-out position.
						segments[index] = (segments[index].Model, shiftedStart, shiftedEnd);
					}
				}
			}

			foreach (var (visual, start, end) in segments)
			{
				bool isSelected = IsSelectedConnection(visual);
				// A selected line is at least 4.5 thick, or 1.5 thicker than its normal stroke if
				// that is larger: stroke 2 gives 4.5, while stroke 4 gives 5.5.
				double thickness = isSelected ? Math.Max(4.5, visual.StrokeThickness + 1.5) : visual.StrokeThickness;
				// Selected lines are fully opaque in amber; unselected lines keep their own stroke
				// and are drawn at 0.5 opacity for unknown size, otherwise 0.72.
				Line line = new Line
				{
					X1 = start.X,
					Y1 = start.Y,
					X2 = end.X,
					Y2 = end.Y,
					Stroke = (isSelected ? new SolidColorBrush(Color.FromRgb(180, 110, 11)) : visual.Stroke),
					StrokeThickness = thickness,
					Opacity = (isSelected ? 1.0 : (visual.IsUnknownSize ? 0.5 : 0.72)),
					SnapsToDevicePixels = true,
					Cursor = Cursors.Hand,
					Tag = visual.RouteKey
				};
				// WPF dash lengths are multiples of the stroke thickness, so the 4-on/3-off
				// pattern scales with line width.
				if (visual.IsUnknownSize)
				{
					line.StrokeDashArray = new DoubleCollection { 4.0, 3.0 };
				}

				line.MouseLeftButtonUp += RouteVisual_MouseLeftButtonUp;
				// Each label sits one Z level above its line (2 over 1, 31 over 30), and selected
				// visuals sit above all unselected ones.
				Panel.SetZIndex(line, isSelected ? 30 : 1);
				OpcCanvas.Children.Add(line);
				// Label width is capped at 260 in PipeTag mode and 210 otherwise, with longer text
				// trimmed by an ellipsis.
				Border border = new Border
				{
					Background = (Resources["Theme.SurfaceBg"] as Brush ?? Brushes.White),
					BorderBrush = (!isSelected
						? (Resources["Theme.SecondBorder"] as Brush ?? Brushes.Gray)
						: new SolidColorBrush(Color.FromRgb(180, 110, 11))),
					BorderThickness = new Thickness(1.0),
					Padding = new Thickness(5.0, 2.0, 5.0, 2.0),
					Opacity = (isSelected ? 1.0 : 0.72),
					Cursor = Cursors.Hand,
					Tag = visual.RouteKey,
					Child = new TextBlock
					{
						Text = visual.Label,
						FontSize = 11.0,
						FontWeight = (isSelected ? FontWeights.SemiBold : FontWeights.Normal),
						Foreground = (Resources["Theme.WindowFg"] as Brush ?? Brushes.Black),
						TextTrimming = TextTrimming.CharacterEllipsis,
						MaxWidth = ((_lineLabelMode == LineLabelMode.PipeTag) ? 260 : 210)
					}
				};
				border.MouseLeftButtonUp += RouteVisual_MouseLeftButtonUp;
				Panel.SetZIndex(border, isSelected ? 31 : 2);
				// The label is positioned from the midpoint of the possibly shifted segment, moved
				// left by GapX and up by 14 pixels.
				Canvas.SetLeft(border, (start.X + end.X) / 2.0 - GapX);
				Canvas.SetTop(border, (start.Y + end.Y) / 2.0 - 14.0);
				OpcCanvas.Children.Add(border);
			}
		}

		/// <summary>
		/// With a null metric, counts come from the drawing's connectors: total is every
		/// non-placeholder connector, and open is those not connected. Every metric-based text has
		/// its own fallback wording.
		/// </summary>
		private Border CreateDrawingBox(DrawingNode drawing, Rect rect, bool isSelected, DrawingMetric metric)
		{
			int totalCount = metric?.TotalCount ?? drawing.Connectors.Count((OpcItem c) => !c.IsPlaceholder);
			int openCount = metric?.UnconnectedCount ?? drawing.Connectors.Count((OpcItem c) => !c.IsPlaceholder && !c.IsConnected);
			// The largest size is shown only when it is positive. The score uses "0.#", so 12.34
			// shows as "12.3" and 12 as "12".
			string largestText = ((metric != null && metric.LargestSize > 0.0) ? ("Largest " + FormatSize(metric.LargestSize)) : "Largest unknown");
			string routesText = metric?.TopRoutes ?? "No external routes";
			string sizesText = (string.IsNullOrWhiteSpace(metric?.SizeMix) ? "Sizes unknown" : ("Sizes: " + metric.SizeMix));
			string scoreText = ((metric == null) ? "Bridge score 0" : $"Bridge score {metric.Score:0.#}");
			string title = ResolveDwgTitle(drawing);
			string fileNumber = ResolveDwgFileNumber(drawing);
			StackPanel stackPanel = new StackPanel();
			stackPanel.Children.Add(new TextBlock
			{
				Text = title,
				FontWeight = FontWeights.SemiBold,
				FontSize = 13.0,
				Foreground = (Resources["Theme.WindowFg"] as Brush ?? Brushes.Black),
				TextTrimming = TextTrimming.CharacterEllipsis
			});
			stackPanel.Children.Add(new TextBlock
			{
				Text = fileNumber,
				FontSize = 11.0,
				Foreground = (Resources["Theme.SecondText"] as Brush ?? Brushes.Gray),
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0.0, 1.0, 0.0, 0.0)
			});
			// The "n0" format adds group separators, and the line turns green when nothing is open
			// and amber otherwise.
			stackPanel.Children.Add(new TextBlock
			{
				Text = $"{totalCount:n0} OPC / {openCount:n0} open",
				FontSize = 11.0,
				Foreground = ((openCount <= 0)
					? new SolidColorBrush(Color.FromRgb(27, 139, 112))
					: new SolidColorBrush(Color.FromRgb(180, 110, 11))),
				Margin = new Thickness(0.0, 2.0, 0.0, 3.0)
			});
			stackPanel.Children.Add(new TextBlock
			{
				Text = largestText + " | " + scoreText,
				FontSize = 11.0,
				Foreground = (Resources["Theme.WindowFg"] as Brush ?? Brushes.Black),
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0.0, 0.0, 0.0, 4.0)
			});
			stackPanel.Children.Add(new TextBlock
			{
				Text = sizesText,
				FontSize = 11.0,
				Foreground = (Resources["Theme.SecondText"] as Brush ?? Brushes.Gray),
				TextTrimming = TextTrimming.CharacterEllipsis,
				Margin = new Thickness(0.0, 0.0, 0.0, 3.0)
			});
			// Route text may wrap, but only to 32 pixels of height before being trimmed.
			stackPanel.Children.Add(new TextBlock
			{
				Text = routesText,
				FontSize = 11.0,
				Foreground = (Resources["Theme.SecondText"] as Brush ?? Brushes.Gray),
				TextWrapping = TextWrapping.Wrap,
				MaxHeight = 32.0,
				TextTrimming = TextTrimming.CharacterEllipsis
			});
			if (_pinnedPaths.Contains(drawing.Path))
			{
				stackPanel.Children.Add(new TextBlock
				{
					Text = "\ud83d\udd12 pinned",
					FontSize = 11.0,
					FontWeight = FontWeights.SemiBold,
					Foreground = new SolidColorBrush(Color.FromRgb(79, 127, 155)),
					TextAlignment = TextAlignment.Left,
					Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
				});
			}
			// The star row holds the text stack and takes the leftover space, while an optional
			// auto row keeps the comment badge at full height underneath. ClipToBounds cuts off
			// any stack text that overflows.
			Grid grid = new Grid
			{
				ClipToBounds = true
			};
			grid.RowDefinitions.Add(new RowDefinition
			{
				Height = new GridLength(1.0, GridUnitType.Star)
			});
			grid.Children.Add(stackPanel);
			string comment = CommentFor(drawing.Path);
			if (!string.IsNullOrWhiteSpace(comment))
			{
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				Border badge = CreateCommentBadge(comment);
				Grid.SetRow(badge, 1);
				grid.Children.Add(badge);
			}

			double score = (metric?.Score ?? 0.0);
			// An unselected card gets the raw value 1.5 + score/22 (score 44 gives 3.5), passed
			// with bounds 2.0 and 5.0 to MathCompatibility.Clamp. A selected card uses a fixed
			// 3.5.
			double borderThickness = (isSelected ? 3.5 : MathCompatibility.Clamp(1.5 + score / 22.0, 2.0, 5.0));
			// The border is amber when the card is selected or has open connectors, and green
			// otherwise; Tag carries the drawing path.
			Border box = new Border
			{
				Width = rect.Width,
				Height = rect.Height,
				Background = (isSelected
					? new SolidColorBrush(Color.FromRgb(255, 243, 222))
					: (Resources["Theme.SurfaceBg"] as Brush ?? Brushes.White)),
				BorderBrush = (isSelected
					? new SolidColorBrush(Color.FromRgb(180, 110, 11))
					: ((openCount > 0)
						? new SolidColorBrush(Color.FromRgb(180, 110, 11))
						: new SolidColorBrush(Color.FromRgb(27, 139, 112)))),
				BorderThickness = new Thickness(borderThickness),
				CornerRadius = new CornerRadius(6.0),
				Padding = new Thickness(10.0),
				Cursor = Cursors.SizeAll,
				ToolTip = BuildDrawingToolTip(drawing, metric),
				Tag = drawing.Path,
				Child = grid
			};
			// Cards and spheres share these three handlers, so dragging behaves the same in both
			// views.
			box.MouseLeftButtonDown += DrawingBox_MouseLeftButtonDown;
			box.MouseMove += DrawingBox_MouseMove;
			box.MouseLeftButtonUp += DrawingBox_MouseLeftButtonUp;
			return box;
		}

		/// <summary>
		/// Unlike the card, a sphere with no metric takes its score from the connector total rather
		/// than 0, so its border still reflects drawing size.
		/// </summary>
		private Border CreateDrawingSphere(DrawingNode drawing, Rect rect, bool isSelected, DrawingMetric metric)
		{
			int totalCount = metric?.TotalCount ?? drawing.Connectors.Count((OpcItem c) => !c.IsPlaceholder);
			int openCount = metric?.UnconnectedCount ?? drawing.Connectors.Count((OpcItem c) => !c.IsPlaceholder && !c.IsConnected);
			string title = ResolveDwgTitle(drawing);
			string fileNumber = ResolveDwgFileNumber(drawing);
			bool isPinned = _pinnedPaths.Contains(drawing.Path);
			double score = (metric?.Score ?? totalCount);
			StackPanel stackPanel = new StackPanel
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(8.0, 0.0, 8.0, 0.0)
			};
			// The title grows to 13 points on spheres wider than 150. Its width cap never drops
			// below 74, so on a 90-wide sphere the cap is 74 rather than 66.
			stackPanel.Children.Add(new TextBlock
			{
				Text = title,
				FontWeight = FontWeights.SemiBold,
				FontSize = ((rect.Width > 150.0) ? 13.0 : 12.0),
				Foreground = (Resources["Theme.WindowFg"] as Brush ?? Brushes.Black),
				TextAlignment = TextAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				MaxWidth = Math.Max(74.0, rect.Width - 24.0)
			});
			stackPanel.Children.Add(new TextBlock
			{
				Text = fileNumber,
				FontSize = 11.0,
				Foreground = (Resources["Theme.SecondText"] as Brush ?? Brushes.Gray),
				TextAlignment = TextAlignment.Center,
				TextTrimming = TextTrimming.CharacterEllipsis,
				MaxWidth = Math.Max(74.0, rect.Width - 28.0),
				Margin = new Thickness(0.0, 1.0, 0.0, 4.0)
			});
			stackPanel.Children.Add(new TextBlock
			{
				Text = $"{totalCount:n0} OPC",
				FontSize = 12.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = (Resources["Theme.WindowFg"] as Brush ?? Brushes.Black),
				TextAlignment = TextAlignment.Center
			});
			// A drawing with no open connectors reads "complete" in green instead of showing a
			// count.
			stackPanel.Children.Add(new TextBlock
			{
				Text = ((openCount <= 0) ? "complete" : $"{openCount:n0} open"),
				FontSize = 11.0,
				Foreground = ((openCount <= 0)
					? new SolidColorBrush(Color.FromRgb(27, 139, 112))
					: new SolidColorBrush(Color.FromRgb(180, 110, 11))),
				TextAlignment = TextAlignment.Center
			});
			string comment = CommentFor(drawing.Path);
			if (!string.IsNullOrWhiteSpace(comment))
			{
				// The centred badge width is capped at the sphere width minus 36, but never below
				// 80.
				stackPanel.Children.Add(CreateCommentBadge(comment, centered: true, Math.Max(80.0, rect.Width - 36.0)));
			}

			if (isPinned)
			{
				stackPanel.Children.Add(new TextBlock
				{
					Text = "\ud83d\udd12 pinned",
					FontSize = 11.0,
					FontWeight = FontWeights.SemiBold,
					Foreground = new SolidColorBrush(Color.FromRgb(79, 127, 155)),
					TextAlignment = TextAlignment.Center,
					Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
				});
			}

			// The border is amber when the sphere is selected or has open connectors; unselected
			// spheres get thickness 2.0 + score/28 (score 28 gives 3.0), bounded by 2.5 and 6.0,
			// and selected ones a fixed 4.
			SolidColorBrush borderBrush = ((!isSelected)
				? ((openCount > 0) ? new SolidColorBrush(Color.FromRgb(180, 110, 11)) : new SolidColorBrush(Color.FromRgb(27, 139, 112)))
				: new SolidColorBrush(Color.FromRgb(180, 110, 11)));
			// A corner radius of half the width gives a circle only when the rect is square;
			// otherwise the ends are rounded. The gradient origin is up and to the left of centre,
			// which puts the highlight toward the top-left.
			Border sphere = new Border
			{
				Width = rect.Width,
				Height = rect.Height,
				Background = new RadialGradientBrush
				{
					GradientOrigin = new Point(0.32, 0.25),
					Center = new Point(0.45, 0.38),
					RadiusX = 0.78,
					RadiusY = 0.78,
					GradientStops =
					{
						new GradientStop(Color.FromRgb(255, 255, 255), 0.0),
						new GradientStop(isSelected ? Color.FromRgb(255, 243, 222) : Color.FromRgb(247, 250, 252), 0.58),
						new GradientStop(Color.FromRgb(217, 224, 232), 1.0)
					}
				},
				BorderBrush = borderBrush,
				BorderThickness = new Thickness(isSelected ? 4.0 : MathCompatibility.Clamp(2.0 + score / 28.0, 2.5, 6.0)),
				CornerRadius = new CornerRadius(rect.Width / 2.0),
				Padding = new Thickness(8.0),
				Cursor = Cursors.SizeAll,
				ToolTip = BuildDrawingToolTip(drawing, metric),
				Tag = drawing.Path,
				Child = stackPanel,
				Effect = new DropShadowEffect
				{
					Color = Color.FromRgb(102, 115, 128),
					Direction = 270.0,
					ShadowDepth = (isSelected ? 4 : 2),
					BlurRadius = (isSelected ? 14 : 8),
					Opacity = (isSelected ? 0.34 : 0.22)
				}
			};
			sphere.MouseLeftButtonDown += DrawingBox_MouseLeftButtonDown;
			sphere.MouseMove += DrawingBox_MouseMove;
			sphere.MouseLeftButtonUp += DrawingBox_MouseLeftButtonUp;
			return sphere;
		}

		/// <summary>
		/// The centred style has no border, a pill radius and shrinks to its content, for use on
		/// spheres. The default style stretches with a 3-pixel left accent bar. Text is capped at
		/// 26 pixels high and trimmed, while the tooltip always holds the full comment; the default
		/// maxWidth of infinity means no cap.
		/// </summary>
		private static Border CreateCommentBadge(string comment, bool centered = false, double maxWidth = double.PositiveInfinity)
		{
			return new Border
			{
				Background = new SolidColorBrush(Color.FromRgb(237, 233, 254)),
				BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237)),
				BorderThickness = (centered ? new Thickness(0.0) : new Thickness(3.0, 0.0, 0.0, 0.0)),
				CornerRadius = new CornerRadius(centered ? 9 : 3),
				Padding = new Thickness(7.0, centered ? 3 : 5, 7.0, centered ? 3 : 5),
				Margin = new Thickness(0.0, centered ? 5 : 6, 0.0, 0.0),
				HorizontalAlignment = (centered ? HorizontalAlignment.Center : HorizontalAlignment.Stretch),
				MaxWidth = maxWidth,
				ToolTip = comment,
				Child = new TextBlock
				{
					Text = comment,
					FontSize = 10.0,
					FontWeight = FontWeights.SemiBold,
					FontStyle = FontStyles.Italic,
					Foreground = new SolidColorBrush(Color.FromRgb(76, 29, 149)),
					TextAlignment = (centered ? TextAlignment.Center : TextAlignment.Left),
					TextWrapping = TextWrapping.Wrap,
					TextTrimming = TextTrimming.CharacterEllipsis,
					MaxHeight = 26.0
				}
			};
		}
	}
}
