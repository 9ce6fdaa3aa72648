/*
 * Overlays labelled point markers on a 3D preview of a cable support and keeps them aligned with
 * the model. Show rebuilds the viewport geometry from a placement and records a world-space point
 * for each marker. UpdateLabels projects each recorded point to screen pixels through the
 * orthographic camera. It runs after Show, whenever the camera changes, and whenever the control
 * resizes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Supports;

namespace Plant3DCableBasket.UI;

internal sealed class SupportPreview : Grid
{
    private readonly Canvas labels;
    /// <summary>
    /// Each entry pairs a label and its dot with the world point they track. Show clears this list
    /// together with the canvas children, so the two stay in step.
    /// </summary>
    private readonly List<(FrameworkElement Text, FrameworkElement Marker, TrayDisplayVector Point)> markers = [];
    internal TrayProductPreview Viewport { get; }

    internal SupportPreview()
    {
        Viewport = new TrayProductPreview { Height = 170 };
        // Hit testing is off so mouse input passes through to the viewport underneath.
        labels = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        Height = 170;
        Background = Brushes.White;
        Children.Add(Viewport);
        Children.Add(labels);
        Viewport.CameraChanged += UpdateLabels;
        SizeChanged += (_, _) => UpdateLabels();
    }

    internal void Show(SupportPlacement? placement)
    {
        markers.Clear();
        labels.Children.Clear();
        if (placement is null)
        {
            Viewport.Show(Array.Empty<TrayPreviewFace>());
            return;
        }

        Viewport.Show(SupportGeometry.Build(placement));
        Add("Insertion point", placement.Anchor, Color.FromRgb(0xa5, 0x4c, 0x00));
        if (placement.Product.ModelKind == "SuspendedBar")
        {
            var up = SupportGeometry.RodUp(placement);
            // The left label sits at 65% of its rod length and the right at 85%, measured up from
            // the rod base; a 1000 mm left rod puts its marker 650 mm up.
            Add("Left rod", SupportGeometry.RodBase(placement, false) + up * placement.LeftRodLengthMm * .65, Color.FromRgb(0x00, 0x66, 0x6e));
            Add("Right rod", SupportGeometry.RodBase(placement, true) + up * placement.RightRodLengthMm * .85, Color.FromRgb(0x6d, 0x3a, 0x99));
        }

        UpdateLabels();
    }

    private void Add(string text, TrayDisplayVector point, Color color)
    {
        var label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
            CornerRadius = new(3),
            Padding = new(3, 1, 3, 1),
            Child = SettingsStyle.Text(text, 11, new SolidColorBrush(color), true)
        };
        // The label is measured here so that DesiredSize is ready when UpdateLabels clamps its
        // position.
        label.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var marker = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(color) };
        markers.Add((label, marker, point));
        labels.Children.Add(marker);
        labels.Children.Add(label);
    }

    private void UpdateLabels()
    {
        // Projection only works for an orthographic camera, and nothing is placed before layout
        // has given the control a size.
        if (Viewport.Camera is not OrthographicCamera camera || ActualWidth <= 0 || ActualHeight <= 0) return;
        var forward = camera.LookDirection;
        forward.Normalize();
        var horizontal = Vector3D.CrossProduct(forward, camera.UpDirection);
        horizontal.Normalize();
        // Forms the screen basis: horizontal points right, and up is recomputed so it is exactly
        // perpendicular to the view direction.
        var up = Vector3D.CrossProduct(horizontal, forward);
        up.Normalize();
        // Pixels per world unit: camera.Width world units span the control width, so 340 px over a
        // width of 1700 gives 0.2.
        var scale = ActualWidth / camera.Width;
        foreach (var marker in markers)
        {
            var world = new Point3D(marker.Point.X, marker.Point.Y, marker.Point.Z);
            var relative = world - camera.Position;
            var x = ActualWidth / 2 + Vector3D.DotProduct(relative, horizontal) * scale;
            // Screen y grows downward, so the up component is subtracted.
            var y = ActualHeight / 2 - Vector3D.DotProduct(relative, up) * scale;
            var visible = x >= 0 && x <= ActualWidth && y >= 0 && y <= ActualHeight;
            marker.Text.Visibility = marker.Marker.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Shifting by 3 centres the 6 px dot on the point.
            Canvas.SetLeft(marker.Marker, x - 3);
            Canvas.SetTop(marker.Marker, y - 3);
            // The label starts 5 px right of the point and just above it, then is clamped inside
            // the control; Math.Max handles labels wider than the control.
            Canvas.SetLeft(marker.Text, Math.Clamp(x + 5, 0, Math.Max(0, ActualWidth - marker.Text.DesiredSize.Width)));
            Canvas.SetTop(marker.Text, Math.Clamp(y - marker.Text.DesiredSize.Height, 0, Math.Max(0, ActualHeight - marker.Text.DesiredSize.Height)));
        }
    }
}
