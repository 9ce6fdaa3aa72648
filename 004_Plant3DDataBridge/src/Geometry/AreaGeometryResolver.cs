using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnIDObjects;
using System;
using System.Collections.Generic;

namespace Plant3DDataBridge.Geometry;

/// <summary>
/// Utility for resolving room/zone polygon boundaries in AutoCAD drawings.
///
/// A "room" in Plant 3D is typically a block reference
/// (Autodesk.ProcessPower.PnIDObjects.Asset) whose underlying block
/// contains a closed polyline defining the floor boundary.
///
/// All methods accept a live Transaction so callers control transaction lifetime.
/// Open nested transactions are not needed — everything is read-only.
/// </summary>
public static class AreaGeometryResolver
{
    /// <summary>
    /// Caps recursion through nested block references, so deeper geometry is ignored and cyclic
    /// references cannot recurse without end.
    /// </summary>
    private const int MaxBlockNestingDepth = 4;

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Extracts the closed-polygon outline of an entity, in world-coord XY:
    ///   • Polyline closed → its vertex array
    ///   • Polyline2d closed → its vertex array
    ///   • Polyline3d closed → its vertex array, projected to XY
    ///   • Asset wrapping a block reference → recurse into the block definition
    ///   • BlockReference → recurse into the block definition
    ///
    /// Returns null when the entity is not a closed polygonal shape.
    /// </summary>
    public static List<Point2d>? ExtractPolygonXY(ObjectId id, Transaction tr)
    {
        // Any failure while opening or walking the geometry is reported as no polygon instead of
        // an exception.
        try
        {
            Entity? entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity == null)
            {
                return null;
            }

            return ExtractPolygonXY(
                entity,
                tr,
                Matrix3d.Identity,
                0);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// toWcs accumulates the block transforms down the nesting chain, so vertices come out in world
    /// coordinates.
    /// </summary>
    private static List<Point2d>? ExtractPolygonXY(
        Entity entity,
        Transaction tr,
        Matrix3d toWcs,
        int depth)
    {
        switch (entity)
        {
            case Polyline polyline:
            {
                if (!polyline.Closed)
                {
                    return null;
                }

                // Bulges are ignored, so arc segments are reduced to the chord between their
                // vertices.
                var outCoords = new List<Point2d>(polyline.NumberOfVertices);

                for (int i = 0; i < polyline.NumberOfVertices; i++)
                {
                    outCoords.Add(TransformXY(polyline.GetPoint2dAt(i), toWcs));
                }

                // Fewer than three vertices cannot enclose an area.
                return outCoords.Count >= 3
                    ? outCoords
                    : null;
            }

            case Polyline2d polyline2d:
            {
                if (!polyline2d.Closed)
                {
                    return null;
                }

                var outCoords = new List<Point2d>();

                // Non-simple vertices such as spline-fit or control points are skipped by the type
                // test below.
                foreach (ObjectId vid in polyline2d)
                {
                    if (tr.GetObject(
                            vid,
                            OpenMode.ForRead)
                        is not Vertex2d v)
                    {
                        continue;
                    }

                    outCoords.Add(
                        TransformXY(
                            new Point2d(
                                v.Position.X,
                                v.Position.Y),
                            toWcs));
                }

                return outCoords.Count >= 3
                    ? outCoords
                    : null;
            }

            case Polyline3d polyline3d:
            {
                if (!polyline3d.Closed)
                {
                    return null;
                }

                var outCoords = new List<Point2d>();

                foreach (ObjectId vid in polyline3d)
                {
                    if (tr.GetObject(
                            vid,
                            OpenMode.ForRead)
                        is not PolylineVertex3d v)
                    {
                        continue;
                    }

                    // Z is dropped before transforming, so a 3D polyline is flattened to its plan
                    // outline.
                    outCoords.Add(
                        TransformXY(
                            new Point2d(
                                v.Position.X,
                                v.Position.Y),
                            toWcs));
                }

                return outCoords.Count >= 3
                    ? outCoords
                    : null;
            }

            // Process Power asset wrapping a block reference (the
            // common Plant 3D room / equipment case).
            case Asset asset when depth < MaxBlockNestingDepth:
            {
                // Composed as outer times inner, so block-local points map through the reference
                // and then through its parents.
                return ExtractPolygonFromBlockDefinition(
                    asset.BlockTableRecord,
                    tr,
                    toWcs * asset.BlockTransform,
                    depth);
            }

            case BlockReference blockReference when depth < MaxBlockNestingDepth:
            {
                return ExtractPolygonFromBlockDefinition(
                    blockReference.BlockTableRecord,
                    tr,
                    toWcs * blockReference.BlockTransform,
                    depth);
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Picks the largest-area closed outline in the block, so small inner shapes like labels or
    /// fixtures do not win over the room boundary.
    /// </summary>
    private static List<Point2d>? ExtractPolygonFromBlockDefinition(
        ObjectId blockTableRecordId,
        Transaction tr,
        Matrix3d blockToWcs,
        int depth)
    {
        if (tr.GetObject(
                blockTableRecordId,
                OpenMode.ForRead)
            is not BlockTableRecord btr)
        {
            return null;
        }

        List<Point2d>? largestPolygon = null;
        double largestArea = -1.0;

        foreach (ObjectId subId in btr)
        {
            if (tr.GetObject(
                    subId,
                    OpenMode.ForRead)
                is not Entity subEntity)
            {
                continue;
            }

            List<Point2d>? polygon =
                ExtractPolygonXY(
                    subEntity,
                    tr,
                    blockToWcs,
                    depth + 1);

            if (polygon == null || polygon.Count < 3)
            {
                continue;
            }

            double area = PolygonAreaXY(polygon);

            // A strict comparison keeps the first polygon when areas tie.
            if (area <= largestArea)
            {
                continue;
            }

            largestArea = area;
            largestPolygon = polygon;
        }

        return largestPolygon;
    }

    private static Point2d TransformXY(
        Point2d p,
        Matrix3d m)
    {
        Point3d transformed =
            new Point3d(p.X, p.Y, 0.0)
            .TransformBy(m);

        return new Point2d(
            transformed.X,
            transformed.Y);
    }

    /// <summary>
    /// Returns true when <paramref name="point"/> falls inside
    /// <paramref name="polygon"/>.
    /// Uses the ray-casting / odd-even rule.
    /// </summary>
    public static bool IsPointInPolygon(Point2d point, IReadOnlyList<Point2d> polygon)
    {
        // An empty polygon gives false. Points exactly on an edge may land on either side.
        bool inside = false;
        int n = polygon.Count;
        int j = n - 1;

        for (int i = 0; i < n; i++)
        {
            Point2d pi = polygon[i];
            Point2d pj = polygon[j];

            // The straddle test makes pj.Y differ from pi.Y, so the division cannot be by zero and
            // horizontal edges are skipped.
            if (((pi.Y > point.Y) != (pj.Y > point.Y)) &&
                (point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
            {
                inside = !inside;
            }

            j = i;
        }

        return inside;
    }

    /// <summary>Area of a simple polygon (shoelace formula). Always positive.</summary>
    public static double PolygonAreaXY(IReadOnlyList<Point2d> polygon)
    {
        // Example: the unit square (0,0),(1,0),(1,1),(0,1) sums to 2, so the area is 1. Winding
        // direction only changes the sign, which is removed below.
        double area = 0.0;
        int n = polygon.Count;

        for (int i = 0; i < n; i++)
        {
            Point2d p1 = polygon[i];
            Point2d p2 = polygon[(i + 1) % n];
            area += p1.X * p2.Y - p2.X * p1.Y;
        }

        return Math.Abs(area) / 2.0;
    }

    /// <summary>
    /// Retrieves a representative reference point for an entity.
    ///
    /// Strategy:
    ///   • Assets and block references use their insertion position.
    ///   • Curves use the point at their middle parameter.
    ///   • Everything else uses the geometric-extents midpoint.
    /// </summary>
    public static Point2d? GetReferencePoint(ObjectId id, Transaction tr)
    {
        try
        {
            Entity? entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity == null) return null;

            // An asset is tested before BlockReference so it is resolved by its own Position.
            if (entity is Asset asset)
            {
                return new Point2d(
                    asset.Position.X,
                    asset.Position.Y);
            }

            if (entity is BlockReference blockReference)
            {
                return new Point2d(
                    blockReference.Position.X,
                    blockReference.Position.Y);
            }

            // Curve-based entities (polylines, lines, arcs, etc.)
            if (entity is Curve curve)
            {
                try
                {
                    // Example: a line with parameters 0 to 10 uses parameter 5, which is its
                    // midpoint.
                    double mid = (curve.StartParam + curve.EndParam) / 2.0;
                    Point3d point = curve.GetPointAtParameter(mid);

                    return new Point2d(point.X, point.Y);
                }
                catch
                {
                    // Some curves may throw for exotic subclasses.
                }
            }

            // Also the fallback when curve evaluation throws; it can throw too for entities
            // without extents, which ends in null below.
            Extents3d extents = entity.GeometricExtents;
            Point3d center = new Point3d(
                (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);

            return new Point2d(center.X, center.Y);
        }
        catch
        {
            return null;
        }
    }
}
