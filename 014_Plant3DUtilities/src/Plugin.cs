/*
 * Loads as an AutoCAD extension application that adds the ribbon at startup unless the host
 * assembly is present, and shuts down context help on unload.
 */
using System;
using System.Linq;
using Plant3DUtilities.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Plant3DToolkit.Licensing;

namespace Plant3DUtilities
{
    public class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
            // The ribbon is added only when no assembly named GarmeVia is already loaded,
            // matched case-insensitively.
            if (!IsToolkitHostLoaded())
            {
                RibbonSetup.AddRibbon();
            }
        }

        public void Terminate()
        {
            Plant3DToolkit.UI.RibbonContextHelp.Shutdown();
        }

        private static bool IsToolkitHostLoaded()
        {
            // Checks the simple name of every assembly loaded in the current AppDomain.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
        }
    }
}
