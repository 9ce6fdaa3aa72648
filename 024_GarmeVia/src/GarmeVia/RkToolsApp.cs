/*
 * Plugin is the AutoCAD extension entry point. Initialize wires up startup services, the ribbon
 * and context menu, idle-scheduled setup tasks, license monitoring, the update check and the
 * browser bridge, and Terminate tears these down. Commands exposes command-line tools to toggle
 * diagnostics, pair the browser, print build and load-location details, and rebuild the ribbon.
 * ProjectUiLifecycle watches document activation and compares the current Plant project folder,
 * found by reflection, with the last one seen on the next idle. When that folder changes, it
 * resets each project-bound palette.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using Plant3DSpecSearch.UI;

namespace GarmeVia
{
    public sealed class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Several steps here only queue Idle handlers (ClipperShortcutSetup, UcsShortcutSetup,
        /// LicenseStartupPrompt, UpdateCheck), so their work runs after Initialize returns.
        /// </summary>
        public void Initialize()
        {
            QuickAccessIconSource.Configure(
                Ribbon.RibbonSetup.GetSpecQuickAccessIcon);
            ToolkitModules.TryInitializeStartupServices();
            Ribbon.RibbonSetup.AddRibbon(force: true);
            ContextMenu.ContextMenuSetup.AddContextMenu();
            ClipperShortcutSetup.Schedule();
            Modeling.UcsShortcutSetup.Schedule();
            LegacyPaletteVisibilitySuppressor.HideDataToolPalettesOnStartup();
            GarmeVia.ToolkitLicense.StartAutomaticMonitoring();
            LicenseStartupPrompt.Schedule();
            UpdateCheck.Schedule();
            BrowserBridgeServer.Start();
            // The delegate is cleared again in Terminate, so the navigation service holds no
            // reference into this module after unload.
            Plant3DDataManager.Core.InteractiveHtmlNavigationService.OpenConfigurationSettings =
                Plant3DUtilities.Commands.OpenInteractiveHtmlSettings;
        }

        public void Terminate()
        {
            // Only this call is guarded. An exception from any later call stops the remaining
            // teardown steps.
            try { Plant3DSpecEditorPreview.Plugin.Shutdown(); }
            catch (System.Exception) { /* host already torn down */ }
            ClipperShortcutSetup.Shutdown();
            Modeling.UcsShortcutSetup.Shutdown();
            Plant3DToolkit.UI.RibbonContextHelp.Shutdown();
            ToolkitDiagnostics.SetEnabled(false);
            BrowserBridgeServer.Stop();
            Plant3DDataManager.Core.InteractiveHtmlNavigationService.OpenConfigurationSettings = null;
            GarmeVia.ToolkitLicense.StopAutomaticMonitoring();
            GarmeVia.Ribbon.RibbonSetup.Shutdown();
            ContextMenu.ContextMenuSetup.RemoveContextMenu();
            ToolkitModules.Terminate();
        }
    }

    public static class Commands
    {
        /// <summary>
        /// The default keyword is the opposite of the current state, and AllowNone makes Enter
        /// return None, which maps to that default. For example, with diagnostics off the default
        /// is "On", so Enter turns them on. "Status" changes nothing, and cancel returns silently.
        /// </summary>
        [CommandMethod("GARMEVIA_DEBUG")]
        public static void ConfigureDebug()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed is null) return;

            var options = new PromptKeywordOptions("\nGarmeVia debug [On/Off/Status]: ");
            options.Keywords.Add("On");
            options.Keywords.Add("Off");
            options.Keywords.Add("Status");
            options.Keywords.Default = ToolkitDiagnostics.Enabled ? "Off" : "On";
            options.AllowNone = true;
            PromptResult result = ed.GetKeywords(options);
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
                return;

            string answer = result.Status == PromptStatus.None
                ? options.Keywords.Default
                : result.StringResult;
            if (answer != "Status")
                ToolkitDiagnostics.SetEnabled(answer == "On");

            ed.WriteMessage(
                $"\nGarmeVia debug: {(ToolkitDiagnostics.Enabled ? "ON" : "OFF")} (current session).\n");
            // While diagnostics are on, build details are printed as well.
            if (ToolkitDiagnostics.Enabled)
            {
                ed.WriteMessage(
                    "Command start/end/cancel/failure and duration, module loading and toolkit log messages appear in F2.\n" +
                    "Command duration covers the command itself; modeless/background work can continue after it ends.\n");
                ShowBuildInfo();
            }
        }

        [CommandMethod("GARMEVIA_BROWSER_PAIR")]
        public static void PairBrowser() => BrowserPairing.Show(resetKey: false);

        /// <summary>
        /// Shows pairing with a new key, then calls BrowserBridgeServer.Start as Initialize does at
        /// load.
        /// </summary>
        [CommandMethod("GARMEVIA_BROWSER_RESET")]
        public static void ResetBrowserPairing()
        {
            BrowserPairing.Show(resetKey: true);
            BrowserBridgeServer.Start();
        }

        /// <summary>
        /// For each version, the informational version is used first, then the assembly version,
        /// then "unknown". The module version ID differs between compilations, so it tells apart
        /// two builds that share a version number.
        /// </summary>
        [CommandMethod("GARMEVIA_BUILDINFO")]
        public static void ShowBuildInfo()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed is null) return;

            Assembly asm = typeof(Plugin).Assembly;
            string version = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                             ?.InformationalVersion
                             ?? asm.GetName().Version?.ToString()
                             ?? "unknown";
            string dir = Path.GetDirectoryName(asm.Location) ?? "";

            ed.WriteMessage($"\nGarmeVia {asm.GetName().Version}\nLoaded DLL: {asm.Location}");
            ed.WriteMessage($"\nBuild: {version}");
            ed.WriteMessage($"\nDLL built (UTC): {File.GetLastWriteTimeUtc(asm.Location):yyyy-MM-dd HH:mm:ss}");
            ed.WriteMessage($"\nLoaded module ID: {asm.ManifestModule.ModuleVersionId}");
            Assembly exportAssembly =
                typeof(Plant3DInteractiveExport.ThreeD.ThreeDExportCommands).Assembly;
            string exportVersion =
                exportAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion
                ?? exportAssembly.GetName().Version?.ToString()
                ?? "unknown";
            ed.WriteMessage("\n3D HTML export DLL: " + exportAssembly.Location);
            ed.WriteMessage("\n3D HTML export build: " + exportVersion);
            ed.WriteMessage($"\n3D HTML export module ID: {exportAssembly.ManifestModule.ModuleVersionId}");
            Assembly specSearchAssembly = typeof(Plant3DSpecSearch.Plugin).Assembly;
            ed.WriteMessage("\nSpec Bar DLL: " + specSearchAssembly.Location);
            ed.WriteMessage($"\nSpec module ID: {specSearchAssembly.ManifestModule.ModuleVersionId}");
            Assembly specEditorAssembly =
                typeof(Plant3DSpecEditorPreview.Plugin).Assembly;
            ed.WriteMessage("\nSpec Editor Preview beta DLL: " + specEditorAssembly.Location);
            ed.WriteMessage($"\nSpec Editor Preview module ID: {specEditorAssembly.ManifestModule.ModuleVersionId}");
            ed.WriteMessage("\nSpec Editor Preview uses this Plant session directly (no separate bridge NETLOAD).");
            // Only the export and Spec Bar assemblies are compared with this assembly's folder,
            // ignoring case. The Spec Editor Preview path is printed but not checked.
            if (!string.Equals(dir, Path.GetDirectoryName(exportAssembly.Location), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(dir, Path.GetDirectoryName(specSearchAssembly.Location), StringComparison.OrdinalIgnoreCase))
            {
                ed.WriteMessage("\nWARNING: GarmeVia modules are loaded from different folders. Install a consistent bundle and restart Plant 3D before testing changes.");
            }
            ed.WriteMessage("\nSpec icon builder: "
                + (QuickAccessIconSource.IsConfigured ? "ready" : "not initialized"));
            ed.WriteMessage($"\nBrowser connection: {BrowserBridgeServer.Endpoint} ({(BrowserBridgeServer.IsRunning ? "running" : "stopped")})");
            ed.WriteMessage("\nBrowser extension folder: " + Path.Combine(dir, "BrowserExtension") + "\n");
        }

        /// <summary>
        /// Both command names run the same method.
        /// </summary>
        [CommandMethod("GARMEVIA_RIBBON")]
        [CommandMethod("DRADADEX_RIBBON")] // backwards-compatible alias
        public static void RebuildRibbon()
        {
            // Repeats the UI part of Initialize. Each run adds one more idle re-hide of the data
            // tool palettes.
            ToolkitModules.TryInitializeStartupServices();
            GarmeVia.Ribbon.RibbonSetup.AddRibbon(force: true);
            ContextMenu.ContextMenuSetup.AddContextMenu();
            LegacyPaletteVisibilitySuppressor.HideDataToolPalettesOnStartup();
        }
    }

    /// <summary>
    /// Resets project-scoped palette state that must not leak between two
    /// Plant 3D sessions sharing the same AutoCAD process.
    /// </summary>
    internal static class ProjectUiLifecycle
    {
        /// <summary>
        /// _started makes Start and Stop idempotent. _checkQueued limits pending Idle subscriptions
        /// to one. _projectIdentity holds the last normalized project folder, "" when there is
        /// none.
        /// </summary>
        private static bool _started;
        private static bool _checkQueued;
        private static string _projectIdentity = "";

        public static void Start()
        {
            if (_started) return;
            _started = true;
            // Captured at Start so the first activation inside the same project does not trigger a
            // reset.
            _projectIdentity = CurrentProjectIdentity();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        }

        public static void Stop()
        {
            if (!_started) return;
            _started = false;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            if (_checkQueued)
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _checkQueued = false;
            _projectIdentity = "";
        }

        /// <summary>
        /// Activations before the next idle collapse into one deferred check.
        /// </summary>
        private static void OnDocumentActivated(
            object sender,
            DocumentCollectionEventArgs e)
        {
            if (_checkQueued) return;
            _checkQueued = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            // While a batch scope is active, the handler stays subscribed and the check waits for
            // an idle outside the batch.
            if (Plant3DToolkit.Batch.ToolkitBatchScope.IsActive)
                return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _checkQueued = false;
            string identity = CurrentProjectIdentity();
            // Going from no project to no project compares "" with "" and does nothing, while
            // leaving a project for none does reset.
            if (string.Equals(identity, _projectIdentity, StringComparison.OrdinalIgnoreCase))
                return;

            _projectIdentity = identity;
            ResetProjectBoundUi();
        }

        /// <summary>
        /// Finds the PlantApplication type among loaded assemblies by reflection and reads the
        /// static CurrentProject and its ProjectFolderPath. Any missing piece or exception yields
        /// "". Trimming trailing separators lets "C:\Projects\A\" match "C:\projects\a" in the
        /// case-insensitive compare.
        /// </summary>
        private static string CurrentProjectIdentity()
        {
            try
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType(
                        "Autodesk.ProcessPower.PlantInstance.PlantApplication",
                        throwOnError: false,
                        ignoreCase: false))
                    .FirstOrDefault(candidate => candidate is not null);
                var project = type?.GetProperty(
                        "CurrentProject",
                        BindingFlags.Static | BindingFlags.Public)
                    ?.GetValue(null);
                string? root = project?.GetType()
                    .GetProperty("ProjectFolderPath", BindingFlags.Instance | BindingFlags.Public)
                    ?.GetValue(project) as string;
                return string.IsNullOrWhiteSpace(root)
                    ? ""
                    : Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each reset runs on its own through TryReset, so one palette failing still lets the rest
        /// reset.
        /// </summary>
        private static void ResetProjectBoundUi()
        {
            TryReset("Data Manager", Plant3DDataManager.UI.DataManagerPaletteManager.ResetForProjectChange);
            TryReset("Pipeline Manager", Plant3DDataManager.UI.PipingPipelineGroupPaletteManager.ResetForProjectChange);
            TryReset("Data Validator", Plant3DDataValidator.UI.DataValidatorPaletteManager.ResetForProjectChange);
            TryReset("Color Rules", Plant3DColorRules.ColorRuleService.ResetForProjectChange);
            TryReset("OPC Manager", PIDConnectorHelper.UI.OpcManagerPaletteManager.ResetForProjectChange);
            TryReset("Spec Search", SpecSearchPaletteManager.ResetForProjectChange);
            TryReset("Spec Bar", QuickAccessPaletteManager.ResetForProjectChange);
            TryReset("Quick Edit", Plant3DQuickEdit.UI.PaletteManager.ResetForProjectChange);
            TryReset("Tag Audit", AssigntagExtended.Plugin.ResetProjectUi);
            TryReset("Plant utilities", Plant3DUtilities.Commands.ResetProjectUi);
        }

        /// <summary>
        /// Logs failures with the palette name and does not rethrow.
        /// </summary>
        private static void TryReset(
            string name,
            Action reset)
        {
            try
            {
                reset();
            }
            catch (System.Exception ex)
            {
                ToolkitLog.Error(name + " project-switch reset", ex);
            }
        }
    }
}
