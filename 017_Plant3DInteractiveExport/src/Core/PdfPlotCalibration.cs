/*
 * Record grouping three paper points with three raw PDF points.
 */
namespace Plant3DInteractiveExport.Core;

public sealed record PdfPlotCalibration(
    Point2 PaperOrigin,
    Point2 PaperX,
    Point2 PaperY,
    Point2 RawPdfOrigin,
    Point2 RawPdfX,
    Point2 RawPdfY);
