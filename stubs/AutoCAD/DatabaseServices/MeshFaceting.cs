// Stand-in for the CAD host's API: faceting a solid into a mesh (SubDMesh.GetObjectMesh with MeshFaceterData)
// and a subdivision mesh's own vertices and faces. A stand-in solid is its box, so it facets into the box's
// six outward-facing quads.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }
        public double FaceterDevSurface { get; set; }
        public double FaceterDevNormal { get; set; }
        public int FaceterMaxGrid { get; set; }
        public double FaceterGridRatio { get; set; }
        public double FaceterMaxEdgeLength { get; set; }
        public int FaceterMinUGrid { get; set; }
        public int FaceterMinVGrid { get; set; }
    }

    public sealed class MeshDataCollection
    {
        public Point3dCollection VertexArray { get; internal set; } = new Point3dCollection();
        public Int32Collection FaceArray { get; internal set; } = new Int32Collection();
        public EntityColorCollection ColorArray { get; internal set; } = new EntityColorCollection();
        public ObjectIdCollection MaterialIdArray { get; internal set; } = new ObjectIdCollection();
    }

    public sealed class EntityColorCollection : System.Collections.ObjectModel.Collection<Colors.EntityColor>, System.IDisposable
    {
        public void Dispose() { }
    }

    internal static class MeshFaceting
    {
        // Box corner i is (x, y, z) = (i / 4, i / 2 % 2, i % 2) between min and max (Solid3d.CreateBox's order).
        internal static readonly int[][] BoxFaces =
        {
            new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 }, new[] { 0, 4, 5, 1 },
            new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 },
        };

        internal static MeshDataCollection Facet(Entity entity)
        {
            List<Point3d> corners;
            if (entity is Solid3d solid && solid.Box.Count == 8) corners = solid.Box.ToList();
            else if (entity is Solid3d && entity.TryGetExtents(out var e))
            {
                corners = new List<Point3d>();
                foreach (var x in new[] { e.MinPoint.X, e.MaxPoint.X }) foreach (var y in new[] { e.MinPoint.Y, e.MaxPoint.Y }) foreach (var z in new[] { e.MinPoint.Z, e.MaxPoint.Z }) corners.Add(new Point3d(x, y, z));
            }
            else throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "Only solids can be faceted.");
            var data = new MeshDataCollection { VertexArray = new Point3dCollection(corners.ToArray()) };
            foreach (var face in BoxFaces) { data.FaceArray.Add(4); foreach (var i in face) data.FaceArray.Add(i); }
            return data;
        }
    }
}
