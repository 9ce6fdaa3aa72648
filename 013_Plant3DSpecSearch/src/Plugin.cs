using Autodesk.AutoCAD.Runtime;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.UI;

namespace Plant3DSpecSearch;

/// <summary>
/// The Spec Search module object that 024's ToolkitModules creates; its commands come through
/// 024's ToolkitCommands into Commands.
/// </summary>
public sealed class Plugin : IExtensionApplication
{
    public void Initialize()
    {
    }

    public void Terminate()
    {
        // Queued work is cancelled before the palettes are torn down, so no completion callback
        // reaches a disposed window; errors are ignored so shutdown is never interrupted.
        try { SpecPartInserter.CancelQueued("Insertion cancelled: Spec Browser is closing."); } catch { }
        try { QuickAccessSpecCapture.CancelAll(); } catch { }
        try { SpecSearchPaletteManager.Terminate(); } catch { }
        try { QuickAccessPaletteManager.Terminate(); } catch { }
    }
}
