// Stand-in for the CAD host's API: mesh data of a faceted entity (SubDMesh.GetObjectMesh) and its faceting options.
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Int32Collection : Collection<int> { }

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
        internal MeshDataCollection(Point3dCollection vertices, Int32Collection faces) { VertexArray = vertices; FaceArray = faces; }
        public Point3dCollection VertexArray { get; }
        public Int32Collection FaceArray { get; }
        public object? ColorArray => null;
        public object? MaterialIdArray => null;
    }
}
