/*
 * Does nothing on load, and on unload turns Color Rules off while ignoring any error.
 */
using Autodesk.AutoCAD.Runtime;
namespace Plant3DColorRules;

public sealed class Plugin : IExtensionApplication
{
    public void Initialize()
    {
    }

    public void Terminate()
    {
        try { ColorRuleService.Off(); } catch { }
    }
}
