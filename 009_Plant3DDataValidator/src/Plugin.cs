/*
 * Supplies the load and unload hooks AutoCAD calls for this extension; both are empty.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Plant3DDataValidator
{
    public sealed class Plugin : IExtensionApplication
    {
        public void Initialize()
        {
        }

        public void Terminate()
        {
        }
    }
}
