using Autodesk.AutoCAD.Runtime;

namespace Plant3DCableBasket.Commands;

/// <summary>
/// The cable tray module object that the add-in's ToolkitModules creates once the licence check
/// has passed: it starts and stops the saved tray display (document and database handlers).
/// </summary>
public sealed class CableTrayModule : IExtensionApplication
{
    public void Initialize() => PersistentTrayCommands.Initialize();

    public void Terminate() => PersistentTrayCommands.Terminate();
}
