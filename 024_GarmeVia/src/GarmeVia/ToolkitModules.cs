/*
 * Starts the toolkit's plug-in modules lazily, under one lock, once a licence check passes. Each
 * entry point first runs TryInitializeCoreLocked, which checks the licence and, on first success,
 * hooks assembly resolution and starts the shared project and tool-palette services. A module is
 * then created and initialized the first time it is asked for, and kept in a static field. The
 * Initialize variants throw when the licence check fails, while the Try variants return false.
 * Terminate tears everything down and clears the flags, so a later call starts again from scratch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using AssigntagExtended;
using Plant3DCableBasket.Commands;
using Plant3DClipper;
using Plant3DColorRules;
using Plant3DDataBridge;
using Plant3DDataManager;
using Plant3DDataValidator;
using Plant3DDrawingRegister;
using Plant3DPidPaletteBuilder;
using Plant3DProjectSetup;
using Plant3DQuickEdit;
using Plant3DScriptStudio;
using Plant3DSpecSearch;
using Plant3DUtilities;

namespace GarmeVia
{
    // Initializes the toolkit modules on demand once the licence check has passed.
    internal static partial class ToolkitModules
    {
        /// <summary>
        /// Guards the flags and module fields below. Initialization and Terminate both run inside
        /// it.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static bool _initialized;
        /// <summary>
        /// Set once the one-time core start-up in TryInitializeCoreLocked has run. Module fields
        /// stay null until their module is asked for.
        /// </summary>
        private static bool _coreInitialized;
        private static bool _startupServicesInitialized;
        private static bool _dataManagerInitialized;
        private static bool _dataValidatorInitialized;
        private static ExtApp? _quickEdit;
        private static Plant3DDataBridge.Plugin? _dataBridge;
        private static Plant3DDataManager.Plugin? _dataManager;
        private static Plant3DSpecSearch.Plugin? _specSearch;
        private static Plant3DDataValidator.Plugin? _dataValidator;
        private static Plant3DProjectSetup.Plugin? _projectStandards;
        private static Plant3DColorRules.Plugin? _colorRules;
        private static Plant3DClipper.Plugin? _clipper;
        private static CableTrayModule? _cableTray;
        private static Plant3DScriptStudio.Plugin? _scriptStudio;
        private static Plant3DDrawingRegister.Plugin? _drawingRegister;
        private static Plant3DUtilities.Plugin? _utilities;
        private static Plant3DPidPaletteBuilder.Plugin? _pidPaletteBuilder;

        /// <summary>
        /// Returns false without creating anything when unlicensed. Repeated calls return true
        /// without initializing the module again.
        /// </summary>
        public static bool TryInitializeCableTray()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;

                if (_cableTray != null)
                    return true;

                CableTrayModule module = new();
                InitializeModule("CableTray", module.Initialize);
                // Assigned only after Initialize returns, so if start-up threw, the field stays
                // null and the next call creates a new instance.
                _cableTray = module;
                return true;
            }
        }

        /// <summary>
        /// Throwing form of TryInitialize. Both Ribbon command types call it, so an unlicensed
        /// press ends in an exception instead of running the action.
        /// </summary>
        public static void Initialize()
        {
            if (!TryInitialize())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }


        public static void InitializeDataValidator()
        {
            if (!TryInitializeDataValidator())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }

        public static void InitializeColorRules()
        {
            if (!TryInitializeColorRules())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }

        public static void InitializeScriptStudio()
        {
            if (!TryInitializeScriptStudio())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }

        /// <summary>
        /// Same pattern as TryInitializeCableTray, but throws instead of returning false when
        /// unlicensed.
        /// </summary>
        public static void InitializeClipper()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    throw new InvalidOperationException("GarmeVia is not licensed.");
                if (_clipper != null)
                    return;
                Plant3DClipper.Plugin module = new();
                InitializeModule("Clipper", module.Initialize);
                _clipper = module;
            }
        }

        public static void InitializeSpecSearch()
        {
            if (!TryInitializeSpecSearch())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }

        public static void InitializeDataManager()
        {
            if (!TryInitializeDataManager())
                throw new InvalidOperationException("GarmeVia is not licensed.");
        }

        // Loads only Spec Search when that optional ribbon control is pressed.
        public static bool TryInitializeSpecSearch()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;

                // Module start-up runs while SyncRoot is still held, so a concurrent call cannot
                // create a second instance.
                InitializeSpecSearchModule();
                return true;
            }
        }

        public static void Terminate()
        {
            lock (SyncRoot)
            {
                // Returns at once when nothing was started, so extra calls do nothing.
                if (!_initialized && !_coreInitialized)
                    return;

                _initialized = false;
                _coreInitialized = false;
                _startupServicesInitialized = false;
                _dataManagerInitialized = false;
                _dataValidatorInitialized = false;
                // The assembly resolver and shared services are stopped before the modules' own
                // Terminate calls.
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                ProjectUiLifecycle.Stop();
                SharedToolPaletteRegistration.Stop();
                // Each module is torn down in its own try block, so a failing Terminate is logged
                // and the rest still run.
                try { AssigntagExtended.Plugin.TerminateSharedServices(); }
                catch (Exception exception) { ToolkitLog.Error("AssignTag terminate", exception); }
                try { _quickEdit?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("QuickEdit terminate", exception); }
                try { _dataBridge?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("DataBridge terminate", exception); }
                try { _dataManager?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("DataManager terminate", exception); }
                try { _specSearch?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("SpecSearch terminate", exception); }
                try { _dataValidator?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("DataValidator terminate", exception); }
                try { _projectStandards?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("Project Standards terminate", exception); }
                try { _colorRules?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("ColorRules terminate", exception); }
                try { _clipper?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("Clipper terminate", exception); }
                try { _scriptStudio?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("ScriptStudio terminate", exception); }
                try { _drawingRegister?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("DrawingRegister terminate", exception); }
                try { WeldManager.Core.WeldAutomation.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("Weld automation terminate", exception); }
                try { _utilities?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("Utilities terminate", exception); }
                try { _pidPaletteBuilder?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("P&ID Palette Builder terminate", exception); }

                _quickEdit = null;
                _dataBridge = null;
                _dataManager = null;
                _specSearch = null;
                _dataValidator = null;
                _projectStandards = null;
                _colorRules = null;
                // CableTray is terminated after the other fields are cleared, with the same
                // log-and-continue handling.
                try { _cableTray?.Terminate(); }
                catch (Exception exception) { ToolkitLog.Error("CableTray terminate", exception); }
                _cableTray = null;
                _clipper = null;
                _scriptStudio = null;
                _drawingRegister = null;
                _utilities = null;
                _pidPaletteBuilder = null;
            }
        }

        // Times module start-up when diagnostics are enabled and logs a failure under the
        // module name.
        private static void InitializeModule(string name, Action initialize)
        {
            // Without diagnostics, an exception from initialize propagates without being logged.
            // With diagnostics, it is logged under the module name and then rethrown, so callers
            // see the same failure either way.
            if (!ToolkitDiagnostics.Enabled)
            {
                initialize();
                return;
            }

            Stopwatch timer = Stopwatch.StartNew();
            ToolkitDiagnostics.Write("Module", $"{name}: initializing");
            try
            {
                initialize();
                // Elapsed time is rounded to whole milliseconds, for example "Clipper: initialized
                // (42 ms)".
                ToolkitDiagnostics.Write("Module", $"{name}: initialized ({timer.Elapsed.TotalMilliseconds:F0} ms)");
            }
            catch (Exception exception)
            {
                ToolkitLog.Error("Module " + name, exception);
                throw;
            }
        }

        /// <summary>
        /// Callers hold SyncRoot, which keeps the one-time start-up below from running twice. In
        /// passive mode, HasValidLicense is checked on every call, even after start-up. Otherwise,
        /// EnsureLicensed runs only until the core has started, and later calls skip the licence
        /// check.
        /// </summary>
        private static bool TryInitializeCoreLocked(bool passive = false)
        {
            if (passive)
            {
                if (!ToolkitLicense.HasValidLicense())
                    return false;
            }
            else if (!_coreInitialized && !ToolkitLicense.EnsureLicensed())
            {
                return false;
            }

            if (_coreInitialized)
                return true;

            _coreInitialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            try
            {
                // A failure creating the CableTray product folders is logged, and start-up
                // continues.
                DirectTrayCommands.EnsureProductFolders();
            }
            catch (Exception exception)
            {
                // The CableTray application model is optional project data.
                ToolkitLog.Error("CableTray user model folders", exception);
            }
            ProjectUiLifecycle.Start();
            SharedToolPaletteRegistration.Start();
            return true;
        }

        // Resolves module assemblies from the folder of this assembly.
        private static Assembly? OnAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name + ".dll";
            string? directory = Path.GetDirectoryName(typeof(ToolkitModules).Assembly.Location);
            if (directory == null)
                return null;
            string path = Path.Combine(directory, name);
            // LoadFrom is tried only when the file exists.
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }
    }
}
