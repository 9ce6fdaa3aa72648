/*
 * Registers two AutoCAD command names that open the project standards window only after a license
 * check passes, and closes that window when the extension is unloaded.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DProjectSetup.Core;
using Plant3DProjectSetup.UI;
using Plant3DToolkit.Licensing;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Plant3DProjectSetup;

public static class Commands
{
    [CommandMethod("RKPROJECTSTANDARDS", CommandFlags.Session)]
    [CommandMethod("P3DSETUPCOMPARE", CommandFlags.Session)]
    public static void ShowProjectStandards()
    {
        // The editor is null when no drawing is active, so license messages are then dropped
        // rather than written to the command line on a new line.
        var editor = AcadApp.DocumentManager.MdiActiveDocument?.Editor;
        if (!FeatureLicenseGuard.EnsureLicensed(message => editor?.WriteMessage("\n" + message)))
        {
            return;
        }

        ProjectStandardsWindow.ShowWindow();
    }
}

public sealed class Plugin : IExtensionApplication
{
    public void Initialize() { }

    public void Terminate()
    {
        ProjectStandardsWindow.CloseWindow();
    }
}
