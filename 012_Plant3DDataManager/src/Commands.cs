/*
 * Registers the plug-in's AutoCAD commands and supplies the labels for its context-menu entries.
 * Every user-facing command first passes a license check, then either opens a palette or calls a
 * navigation service. Each service result is written to the active document's command line, and
 * failures get a command-specific prefix. When the assembly loads, the plug-in clears old cache
 * files and, depending on which assemblies are already loaded, adds its ribbon panel.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Plant3DDataManager.UI;
using Plant3DDataManager.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using PIDConnectorHelper.UI;
using Plant3DToolkit.Licensing;
using Plant3DDataManager.Core;

namespace Plant3DDataManager
{
    public static class Commands
    {
        /// <summary>
        /// License messages go to the active document's command line, each on a new line; with no
        /// active document they are dropped, but the check's result is still returned.
        /// </summary>
        private static bool CheckLicense()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            return FeatureLicenseGuard.EnsureLicensed(msg => ed?.WriteMessage("\n" + msg));
        }

        /// <summary>
        /// A label comes back only when the active document resolves to a project scope. Piping
        /// scopes offer a jump to the P&amp;ID, P&amp;ID scopes offer a jump to 3D, and any other
        /// scope or no scope gives null.
        /// </summary>
        public static string? GetCrossNavigationContextMenuText()
        {
            if (DataManagerScanner.ResolveProjectScopeForDocument(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument) is { } scope)
            {
                return scope switch
                {
                    Models.ProjectScope.Piping or Models.ProjectScope.PipingPipelineGroups => "Find corresponding P&ID component...",
                    Models.ProjectScope.PnId or Models.ProjectScope.PnIdPipelineGroups => "Find corresponding 3D component...",
                    _ => null
                };
            }
            return null;
        }

        /// <summary>
        /// Null when the service reports that it is not available for the active document.
        /// </summary>
        public static string? GetInteractiveHtmlContextMenuText()
        {
            return InteractiveHtmlNavigationService.IsAvailableForActiveDocument()
                ? "Find in Interactive html"
                : null;
        }

        public static string? GetExternalLinkContextMenuText()
        {
            return ExternalLinkNavigationService.GetContextMenuText();
        }

        /// <summary>
        /// Both command names run the same handler, and Session makes it run in application context
        /// rather than inside one document's context.
        /// </summary>
        [CommandMethod("P3DDATAMANAGER", CommandFlags.Session)]
        [CommandMethod("P3DDM", CommandFlags.Session)]
        public static void ShowDataManager()
        {
            if (!CheckLicense()) return;
            DataManagerPaletteManager.GetOrCreate(false);
        }

        [CommandMethod("P3DPIPELINEGROUPS", CommandFlags.Session)]
        [CommandMethod("P3DLINEGROUPS", CommandFlags.Session)]
        public static void ShowPipingPipelineGroups()
        {
            if (!CheckLicense()) return;
            PipingPipelineGroupPaletteManager.GetOrCreate();
        }

        [CommandMethod("P3DOPCOVERVIEW", CommandFlags.Session)]
        [CommandMethod("P3DOPC", CommandFlags.Session)]
        public static void ShowOpcOverview()
        {
            if (!CheckLicense()) return;
            OpcManagerPaletteManager.GetOrCreate(true);
        }

        /// <summary>
        /// UsePickSet lets the command use objects that were selected before it started.
        /// </summary>
        [CommandMethod("P3DCROSSNAV_FIND", CommandFlags.Session | CommandFlags.UsePickSet)]
        public static void FindOppositeTaggedComponent()
        {
            if (!CheckLicense()) return;
            var result = CrossNavigationService.FindOppositeAndZoom();
            // Success and failure are both reported; only a failure gets the prefix in front of
            // the service message.
            SafeWriteMessage(result.Success
                ? $"\n{result.Message}\n"
                : $"\nCross navigation failed: {result.Message}\n");
        }

        [CommandMethod("P3DINTERACTIVEHTML_FIND", CommandFlags.Session | CommandFlags.UsePickSet)]
        public static void FindInInteractiveHtml()
        {
            if (!CheckLicense()) return;
            var result = InteractiveHtmlNavigationService.FindSelectedComponent();
            SafeWriteMessage(result.Success
                ? $"\n{result.Message}\n"
                : $"\nInteractive HTML navigation failed: {result.Message}\n");
        }

        [CommandMethod("P3DINTERACTIVEHTML_CONFIG", CommandFlags.Session)]
        public static void ConfigureInteractiveHtml()
        {
            if (!CheckLicense()) return;
            var result = InteractiveHtmlNavigationService.Configure();
            SafeWriteMessage(result.Success
                ? $"\n{result.Message}\n"
                : $"\nInteractive HTML configuration: {result.Message}\n");
        }

        [CommandMethod("P3DEXTERNALLINK_OPEN", CommandFlags.Session | CommandFlags.UsePickSet)]
        public static void OpenExternalLink()
        {
            if (!CheckLicense()) return;
            var result = ExternalLinkNavigationService.OpenSelectedObject();
            SafeWriteMessage(result.Success
                ? $"\n{result.Message}\n"
                : $"\nExternal link navigation failed: {result.Message}\n");
        }

        /// <summary>
        /// This command has no license check and reports only failures, so a successful queued tag
        /// command writes nothing.
        /// </summary>
        [CommandMethod("P3DDM_RUNTAG_INTERNAL", CommandFlags.Session)]
        public static void RunQueuedTagCommand()
        {
            var result = DrawingNavigationService.RunQueuedTagCommand();
            if (!result.Success)
            {
                SafeWriteMessage($"\nData Manager Assign Tag failed: {result.Message}\n");
            }
        }

        /// <summary>
        /// Without Session this runs in document context; with no active document it returns
        /// without output after the license check.
        /// </summary>
        [CommandMethod("P3DDM_PIPEPROPDIAG", CommandFlags.UsePickSet)]
        public static void DiagnosePipeProperties()
        {
            if (!CheckLicense()) return;
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed is null) return;
            PipelinePropertyDiagnostics.Run(ed);
        }

        /// <summary>
        /// Any exception thrown while writing is swallowed, so a reporting problem never escapes a
        /// command handler.
        /// </summary>
        private static void SafeWriteMessage(string message)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
            }
            catch
            {
            }
        }

    }

    /// <summary>
    /// AutoCAD calls Initialize when this assembly is loaded.
    /// </summary>
    public class Plugin : Autodesk.AutoCAD.Runtime.IExtensionApplication
    {
        public void Initialize()
        {
            // Clean up stale cache files from previous sessions.
            Core.DataManagerCacheStore.CleanupStaleFiles();

            // The ribbon panel is added only if no loaded assembly is named GarmeVia, compared
            // case-insensitively. The check runs once, so an assembly loaded later is not seen.
            if (!IsToolkitHostLoaded())
            {
                RibbonSetup.AddPanel();
            }
        }

        /// <summary>
        /// Terminate is empty, so nothing set up in Initialize is undone at shutdown.
        /// </summary>
        public void Terminate()
        {
        }

        /// <summary>
        /// Only the simple assembly name is compared; version and culture are ignored.
        /// </summary>
        private static bool IsToolkitHostLoaded()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
        }
    }
}
