/*
 * Builds the affine that takes plot paper units to raw PDF points, from a plotter's paper size,
 * margins, origin and quarter-turn rotation. It first checks that these inputs agree with the PDF
 * page size. ApplyPlotArea then prepends the plot area's offset and scale so that the result
 * accepts layout coordinates.
 */
using System;

namespace Plant3DInteractiveExport.Core;

public static class PdfPaperTransform
{
    /// <summary>
    /// Subtracts plotMinimum first, then scales, then applies paperToPdf. With minimum (100,50) and
    /// scale 0.5, the point (300,150) becomes (100,50) before the paper transform.
    /// </summary>
    public static Affine2 ApplyPlotArea(Affine2 paperToPdf, Point2 plotMinimum,
        double plotScale)
    {
        return paperToPdf
            .Multiply(Affine2.Scale(plotScale))
            .Multiply(Affine2.Translation(-plotMinimum.X, -plotMinimum.Y));
    }

    public static bool TryCreate(double paperWidthMm, double paperHeightMm,
        double leftMarginMm, double bottomMarginMm, double rightMarginMm, double topMarginMm,
        Point2 plotOriginMm, double millimetresPerPaperUnit, int rotationDegrees,
        int plotRotationMode, double rawPdfWidth, double rawPdfHeight,
        out Affine2 transform, out string error)
    {
        transform = default; error = "";
        // Every geometric input must be finite before any arithmetic is done.
        foreach (var value in new[] { paperWidthMm, paperHeightMm, leftMarginMm,
            bottomMarginMm, rightMarginMm, topMarginMm, plotOriginMm.X, plotOriginMm.Y,
            millimetresPerPaperUnit, rawPdfWidth, rawPdfHeight })
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            { error = "Plot geometry contains a non-finite value."; return false; }
        }
        // Margins must be non-negative and must leave a printable area of positive width and
        // height.
        if (paperWidthMm <= 0 || paperHeightMm <= 0 || millimetresPerPaperUnit <= 0 ||
            rawPdfWidth <= 0 || rawPdfHeight <= 0 ||
            leftMarginMm < 0 || bottomMarginMm < 0 || rightMarginMm < 0 || topMarginMm < 0 ||
            leftMarginMm + rightMarginMm >= paperWidthMm ||
            bottomMarginMm + topMarginMm >= paperHeightMm)
        { error = "Plot paper size or margins are invalid."; return false; }
        if (rotationDegrees is not (0 or 90 or 180 or 270))
        { error = "Only quarter-turn plot rotations are supported."; return false; }
        // Any rotation other than 0 needs PLOTROTMODE 2; rotation 0 is accepted in every mode.
        if (plotRotationMode != 2 && rotationDegrees != 0)
        { error = "Rotated layouts require PLOTROTMODE=2 for automatic PDF positioning."; return false; }
        // 72 points per inch divided by 25.4 millimetres per inch.
        const double PointsPerMillimetre = 2.834645669291339;
        // The page must match the paper within one point; A3 at 420 x 297 mm should be about
        // 1190.55 x 841.89 points.
        if (Math.Abs(rawPdfWidth - paperWidthMm * PointsPerMillimetre) > 1.0 ||
            Math.Abs(rawPdfHeight - paperHeightMm * PointsPerMillimetre) > 1.0)
        { error = "The PDF page dimensions do not match the configured plot medium."; return false; }
        var drawingRotation = rotationDegrees switch
        {
            90 => new Affine2(0, -1, 1, 0, 0, 0),
            180 => new Affine2(-1, 0, 0, -1, 0, 0),
            270 => new Affine2(0, 1, -1, 0, 0, 0),
            _ => Affine2.Scale(1)
        };
        // drawingLeft and drawingBottom pick the printable-area corner where the rotated drawing's
        // origin lands. That is lower-left for 0, upper-left for 90, upper-right for 180 and
        // lower-right for 270.
        double drawingLeft = rotationDegrees switch
        {
            90 => leftMarginMm,
            180 => paperWidthMm - rightMarginMm,
            270 => paperWidthMm - rightMarginMm,
            _ => leftMarginMm
        };
        double drawingBottom = rotationDegrees switch
        {
            90 => paperHeightMm - topMarginMm,
            180 => paperHeightMm - topMarginMm,
            270 => bottomMarginMm,
            _ => bottomMarginMm
        };
        // Read from the last factor: add the plot origin, rotate, move to the chosen printable
        // corner, then convert millimetres to points.
        var mmToRawPdf = Affine2.Scale(PointsPerMillimetre)
            .Multiply(Affine2.Translation(drawingLeft, drawingBottom))
            .Multiply(drawingRotation)
            .Multiply(Affine2.Translation(plotOriginMm.X, plotOriginMm.Y));
        // Inch settings arrive with 25.4 here, so input units become millimetres before the rest
        // of the chain.
        var uiToMm = Affine2.Scale(millimetresPerPaperUnit);
        transform = mmToRawPdf.Multiply(uiToMm);
        return true;
    }
}
