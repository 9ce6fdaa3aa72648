/*
 * Hides or trims the display of model-space entities to the active clip box of their database
 * without changing the entities. IsApplicable and BoxFor apply the same test: a persistent,
 * non-write-open entity owned by model space while a box is active and no plot is running, so
 * plots and objects being edited draw normally. An entity whose bounds miss the box is skipped
 * entirely. Block references, and other entities only when the box asks for exact clipping, are
 * drawn inside a pushed clip boundary, and the rest draw unchanged. If a boundary cannot be
 * pushed, the entity is drawn unclipped and ClipFailures is counted.
 */
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Plant3DClipper.Models;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using Acg = Autodesk.AutoCAD.Geometry;

namespace Plant3DClipper.Core;

/// <summary>
/// Clips the display of model-space entities to the active clip box.
/// Entities wholly outside the box are not drawn.
/// </summary>
internal sealed class ClipDisplayOverrule : DrawableOverrule
{
    /// <summary>
    /// Count of clip boundaries that could not be built or pushed; incremented atomically.
    /// </summary>
    internal int ClipFailures;

    internal ClipDisplayOverrule()
    {
        // A custom filter makes the runtime call IsApplicable for each object instead of applying
        // the overrule to all of them.
        SetCustomFilter();
    }

    public override bool IsApplicable(RXObject overruledSubject)
    {
        if (overruledSubject is not Entity entity || PlottingDisabled())
            return false;
        // Any exception while reading the entity or its database means the overrule is not
        // applied.
        try
        {
            ObjectId id = entity.ObjectId;
            return !id.IsNull
                && !entity.IsWriteEnabled
                && entity.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(entity.Database)
                && ClipperService.ActiveBox(entity.Database) != null;
        }
        catch { return false; }
    }

    private static bool PlottingDisabled()
    {
        return ClipperService.Plotting;
    }

    /// <summary>No box while plotting or for entities outside model space.</summary>
    private ClipBox? BoxFor(Drawable drawable, AcGi.Context context)
    {
        // Checked again at each draw, and plot-generation contexts are also excluded here, so
        // plots show unclipped geometry.
        if (context.IsPlotGeneration || ClipperService.Plotting) return null;
        if (drawable is not Entity e) return null;
        try
        {
            if (e.ObjectId.IsNull || e.IsWriteEnabled || e.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(e.Database))
                return null;
            return ClipperService.ActiveBox(e.Database);
        }
        catch { return null; }
    }

    private static bool Outside(Entity entity, ClipBox box)
    {
        try
        {
            Extents3d? e = ClipperService.BoundsFor(entity);
            // Entities without known bounds are treated as inside and drawn.
            if (e == null) return false;
            Point3d min = e.Value.MinPoint, max = e.Value.MaxPoint;
            return !box.Intersects(min.X, min.Y, min.Z, max.X, max.Y, max.Z);
        }
        catch { return false; }   // no extents: never suppress
    }

    private ClipBoundary? Push(AcGi.Geometry geometry, ClipBox box)
    {
        ClipBoundary? clip = null;
        try
        {
            // The boundary is the box's XY rectangle in clip space, with front and back planes at
            // MaxZ and MinZ, so together they bound all three axes.
            clip = new ClipBoundary
            {
                Point = Point3d.Origin,
                NormalVector = Vector3d.ZAxis,
                TransformToClipSpace = geometry.ModelToWorldTransform,
                TransformInverseBlockRefXForm = Matrix3d.Identity,
                ClippingFront = true,
                ClippingBack = true,
                FrontClipZ = box.MaxZ,
                BackClipZ = box.MinZ,
                DrawBoundary = false
            };
            clip.SetAptPoints(new Point2dCollection(new[]
            {
                new Point2d(box.MinX, box.MinY), new Point2d(box.MaxX, box.MinY),
                new Point2d(box.MaxX, box.MaxY), new Point2d(box.MinX, box.MaxY)
            }));
            // On a refused push or any exception the boundary is disposed and null is returned,
            // and the caller then draws without clipping.
            if (geometry.PushClipBoundary(clip)) return clip;
        }
        catch { }
        clip?.Dispose();
        Interlocked.Increment(ref ClipFailures);
        return null;
    }

    public override bool WorldDraw(Drawable drawable, AcGi.WorldDraw wd)
    {
        ClipBox? box = BoxFor(drawable, wd.Context);
        if (box == null) return base.WorldDraw(drawable, wd);
        // Returning true reports the entity as fully drawn, so nothing is shown for it and
        // ViewportDraw is not requested.
        if (Outside((Entity)drawable, box)) return true;
        // Without exact clipping only block references are trimmed; other entities are culled by
        // their bounds only.
        if (!box.ExactClipping && !(drawable is BlockReference))
            return base.WorldDraw(drawable, wd);

        using ClipBoundary? clip = Push(wd.Geometry, box);
        if (clip == null) return base.WorldDraw(drawable, wd);
        // The pop in finally keeps the geometry's clip stack balanced even if drawing throws; the
        // using declaration disposes the boundary after that pop.
        try { return base.WorldDraw(drawable, wd); }
        finally { wd.Geometry.PopClipBoundary(); }
    }

    public override void ViewportDraw(Drawable drawable, AcGi.ViewportDraw vd)
    {
        ClipBox? box = BoxFor(drawable, vd.Context);
        if (box == null) { base.ViewportDraw(drawable, vd); return; }
        // Same decisions as WorldDraw, applied to viewport-dependent graphics.
        if (Outside((Entity)drawable, box)) return;
        if (!box.ExactClipping && !(drawable is BlockReference))
        {
            base.ViewportDraw(drawable, vd);
            return;
        }

        using ClipBoundary? clip = Push(vd.Geometry, box);
        if (clip == null) { base.ViewportDraw(drawable, vd); return; }
        try { base.ViewportDraw(drawable, vd); }
        finally { vd.Geometry.PopClipBoundary(); }
    }
}
