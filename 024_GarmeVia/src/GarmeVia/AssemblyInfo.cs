using Autodesk.AutoCAD.Runtime;

// The add-in's start is GarmeVia.Plugin; the other IExtensionApplication classes of the assembly are
// module objects that ToolkitModules creates once the licence check has passed.
[assembly: ExtensionApplication(typeof(GarmeVia.Plugin))]

// The host registers the declared command classes only, in this order, and keeps the first
// registration of a name: 024's classes come first, so where a part declares a name that
// ToolkitCommands also declares, 024's licence-gated handler is the one that runs.
[assembly: CommandClass(typeof(GarmeVia.ToolkitCommands))]
[assembly: CommandClass(typeof(GarmeVia.Commands))]
[assembly: CommandClass(typeof(GarmeVia.Modeling.UcsModelingCommands))]
[assembly: CommandClass(typeof(GarmeVia.Modeling.UcsShortcutCommands))]
[assembly: CommandClass(typeof(GarmeVia.UpdateCheck))]
[assembly: CommandClass(typeof(GarmeVia.ScriptStudioTestCallbacks))]
// Every other class of the assembly that declares commands.
[assembly: CommandClass(typeof(Plant3DPidPaletteBuilder.Commands))]
[assembly: CommandClass(typeof(Plant3DDataBridge.Commands))]
[assembly: CommandClass(typeof(Plant3DDrawingRegister.Commands))]
[assembly: CommandClass(typeof(WeldManager.Commands))]
[assembly: CommandClass(typeof(AssigntagExtended.Commands))]
[assembly: CommandClass(typeof(Plant3DQuickEdit.QuickEditCommand))]
[assembly: CommandClass(typeof(Plant3DDataValidator.Commands))]
[assembly: CommandClass(typeof(Plant3DDataManager.Commands))]
[assembly: CommandClass(typeof(Plant3DUtilities.Commands))]
[assembly: CommandClass(typeof(Plant3DColorRules.Commands))]
[assembly: CommandClass(typeof(PIDConnectorHelper.Commands))]
[assembly: CommandClass(typeof(Plant3DScriptStudio.Commands))]
[assembly: CommandClass(typeof(Plant3DQuickIso.Commands))]
[assembly: CommandClass(typeof(Plant3DProjectSetup.Commands))]
