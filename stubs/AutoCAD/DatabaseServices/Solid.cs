// Stand-in for the CAD host's API: Solid, the 2D solid (a filled triangle or quadrilateral of four corners).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Solid : Entity
    {
        public Solid() { }
        public Solid(Point3d pointA, Point3d pointB, Point3d pointC) : this(pointA, pointB, pointC, pointC) { }
        public Solid(Point3d pointA, Point3d pointB, Point3d pointC, Point3d pointD)
        {
            Props["Corners"] = new List<Point3d> { pointA, pointB, pointC, pointD };
        }

        private List<Point3d> Corners
        {
            get
            {
                if (!(Props.TryGetValue(nameof(Corners), out var v) && v is List<Point3d> c)) Props[nameof(Corners)] = c = new List<Point3d> { Point3d.Origin, Point3d.Origin, Point3d.Origin, Point3d.Origin };
                return c;
            }
        }

        /// <summary>Corner 0 to 3; a triangle repeats its third corner as the fourth.</summary>
        public Point3d GetPointAt(short index) => Corners[index];
        public void SetPointAt(short index, Point3d point) { Corners[index] = point; Db?.NotifyModified(this); }
        internal override IEnumerable<Point3d> ExtentPoints() => Corners;
    }
}
