// Stand-in for the CAD host's API: Autodesk.AutoCAD.GraphicsSystem (graphics kernel, off-screen device, model, view).
// The stand-in draws snapshots itself, plainly: the device's background, then each entity added to the view as the
// filled rectangle of its extents projected into the view, in the entity's colour. An entity the stand-in's display
// (StandInDisplay, through the drawable overrules) draws nothing for is left out.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsSystem
{
    public sealed class KernelDescriptor : DisposableWrapper
    {
        public static readonly string Drawing3D = "3D Drawing";
        internal readonly List<string> Requirements = new List<string>();
        public void addRequirement(string requirement) => Requirements.Add(requirement);
    }

    public sealed class GraphicsKernel : DisposableWrapper
    {
        internal GraphicsKernel(KernelDescriptor descriptor) { Requirements = descriptor.Requirements.ToArray(); }
        internal string[] Requirements { get; }
        internal bool Released { get; set; }
    }

    /// <summary>The graphics manager of a document: its views come from the document's current view.</summary>
    public sealed class Manager
    {
        private readonly ApplicationServices.Document _document;
        internal Manager(ApplicationServices.Document document) { _document = document; }

        public static GraphicsKernel AcquireGraphicsKernel(KernelDescriptor descriptor) => new GraphicsKernel(descriptor);
        public static void ReleaseGraphicsKernel(GraphicsKernel kernel) { if (kernel != null) kernel.Released = true; }

        public Device CreateAutoCADOffScreenDevice(GraphicsKernel kernel) => new Device();
        public Model CreateAutoCADModel(GraphicsKernel kernel) => new Model();

        /// <summary>Copies the viewport's camera (the editor's current view here) into the view.</summary>
        public bool SetViewFromViewport(View view, int viewportNumber)
        {
            using var current = _document.Editor.GetCurrentView();
            view.Target = current.Target;
            view.Direction = current.ViewDirection;
            view.Twist = current.ViewTwist;
            view.Center = current.CenterPoint;
            view.FieldWidth = current.Width;
            view.FieldHeight = current.Height;
            view.VisualStyleId = current.VisualStyleId;
            return true;
        }
    }

    public sealed class Model : DisposableWrapper { }

    public sealed class Device : DisposableWrapper
    {
        internal readonly List<View> Views = new List<View>();
        public Size Size { get; private set; } = new Size(1, 1);
        public Color BackgroundColor { get; set; } = Color.Black;
        public int Updates { get; private set; }
        public void OnSize(Size size) => Size = size;
        public bool Add(View view) { if (view == null || Views.Contains(view)) return false; Views.Add(view); view.Device = this; return true; }
        public bool Erase(View view) { if (view == null || !Views.Remove(view)) return false; view.Device = null; return true; }
        public void Invalidate() { }
        public void Update() => Updates++;
    }

    public sealed class View : DisposableWrapper
    {
        private readonly List<Drawable> _drawables = new List<Drawable>();
        internal Device? Device { get; set; }
        public Point3d Target { get; set; } = Point3d.Origin;
        public Vector3d Direction { get; set; } = Vector3d.ZAxis;
        public double Twist { get; set; }
        public Point2d Center { get; set; } = Point2d.Origin;
        public double FieldWidth { get; set; } = 1;
        public double FieldHeight { get; set; } = 1;
        public ObjectId BackgroundId { get; set; }
        public ObjectId VisualStyleId { get; set; }
        public Extents2d ViewportExtents { get; set; } = new Extents2d(0, 0, 1, 1);
        public bool ViewportBorderVisibility { get; set; } = true;

        public bool Add(Drawable drawable, Model model) { if (drawable == null || model == null) return false; _drawables.Add(drawable); return true; }
        public bool Erase(Drawable drawable) => _drawables.Remove(drawable);
        public void EraseAll() => _drawables.Clear();

        /// <summary>Draws the view into a bitmap of the region's size (the device's background and the entities).</summary>
        public Bitmap GetSnapshot(Rectangle region)
        {
            var bitmap = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Device?.BackgroundColor ?? Color.Black);
            // World to view: the inverse of the view's plane placed at the target, turned by the twist.
            var toView = (Matrix3d.Rotation(-Twist, Direction, Target) * Matrix3d.Displacement(Target - Point3d.Origin) * Matrix3d.PlaneToWorld(Direction)).Inverse();
            // The field keeps the region's shape: the side that is too short for it is widened.
            double width = FieldWidth, height = FieldHeight, shape = (double)region.Width / region.Height;
            if (width / height < shape) width = height * shape; else height = width / shape;
            double left = Center.X - width / 2, bottom = Center.Y - height / 2;
            foreach (var entity in Entities())
            {
                if (!entity.Visible || entity.IsErased || !entity.Bounds.HasValue || !Drawn(entity)) continue;
                var e = entity.Bounds.Value;
                var corners = new[] { e.MinPoint.X, e.MaxPoint.X }.SelectMany(x => new[] { e.MinPoint.Y, e.MaxPoint.Y }.SelectMany(y =>
                    new[] { e.MinPoint.Z, e.MaxPoint.Z }.Select(z => new Point3d(x, y, z).TransformBy(toView)))).ToList();
                float x0 = (float)((corners.Min(p => p.X) - left) / width * region.Width), x1 = (float)((corners.Max(p => p.X) - left) / width * region.Width);
                float y0 = (float)((1 - (corners.Max(p => p.Y) - bottom) / height) * region.Height), y1 = (float)((1 - (corners.Min(p => p.Y) - bottom) / height) * region.Height);
                using var brush = new SolidBrush(ColorOf(entity));
                graphics.FillRectangle(brush, x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
            }
            return bitmap;
        }

        private IEnumerable<Entity> Entities()
        {
            foreach (var drawable in _drawables)
            {
                if (drawable is BlockTableRecord block) { foreach (ObjectId id in block) if (id.Target is Entity entity) yield return entity; }
                else if (drawable is Entity entity) yield return entity;
            }
        }

        /// <summary>Whether the host's display draws anything for the entity (its overrules may hide it).</summary>
        private static bool Drawn(Entity entity) => StandInDisplay.Draw(entity).Primitives.Count > 0;

        private static Color ColorOf(Entity entity)
        {
            var color = entity.Color;
            if (color.IsByLayer && entity.LayerId.Target is LayerTableRecord layer) color = layer.Color;
            return color.ColorValue;
        }
    }
}
