using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;

namespace AssigntagExtended.Config;

/// <summary>Finds the folder of the plant project a drawing belongs to.</summary>
internal static class ProjectFolderResolver
{
    /// <summary>
    /// The current project's folder; empty when no project is open (the host keeps one current
    /// project, and a drawing of another project cannot be active in it).
    /// </summary>
    public static string Resolve(Document? doc)
    {
        try { return PlantApplication.CurrentProject?.ProjectFolderPath ?? string.Empty; }
        catch { return string.Empty; }
    }
}
