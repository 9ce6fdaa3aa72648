// Stand-in for the CAD host's API: Int32Collection, the face lists of meshes (a count, then that many vertex indices).
namespace Autodesk.AutoCAD.Geometry
{
    public class Int32Collection : System.Collections.ObjectModel.Collection<int>
    {
        public Int32Collection() { }
        public Int32Collection(int[] values) { foreach (var v in values) Add(v); }
        public int[] ToArray() { var a = new int[Count]; CopyTo(a, 0); return a; }
    }
}
