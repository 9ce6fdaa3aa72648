/*
 * Lets the user drag one face of a clip box interactively and keeps the candidate box in Result
 * for the caller. The constructor fixes the starting box, the face index, the world-to-view
 * matrix, and the face's anchor point and axis in view coordinates. Each Sampler call turns the
 * cursor into a signed travel along that axis on screen and asks ClipFaceMath for a moved box, and
 * WorldDraw draws Result with the dragged face highlighted. The static helpers give the corner,
 * face-center and edge layouts that ClipBoxOverlay also uses, plus the world-to-view matrix of a
 * view record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Plant3DClipper.Models;

namespace Plant3DClipper.Core;

/// <summary>
/// Drags one face along its axis. <see cref="ClipFaceMath"/> owns the geometry
/// and no document modification occurs here.
/// </summary>
internal sealed class ClipFaceJig : DrawJig
{
    private readonly ClipBox _initial;
    /// <summary>
    /// Face index 0-5 means MinX, MaxX, MinY, MaxY, MinZ, MaxZ, matching the order of Centers and
    /// FaceCorners.
    /// </summary>
    private readonly int _face;
    private readonly Matrix3d _worldToView;
    private readonly Point3d _viewCenter;
    private readonly Vector3d _viewAxis;

    internal ClipBox Result { get; private set; }
    /// <summary>
    /// Set when the user picks the Distance keyword; the jig then ends with Cancel, and the caller
    /// can tell this apart from Esc by this flag.
    /// </summary>
    internal bool NumericDistanceRequested { get; private set; }
    /// <summary>
    /// False after a cursor position for which no moved box could be computed; Result then keeps
    /// the last valid box.
    /// </summary>
    internal bool ValidSample { get; private set; } = true;

    internal ClipFaceJig(
        ClipBox box,
        int face,
        Matrix3d worldToView,
        Point3d? anchor = null)
    {
        // Two clones, so the sampled Result can be replaced while the starting box stays fixed for
        // every sample.
        _initial = box.Clone();
        Result = box.Clone();
        _face = face;
        _worldToView = worldToView;
        // The anchor (or the face center when none is given) and the face's axis are both taken
        // into view coordinates, so cursor movement can be compared with them in the screen plane.
        _viewCenter = (anchor ?? Centers(box)[face]).TransformBy(worldToView);
        _viewAxis = (face < 2 ? Vector3d.XAxis
            : face < 4 ? Vector3d.YAxis
            : Vector3d.ZAxis).TransformBy(worldToView);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var opt = new JigPromptPointOptions(
            "\nMove selected face; click to accept or choose [Distance] for a signed offset; Esc cancels: ");
        opt.UseBasePoint = false;
        opt.Cursor = CursorType.NotSpecified;
        opt.UserInputControls = UserInputControls.Accept3dCoordinates;
        opt.Keywords.Add("Distance");
        // Reset on each sample so only the current input decides it.
        NumericDistanceRequested = false;
        PromptPointResult rs = prompts.AcquirePoint(opt);
        if (rs.Status == PromptStatus.Keyword && rs.StringResult == "Distance")
        {
            NumericDistanceRequested = true;
            return SamplerStatus.Cancel;
        }
        if (rs.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // Only the X and Y of the cursor offset in view coordinates are used, so depth along the
        // view direction is ignored.
        Point3d v = rs.Value.TransformBy(_worldToView);
        double? signed = ClipFaceMath.ProjectTravel(
            v.X - _viewCenter.X, v.Y - _viewCenter.Y,
            _viewAxis.X, _viewAxis.Y);
        // Travel is always applied to the initial box, not the previous Result, so the offset is
        // absolute from the start and does not accumulate.
        ClipBox? moved = signed == null
            ? null
            : ClipFaceMath.MoveFace(_initial, _face, signed.Value);
        if (moved == null)
        {
            ValidSample = false;
            return SamplerStatus.NoChange;
        }
        ValidSample = true;
        // An unchanged box returns NoChange so the jig does not redraw.
        if (moved.MinX == Result.MinX && moved.MinY == Result.MinY &&
            moved.MinZ == Result.MinZ && moved.MaxX == Result.MaxX &&
            moved.MaxY == Result.MaxY && moved.MaxZ == Result.MaxZ)
            return SamplerStatus.NoChange;
        Result = moved;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
    {
        draw.SubEntityTraits.Color = (short)Result.ColorIndex;
        foreach (Tuple<Point3d, Point3d> e in Edges(Result))
            draw.Geometry.WorldLine(e.Item1, e.Item2);
        // The moving face's outline is drawn again in color 2 over the box edges.
        draw.SubEntityTraits.Color = 2;
        Point3d[] c = FaceCorners(Result, _face);
        for (int i = 0; i < c.Length; i++)
            draw.Geometry.WorldLine(c[i], c[(i + 1) % c.Length]);
        return true;
    }

    internal static Point3d[] FaceCorners(ClipBox box, int face)
    {
        var p = new[]
        {
            new Point3d(box.MinX,box.MinY,box.MinZ),new Point3d(box.MaxX,box.MinY,box.MinZ),
            new Point3d(box.MaxX,box.MaxY,box.MinZ),new Point3d(box.MinX,box.MaxY,box.MinZ),
            new Point3d(box.MinX,box.MinY,box.MaxZ),new Point3d(box.MaxX,box.MinY,box.MaxZ),
            new Point3d(box.MaxX,box.MaxY,box.MaxZ),new Point3d(box.MinX,box.MaxY,box.MaxZ)
        };
        // Each row lists a face's four corners in loop order, by index into p: row 0 is the MinX
        // face and row 5 the MaxZ face.
        return new[]
        {
            new[]{0,3,7,4}, new[]{1,2,6,5}, new[]{0,1,5,4},
            new[]{3,2,6,7}, new[]{0,1,2,3}, new[]{4,5,6,7}
        }[face].Select(i => p[i]).ToArray();
    }

    internal static Point3d[] Centers(ClipBox box)
    {
        // Midpoints are the minimum plus half the extent: MinX 2 and MaxX 10 give 6.
        double mx = box.MinX+(box.MaxX-box.MinX)/2;
        double my = box.MinY+(box.MaxY-box.MinY)/2;
        double mz = box.MinZ+(box.MaxZ-box.MinZ)/2;
        return new[]{
            new Point3d(box.MinX,my,mz),new Point3d(box.MaxX,my,mz),
            new Point3d(mx,box.MinY,mz),new Point3d(mx,box.MaxY,mz),
            new Point3d(mx,my,box.MinZ),new Point3d(mx,my,box.MaxZ)
        };
    }

    internal static Matrix3d WorldToView(Autodesk.AutoCAD.DatabaseServices.ViewTableRecord view)
    {
        // Builds the view-to-world transform from the view direction's plane, moved to the target,
        // then turned by the negative twist about the view direction through the target; its
        // inverse maps world to view.
        Matrix3d wcs = Matrix3d.PlaneToWorld(view.ViewDirection);
        wcs = Matrix3d.Displacement(view.Target-Point3d.Origin) * wcs;
        wcs = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * wcs;
        return wcs.Inverse();
    }

    internal static IEnumerable<Tuple<Point3d,Point3d>> Edges(ClipBox box)
    {
        var p = new[]{new Point3d(box.MinX,box.MinY,box.MinZ),new Point3d(box.MaxX,box.MinY,box.MinZ),new Point3d(box.MaxX,box.MaxY,box.MinZ),new Point3d(box.MinX,box.MaxY,box.MinZ),new Point3d(box.MinX,box.MinY,box.MaxZ),new Point3d(box.MaxX,box.MinY,box.MaxZ),new Point3d(box.MaxX,box.MaxY,box.MaxZ),new Point3d(box.MinX,box.MaxY,box.MaxZ)};
        // Twelve edges: four around the MinZ face, four around the MaxZ face, and four vertical
        // ones joining corner i to i+4, yielded lazily as point pairs.
        foreach (int[] e in new[]{new[]{0,1},new[]{1,2},new[]{2,3},new[]{3,0},new[]{4,5},new[]{5,6},new[]{6,7},new[]{7,4},new[]{0,4},new[]{1,5},new[]{2,6},new[]{3,7}})
            yield return Tuple.Create(p[e[0]], p[e[1]]);
    }
}
