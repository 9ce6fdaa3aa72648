/*
 * Runs the interactive export of an offline WebGL page from the active drawing. The user chooses a
 * scope (the whole drawing, a selection, or the clipper box when one validates), whether to
 * include properties, a color set and an output file. The chosen entity ids are then narrowed to
 * live model-space entities. The scene is collected, validated and centered, then written through
 * an atomic file write with progress reporting. Cancellation and any other exception end the
 * command with a message on the command line instead of letting it escape.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Plant3DClipper.Core;
using Plant3DClipper.Models;
using Plant3DToolkit.Licensing;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DInteractiveExport.ThreeD
{
    public static class ThreeDExportCommands
    {
        public static void ExportWebGl() { ExportHtml(); }

        private static void ExportHtml()
        {
            // The console host has no UI for the modal dialogs and prompts used below, so the
            // command stops early there.
            if (string.Equals(Process.GetCurrentProcess().ProcessName, "accoreconsole",
                              StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("3D export requires the Plant 3D desktop application.");
                return;
            }

            var document = AcadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            // The license check reports its own messages through the editor. A false result simply
            // ends the command.
            if (!FeatureLicenseGuard.EnsureLicensed(message => editor.WriteMessage("\n" + message))) return;

            try
            {
                var clipBox = ClipperService.CurrentBox;
                // Clipper is offered only when a box exists and passes validation. It becomes the
                // default only if the clipper is also active.
                var hasClipper = clipBox != null && clipBox.Validate();
                var selection = editor.SelectImplied();
                // The pickfirst set is read before any prompt so that it can be reused if the
                // Selection scope is chosen.
                ObjectId[] impliedIds = selection.Status == PromptStatus.OK ? selection.Value.GetObjectIds() : null;
                var defaultScope = hasClipper && ClipperService.IsActive ? "Clipper" : "Selection";
                var scopeOptions = new PromptKeywordOptions(
                    hasClipper ? "\n3D export scope [Drawing/Selection/Clipper] <" + defaultScope + ">: "
                               : "\n3D export scope [Drawing/Selection] <Selection>: ")
                {
                    AllowNone = true
                };
                scopeOptions.Keywords.Add("Drawing");
                scopeOptions.Keywords.Add("Selection");
                if (hasClipper) scopeOptions.Keywords.Add("Clipper");
                scopeOptions.Keywords.Default = defaultScope;
                var scopeResult = editor.GetKeywords(scopeOptions);
                // None means the user pressed Enter to accept the default. Any other non-OK
                // status, such as cancel, exits silently.
                if (scopeResult.Status != PromptStatus.OK && scopeResult.Status != PromptStatus.None) return;

                ObjectId[] entityIds;
                // An empty keyword result maps back to the default scope, which matches the
                // default shown in the prompt.
                var chosenScope = string.IsNullOrEmpty(scopeResult.StringResult) ? defaultScope : scopeResult.StringResult;
                // A clip volume is built only for the Clipper scope. It copies the box corners and
                // its exact-clipping flag.
                var clipVolume = chosenScope == "Clipper" && clipBox != null ? new ExportClipVolume
                {
                    Min = new[] { clipBox.MinX, clipBox.MinY, clipBox.MinZ },
                    Max = new[] { clipBox.MaxX, clipBox.MaxY, clipBox.MaxZ },
                    Exact = clipBox.ExactClipping
                } : null;
                // Both Drawing and Clipper gather every model-space entity. The clip volume,
                // passed on to the collector, is what narrows the Clipper scope. If Clipper is
                // chosen but no box exists, clipVolume stays null and the selection branch runs
                // instead.
                if (chosenScope == "Drawing" || clipVolume != null)
                {
                    using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId,
                                                                      OpenMode.ForRead);
                        var modelSpace = (BlockTableRecord)transaction.GetObject(
                            table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                        entityIds = modelSpace.Cast<ObjectId>().ToArray();
                    }
                }
                else
                {
                    // A non-empty pickfirst set is used directly. Otherwise the user is prompted,
                    // and anything other than OK ends the command.
                    if (impliedIds != null && impliedIds.Length > 0) entityIds = impliedIds;
                    else
                    {
                        var selected = editor.GetSelection(new PromptSelectionOptions
                        { MessageForAdding = "\nSelect 3D objects to export: " });
                        if (selected.Status != PromptStatus.OK) return;
                        entityIds = selected.Value.GetObjectIds();
                    }
                }

                if (entityIds.Length == 0)
                {
                    editor.WriteMessage("\nNo objects selected.\n");
                    return;
                }

                ObjectId modelId;
                using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
                    modelId = table[BlockTableRecord.ModelSpace];
                    var requested = entityIds.Length;
                    // This keeps only ids that are non-null, valid and not erased, and that open
                    // as an Entity owned directly by model space. Anything else is dropped,
                    // including non-entities and entities owned by other blocks.
                    entityIds = entityIds.Where(id =>
                    {
                        if (id.IsNull || !id.IsValid || id.IsErased) return false;
                        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        return entity != null && entity.OwnerId == modelId;
                    }).ToArray();
                    // The count of dropped ids is the requested count minus the kept count. For
                    // example, 12 requested with 9 kept reports 3.
                    if (requested != entityIds.Length)
                        editor.WriteMessage("\n" + (requested - entityIds.Length) +
                                            " objects outside model space were excluded.");
                }
                // A selection made entirely outside model space ends here and points the user to
                // the Drawing scope.
                if (entityIds.Length == 0)
                {
                    editor.WriteMessage("\nSelect model-space 3D objects or choose Drawing.\n");
                    return;
                }

                var propertyOptions = new PromptKeywordOptions("\nInclude Plant 3D properties in the shared file [Yes/No] <Yes>: ")
                {
                    AllowNone = true
                };
                propertyOptions.Keywords.Add("Yes");
                propertyOptions.Keywords.Add("No");
                propertyOptions.Keywords.Default = "Yes";
                var propertyResult = editor.GetKeywords(propertyOptions);
                // This prompt is handled the same way as the scope prompt. Enter keeps the default
                // Yes.
                if (propertyResult.Status != PromptStatus.OK && propertyResult.Status != PromptStatus.None) return;

                var colorsDialog = new ExportColorsWindow();
                // A cancelled or closed colors dialog yields false or null, and both end the
                // command before any file dialog appears.
                if (!(AcadApplication.ShowModalWindow(colorsDialog) ?? false)) return;
                var colorSet = colorsDialog.ColorSet;
                var useCadColors = colorsDialog.UseCadColors;

                var save = new SaveFileDialog
                {
                    Title = "Export offline WebGL viewer",
                    Filter = "Offline WebGL viewer (*.html)|*.html",
                    DefaultExt = ".html",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = Path.GetFileNameWithoutExtension(document.Name) + "-3d.html"
                };
                // OverwritePrompt makes the dialog confirm replacing an existing file. A cancel
                // here exits before any work is done.
                if (!(save.ShowDialog() ?? false)) return;

                using (var progress = new ExportProgressWindow())
                {
                    editor.WriteMessage("\nCollecting read-only 3D geometry and properties...\n");
                    // A color-rule snapshot is captured only when a color set was chosen.
                    // Otherwise null is passed to the collector.
                    var colorSnapshot = colorSet == null ? null : Plant3DColorRules.ColorRuleExportSnapshot.Capture(
                        document, colorSet, progress.Report);
                    // Properties are included unless the answer is exactly No. This also covers
                    // Enter, whose empty result counts as Yes.
                    var scene = SceneCollector.Collect(document, entityIds,
                        !string.Equals(propertyResult.StringResult, "No", StringComparison.Ordinal),
                        progress.Report, progress.WarnLargeModel, colorSnapshot, clipVolume);
                    scene.UseSourceColors = useCadColors;
                    var summary = scene.IssueSummary;
                    // At most 20 summary groups are echoed to the command line. A note says the
                    // rest go into the exported file.
                    foreach (var line in summary.Take(20)) editor.WriteMessage("\n3D export: " + line);
                    if (summary.Count > 20) editor.WriteMessage("\nAdditional diagnostic groups will be included in the exported file.");
                    if (scene.Issues.Count > 0) editor.WriteMessage("\nFull object-level diagnostics are included in the exported file.");
                    // Validation and centering happen before encoding, so the written coordinates
                    // are the centered ones.
                    scene.ValidateAndCenter(progress.Report);
                    progress.Report("Encoding offline 3D viewer…", null);
                    // The first callback streams the page into the output. The second runs as the
                    // saved file is being finalized. Both report to the same progress window.
                    AtomicExportFile.Write(save.FileName, output =>
                        {
                            WebGlExporter.Write(scene, output, progress.Report);
                            progress.Report("Finishing file…", null);
                        },
                        () => progress.Report("Finalizing saved file…", null));
                    // Triangles holds three entries per triangle, so the count is divided by 3.
                    // The sum is taken in long. For example, 300 entries count as 100 triangles.
                    editor.WriteMessage(string.Format("\nExported {0:N0} objects, {1:N0} triangles; ",
                        scene.Objects.Count, scene.Objects.Sum(o => (long)o.Triangles.Count / 3)) +
                        string.Format("{0:N0} diagnostics.\n{1}\n", scene.Issues.Count, save.FileName) +
                        "Open the HTML file in a WebGL-enabled browser. Search by layer or Plant property in its side panel.\n");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised anywhere in the export pipeline, including from progress
                // reporting, ends up here.
                editor.WriteMessage("\n3D export cancelled. The destination file was not changed.\n");
            }
            catch (System.Exception ex)
            {
                // Any other failure is reduced to its message, so the exception never leaves the
                // command.
                editor.WriteMessage("\n3D export failed: " + ex.Message + "\n");
            }
        }
    }

}
