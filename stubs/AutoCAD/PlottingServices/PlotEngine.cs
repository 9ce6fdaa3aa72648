// Stand-in for the CAD host's API: the plot engine (PlotFactory, PlotEngine, PlotInfo, PlotInfoValidator).
// The host's plotter is a program of the host; the stand-in engine writes the PDF it is asked for: one
// plain page per plotted sheet at the validated paper size, bookmarked with the layout name.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1, BackgroundPlotting = 2 }
    public enum MatchingPolicy { MatchDisabled = 1, MatchEnabled = 2, MatchEnabledCustom = 3, MatchEnabledTmpCustom = 4 }

    public class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings? OverrideSettings { get; set; }
        public PlotSettings? ValidatedSettings { get; internal set; }
        public bool IsValidated => ValidatedSettings != null;
        public void Dispose() { }
    }

    public class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; } = MatchingPolicy.MatchDisabled;

        /// <summary>Resolves the settings that will plot: the override, else the layout's own, with the device's paper.</summary>
        public void Validate(PlotInfo info)
        {
            var layout = info.Layout.Target as Layout ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The plot info names no layout.");
            var source = info.OverrideSettings ?? layout;
            var validated = new PlotSettings(source.ModelType);
            validated.CopyFrom(source);
            if (PlotSettingsValidator.IsPdfDevice(validated.PlotConfigurationName))
                PlotSettingsValidator.Current.SetCanonicalMediaName(validated, validated.CanonicalMediaName);
            info.ValidatedSettings = validated;
        }

        public void Dispose() { }
    }

    public class PlotPageInfo : IDisposable { public void Dispose() { } }
    public class PlotProgressDialog : IDisposable { public void Dispose() { } }

    public static class PlotFactory
    {
        internal static int Running;
        /// <summary>
        /// This never reports BackgroundPlotting: any engine between BeginPlot and EndPlot counts
        /// as foreground, while the host can also plot in the background.
        /// </summary>
        public static ProcessPlotState ProcessPlotState => Running > 0 ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
        /// <summary>
        /// The flags are ignored and the engine writes a PDF like the publish engine; the host's
        /// preview engine shows a preview instead.
        /// </summary>
        public static PlotEngine CreatePreviewEngine(int flags) => new PlotEngine();
    }

    public class PlotEngine : IDisposable
    {
        private readonly List<StandInPdfSheet> _pages = new List<StandInPdfSheet>();
        private string? _file;
        private bool _plotting;

        public bool IsBackgroundPackaging => false;

        public void BeginPlot(PlotProgressDialog? dialog, object? parameters)
        {
            if (_plotting) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginPlot called twice.");
            _plotting = true; PlotFactory.Running++;
            PlotReactorManager.RaiseBeginPlot();
        }

        public void BeginDocument(PlotInfo info, string documentName, object? parameters, int copies, bool plotToFile, string fileName)
        {
            if (!_plotting) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginDocument before BeginPlot.");
            // The host sends the job to the configured device when plotToFile is false; this stub
            // throws instead.
            if (!plotToFile || string.IsNullOrWhiteSpace(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The stand-in plots to files only.");
            _file = fileName; _pages.Clear();
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object? parameters)
        {
            if (_file == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginPage before BeginDocument.");
            var settings = info.ValidatedSettings ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The plot info is not validated.");
            var title = info.Layout.Target is Layout layout ? layout.LayoutName : "Sheet";
            _pages.Add(new StandInPdfSheet(title, settings.PlotPaperSize.X, settings.PlotPaperSize.Y, settings.PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1.0));
        }

        /// <summary>
        /// These calls do nothing here, so a page holds only the frame StandInPdfWriter draws, not
        /// the layout's contents as the host plots them.
        /// </summary>
        public void BeginGenerateGraphics(object? parameters) { }
        public void EndGenerateGraphics(object? parameters) { }
        public void EndPage(object? parameters) { }

        public void EndDocument(object? parameters)
        {
            if (_file == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "EndDocument before BeginDocument.");
            StandInPdfWriter.Write(_file, _pages);
            _file = null;
        }

        public void EndPlot(object? parameters) => Finish();

        private void Finish()
        {
            if (!_plotting) return;
            _plotting = false; PlotFactory.Running--;
            PlotReactorManager.RaiseEndPlot();
        }

        public void Destroy() => Finish();
        public void Dispose() => Finish();
    }
}
