using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.UI;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DSpecSearch;

/// <summary>
/// The jobs behind 024's Spec Search commands (P3DSPECBROWSER, P3DSPEC_INSERT_INTERNAL, P3DSPECBAR,
/// P3DQUICKACCESS_INSERT_INTERNAL); 024 checks the licence before it calls them.
/// </summary>
public static class Commands
{
    public static void ShowSpecSearch() => SpecSearchPaletteManager.GetOrCreate();

    public static void ShowQuickAccess() => QuickAccessPaletteManager.GetOrCreate();

    /// <summary>Inserts the part Spec Browser queued before it sent P3DSPEC_INSERT_INTERNAL.</summary>
    public static void RunQueuedInsert() => Report(SpecPartInserter.InsertQueued());

    /// <summary>Starts the native placement Spec Bar queued before it sent P3DQUICKACCESS_INSERT_INTERNAL.</summary>
    public static void RunQueuedQuickAccessInsert() => Report(QuickAccessPlacementService.ExecuteQueued());

    private static void Report(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
            AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);
    }
}
