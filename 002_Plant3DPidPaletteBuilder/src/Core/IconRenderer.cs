/*
 * Turns a P&ID symbol into a pair of icon bitmaps, one drawn in black and one in white, from point
 * lists in drawing coordinates. Line symbols use a fixed arrow shape. Other symbols are read from
 * the named block in the active project's symbol-and-style drawing, walking nested block
 * references and converting curves, solids and the bounding boxes of other entities into point
 * lists. Those lists are passed to RenderPaths once per colour, and SavePng writes a resulting
 * bitmap to disk.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DPidPaletteBuilder.Models;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Plant3DPidPaletteBuilder.Core;

public sealed partial class IconRenderer
{
    public double MarginFraction { get; set; } = 0.14;
    public double LineWeight { get; set; } = 1.65;

    public (BitmapSource Native, BitmapSource Dimmed) Render(PidSymbol symbol, int size)
    {
        if (string.Equals(symbol.Kind, "Line", StringComparison.OrdinalIgnoreCase))
        {
            // A horizontal segment from x=-1 to x=1 plus an open chevron whose tip sits at x=0.7,
            // drawn as a process line with a flow arrow.
            var process = new List<List<Point3d>>
            {
                new() { new(-1, 0, 0), new(1, 0, 0) },
                new() { new(.35, .28, 0), new(.7, 0, 0), new(.35, -.28, 0) },
            };
            return (RenderPaths(process, size, Colors.Black), RenderPaths(process, size, Colors.White));
        }

        // A missing current project and a project without a "PnId" part both end in the same
        // exception.
        var project = PlantApplication.CurrentProject?.ProjectParts["PnId"]
            ?? throw new InvalidOperationException("No active P&ID project.");
        var db = project.SymbolAndStyleDwg
            ?? throw new InvalidOperationException("Plant 3D could not load projSymbolStyle.dwg.");
        // The transaction is only used here to open the block table, records and entities for
        // reading.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (!table.Has(symbol.BlockName))
            throw new InvalidOperationException($"Block '{symbol.BlockName}' was not found.");
        var paths = new List<List<Point3d>>();
        // Starting from the identity transform keeps the top block's own coordinates, and each
        // nested reference adds its transform on the way down.
        CollectBlockPaths(tr, table[symbol.BlockName], Matrix3d.Identity, paths, new(), 0);
        tr.Commit();
        // A block whose paths all have fewer than two points would draw nothing, so it is rejected
        // like an empty one.
        if (paths.Count == 0 || paths.All(p => p.Count < 2))
            throw new InvalidOperationException("The block contains no renderable 2D geometry.");
        return (RenderPaths(paths, size, Colors.Black), RenderPaths(paths, size, Colors.White));
    }

    private static void CollectBlockPaths(
        Transaction tr,
        ObjectId blockId,
        Matrix3d transform,
        List<List<Point3d>> output,
        HashSet<ObjectId> visited,
        int depth)
    {
        // Nesting deeper than 12 stops the walk, and the visited set stops a block that reaches
        // itself through its children. Because the finally block removes the id again, only the
        // current chain is blocked, so one block referenced by two siblings is drawn twice.
        if (depth > 12 || !visited.Add(blockId)) return;
        try
        {
            var rec = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);

            foreach (ObjectId id in rec)
            {
                // Passing false for openErased skips erased objects, and invisible entities are
                // left out of the icon.
                if (tr.GetObject(id, OpenMode.ForRead, false) is not Entity entity || !entity.Visible)
                    continue;
                if (entity is BlockReference br)
                {
                    // The child's points are mapped into the top block's space through
                    // SymbolBlockTransform.ChildToWorld, from the current transform and the
                    // reference's BlockTransform.
                    CollectBlockPaths(tr, br.BlockTableRecord, SymbolBlockTransform.ChildToWorld(transform, br.BlockTransform), output, visited, depth + 1);
                    continue;
                }
                if (entity is Curve curve)
                {
                    var pts = SampleCurve(curve, transform);
                    if (pts.Count >= 2) output.Add(pts);
                    continue;
                }
                if (entity is Solid solid)
                {
                    // The four corner points are closed by repeating the first, so a solid is
                    // drawn as an outline.
                    output.Add(new() { solid.GetPointAt(0).TransformBy(transform), solid.GetPointAt(1).TransformBy(transform), solid.GetPointAt(2).TransformBy(transform), solid.GetPointAt(3).TransformBy(transform), solid.GetPointAt(0).TransformBy(transform) });
                    continue;
                }
                // Hatch, images and text lack deterministic line-icon
                // primitives. Bounds indicate the object but never draw
                // diagonals across process lines or cross an entire symbol.
                try
                {
                    // GeometricExtents can throw for entities without extents, and the empty catch
                    // drops such an entity.
                    var ext = entity.GeometricExtents;
                    var a = ext.MinPoint.TransformBy(transform);
                    var b = ext.MaxPoint.TransformBy(transform);
                    // A box whose corners coincide within tolerance is skipped.
                    if (a.DistanceTo(b) > Tolerance.Global.EqualPoint)
                        output.Add(new() { a, new(b.X, a.Y, a.Z), b, new(a.X, b.Y, a.Z), a });
                }
                catch
                {
                }
            }
        }
        finally { visited.Remove(blockId); }
    }

    private static List<Point3d> SampleCurve(Curve curve, Matrix3d transform)
    {
        var pts = new List<Point3d>();
        try
        {
            double a = curve.StartParam, b = curve.EndParam;
            // Step counts: a Line takes 1 step (its two ends), a polyline takes 8 per vertex (3
            // vertices give 24 steps and 25 points), arcs, circles and ellipses take 64, and other
            // curves take 48.
            int steps = curve is Line ? 1 : curve is Polyline pl ? Math.Max(1, pl.NumberOfVertices * 8) : curve is Arc or Circle or Ellipse ? 64 : 48;
            // Non-finite parameters return an empty list, which the caller drops.
            if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b)) return pts;
            for (int i = 0; i <= steps; i++)
            {
                // Parameters are spaced evenly from StartParam to EndParam inclusive, so the last
                // point is the curve's end.
                double param = a + (b - a) * i / steps;
                pts.Add(curve.GetPointAtParameter(param).TransformBy(transform));
            }
        }
        catch
        {
            // If sampling throws, the start and end points are appended instead. If those fail
            // too, the list is returned as it is and may be too short for the caller to keep.
            try { pts.Add(curve.StartPoint.TransformBy(transform)); pts.Add(curve.EndPoint.TransformBy(transform)); }
            catch
            {
            }
        }
        return pts;
    }

    /// <summary>
    /// Scales model units and negates Y, because bitmap Y grows downward, then shifts by the
    /// offsets.
    /// </summary>
    private static Point Map(Point3d p, double scale, double offsetX, double offsetY) => new(p.X * scale + offsetX, -p.Y * scale + offsetY);
    public static void SavePng(BitmapSource source, string path)
    {
        // Creates the target folder first, and File.Create overwrites any existing file at that
        // path.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var stream = File.Create(path);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(stream);
    }
}
