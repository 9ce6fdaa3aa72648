/*
 * Registers AutoCAD commands that open modal windows against the active document: three create
 * commands that differ only by drawing kind, and one settings command. The create path checks the
 * licence, then the active document, then the configuration for that kind, before the window
 * opens. Any failed step simply returns.
 */
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Plant3DDrawingRegister.Config;
using Plant3DDrawingRegister.Core;
using Plant3DDrawingRegister.UI;
using Plant3DToolkit.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DDrawingRegister;

public static class Commands
{
    [CommandMethod("P3DP_DRAWINGCREATE", CommandFlags.Modal)]
    public static void CreateDrawing() => ShowCreateDialog(DrawingKind.PnId);

    [CommandMethod("P3DP_ORTHOLOGCREATE", CommandFlags.Modal)]
    public static void CreateOrthoDrawing() => ShowCreateDialog(DrawingKind.Ortho);

    [CommandMethod("P3DP_3DCREATE", CommandFlags.Modal)]
    public static void CreatePlant3DDrawing() => ShowCreateDialog(DrawingKind.Plant3D);

    [CommandMethod("P3DP_DRAWINGREGISTERCONFIG", CommandFlags.Modal)]
    public static void ConfigureDrawingNames() => ShowSettings();

    public static void ShowCreateDialog(DrawingKind kind = DrawingKind.PnId)
    {
        // The licence is checked before the document is read, so it runs even with no document
        // open, though its messages then go nowhere.
        if (!CheckLicense()) return;

        var d = Application.DocumentManager.MdiActiveDocument; if (d == null) return;
        // An incomplete configuration returns without any message to the user.
        if (!DrawingRegisterAvailability.HasCompleteConfiguration(d, kind))
            return;
        Application.ShowModalWindow(new CreateDrawingWindow(d, kind));
    }

    public static void ShowSettings()
    {
        var d = Application.DocumentManager.MdiActiveDocument; if (d == null) return;
        // Unlike the create path, settings open with no licence or configuration check.
        Application.ShowModalWindow(new DrawingRegisterSettingsWindow(d));
    }

    private static bool CheckLicense()
    {
        // When no document is active, the editor is null and each message is dropped. The leading
        // newline keeps a message off the current prompt line.
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        return FeatureLicenseGuard.EnsureLicensed(message => editor?.WriteMessage("\n" + message));
    }
}
