/*
 * Provides 2D geometry for placing model-space items on a PDF page: points, bounds, affine
 * transforms and a mapper that chains a model-to-paper transform with a paper-to-PDF transform.
 * The paper-to-PDF transform can be solved from three calibration points, and the model-to-paper
 * transform from a plan viewport's target, center, heights and twist. TryMapBounds maps a model
 * rectangle to paper, clips it against each viewport side, maps the remaining vertices to PDF
 * space and trims their box to the page.
 */
using System;
using System.Collections.Generic;

namespace Plant3DInteractiveExport.Core;

public readonly struct Point2
{
    public Point2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

public readonly struct Bounds2
{
    public Bounds2(double minX, double minY, double maxX, double maxY)
    {
        // Negated greater-than tests make NaN coordinates fail too; zero or negative width or
        // height throws.
        if (!(maxX > minX) || !(maxY > minY))
            throw new ArgumentException("Bounds must have positive width and height.");
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
}

/// <summary>
/// Linear affine transform: x' = A*x + C*y + X, y' = B*x + D*y + Y.
/// Composition order: outer.Multiply(inner) applies inner first.
/// </summary>
public readonly struct Affine2
{
    public Affine2(double a, double b, double c, double d, double x, double y)
    {
        A = a;
        B = b;
        C = c;
        D = d;
        X = x;
        Y = y;
    }

    public double A { get; }
    public double B { get; }
    public double C { get; }
    public double D { get; }
    public double X { get; }
    public double Y { get; }

    /// <summary>
    /// Example: A=2, D=3, B=C=0 with offsets X=1 and Y=-1 maps point (4,5) to (9,14).
    /// </summary>
    public Point2 Map(Point2 point) => new(
        A * point.X + C * point.Y + X,
        B * point.X + D * point.Y + Y);

    /// <summary>
    /// The linear part is the 2x2 matrix product of this and inner, and the offset is inner's
    /// offset mapped through this transform.
    /// </summary>
    public Affine2 Multiply(Affine2 inner) => new(
        A * inner.A + C * inner.B,
        B * inner.A + D * inner.B,
        A * inner.C + C * inner.D,
        B * inner.C + D * inner.D,
        A * inner.X + C * inner.Y + X,
        B * inner.X + D * inner.Y + Y);

    public static Affine2 Translation(double x, double y) => new(1, 0, 0, 1, x, y);
    public static Affine2 Scale(double value) => new(value, 0, 0, value, 0, 0);
    /// <summary>
    /// Positive angles turn counter-clockwise in a y-up system: Rotation(pi/2) maps (1,0) to (0,1).
    /// </summary>
    public static Affine2 Rotation(double radians) => new(
        Math.Cos(radians), Math.Sin(radians), -Math.Sin(radians), Math.Cos(radians), 0, 0);

    /// <summary>
    /// Solves a general affine transform from three source points and their
    /// PDF images. This is used with measured PDF calibration geometry; it
    /// deliberately allows independent scale and skew on both axes.
    /// </summary>
    public static Affine2 FromThreePointCalibration(
        Point2 sourceOrigin,
        Point2 sourceX,
        Point2 sourceY,
        Point2 pdfOrigin,
        Point2 pdfX,
        Point2 pdfY)
    {
        // Differences from the origin give the two source edge vectors; their cross product is the
        // determinant of the 2x2 system.
        var sourceXDx = sourceX.X - sourceOrigin.X;
        var sourceXDy = sourceX.Y - sourceOrigin.Y;
        var sourceYDx = sourceY.X - sourceOrigin.X;
        var sourceYDy = sourceY.Y - sourceOrigin.Y;
        var determinant = sourceXDx * sourceYDy - sourceYDx * sourceXDy;
        // A determinant near zero, NaN or infinite means the three source points do not span the
        // plane, so no unique transform exists.
        if (Math.Abs(determinant) < 1e-12 ||
            double.IsNaN(determinant) ||
            double.IsInfinity(determinant))
        {
            throw new ArgumentException("Calibration source points must be non-collinear.");
        }

        var pdfXDx = pdfX.X - pdfOrigin.X;
        var pdfXDy = pdfX.Y - pdfOrigin.Y;
        var pdfYDx = pdfY.X - pdfOrigin.X;
        var pdfYDy = pdfY.Y - pdfOrigin.Y;

        // Cramer's rule makes the source edge vectors map onto the PDF edge vectors; source edges
        // (1,0) and (0,1) with PDF edges (2,0) and (0,2) give a=d=2 and b=c=0.
        var a = (pdfXDx * sourceYDy - pdfYDx * sourceXDy) / determinant;
        var c = (pdfYDx * sourceXDx - pdfXDx * sourceYDx) / determinant;
        var b = (pdfXDy * sourceYDy - pdfYDy * sourceXDy) / determinant;
        var d = (pdfYDy * sourceXDx - pdfXDy * sourceYDx) / determinant;
        // The offset is chosen so the source origin lands exactly on the PDF origin.
        var x = pdfOrigin.X - a * sourceOrigin.X - c * sourceOrigin.Y;
        var y = pdfOrigin.Y - b * sourceOrigin.X - d * sourceOrigin.Y;
        return new Affine2(a, b, c, d, x, y);
    }
}

/// <summary>
/// Maps model coordinates seen through one viewport to PDF page coordinates.
/// </summary>
public sealed class PdfCoordinateMapper
{
    public PdfCoordinateMapper(
        Affine2 modelToPaper,
        Affine2 paperToPdf,
        Bounds2 viewportOnPaper,
        Bounds2 pdfPage)
    {
        ModelToPaper = modelToPaper;
        PaperToPdf = paperToPdf;
        ViewportOnPaper = viewportOnPaper;
        PdfPage = pdfPage;
    }

    public Affine2 ModelToPaper { get; }
    public Affine2 PaperToPdf { get; }
    public Bounds2 ViewportOnPaper { get; }
    public Bounds2 PdfPage { get; }

    /// <summary>
    /// Applies the model-to-paper transform first, then paper-to-PDF.
    /// </summary>
    public Point2 MapModelPoint(Point2 modelPoint) => PaperToPdf.Map(ModelToPaper.Map(modelPoint));

    public static bool IsPositivePlanView(double x, double y, double z)
    {
        // Any non-finite component, or z at or below zero, gives false before the ratio test.
        if (double.IsNaN(x) || double.IsInfinity(x) ||
            double.IsNaN(y) || double.IsInfinity(y) ||
            double.IsNaN(z) || double.IsInfinity(z) ||
            z <= 0)
        {
            return false;
        }

        // A tolerance covers persisted float rounding, while still rejecting
        // tilted/perspective views whose transform needs more than a 2D matrix.
        return Math.Abs(x / z) <= 1e-8 && Math.Abs(y / z) <= 1e-8;
    }

    /// <summary>
    /// Builds the model-to-paper transform of a plan viewport: view target to
    /// origin, twist, uniform scale, then the viewport center on paper.
    /// </summary>
    public static Affine2 CreatePlanarViewportTransform(
        Point2 viewTarget,
        Point2 viewportCenterOnPaper,
        double modelViewHeight,
        double paperViewportHeight,
        double twistRadians)
    {
        // Negated tests also reject NaN heights. Example with no twist: target (10,10), paper
        // center (5,5), model height 100 and paper height 10 map model (20,10) to paper (6,5).
        if (!(modelViewHeight > 0) || !(paperViewportHeight > 0) ||
            double.IsInfinity(modelViewHeight) || double.IsInfinity(paperViewportHeight) ||
            double.IsNaN(twistRadians) || double.IsInfinity(twistRadians))
        {
            throw new ArgumentOutOfRangeException(
                nameof(modelViewHeight),
                "Viewport heights must be finite and positive; twist must be finite.");
        }

        // AutoCAD rotates the viewport window clockwise by VIEWTWIST. Applying
        // the negative angle here rotates the remapped model points clockwise.
        return Affine2.Translation(viewportCenterOnPaper.X, viewportCenterOnPaper.Y)
            .Multiply(Affine2.Scale(paperViewportHeight / modelViewHeight))
            .Multiply(Affine2.Rotation(-twistRadians))
            .Multiply(Affine2.Translation(-viewTarget.X, -viewTarget.Y));
    }

    /// <summary>
    /// Maps model bounds into PDF space and clips to both the paper
    /// viewport and the page.
    /// </summary>
    public bool TryMapBounds(Bounds2 modelBounds, out Bounds2 pdfBounds)
    {
        // The corners run around the rectangle in order, so they form a closed polygon that stays
        // valid under rotation or skew; clipping happens in paper space, where the viewport is
        // axis-aligned.
        var corners = new[]
        {
            ModelToPaper.Map(new Point2(modelBounds.MinX, modelBounds.MinY)),
            ModelToPaper.Map(new Point2(modelBounds.MaxX, modelBounds.MinY)),
            ModelToPaper.Map(new Point2(modelBounds.MaxX, modelBounds.MaxY)),
            ModelToPaper.Map(new Point2(modelBounds.MinX, modelBounds.MaxY)),
        };

        var clipped = new List<Point2>(corners);
        // One Sutherland-Hodgman pass: each edge from previous to current adds the crossing point
        // when it enters or leaves the half-plane, then the current vertex if it is inside.
        static List<Point2> ClipToBoundary(
            List<Point2> polygon,
            Func<Point2, bool> inside,
            Func<Point2, Point2, Point2> intersection)
        {
            var output = new List<Point2>();
            if (polygon.Count == 0)
                return output;

            // Starting from the last vertex makes the closing edge back to the first vertex part
            // of the pass.
            var previous = polygon[polygon.Count - 1];
            var previousInside = inside(previous);
            foreach (var current in polygon)
            {
                var currentInside = inside(current);
                if (currentInside != previousInside)
                    output.Add(intersection(previous, current));
                if (currentInside)
                    output.Add(current);
                previous = current;
                previousInside = currentInside;
            }
            return output;
        }

        // Four passes, one per viewport side; an empty result means the rectangle lies wholly
        // outside the viewport.
        clipped = ClipToBoundary(clipped, p => p.X >= ViewportOnPaper.MinX,
            (a, b) => IntersectX(a, b, ViewportOnPaper.MinX));
        clipped = ClipToBoundary(clipped, p => p.X <= ViewportOnPaper.MaxX,
            (a, b) => IntersectX(a, b, ViewportOnPaper.MaxX));
        clipped = ClipToBoundary(clipped, p => p.Y >= ViewportOnPaper.MinY,
            (a, b) => IntersectY(a, b, ViewportOnPaper.MinY));
        clipped = ClipToBoundary(clipped, p => p.Y <= ViewportOnPaper.MaxY,
            (a, b) => IntersectY(a, b, ViewportOnPaper.MaxY));
        if (clipped.Count == 0)
        {
            pdfBounds = default;
            return false;
        }

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        // The clipped vertices are mapped to PDF space and their axis-aligned extent is taken;
        // under a rotated paper-to-PDF transform this box can exceed the clipped shape.
        foreach (var point in clipped)
        {
            var pdf = PaperToPdf.Map(point);
            minX = Math.Min(minX, pdf.X);
            minY = Math.Min(minY, pdf.Y);
            maxX = Math.Max(maxX, pdf.X);
            maxY = Math.Max(maxY, pdf.Y);
        }

        // The box is then narrowed to the page; if no positive-size area remains, including a
        // degenerate line, the method reports no bounds.
        minX = Math.Max(minX, PdfPage.MinX);
        minY = Math.Max(minY, PdfPage.MinY);
        maxX = Math.Min(maxX, PdfPage.MaxX);
        maxY = Math.Min(maxY, PdfPage.MaxY);
        if (!(maxX > minX) || !(maxY > minY))
        {
            pdfBounds = default;
            return false;
        }

        pdfBounds = new Bounds2(minX, minY, maxX, maxY);
        return true;
    }

    private static Point2 IntersectX(Point2 a, Point2 b, double x)
    {
        // Called only for edges crossing the line, so b.X differs from a.X; a=(0,0), b=(4,2) and
        // x=1 give fraction 0.25 and point (1,0.5).
        var fraction = (x - a.X) / (b.X - a.X);
        return new Point2(x, a.Y + fraction * (b.Y - a.Y));
    }

    private static Point2 IntersectY(Point2 a, Point2 b, double y)
    {
        // Mirrors IntersectX with the roles of x and y swapped.
        var fraction = (y - a.Y) / (b.Y - a.Y);
        return new Point2(a.X + fraction * (b.X - a.X), y);
    }
}
