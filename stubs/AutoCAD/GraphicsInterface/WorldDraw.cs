// Stand-in for the CAD host's API: the minimal Autodesk.AutoCAD.GraphicsInterface drawing context that jigs draw into (records primitives).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public sealed class DrawnPrimitive
    {
        public DrawnPrimitive(string kind, Point3d[] points, short color) { Kind = kind; Points = points; Color = color; }
        public string Kind { get; }
        public Point3d[] Points { get; }
        public short Color { get; }
        /// <summary>The traits' color when drawn (an RGB color keeps its red, green and blue here).</summary>
        public Colors.EntityColor TrueColor { get; internal set; }
        public Colors.Transparency Transparency { get; internal set; }
        /// <summary>The clip boundary in force when the primitive was drawn (Geometry.PushClipBoundary), or null.</summary>
        public ClipBoundary? ClipBoundary { get; internal set; }
    }

    public class SubEntityTraits
    {
        private short _color = 256;
        private Colors.EntityColor _trueColor = new Colors.EntityColor(Colors.ColorMethod.ByLayer);
        // Color and TrueColor are one color, as in the host's traits: setting either sets both.
        public short Color
        {
            get => _color;
            set
            {
                _color = value;
                _trueColor = value == 256 ? new Colors.EntityColor(Colors.ColorMethod.ByLayer) : value == 0 ? new Colors.EntityColor(Colors.ColorMethod.ByBlock)
                    : new Colors.EntityColor(Colors.ColorMethod.ByAci, value, 0, 0, 0);
            }
        }
        public Colors.EntityColor TrueColor
        {
            get => _trueColor;
            set { _trueColor = value; _color = value.IsByColor ? Colors.AciPalette.Nearest(value.Red, value.Green, value.Blue) : value.ColorIndex; }
        }
        public Colors.Transparency Transparency { get; set; }
        public DatabaseServices.LineWeight LineWeight { get; set; } = DatabaseServices.LineWeight.ByLayer;
        public DatabaseServices.ObjectId LayerId { get; set; }
        public FillType FillType { get; set; }
    }
    public enum FillType { FillAlways = 1, FillNever = 2 }

    public class WorldGeometry : Geometry
    {
        private readonly WorldDraw _owner;
        internal WorldGeometry(WorldDraw owner) { _owner = owner; }
        private bool Add(string kind, params Point3d[] points)
        {
            var traits = _owner.SubEntityTraits;
            _owner.Primitives.Add(new DrawnPrimitive(kind, points, traits.Color) { TrueColor = traits.TrueColor, Transparency = traits.Transparency, ClipBoundary = CurrentClipBoundary });
            return true;
        }
        public bool WorldLine(Point3d start, Point3d end) => Add("line", start, end);
        public bool Polyline(Point3dCollection points, Vector3d normal, System.IntPtr subEntityMarker) => Add("polyline", points.ToArray());
        public bool Polygon(Point3dCollection points) => Add("polygon", points.ToArray());
        public bool Circle(Point3d center, double radius, Vector3d normal) => Add("circle", center, center + normal.GetPerpendicularVector() * radius);
        public bool Point(Point3d position) => Add("point", position);
        public bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message) => Add("text:" + message, position);
        /// <summary>Draws a nested drawable with its own traits, through the registered drawable overrules.</summary>
        public bool Draw(Drawable drawable) { StandInDisplay.DrawNested(drawable, _owner); return true; }
        public bool PushModelTransform(Matrix3d matrix) => true;
        public bool PopModelTransform() => true;
        /// <summary>A shell: faces as a count followed by that many vertex indices.</summary>
        public bool Shell(Point3dCollection points, IntegerCollection faces, object? edgeData, object? faceData, object? vertexData, bool autoGenerateNormals)
        {
            var list = new List<Point3d>();
            for (int i = 0; i < faces.Count; i += faces[i] + 1) for (int k = 1; k <= faces[i]; k++) list.Add(points[faces[i + k]]);
            return Add("shell", list.ToArray());
        }
        public bool PushClipBoundary(object boundary) => true;
        public void PopClipBoundary() { }
        /// <summary>Stand-in: an entity's own geometry, recorded as one primitive of its kind (DXF name) through its extents' points.</summary>
        internal bool Entity(DatabaseServices.Entity entity, IEnumerable<Point3d> points) => Add(entity.GetRXClass().DxfName.ToLowerInvariant(), new List<Point3d>(points).ToArray());
    }

    public class WorldDraw
    {
        public WorldDraw() { Geometry = new WorldGeometry(this); }
        public List<DrawnPrimitive> Primitives { get; } = new List<DrawnPrimitive>();
        public WorldGeometry Geometry { get; }
        public SubEntityTraits SubEntityTraits { get; } = new DrawableTraits();
        public bool RegenAbort => false;
        public bool IsDragging { get; set; }
        public Context Context { get; } = new Context();
    }
    public class ViewportDraw : WorldDraw { }

    public abstract class Drawable : Runtime.RXObject
    {
        public virtual bool WorldDraw(WorldDraw wd) => true;
        public virtual void ViewportDraw(ViewportDraw vd) { }
        public virtual DatabaseServices.ObjectId Id => DatabaseServices.ObjectId.Null;
        public virtual bool IsPersistent => false;
        /// <summary>Sets the traits the drawable is drawn with (its color, transparency, ...); returns the host's flags (0).</summary>
        public virtual int SetAttributes(DrawableTraits traits) => 0;
    }
}
