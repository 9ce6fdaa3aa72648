/*
 * On unload, Terminate shuts down the operations layer and swallows any exception so host shutdown
 * continues.
 */
using Autodesk.AutoCAD.Runtime;
using Plant3DScriptStudio.Core;

namespace Plant3DScriptStudio;

public sealed class Plugin : IExtensionApplication
{
    public void Initialize()
    {
    }

    public void Terminate()
    {
        try
        {
            ScriptStudioOperations.Shutdown();
        }
        catch
        {
        }
    }
}
