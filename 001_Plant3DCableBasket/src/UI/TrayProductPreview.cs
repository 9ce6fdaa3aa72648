/*
 * Shows tray preview faces as a lit 3D model that the user can orbit and zoom with the mouse.
 * Mouse handlers change azimuth, elevation and zoom, while Show rebuilds the mesh and its bounds.
 * Both paths end in UpdateCamera, which builds a new orthographic camera sized to fit the bounds
 * and raises CameraChanged. Until Show is called, the bounds are zero-sized and the camera first
 * appears on a size change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.UI
{
    internal sealed class TrayProductPreview : Viewport3D
    {
        /// <summary>
        /// Last mouse position during a left-button drag; null when no drag is active.
        /// </summary>
        private Point? drag;
        private Point3D centre;
        private Rect3D bounds;
        /// <summary>
        /// Angles are in degrees with Z up. Extent is 1.5 times the largest bounds dimension and
        /// sets both camera distance and far plane. Zoom scales the view width, so smaller values
        /// zoom in.
        /// </summary>
        private double azimuth = -55, elevation = 30, extent = 1000, zoom = 1;
        internal event Action CameraChanged;

        internal TrayProductPreview()
        {
            Height = 210;
            ClipToBounds = true;
            ToolTip = "Drag to rotate. Scroll to zoom. Double-click to reset the view.";
            SizeChanged += delegate { UpdateCamera(); };
            MouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                // Wheel up shrinks the view width by 0.85 and wheel down grows it by 1.18, kept
                // within 0.25 to 4; starting from 1, four steps up give about 0.522.
                zoom = Math.Clamp(zoom * (e.Delta > 0 ? 0.85 : 1.18), 0.25, 4);
                UpdateCamera();
                e.Handled = true;
            };
            MouseDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // A double-click restores the starting view but keeps the current mesh; its second
                // press also starts a fresh drag in the left-button handler.
                if (e.ClickCount == 2) { azimuth = -55; elevation = 30; zoom = 1; UpdateCamera(); }
            };
            MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                drag = e.GetPosition(this);
                // Capturing the mouse keeps MouseMove and the button release arriving while the
                // pointer is outside the control.
                CaptureMouse();
            };
            MouseLeftButtonUp += delegate { drag = null; ReleaseMouseCapture(); };
            MouseMove += delegate(object sender, MouseEventArgs e)
            {
                // The button check stops rotation when the left button is no longer down, even if
                // the release event was missed.
                if (drag is not { } previous || e.LeftButton != MouseButtonState.Pressed) return;
                Point next = e.GetPosition(this);
                // Each pixel of movement turns the view by half a degree. Elevation stays within
                // ±85 so the view direction never lines up with Z, where the cross product for
                // right would be zero.
                azimuth += (next.X - previous.X) * .5;
                elevation = Math.Clamp(elevation + (next.Y - previous.Y) * .5, -85, 85);
                drag = next;
                UpdateCamera();
            };
        }

        internal void Show(IReadOnlyList<TrayPreviewFace> faces)
        {
            Children.Clear();
            if (faces.Count == 0)
            {
                // With nothing to show, the bounds collapse to a zero-sized box at the origin and
                // the camera falls back to its minimum width.
                bounds = new Rect3D(0, 0, 0, 0, 0, 0); centre = new Point3D(); extent = 1000;
                UpdateCamera();
                return;
            }
            var mesh = new MeshGeometry3D();
            foreach (TrayPreviewFace face in faces)
            {
                int first = mesh.Positions.Count;
                // Every face adds its own four corners and is split into triangles A-B-C and
                // A-C-D; for the third face first is 8, giving indices 8,9,10,8,10,11. Faces share
                // no corners.
                foreach (TrayDisplayVector v in new[] { face.A, face.B, face.C, face.D })
                    mesh.Positions.Add(new Point3D(v.X, v.Y, v.Z));
                foreach (int i in new[] { first, first + 1, first + 2, first, first + 2, first + 3 })
                    mesh.TriangleIndices.Add(i);
            }
            // Extent is 1.5 times the largest side: bounds of 400 × 100 × 50 give 600.
            bounds = mesh.Bounds; centre = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            extent = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)) * 1.5;
            var material = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(151, 183, 207)));
            var lights = new Model3DGroup();
            lights.Children.Add(new AmbientLight(Color.FromRgb(110, 110, 110)));
            lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, 1, -2)));
            // Using the same material on the back makes faces visible whatever their winding.
            lights.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
            Children.Add(new ModelVisual3D { Content = lights });
            UpdateCamera();
        }

        private void UpdateCamera()
        {
            double az = azimuth * Math.PI / 180, el = elevation * Math.PI / 180;
            // Unit vector from the centre toward the camera; the right and up vectors are derived
            // from it and world Z.
            var toward = new Vector3D(Math.Cos(az) * Math.Cos(el), Math.Sin(az) * Math.Cos(el), Math.Sin(el));
            double aspect = ActualHeight > 0 && ActualWidth > 0 ? ActualWidth / ActualHeight : 1;
            var right = Vector3D.CrossProduct(toward, new Vector3D(0, 0, 1)); right.Normalize();
            var up = Vector3D.CrossProduct(right, toward); up.Normalize();
            double horizontal = 0, vertical = 0;
            // Projects the eight corners of the bounds, relative to the centre, onto the screen
            // axes to find the half-width and half-height the view must cover.
            foreach (double sx in new[] { -bounds.SizeX / 2, bounds.SizeX / 2 })
                foreach (double sy in new[] { -bounds.SizeY / 2, bounds.SizeY / 2 })
                    foreach (double sz in new[] { -bounds.SizeZ / 2, bounds.SizeZ / 2 })
                    {
                        var point = new Vector3D(sx, sy, sz);
                        horizontal = Math.Max(horizontal, Math.Abs(Vector3D.DotProduct(point, right)));
                        vertical = Math.Max(vertical, Math.Abs(Vector3D.DotProduct(point, up)));
                    }
            // Orthographic Width is horizontal, so the vertical need is scaled by aspect. With
            // half-sizes 300 and 100 at aspect 2, the width is 2 × 300 × 1.15 = 690 before zoom,
            // and never below 1.
            double width = Math.Max(1, 2 * Math.Max(horizontal, vertical * aspect) * 1.15) * zoom;
            // The camera sits four extents out along the view direction. Under orthographic
            // projection only Width sets the scale, and a far plane of ten extents covers the
            // whole model.
            Camera = new OrthographicCamera { Position = centre + toward * extent * 4, LookDirection = -toward, UpDirection = up, Width = width, NearPlaneDistance = .01, FarPlaneDistance = extent * 10 };
            CameraChanged?.Invoke();
        }
    }
}
