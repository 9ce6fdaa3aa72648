/*
 * Serves as the AutoCAD extension entry point and ties the tag takeovers to document activation. A
 * static flag makes InitializeSharedServices and TerminateSharedServices do their work once per
 * load–unload pair. Setup hooks DocumentActivated and applies the prompt and tool takeovers to the
 * active document; teardown unhooks, stops watching documents and restores the insert callback.
 * Each activation defers the three re-evaluations to the next Idle.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using AssigntagExtended.Ribbon;
using AssigntagExtended.Config;
using AssigntagExtended.UI;
using AssigntagExtended.Core;

namespace AssigntagExtended
{
    public class Plugin : IExtensionApplication
    {
        private static bool _initialized = false;

        public void Initialize()
        {
            InitializeSharedServices(addRibbon: true);
        }

        public static void InitializeSharedServices(bool addRibbon)
        {
            // Repeated calls do nothing until TerminateSharedServices resets the flag.
            if (_initialized)
                return;

            _initialized = true;

            // The ribbon panel is skipped when the GarmeVia assembly is loaded.
            if (addRibbon && !IsToolkitHostLoaded())
                RibbonSetup.AddPanel();

            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            // At load, only these two takeovers are evaluated; CommandTakeover waits for a
            // document activation.
            CreationTagPromptTakeover.ReapplyIfActive(Application.DocumentManager.MdiActiveDocument);
            PnIdExecuteToolTagTakeover.ReapplyIfActive(Application.DocumentManager.MdiActiveDocument);
        }

        public void Terminate()
        {
            TerminateSharedServices();
        }

        public static void TerminateSharedServices()
        {
            if (!_initialized)
                return;

            _initialized = false;
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            CreationTagPromptTakeover.UnwatchAllDocuments();
            // Runs after unwatching, so no command start can reinstall the callback afterwards.
            CreationTagPromptTakeover.Restore();
            PnIdExecuteToolTagTakeover.UnwatchAllDocuments();
        }

        /// <summary>Called when the active project changes.</summary>
        public static void ResetProjectUi()
        {
            AuditPaletteManager.ResetForProjectChange();
        }

        private static bool IsToolkitHostLoaded()
        {
            // Compares simple assembly names, ignoring case.
            return System.Linq.Enumerable.Any(
                AppDomain.CurrentDomain.GetAssemblies(),
                a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
        }

        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            var doc = e.Document;
            if (doc == null)
                return;

            // Skip during batch runs; otherwise defer to Idle so the host finishes its own activation first.
            if (Plant3DToolkit.Batch.ToolkitBatchScope.IsActive)
                return;

            EventHandler? onIdle = null;
            // Unhooks itself so it runs once per activation. The batch check is repeated because a
            // batch may start before Idle, and each takeover has its own try so one failure does
            // not skip the others.
            onIdle = (_, __) =>
            {
                Application.Idle -= onIdle!;
                if (Plant3DToolkit.Batch.ToolkitBatchScope.IsActive)
                    return;
                try { CommandTakeover.ReapplyIfActive(doc); } catch { }
                try { CreationTagPromptTakeover.ReapplyIfActive(doc); } catch { }
                try { PnIdExecuteToolTagTakeover.ReapplyIfActive(doc); } catch { }
            };
            Application.Idle += onIdle;
        }
    }
}
