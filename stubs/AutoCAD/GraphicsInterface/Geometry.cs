// Stand-in for the CAD host's API: Autodesk.AutoCAD.GraphicsInterface.Geometry (the base of the drawing
// geometry a drawable draws through: model transforms and clip boundaries) and ClipBoundary.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract class Geometry
    {
        private readonly Stack<Matrix3d> _transforms = new Stack<Matrix3d>();
        private readonly Stack<ClipBoundary> _clips = new Stack<ClipBoundary>();

        /// <summary>The product of the pushed model transforms (identity when none is pushed).</summary>
        public Matrix3d ModelToWorldTransform => _transforms.Count > 0 ? _transforms.Peek() : Matrix3d.Identity;

        public bool PushModelTransform(Matrix3d matrix) { _transforms.Push(ModelToWorldTransform * matrix); return true; }
        public bool PopModelTransform() { if (_transforms.Count > 0) _transforms.Pop(); return true; }

        /// <summary>Primitives drawn until the matching pop are clipped by the boundary (see DrawnPrimitive.ClipBoundary).</summary>
        public bool PushClipBoundary(ClipBoundary boundary) { _clips.Push(boundary); return true; }
        public void PopClipBoundary() { if (_clips.Count > 0) _clips.Pop(); }

        /// <summary>Stand-in only: the innermost clip boundary in force, or null.</summary>
        internal ClipBoundary? CurrentClipBoundary => _clips.Count > 0 ? _clips.Peek() : null;
    }

    /// <summary>
    /// A clip boundary: an aperture polygon in the plane through Point normal to NormalVector, with optional
    /// front and back planes at FrontClipZ and BackClipZ along the normal.
    /// </summary>
    public class ClipBoundary : Runtime.DisposableWrapper
    {
        private readonly List<Point2d> _aperture = new List<Point2d>();
        public Point3d Point { get; set; }
        public Vector3d NormalVector { get; set; }
        public Matrix3d TransformToClipSpace { get; set; } = Matrix3d.Identity;
        public Matrix3d TransformInverseBlockRefXForm { get; set; } = Matrix3d.Identity;
        public bool ClippingFront { get; set; }
        public bool ClippingBack { get; set; }
        public double FrontClipZ { get; set; }
        public double BackClipZ { get; set; }
        public bool DrawBoundary { get; set; }
        public void SetAptPoints(Point2dCollection points) { _aperture.Clear(); _aperture.AddRange(points); }
    }
}
