/*
 * Plots the active drawing's current layout to a single-page PDF through AutoCAD's publish engine,
 * reporting any refusal or failure as a message instead of throwing. The inputs and the plot state
 * are checked first. The layout's plot settings are then copied, the device is switched to the PDF
 * PC3 while keeping the layout's own paper size, and the settings are validated. After that the
 * engine's begin and end calls are driven in their required nesting. BACKGROUNDPLOT is forced to 0
 * for the duration and restored in finally, and a partly written PDF is deleted if the engine had
 * already begun.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.PlottingServices;
using System;
using System.IO;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DInteractiveExport.Core
{
    /// <summary>Plots the active layout itself to a chosen PDF path.</summary>
    public static class DrawingPlotService
    {
        // Use the installed PDF PC3's canonical name rather than a user display alias.
        private const string PdfDevice = "DWG To PDF.pc3";

        /// <summary>
        /// Returns true only when a non-empty PDF exists at the new path; every other outcome sets
        /// error and returns false. The document must be the MDI active one because the layout name
        /// is read from LayoutManager.Current rather than from the document argument.
        /// </summary>
        public static bool TryPlotActiveLayoutToPdf(Document document,
            string outputPdfPath, out string error)
        {
            error = string.Empty;
            if (document == null)
            {
                error = "No drawing is active.";
                return false;
            }
            if (!ReferenceEquals(AcadApplication.DocumentManager.MdiActiveDocument, document))
            {
                error = "The drawing to plot must be active.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(outputPdfPath))
            {
                error = "Select a PDF output path.";
                return false;
            }

            string fullPath;
            // Relative paths resolve against the process's current directory; malformed or
            // over-long paths become an error message instead of an exception.
            try { fullPath = Path.GetFullPath(outputPdfPath); }
            catch (Exception ex) when (ex is ArgumentException
                || ex is NotSupportedException || ex is PathTooLongException)
            {
                error = "Invalid PDF output path: " + ex.Message;
                return false;
            }
            if (!string.Equals(Path.GetExtension(fullPath), ".pdf", StringComparison.OrdinalIgnoreCase))
            { error = "The output filename must end in .pdf."; return false; }
            // For a bare root such as "C:\" GetDirectoryName yields null, Directory.Exists(null)
            // is false, and the call is refused here.
            if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
            { error = "The PDF output folder does not exist."; return false; }
            // Existing files are refused, so the delete in the catch block can only remove a file
            // this call produced.
            if (File.Exists(fullPath))
            { error = "The PDF already exists. Choose a new filename."; return false; }
            // A plot already in progress is refused up front rather than failing inside the
            // engine.
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            {
                error = "AutoCAD is already plotting. Try again when that plot finishes.";
                return false;
            }

            // began is true only between a successful BeginPlot and EndPlot; it decides whether
            // the catch block removes the output. stage names the current step for the error text.
            bool began = false;
            object backgroundPlot = null;
            string stage = "setting foreground plotting";
            try
            {
                // backgroundPlot stays null if this read throws, and then finally restores
                // nothing. Setting 0 makes the plot synchronous, so the file check after the
                // engine calls sees the finished PDF.
                backgroundPlot = AcadApplication.GetSystemVariable("BACKGROUNDPLOT");
                AcadApplication.SetSystemVariable("BACKGROUNDPLOT", 0);

                stage = "reading the active layout";
                Database db = document.Database;
                string layoutName = LayoutManager.Current.CurrentLayout;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary layouts = (DBDictionary)tr.GetObject(
                        db.LayoutDictionaryId, OpenMode.ForRead);
                    // Early returns inside the try still pass through finally, so BACKGROUNDPLOT
                    // is restored on these paths too.
                    if (!layouts.Contains(layoutName))
                    { error = "The active layout could not be found."; return false; }
                    Layout layout = (Layout)tr.GetObject(
                        layouts.GetAt(layoutName), OpenMode.ForRead);
                    string mediaName = layout.CanonicalMediaName;
                    if (string.IsNullOrWhiteSpace(mediaName))
                    { error = "The active layout has no paper size."; return false; }

                    // The layout is open only for read; every change goes into this copy, which is
                    // handed to the plot as OverrideSettings.
                    using (PlotSettings settings = new PlotSettings(layout.ModelType))
                    {
                        settings.CopyFrom(layout);
                        PlotSettingsValidator validator = PlotSettingsValidator.Current;
                        stage = "configuring the PDF device";
                        // RefreshLists reloads the media list for the newly chosen device; without
                        // it the list below would still belong to the layout's previous device.
                        validator.SetPlotConfigurationName(settings, PdfDevice, null);
                        validator.RefreshLists(settings);
                        bool sizeAvailable = false;
                        // Case-insensitive, so a media name differing only in letter case still
                        // counts as available.
                        foreach (string candidate in validator.GetCanonicalMediaNameList(settings))
                        {
                            if (string.Equals(candidate, mediaName, StringComparison.OrdinalIgnoreCase))
                            { sizeAvailable = true; break; }
                        }
                        if (!sizeAvailable)
                        {
                            error = "The layout paper size '" + mediaName +
                                "' is unavailable on " + PdfDevice + ".";
                            return false;
                        }
                        validator.SetCanonicalMediaName(settings, mediaName);

                        using (PlotInfo plotInfo = new PlotInfo())
                        {
                            plotInfo.Layout = layout.ObjectId;
                            plotInfo.OverrideSettings = settings;
                            using (PlotInfoValidator infoValidator = new PlotInfoValidator())
                            {
                                infoValidator.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                                stage = "validating plot settings";
                                infoValidator.Validate(plotInfo);
                                using (PlotEngine engine = PlotFactory.CreatePublishEngine())
                                {
                                    stage = "starting the plot";
                                    // The calls must nest as BeginPlot, BeginDocument, BeginPage,
                                    // graphics, EndPage, EndDocument, EndPlot. BeginDocument plots
                                    // one copy to a file at fullPath.
                                    engine.BeginPlot(null, null);
                                    began = true;
                                    engine.BeginDocument(plotInfo, db.Filename,
                                        null, 1, true, fullPath);
                                    using (PlotPageInfo pageInfo = new PlotPageInfo())
                                    {
                                        // true marks this page as the last one of the document.
                                        engine.BeginPage(pageInfo, plotInfo, true, null);
                                        stage = "generating page graphics";
                                        engine.BeginGenerateGraphics(null);
                                        engine.EndGenerateGraphics(null);
                                        engine.EndPage(null);
                                        stage = "finishing the PDF";
                                        engine.EndDocument(null);
                                        engine.EndPlot(null);
                                        // Cleared once EndPlot returns, so an exception after this
                                        // point no longer deletes the PDF.
                                        began = false;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!File.Exists(fullPath) || new FileInfo(fullPath).Length == 0L)
                {
                    error = "AutoCAD completed plotting but did not create a non-empty PDF.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // ex is appended whole, so the message includes the exception type and stack
                // trace.
                error = "PDF plotting failed while " + stage + ": " + ex;
                if (began && File.Exists(fullPath))
                {
                    // Delete failures are ignored so the message reports the plot failure itself.
                    try { File.Delete(fullPath); } catch { }
                }
                return false;
            }
            finally
            {
                if (backgroundPlot != null)
                    AcadApplication.SetSystemVariable("BACKGROUNDPLOT", backgroundPlot);
            }
        }
    }
}
