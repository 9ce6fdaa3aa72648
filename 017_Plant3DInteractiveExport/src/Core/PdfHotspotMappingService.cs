/*
 * Finds where a drawing entity lands on a plotted PDF page so that the entity can carry a
 * clickable rectangle there. TryCreateCalibration re-validates the layout's plot settings against
 * the PDF device and builds a paper-to-PDF affine through PdfPaperTransform. It stores that affine
 * as three paper/PDF point pairs. TryMapEntity rebuilds the affine from such a calibration, or
 * makes one when none is passed. It then maps a paper-space entity directly, or a model-space
 * entity through each qualifying layout viewport. Failures come back as false with a message, not
 * as exceptions.
 */
using System;
using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace Plant3DInteractiveExport.Core;

public static class PdfHotspotMappingService
{
    /// <summary>
    /// Returns three paper-unit points with their PDF-point images rather than the matrix itself.
    /// The PDF points sit at a quarter and three quarters of the media box, so they fall inside the
    /// page as TryMapEntity checks.
    /// </summary>
    public static bool TryCreateCalibration(AcadApp.Document document, string layoutName,
        string plottedPdfPath, out PdfPlotCalibration? calibration, out string error,
        int pageIndex = 0,
        string plotConfigurationName = null)
    {
        calibration = null; error = "";
        try
        {
            // Import mode opens the file only for reading page data; nothing is written back to it
            // here.
            using var pdf = PdfReader.Open(plottedPdfPath, PdfDocumentOpenMode.Import);
            if (pageIndex < 0 || pageIndex >= pdf.PageCount)
            { error = "The published PDF has no matching sheet page."; return false; }
            var page = pdf.Pages[pageIndex];
            // The transform assumes PDF coordinates start with the media box's lower-left corner
            // at (0,0); a shifted box would offset every mapped point.
            if (Math.Abs(page.MediaBox.X1) > 1e-6 || Math.Abs(page.MediaBox.Y1) > 1e-6)
            { error = "A PDF media box with a displaced origin is unsupported."; return false; }
            using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
            var dictionary = (DBDictionary)transaction.GetObject(document.Database.LayoutDictionaryId, OpenMode.ForRead);
            if (!dictionary.Contains(layoutName))
            { error = "The selected layout is absent from the drawing."; return false; }
            var layout = (Layout)transaction.GetObject(dictionary.GetAt(layoutName), OpenMode.ForRead);
            if (layout.ModelType)
            { error = "Automatic PDF positioning requires a paper layout."; return false; }
            // A detached copy of the layout's settings, so overriding the device below leaves the
            // layout in the drawing unchanged.
            using var settings = new PlotSettings(false);
            settings.CopyFrom(layout);
            var validator = PlotSettingsValidator.Current;
            // Without an explicit configuration the PDF plotter is used, so paper size, margins
            // and origin come from that device.
            validator.SetPlotConfigurationName(settings,
                string.IsNullOrWhiteSpace(plotConfigurationName) ? "DWG To PDF.pc3" : plotConfigurationName,
                null);
            // Media lists must be refreshed after changing the device before a media name can be
            // set for it.
            validator.RefreshLists(settings);
            validator.SetCanonicalMediaName(settings, layout.CanonicalMediaName);
            // Validation fills ValidatedSettings with the size, margins, origin and rotation the
            // plot would really use; MatchEnabled lets the validator match the layout's media
            // against the device's.
            using var info = new PlotInfo { Layout = layout.ObjectId, OverrideSettings = settings };
            using var infoValidator = new PlotInfoValidator
            {
                MediaMatchingPolicy = MatchingPolicy.MatchEnabled
            };
            infoValidator.Validate(info);
            using var validatedSettings = info.ValidatedSettings;
            if (validatedSettings.PlotPaperUnits == PlotPaperUnit.Pixels)
            { error = "Pixel-unit plotting is unsupported for automatic PDF positioning."; return false; }
            Point2 plotMinimum;
            double plotScale;
            // plotMinimum is the paper point that lands at the plot origin, and plotScale
            // multiplies paper units. A Layout plot uses the layout itself at 1:1. The other areas
            // use their lower-left corner and the custom scale ratio, so 1:2 gives 0.5.
            switch (validatedSettings.PlotType)
            {
                case PlotType.Layout:
                    plotMinimum = new Point2(0, 0); plotScale = 1; break;
                case PlotType.Window:
                    plotMinimum = new Point2(validatedSettings.PlotWindowArea.MinPoint.X, validatedSettings.PlotWindowArea.MinPoint.Y);
                    plotScale = validatedSettings.CustomPrintScale.Numerator / validatedSettings.CustomPrintScale.Denominator; break;
                case PlotType.Extents:
                    plotMinimum = new Point2(layout.Extents.MinPoint.X, layout.Extents.MinPoint.Y);
                    plotScale = validatedSettings.CustomPrintScale.Numerator / validatedSettings.CustomPrintScale.Denominator; break;
                case PlotType.Limits:
                    plotMinimum = new Point2(layout.Limits.MinPoint.X, layout.Limits.MinPoint.Y);
                    plotScale = validatedSettings.CustomPrintScale.Numerator / validatedSettings.CustomPrintScale.Denominator; break;
                default:
                    error = $"Plot area {validatedSettings.PlotType} is unsupported for automatic PDF positioning."; return false;
            }
            // Written as !(plotScale > 0) so that NaN and zero are rejected along with negative
            // values; infinity from a zero denominator is caught separately.
            if (!(plotScale > 0) || double.IsInfinity(plotScale) || double.IsNaN(plotScale))
            { error = "The plot scale is invalid."; return false; }
            // Paper figures are taken as millimetres unless the settings say inches, which 25.4
            // converts.
            double mmPerUnit = validatedSettings.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0;
            // An unknown rotation becomes -1, which PdfPaperTransform.TryCreate rejects as not a
            // quarter turn.
            int rotation = validatedSettings.PlotRotation switch
            {
                PlotRotation.Degrees000 => 0,
                PlotRotation.Degrees090 => 90,
                PlotRotation.Degrees180 => 180,
                PlotRotation.Degrees270 => 270,
                _ => -1
            };
            var paperSize = validatedSettings.PlotPaperSize;
            var margins = validatedSettings.PlotPaperMargins;
            var origin = validatedSettings.PlotOrigin;
            // PLOTROTMODE is read from AutoCAD because rotated layouts are only positioned when it
            // equals 2.
            if (!PdfPaperTransform.TryCreate(paperSize.X, paperSize.Y, margins.MinPoint.X,
                margins.MinPoint.Y, margins.MaxPoint.X, margins.MaxPoint.Y,
                new Point2(origin.X, origin.Y), mmPerUnit, rotation,
                Convert.ToInt32(Application.GetSystemVariable("PLOTROTMODE")),
                page.MediaBox.Width, page.MediaBox.Height, out var transform, out error))
                return false;
            // Adds the plot-area shift and scale, so transform now takes layout paper units
            // straight to PDF points.
            transform = PdfPaperTransform.ApplyPlotArea(transform, plotMinimum, plotScale);
            // Inverse solves the 2x2 linear part by Cramer's rule, which turns a PDF point back
            // into paper units.
            double determinant = transform.A * transform.D - transform.B * transform.C;
            Point2 Inverse(Point2 point) => new(
                (transform.D * (point.X - transform.X) - transform.C * (point.Y - transform.Y)) / determinant,
                (-transform.B * (point.X - transform.X) + transform.A * (point.Y - transform.Y)) / determinant);
            // Three non-collinear sample points; for an 842 x 595 page they are (210.5, 148.75),
            // (631.5, 148.75) and (210.5, 446.25).
            var lowerLeft = new Point2(page.MediaBox.Width * 0.25, page.MediaBox.Height * 0.25);
            var lowerRight = new Point2(page.MediaBox.Width * 0.75, page.MediaBox.Height * 0.25);
            var upperLeft = new Point2(page.MediaBox.Width * 0.25, page.MediaBox.Height * 0.75);
            // The paper points come first, then their PDF images in the same order.
            calibration = new PdfPlotCalibration(Inverse(lowerLeft), Inverse(lowerRight), Inverse(upperLeft),
                lowerLeft, lowerRight, upperLeft);
            return true;
        }
        catch (Exception exception) { error = "Automatic PDF positioning failed: " + exception.Message; return false; }
    }

    /// <summary>
    /// Yields one rectangle for each place the entity appears: a single one for an entity in the
    /// layout's paper space, or one per qualifying viewport for model space. sourceBounds, when
    /// given, replaces the entity's own extents and is read in the entity's own space.
    /// </summary>
    public static bool TryMapEntity(AcadApp.Document document, string layoutName,
        string? plottedPdfPath, ObjectId entityId, PdfPlotCalibration calibration,
        out IReadOnlyList<PdfMappedHotspot> hotspots, out string error, Bounds2? sourceBounds = null, int pageIndex = 0,
        string plotConfigurationName = null)
    {
        hotspots = Array.Empty<PdfMappedHotspot>(); error = "";
        // Fails on missing inputs before any file or transaction is opened.
        if (document is null || string.IsNullOrWhiteSpace(layoutName) || string.IsNullOrWhiteSpace(plottedPdfPath) || entityId.IsNull)
        { error = "A drawing, layout, plotted PDF and entity are required."; return false; }
        if (!System.IO.File.Exists(plottedPdfPath))
        { error = "The plotted PDF does not exist."; return false; }
        try
        {
            using var pdf = PdfReader.Open(plottedPdfPath, PdfDocumentOpenMode.Import);
            if (pageIndex < 0 || pageIndex >= pdf.PageCount)
            { error = "The published PDF has no matching sheet page."; return false; }
            var page = pdf.Pages[pageIndex];
            // Page bounds in PDF points, used to reject calibration points and to clip paper-space
            // rectangles.
            var pageBounds = new Bounds2(0, 0, page.Width.Point, page.Height.Point);
            using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
            var dictionary = (DBDictionary)transaction.GetObject(document.Database.LayoutDictionaryId, OpenMode.ForRead);
            if (!dictionary.Contains(layoutName)) { error = "The selected layout is absent from the drawing."; return false; }
            var layout = (Layout)transaction.GetObject(dictionary.GetAt(layoutName), OpenMode.ForRead);
            if (layout.ModelType) { error = "Only paper layouts have a supported mapping."; return false; }
            // A null calibration is built here from the same PDF page and plot device.
            if (calibration is null && !TryCreateCalibration(document, layoutName, plottedPdfPath, out calibration, out error, pageIndex, plotConfigurationName))
            {
                return false;
            }
            var paperToPdf = Affine2.FromThreePointCalibration(calibration.PaperOrigin, calibration.PaperX,
                calibration.PaperY, calibration.RawPdfOrigin, calibration.RawPdfX, calibration.RawPdfY);
            // Caller-supplied calibrations are checked as well; any raw point off the page fails
            // the whole mapping.
            foreach (var point in new[] { calibration.RawPdfOrigin, calibration.RawPdfX, calibration.RawPdfY })
            {
                if (!Inside(point, pageBounds))
                { error = "A raw PDF calibration point lies outside the PDF page."; return false; }
            }
            if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity)
            { error = "The object is not an AutoCAD entity."; return false; }
            // Rejects entities that would not print: invisible ones, or those on layers that are
            // off, frozen or set not to plot.
            if (!entity.Visible ||
                transaction.GetObject(entity.LayerId, OpenMode.ForRead) is LayerTableRecord layer &&
                (layer.IsOff || layer.IsFrozen || !layer.IsPlottable))
            { error = "The entity is hidden or belongs to a non-plotted layer."; return false; }
            Bounds2 bounds;
            // Extents are normalised so min <= max and each side spans at least 1e-6. A line from
            // (10,5) to (30,5) becomes the box (10,5)-(30,5.000001), so flat geometry still yields
            // a rectangle.
            if (sourceBounds.HasValue) bounds = sourceBounds.Value;
            else
            {
                Extents3d extents;
                // GeometricExtents can throw for entities without extents; that is reported as an
                // error, not propagated.
                try { extents = entity.GeometricExtents; }
                catch (Exception exception)
                { error = $"Entity geometric extents are unavailable: {exception.Message}"; return false; }
                double minX = Math.Min(extents.MinPoint.X, extents.MaxPoint.X);
                double minY = Math.Min(extents.MinPoint.Y, extents.MaxPoint.Y);
                bounds = new Bounds2(minX, minY,
                    Math.Max(Math.Max(extents.MinPoint.X, extents.MaxPoint.X), minX + 1e-6),
                    Math.Max(Math.Max(extents.MinPoint.Y, extents.MaxPoint.Y), minY + 1e-6));
            }
            var mapped = new System.Collections.Generic.List<PdfMappedHotspot>();
            // Entities owned by this layout's block are already in paper units, so they map
            // straight through paperToPdf with viewport number 0 and no mapper.
            if (entity.BlockId == layout.BlockTableRecordId)
            {
                if (TryMapPaperBounds(bounds, paperToPdf, pageBounds, out var paperBounds)) mapped.Add(new PdfMappedHotspot(paperBounds, paperToPdf, 0, null));
            }
            else
            {
                var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                // Anything else must sit directly in model space; entities in other blocks or
                // other layouts are refused.
                if (entity.BlockId != table[BlockTableRecord.ModelSpace])
                { error = "Only top-level model-space or selected-layout entities are supported."; return false; }
                foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
                {
                    // Viewport number 1 is the layout's own paper-space view, so only floating
                    // viewports from 2 on are tried. Viewports that are off, non-rectangularly
                    // clipped or in perspective are skipped.
                    if (transaction.GetObject(id, OpenMode.ForRead) is not Viewport viewport || viewport.Number <= 1 || !viewport.On || viewport.NonRectClipOn || viewport.PerspectiveOn) continue;
                    // Only plan views with positive sizes qualify, since the mapping below ignores
                    // depth and divides by ViewHeight.
                    if (!PdfCoordinateMapper.IsPositivePlanView(viewport.ViewDirection.X, viewport.ViewDirection.Y, viewport.ViewDirection.Z) || viewport.ViewHeight <= 0 || viewport.Height <= 0 || viewport.Width <= 0) continue;
                    // A layer frozen in this viewport hides the entity there even though it passed
                    // the global layer check.
                    bool frozen = false;
                    var frozenLayers = viewport.GetFrozenLayers();
                    foreach (ObjectId frozenId in frozenLayers)
                    { if (frozenId == entity.LayerId) { frozen = true; break; } }
                    if (frozen) continue;
                    // Paper units per model unit: a viewport 100 high showing 2000 model units
                    // gives 0.05, that is 1:20.
                    double modelPerSheet = viewport.Height / viewport.ViewHeight;
                    // Read from the last factor: move the view target to the origin, undo the
                    // twist, move the view centre to the origin, scale to paper, then place the
                    // result at the viewport's centre on the sheet.
                    var modelToSheet = Affine2.Translation(viewport.CenterPoint.X, viewport.CenterPoint.Y)
                        .Multiply(Affine2.Scale(modelPerSheet))
                        .Multiply(Affine2.Translation(-viewport.ViewCenter.X, -viewport.ViewCenter.Y))
                        .Multiply(Affine2.Rotation(-viewport.TwistAngle))
                        .Multiply(Affine2.Translation(-viewport.ViewTarget.X, -viewport.ViewTarget.Y));
                    // The viewport's rectangle on the sheet, derived from its centre point and
                    // size.
                    var viewportOnPaper = new Bounds2(viewport.CenterPoint.X - viewport.Width / 2, viewport.CenterPoint.Y - viewport.Height / 2,
                        viewport.CenterPoint.X + viewport.Width / 2, viewport.CenterPoint.Y + viewport.Height / 2);
                    var viewportMapper = new PdfCoordinateMapper(modelToSheet, paperToPdf, viewportOnPaper, pageBounds);
                    // An entity seen in several viewports gets one rectangle for each, and each
                    // keeps its combined model-to-PDF transform and viewport number.
                    if (viewportMapper.TryMapBounds(bounds, out var modelBounds))
                        mapped.Add(new PdfMappedHotspot(modelBounds, paperToPdf.Multiply(modelToSheet), viewport.Number, viewportMapper));
                }
            }
            // An empty result is a failure, so a true return always carries at least one
            // rectangle.
            if (mapped.Count == 0)
            { error = "The entity is not visible in a supported rectangular plan viewport on this PDF page."; return false; }
            hotspots = mapped;
            return true;
        }
        catch (Exception exception) { error = $"PDF hotspot mapping failed: {exception.Message}"; return false; }
    }

    /// <summary>
    /// Maps all four corners because rotation can turn the box; their axis-aligned hull is then
    /// clipped to the page. The !(x2 &gt; x1) form also rejects NaN, so a box off the page or with
    /// no area gives false.
    /// </summary>
    private static bool TryMapPaperBounds(Bounds2 paper, Affine2 transform, Bounds2 page, out Bounds2 result)
    {
        var corners = new[] { transform.Map(new Point2(paper.MinX, paper.MinY)), transform.Map(new Point2(paper.MaxX, paper.MinY)), transform.Map(new Point2(paper.MaxX, paper.MaxY)), transform.Map(new Point2(paper.MinX, paper.MaxY)) };
        double x1 = double.PositiveInfinity, y1 = double.PositiveInfinity, x2 = double.NegativeInfinity, y2 = double.NegativeInfinity;
        foreach (var c in corners) { x1 = Math.Min(x1, c.X); y1 = Math.Min(y1, c.Y); x2 = Math.Max(x2, c.X); y2 = Math.Max(y2, c.Y); }
        x1 = Math.Max(x1, page.MinX); y1 = Math.Max(y1, page.MinY); x2 = Math.Min(x2, page.MaxX); y2 = Math.Min(y2, page.MaxY);
        if (!(x2 > x1) || !(y2 > y1)) { result = default; return false; }
        result = new Bounds2(x1, y1, x2, y2); return true;
    }
    /// <summary>
    /// Points on an edge count as inside.
    /// </summary>
    private static bool Inside(Point2 point, Bounds2 bounds) =>
        point.X >= bounds.MinX && point.Y >= bounds.MinY && point.X <= bounds.MaxX && point.Y <= bounds.MaxY;
}
