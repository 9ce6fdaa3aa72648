using Autodesk.AutoCAD.Runtime;
using Plant3DQuickEdit.Ribbon;
using Plant3DQuickEdit.UI;
using System;
using System.Linq;
using System.Windows.Forms;

namespace Plant3DQuickEdit
{
    public class ExtApp : IExtensionApplication
    {
        // Keep message filter alive for application lifetime
        private static readonly GlobalClickCommitFilter _clickFilter = new GlobalClickCommitFilter();

        /// <summary>
        /// A failure to add the message filter is swallowed, so loading carries on without
        /// click-commit instead of aborting.
        /// </summary>
        public void Initialize()
        {
            SelectionMonitor.Start();

            // Add a fallback local panel only if the toolkit host is not already loaded.
            if (!IsToolkitHostLoaded())
            {
                RibbonSetup.AddPanel();
            }

            // Install global click-commit filter
            try { Application.AddMessageFilter(_clickFilter); } catch { }
        }

        public void Terminate()
        {
            // Filter removal errors are likewise swallowed so that unload always completes.
            SelectionMonitor.Stop();
            // Remove click-commit filter
            try { Application.RemoveMessageFilter(_clickFilter); } catch { }
        }

        // Detect whether the CAD Tools host (GarmeVia) is loaded in this AutoCAD session.
        private static bool IsToolkitHostLoaded()
        {
            // Matches simple assembly names without regard to case, and only among assemblies
            // loaded so far. If the host loads after this add-in, the local panel is still added.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => string.Equals(a.GetName().Name, "GarmeVia", StringComparison.OrdinalIgnoreCase));
        }
    }
}
