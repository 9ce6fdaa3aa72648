/*
 * Three command handlers for P&ID export, each returning when there is no active document and
 * stopping after a message when the license check fails; output goes to the command line.
 * ExportWithPublish only starts a publish session on the project's P&ID part and returns, leaving
 * linking and reporting to that session. ExportProjectPreflight prints the drawing plan from
 * ProjectDrawingCollector without plotting: totals first, then each drawing with its paper-space
 * layouts or the reason it is left out. PlotActiveLayout prompts for a PDF path, defaulting next
 * to the drawing, and plots the current layout.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DInteractiveExport.Core;
using Plant3DToolkit.Licensing;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DInteractiveExport
{
    /// <summary>The interactive P&amp;ID export commands (declared in the toolkit's command class).</summary>
    public static class Commands
    {
        /// <summary>
        /// Publishes every plot-ready layout of the project's P&amp;ID drawings to one PDF; when
        /// Publish has finished, links paired off-page connectors and writes the report and log.
        /// </summary>
        public static void ExportWithPublish()
        {
            var document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            if (!FeatureLicenseGuard.EnsureLicensed(message => editor.WriteMessage("\n" + message))) return;
            var project = PlantApplication.CurrentProject;
            // Any missing link in this chain yields null, so one check covers no project, no P&ID
            // part and no data links manager.
            var dataLinks = project?.ProjectParts?["PnId"]?.DataLinksManager;
            if (dataLinks == null)
            {
                editor.WriteMessage("\nLinked P&ID publish needs an open Plant project with a P&ID part.\n");
                return;
            }
            try
            {
                editor.WriteMessage("\nPublishing the project's P&ID drawings to one PDF; off-page connector links are added when Publish finishes.\n");
                // Start only begins the publish; an exception while starting is reported below
                // instead of escaping the command.
                NativePublishSession.Start(document, dataLinks, allProjectPids: true, linkOpc: true);
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nLinked P&ID publish could not start: " + ex.Message + "\n");
            }
        }

        /// <summary>Lists the drawings and layouts the linked publish would take, and why any are left out.</summary>
        public static void ExportProjectPreflight()
        {
            var document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            if (!FeatureLicenseGuard.EnsureLicensed(message => editor.WriteMessage("\n" + message))) return;
            if (PlantApplication.CurrentProject == null)
            {
                editor.WriteMessage("\nOpen a Plant project first.\n");
                return;
            }
            ProjectDrawingPlan plan;
            // A failure to read the drawings is reported and nothing is printed.
            try { plan = ProjectDrawingCollector.Collect(); }
            catch (Exception ex)
            {
                editor.WriteMessage("\nThe project's P&ID drawings could not be read: " + ex.Message + "\n");
                return;
            }
            editor.WriteMessage($"\nP&ID export preflight: {plan.Drawings.Count} drawings, {plan.AvailableDrawingCount} available; " +
                $"{plan.PrintableLayoutCount} of {plan.LayoutCount} layouts ready to plot, {plan.LayoutsNeedingPlotSetup} need a page setup.");
            foreach (var drawing in plan.Drawings)
            {
                editor.WriteMessage("\n  " + drawing.Drawing.DisplayName + "  " + drawing.Drawing.FilePath);
                // A drawing with an error is listed with its reason and its layouts are skipped.
                if (drawing.Error.Length != 0)
                {
                    editor.WriteMessage("\n    left out: " + drawing.Error);
                    continue;
                }
                // Model space is left out; each paper layout shows its paper size and plot
                // configuration, or that it needs a page setup.
                foreach (var layout in drawing.Layouts.Where(l => !l.IsModel))
                    editor.WriteMessage("\n    " + layout.Name + ": " + (layout.IsReadyForPlot
                        ? $"ready ({layout.PaperWidth:0.##} x {layout.PaperHeight:0.##}, {layout.PlotConfigurationName})"
                        : "needs a page setup"));
            }
            editor.WriteMessage("\n");
        }

        /// <summary>Plots the active layout to a new PDF.</summary>
        public static void PlotActiveLayout()
        {
            var document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            if (!FeatureLicenseGuard.EnsureLicensed(message => editor.WriteMessage("\n" + message))) return;
            // For a drawing Area1.dwg with current layout Sheet1 this suggests Area1-Sheet1.pdf in
            // the drawing's folder.
            string suggested = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(document.Name)) ?? "",
                Path.GetFileNameWithoutExtension(document.Name) + "-" + LayoutManager.Current.CurrentLayout + ".pdf");
            var answer = editor.GetString(new PromptStringOptions("\nPDF file <" + suggested + ">: ") { AllowSpaces = true });
            // None is Enter on empty input and takes the suggestion; cancel and other statuses
            // stop.
            if (answer.Status != PromptStatus.OK && answer.Status != PromptStatus.None) return;
            // Surrounding quotes are stripped, as a path with spaces may be typed quoted.
            string path = string.IsNullOrWhiteSpace(answer.StringResult) ? suggested : answer.StringResult.Trim().Trim('"');
            if (DrawingPlotService.TryPlotActiveLayoutToPdf(document, path, out string error))
                editor.WriteMessage("\nPlotted " + LayoutManager.Current.CurrentLayout + " to " + Path.GetFullPath(path) + "\n");
            else
                editor.WriteMessage("\n" + error + "\n");
        }
    }
}
