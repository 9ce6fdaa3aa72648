/*
 * Hooks into AutoCAD load and unload, using a static flag so repeated initialize or terminate
 * calls do nothing.
 */
using Autodesk.AutoCAD.Runtime;

namespace Plant3DDrawingRegister;

public sealed class Plugin : IExtensionApplication
{
    /// <summary>
    /// Shared by all instances; the two lifecycle methods only toggle it.
    /// </summary>
    private static bool _initialized;

    public void Initialize() => InitializeSharedServices();

    public static void InitializeSharedServices()
    {
        if (_initialized) return;

        _initialized = true;
    }

    public void Terminate() => TerminateSharedServices();

    public static void TerminateSharedServices()
    {
        if (!_initialized) return;
        _initialized = false;
    }
}
