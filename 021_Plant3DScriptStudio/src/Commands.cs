/*
 * Host entry points: a handler that forwards exactly two string arguments, and commands that start
 * the component-import review or run the queued test or verify operation. When the license check
 * fails, the queued work is cancelled with a message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DScriptStudio.Core;
using Plant3DToolkit.Licensing;

namespace Plant3DScriptStudio;

public static class Commands
{
    public static void TestSignal(ResultBuffer arguments)
    {
        // A null buffer, a count other than two, or a non-string value makes the call do nothing.
        var values = arguments?.AsArray();
        if (values is { Length: 2 } && values[0].Value is string client && values[1].Value is string signal)
            ScriptStudioOperations.TestSignal(client, signal);
    }

    [CommandMethod(BrowserComponentImport.CommandName, CommandFlags.NoHistory)]
    public static void ImportBrowserComponent()
    {
        BrowserComponentImport.Run();
    }

    [CommandMethod("P3DSCRIPTSTUDIO_TEST_INTERNAL", CommandFlags.NoHistory)]
    public static void RunQueuedTest()
    {
        if (!CheckLicense())
        {
            ScriptStudioOperations.CancelQueued("Cancelled: a valid GarmeVia license is required.");
            return;
        }
        ScriptStudioOperations.RunQueuedTest();
    }

    [CommandMethod("P3DSCRIPTSTUDIO_VERIFY_INTERNAL", CommandFlags.NoHistory)]
    public static void RunQueuedVerify()
    {
        if (!CheckLicense())
        {
            ScriptStudioOperations.CancelQueued("Cancelled: a valid GarmeVia license is required.");
            return;
        }
        ScriptStudioOperations.RunQueuedVerify();
    }

    internal static bool CheckLicense()
    {
        var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
        // With no drawing open the editor is null and guard messages are dropped; otherwise each
        // message starts on a fresh command line.
        return FeatureLicenseGuard.EnsureLicensed(msg => editor?.WriteMessage("\n" + msg));
    }

}
