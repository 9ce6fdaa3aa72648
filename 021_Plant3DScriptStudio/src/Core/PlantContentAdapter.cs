using System;
using System.IO;
using Autodesk.AutoCAD.Runtime;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// Loads Plant's content adapter module, which defines TESTACPSCRIPT1, before a test or a
    /// verification calls it.
    /// </summary>
    internal static class PlantContentAdapter
    {
        public const string ModuleName = "PnP3dACPAdapter.arx";

        /// <summary>
        /// Returns "" when the adapter is loaded (already or now), otherwise a message for the
        /// command line.
        /// </summary>
        public static string EnsureLoaded()
        {
            var linker = SystemObjects.DynamicLinker;
            foreach (string module in linker.GetLoadedModules())
            {
                if (string.Equals(Path.GetFileName(module), ModuleName, StringComparison.OrdinalIgnoreCase))
                    return "";
            }

            try
            {
                return linker.LoadModule(ModuleName, false, false)
                    ? ""
                    : "Could not load " + ModuleName + "; TESTACPSCRIPT1 may be undefined.";
            }
            catch (System.Exception ex)
            {
                return "Could not load " + ModuleName + " (" + ex.Message + "); TESTACPSCRIPT1 may be undefined.";
            }
        }
    }
}
