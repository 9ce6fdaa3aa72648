/*
 * Ties the clipper to AutoCAD's load and unload: the service starts on load, and on unload the
 * palette shuts down before the service.
 */
using Autodesk.AutoCAD.Runtime;
using Plant3DClipper.Core;
using Plant3DClipper.UI;

namespace Plant3DClipper;

public sealed class Plugin : IExtensionApplication
{
    public void Initialize() => ClipperService.Initialize();
    public void Terminate()
    {
        ClipperPaletteManager.Shutdown();
        ClipperService.Shutdown();
    }
}
