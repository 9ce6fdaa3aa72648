// Stand-in for the CAD host's API: plot settings enums and PlotSettingsValidator. The stand-in's only
// plot device is the PDF plotter ("DWG To PDF.pc3"), with the ISO A sheets (full bleed: no margins).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Plot enums and a validator that writes device and media straight into PlotSettings; only the
    /// PDF device lists media, and picking one also sets paper size and zero margins.
    /// </summary>
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public sealed class PlotSettingsValidator
    {
        public const string PdfDevice = "DWG To PDF.pc3";
        /// <summary>The PDF device's media: canonical name and sheet size in millimetres (landscape).</summary>
        internal static readonly IReadOnlyDictionary<string, Point2d> PdfMedia = new Dictionary<string, Point2d>(StringComparer.OrdinalIgnoreCase)
        {
            ["ISO_full_bleed_A4_(297.00_x_210.00_MM)"] = new Point2d(297, 210),
            ["ISO_full_bleed_A3_(420.00_x_297.00_MM)"] = new Point2d(420, 297),
            ["ISO_full_bleed_A2_(594.00_x_420.00_MM)"] = new Point2d(594, 420),
            ["ISO_full_bleed_A1_(841.00_x_594.00_MM)"] = new Point2d(841, 594),
            ["ISO_full_bleed_A0_(1189.00_x_841.00_MM)"] = new Point2d(1189, 841),
        };

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>
        /// Stores any device name unchecked, whereas AutoCAD rejects a device that is not
        /// installed.
        /// </summary>
        public void SetPlotConfigurationName(PlotSettings settings, string plotDeviceName, string? mediaName)
        {
            settings.PlotConfigurationName = plotDeviceName;
            if (!string.IsNullOrEmpty(mediaName)) SetCanonicalMediaName(settings, mediaName!);
        }

        /// <summary>
        /// Does nothing here; AutoCAD rereads the device and media lists.
        /// </summary>
        public void RefreshLists(PlotSettings settings) { }

        public StringCollection GetCanonicalMediaNameList(PlotSettings settings)
        {
            var list = new StringCollection();
            if (IsPdfDevice(settings.PlotConfigurationName)) foreach (var name in PdfMedia.Keys) list.Add(name);
            return list;
        }

        public void SetCanonicalMediaName(PlotSettings settings, string mediaName)
        {
            if (!IsPdfDevice(settings.PlotConfigurationName) || !PdfMedia.TryGetValue(mediaName ?? "", out var size))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Media '" + mediaName + "' is not offered by " + settings.PlotConfigurationName + ".");
            settings.CanonicalMediaName = mediaName!;
            settings.PlotPaperSize = size;
            settings.PlotPaperMargins = new Extents2d(0, 0, 0, 0);
        }

        public void SetPlotType(PlotSettings settings, PlotType plotType) => settings.PlotType = plotType;
        public void SetPlotRotation(PlotSettings settings, PlotRotation rotation) => settings.PlotRotation = rotation;

        internal static bool IsPdfDevice(string name) => string.Equals(name, PdfDevice, StringComparison.OrdinalIgnoreCase);
    }
}
