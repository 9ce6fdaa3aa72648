/*
 * Registers AutoCAD commands that each look up the active document and then open one of the
 * plugin's windows or palettes, returning quietly when no document is active. The export,
 * block-update, macro, XRecord and template entry points first call CheckLicense and stop when it
 * returns false. The settings entry points go through OpenSettingsCore, which shows a modal
 * settings window and afterwards may chain into revision configuration or the XRecord inspector,
 * depending on what the window reports. The export window is kept in a static field so that
 * repeating the command reuses the open instance. ResetProjectUi closes that window and resets the
 * palette managers when the project changes.
 */
using System;
using System.Linq;
using Plant3DUtilities.Core;
using Plant3DUtilities.UI;
using Plant3DRevisionManager;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;

// Plant3DUtilities.Commands is declared in 024's AssemblyInfo.cs, the assembly's one list of command classes (024's first).

namespace Plant3DUtilities
{
    public static class Commands
    {
        /// <summary>
        /// The one open modeless export window, or null when none is open; it is cleared by the
        /// window's Closed handler and by ResetProjectUi.
        /// </summary>
        private static PlainAutoCadExportWindow? _plainAutoCadExportWindow;

        /// <summary>
        /// Verifica se a licenca esta valida antes de executar comandos do plugin.
        /// </summary>
        private static bool CheckLicense()
        {
            // Editor stays null when no document is active, and the null-conditional call then
            // drops any message the guard reports.
            Autodesk.AutoCAD.EditorInput.Editor? ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            return Plant3DToolkit.Licensing.FeatureLicenseGuard.EnsureLicensed(msg => ed?.WriteMessage("\n" + msg));
        }

        [CommandMethod("P3DUTIL_SETTINGS")]
        public static void OpenSettings()
        {
            OpenSettingsCore(focusInteractiveHtml: false);
        }

        public static void OpenInteractiveHtmlSettings()
        {
            OpenSettingsCore(focusInteractiveHtml: true);
        }

        public static void OpenReportSettings()
        {
            OpenSettingsCore(focusInteractiveHtml: false, focusReports: true);
        }

        /// <summary>
        /// focusReports defaults to false, so only OpenReportSettings opens the window on the
        /// reports section.
        /// </summary>
        private static void OpenSettingsCore(bool focusInteractiveHtml, bool focusReports = false)
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            SettingsWindow window = new SettingsWindow(doc, focusInteractiveHtml: focusInteractiveHtml, focusReports: focusReports);
            // ShowModalWindow blocks until the window closes, so RevisionAction and
            // OpenXRecordInspectorRequested are read only after the user has finished with it.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
            if (window.RevisionAction == RevisionSettingsAction.Configure)
            {
                Plant3DRevisionManager.Commands.Configure();
            }
            if (window.OpenXRecordInspectorRequested)
            {
                // InspectXRecords repeats its own license check and document lookup, so the
                // inspector can still be refused here.
                InspectXRecords();
            }
        }

        /// <summary>
        /// Both command names run this same method; CommandFlags.Session lets it run in application
        /// context rather than inside one document.
        /// </summary>
        [CommandMethod("P3DEXPORTACAD", CommandFlags.Session)]
        [CommandMethod("P3DEXPORTAUTOCAD", CommandFlags.Session)]
        public static void ExportPlainAutoCadDrawings()
        {
            if (!CheckLicense()) return;
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            // A repeated command restores a minimized window, brings it forward and returns, so at
            // most one export window exists through this path.
            if (_plainAutoCadExportWindow is not null)
            {
                if (_plainAutoCadExportWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    _plainAutoCadExportWindow.WindowState = System.Windows.WindowState.Normal;
                }

                _plainAutoCadExportWindow.Activate();
                return;
            }

            _plainAutoCadExportWindow = new PlainAutoCadExportWindow(doc);
            // The Closed handler is attached before showing, so closing the window resets the
            // field and the next command builds a fresh window.
            _plainAutoCadExportWindow.Closed += (_, _) => _plainAutoCadExportWindow = null;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_plainAutoCadExportWindow);
        }

        [CommandMethod("P3DUPDATEBLOCKATTRIBUTES", CommandFlags.Session)]
        [CommandMethod("P3DUPDATEATTRIBUTES", CommandFlags.Session)]
        public static void UpdateBlockAttributes()
        {
            ShowUpdateBlocksPage(UpdateBlocksPage.UpdateAttributes);
        }

        [CommandMethod("P3DREPLACEBLOCKDEFINITION", CommandFlags.Session)]
        [CommandMethod("P3DUPDATEBLOCKS_REPLACE", CommandFlags.Session)]
        public static void ReplaceBlockDefinition()
        {
            ShowUpdateBlocksPage(UpdateBlocksPage.ReplaceDefinition);
        }

        [CommandMethod("P3DBATCHEDITBLOCKATTRIBUTES", CommandFlags.Session)]
        [CommandMethod("P3DUPDATEBLOCKS_EXCEL", CommandFlags.Session)]
        public static void BatchEditBlockAttributes()
        {
            ShowUpdateBlocksPage(UpdateBlocksPage.ExcelBatchEdit);
        }

        /// <summary>
        /// Shared path for the three block commands; the page value chooses the palette page, e.g.
        /// P3DUPDATEBLOCKS_EXCEL opens ExcelBatchEdit.
        /// </summary>
        private static void ShowUpdateBlocksPage(UpdateBlocksPage page)
        {
            if (!CheckLicense()) return;
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            UpdateBlockAttributesPaletteManager.GetOrCreate(doc, page);
        }

        [CommandMethod("P3DMACROBATCHRUN", CommandFlags.Session)]
        public static void MacroBatchRun()
        {
            if (!CheckLicense()) return;
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The document is fetched only to require one; GetOrCreate is not given it.
            if (doc is null) return;

            MacroBatchRunPaletteManager.GetOrCreate();
        }

        [CommandMethod("RQXRECORDS", CommandFlags.Session)]
        [CommandMethod("RQX_RECORDS", CommandFlags.Session)]
        public static void InspectXRecords()
        {
            if (!CheckLicense()) return;
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            XRecordInspectorPaletteManager.GetOrCreate();
        }

        public static void ResetProjectUi()
        {
            // The field is copied and nulled before Close, and any exception from Close is
            // swallowed, so the three palette resets below still run.
            PlainAutoCadExportWindow? exportWindow = _plainAutoCadExportWindow;
            _plainAutoCadExportWindow = null;
            try { exportWindow?.Close(); } catch { }
            UpdateBlockAttributesPaletteManager.ResetForProjectChange();
            MacroBatchRunPaletteManager.ResetForProjectChange();
            XRecordInspectorPaletteManager.ResetForProjectChange();
        }

        /// <summary>
        /// Checks license, gets the current PlantDrawingCategory and calls
        /// DrawingFrameTemplateService.Apply directly.
        /// </summary>
        public static void ApplyDrawingFrameTemplate(string templatePath)
        {
            if (!CheckLicense()) return;

            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            PlantDrawingCategory? category = DrawingFrameTemplateService.ResolveActiveCategory(doc);
            // The negated pattern also rejects a null category, which is why category.Value can be
            // read safely further down.
            if (category is not (PlantDrawingCategory.PnId or PlantDrawingCategory.Ortho))
            {
                System.Windows.MessageBox.Show(
                    "Drawing frame templates are only available in registered P&ID and Ortho project drawings.",
                    "Drawing Frame Templates", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            DrawingFrameTemplateCatalog catalog = DrawingFrameTemplateConfigStore.GetSharedCatalog(category.Value);
            if (!catalog.IsAvailable)
            {
                System.Windows.MessageBox.Show(catalog.Error, "Drawing Frame Templates",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Both paths are turned into full paths and compared ignoring case, so a relative path
            // or one differing only in letter case still matches the same catalog entry.
            DrawingFrameTemplateChoice? match = catalog.Templates.FirstOrDefault(item =>
                string.Equals(System.IO.Path.GetFullPath(item.FilePath),
                              System.IO.Path.GetFullPath(templatePath),
                              StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                System.Windows.MessageBox.Show(
                    "The selected template is no longer part of the shared template catalog. Refresh the ribbon and try again.",
                    "Drawing Frame Templates", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The catalog's own FilePath and Scope are passed, not the caller's string.
            DrawingFrameTemplateApplyResult result = DrawingFrameTemplateService.Apply(doc, match.FilePath, catalog.Scope);
            // The result message always goes to the command line; on failure it is also shown in a
            // warning dialog.
            doc.Editor.WriteMessage("\n" + result.Message);
            if (!result.Success)
            {
                System.Windows.MessageBox.Show(result.Message, "Drawing Frame Templates",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
