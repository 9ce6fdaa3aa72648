/*
 * Exposes a LISP function that forwards its argument buffer to the Script Studio test signal and
 * returns 1 afterwards.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace GarmeVia;

public static class ScriptStudioTestCallbacks
{
    [LispFunction("GARMEVIA_STUDIO_TEST_SIGNAL")]
    public static int TestSignal(ResultBuffer arguments)
    {
        Plant3DScriptStudio.Commands.TestSignal(arguments);
        return 1;
    }
}
