/*
 * One mapped PDF rectangle for an entity, with its viewport and transforms.
 */
namespace Plant3DInteractiveExport.Core;

public sealed record PdfMappedHotspot(
    Bounds2 Bounds,
    Affine2 ModelToPdf,
    int ViewportNumber,
    PdfCoordinateMapper? Mapper);
