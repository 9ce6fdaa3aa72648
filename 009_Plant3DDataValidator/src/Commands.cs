/*
 * Registers two AutoCAD commands that open the Data Validator palette once the license check
 * passes. The Session flag runs them in application context rather than inside one document's
 * command context.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDataValidator.UI;

// Plant3DDataValidator.Commands is declared in 024's AssemblyInfo.cs, the assembly's one list of command classes (024's first).

namespace Plant3DDataValidator
{
    public static class Commands
    {
        [CommandMethod("P3DVALIDATOR", CommandFlags.Session)]
        [CommandMethod("P3DVAL", CommandFlags.Session)]
        public static void ShowDataValidator()
        {
            if (!CheckLicense())
            {
                return;
            }

            DataValidatorPaletteManager.GetOrCreate();
        }

        private static bool CheckLicense()
        {
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // When no document is active, ed is null and license messages are dropped. A false
            // result ends the command before the palette is created or shown.
            return Plant3DToolkit.Licensing.FeatureLicenseGuard.EnsureLicensed(msg => ed?.WriteMessage("\n" + msg));
        }
    }
}
