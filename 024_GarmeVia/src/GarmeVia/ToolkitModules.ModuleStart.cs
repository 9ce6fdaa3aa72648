using System;
using Plant3DQuickEdit;

namespace GarmeVia
{
    // The licence-gated start of each module: the shared start-up services, the general module set
    // behind ToolkitModules.Initialize, and the modules that have their own initializer.
    internal static partial class ToolkitModules
    {
        /// <summary>
        /// Starts the shared services that run in the background (Assign Tag's document watch and
        /// weld automation) when a valid licence is already known. Passive: it never prompts and
        /// never goes to the network, so it can run at start-up and whenever the passive licence
        /// state turns valid.
        /// </summary>
        public static bool TryInitializeStartupServices()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked(passive: true))
                    return false;
                InitializeStartupServicesLocked();
                return true;
            }
        }

        /// <summary>
        /// The general module set used by most commands: the licence check (interactive once), then
        /// the start-up services and every module without an initializer of its own. A second call
        /// creates nothing new.
        /// </summary>
        public static bool TryInitialize()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;
                if (_initialized)
                    return true;

                InitializeStartupServicesLocked();
                // Each field is set only after its Initialize returns, so a module whose start-up
                // throws is retried on the next call rather than treated as loaded.
                if (_quickEdit == null)
                {
                    ExtApp module = new();
                    InitializeModule("QuickEdit", module.Initialize);
                    _quickEdit = module;
                }
                if (_dataBridge == null)
                {
                    Plant3DDataBridge.Plugin module = new();
                    InitializeModule("DataBridge", module.Initialize);
                    _dataBridge = module;
                }
                if (_drawingRegister == null)
                {
                    Plant3DDrawingRegister.Plugin module = new();
                    InitializeModule("DrawingRegister", module.Initialize);
                    _drawingRegister = module;
                }
                if (_utilities == null)
                {
                    Plant3DUtilities.Plugin module = new();
                    InitializeModule("Utilities", module.Initialize);
                    _utilities = module;
                }
                if (_pidPaletteBuilder == null)
                {
                    Plant3DPidPaletteBuilder.Plugin module = new();
                    InitializeModule("P&ID Palette Builder", module.Initialize);
                    _pidPaletteBuilder = module;
                }
                _initialized = true;
                return true;
            }
        }

        public static bool TryInitializeDataManager()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;
                if (_dataManagerInitialized)
                    return true;

                Plant3DDataManager.Plugin module = new();
                InitializeModule("DataManager", module.Initialize);
                _dataManager = module;
                _dataManagerInitialized = true;
                return true;
            }
        }

        public static bool TryInitializeDataValidator()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;
                if (_dataValidatorInitialized)
                    return true;

                Plant3DDataValidator.Plugin module = new();
                InitializeModule("DataValidator", module.Initialize);
                _dataValidator = module;
                _dataValidatorInitialized = true;
                return true;
            }
        }

        public static bool TryInitializeColorRules()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;
                if (_colorRules != null)
                    return true;

                Plant3DColorRules.Plugin module = new();
                InitializeModule("ColorRules", module.Initialize);
                _colorRules = module;
                return true;
            }
        }

        public static bool TryInitializeScriptStudio()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    return false;
                if (_scriptStudio != null)
                    return true;

                Plant3DScriptStudio.Plugin module = new();
                InitializeModule("ScriptStudio", module.Initialize);
                _scriptStudio = module;
                return true;
            }
        }

        /// <summary>
        /// Same pattern as InitializeClipper: throws instead of returning false when unlicensed.
        /// </summary>
        public static void InitializeProjectStandards()
        {
            lock (SyncRoot)
            {
                if (!TryInitializeCoreLocked())
                    throw new InvalidOperationException("GarmeVia is not licensed.");
                if (_projectStandards != null)
                    return;
                Plant3DProjectSetup.Plugin module = new();
                InitializeModule("Project Standards", module.Initialize);
                _projectStandards = module;
            }
        }

        // Called with SyncRoot held, after the licence check.
        private static void InitializeSpecSearchModule()
        {
            if (_specSearch != null)
                return;
            Plant3DSpecSearch.Plugin module = new();
            InitializeModule("SpecSearch", module.Initialize);
            _specSearch = module;
        }

        // Called with SyncRoot held, after the licence check. Both services ignore a repeated
        // start; Terminate stops them.
        private static void InitializeStartupServicesLocked()
        {
            if (_startupServicesInitialized)
                return;
            InitializeModule("AssignTag services", () => AssigntagExtended.Plugin.InitializeSharedServices(addRibbon: false));
            InitializeModule("Weld automation", WeldManager.Core.WeldAutomation.Initialize);
            _startupServicesInitialized = true;
        }
    }
}
