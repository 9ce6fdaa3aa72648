using System;
using System.IO;

namespace GarmeVia;

/// <summary>
/// Decides which loaded partial menus are the retired Clipper shortcut menus that earlier versions
/// wrote into the add-in's own support folder. A menu must both lie in that folder and carry a
/// GarmeVia Clipper menu group, so a user's or another add-in's menu is never unloaded.
/// </summary>
internal static class ClipperShortcutPolicy
{
    internal static bool IsRetiredMenu(string cuixPath, string supportFolder, string menuGroupName)
    {
        if (string.IsNullOrWhiteSpace(cuixPath) || string.IsNullOrWhiteSpace(supportFolder) ||
            string.IsNullOrWhiteSpace(menuGroupName))
            return false;

        string folder = Path.GetFullPath(supportFolder)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string? menuFolder = Path.GetDirectoryName(Path.GetFullPath(cuixPath));
        if (!string.Equals(menuFolder, folder, StringComparison.OrdinalIgnoreCase))
            return false;

        return menuGroupName.StartsWith("GarmeVia", StringComparison.OrdinalIgnoreCase) &&
               menuGroupName.IndexOf("Clipper", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
