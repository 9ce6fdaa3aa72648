/*
 * Resolves the folders where tool palettes are published. A machine-wide shared location is read
 * from a pointer JSON file in the user's roaming application data. Each project also has a palette
 * location under its Related Files folder. GetSharedLocation is strict: it throws on unreadable
 * JSON and on path forms it refuses. ReadSharedAdminFolder accepts any form and swallows errors.
 * GetCurrentProjectFolder feeds the project-based methods with the active project's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Plant3DToolkit.ToolPalettes;

internal static class SharedToolPaletteSettings
{
    internal static string SettingsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");

    internal static string PointerPath =>
        Path.Combine(SettingsFolder, "SharedAdminLocation.json");

    /// <summary>
    /// Returns "" when the pointer file, its Folder property or the property's value is missing or
    /// blank. Malformed JSON or a non-string Folder throws. Environment variables are expanded
    /// before the checks, so "%USERPROFILE%\Pal" is judged by its expanded form.
    /// </summary>
    public static string GetSharedLocation()
    {
        if (!File.Exists(PointerPath)) return "";
        using var document = JsonDocument.Parse(File.ReadAllText(PointerPath));
        if (!document.RootElement.TryGetProperty("Folder", out var folderElement)) return "";
        var folder = folderElement.GetString();
        if (string.IsNullOrWhiteSpace(folder)) return "";
        folder = Environment.ExpandEnvironmentVariables(folder.Trim());
        // Rooted means a UNC path in either slash style, or a drive letter followed by a colon and
        // a separator. "C:Pal", "\Pal" and "Pal" all fail this test.
        var rooted = folder.StartsWith(@"\\", StringComparison.Ordinal)
            || folder.StartsWith("//", StringComparison.Ordinal)
            || (folder.Length >= 3 && char.IsLetter(folder[0]) && folder[1] == ':'
                && (folder[2] == '\\' || folder[2] == '/'));
        if (folder.IndexOf(';') >= 0 || !rooted)
            throw new InvalidDataException("Shared Location must be an absolute folder path without semicolons.");
        return Path.GetFullPath(folder);
    }

    /// <summary>
    /// The folder in the pointer file, expanded and made full; "" when none is set or the pointer
    /// cannot be read. Unlike GetSharedLocation it refuses no path form.
    /// </summary>
    internal static string ReadSharedAdminFolder()
    {
        try
        {
            if (!File.Exists(PointerPath)) return "";
            using var json = JsonDocument.Parse(File.ReadAllText(PointerPath));
            var folder = json.RootElement.TryGetProperty("Folder", out var value) ? value.GetString() : null;
            return string.IsNullOrWhiteSpace(folder)
                ? ""
                : Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder!.Trim()));
        }
        catch
        {
            return "";
        }
    }

    public static string GetPaletteLocation()
    {
        var location = GetSharedLocation();
        // An unset shared location gives "" rather than a bare "ToolPalettes" relative path, and
        // any exception from GetSharedLocation passes through unchanged.
        return string.IsNullOrEmpty(location) ? "" : Path.Combine(location, "ToolPalettes");
    }

    // Administration-published project palettes are content. Keep these paths
    // under Related Files instead of storing project-specific copies in
    // roaming user preferences.
    public static string GetProjectPublishRoot(string projectFolder)
    {
        // A blank folder gives "". The semicolon check runs after GetFullPath, so a relative input
        // is first resolved against the current directory.
        if (string.IsNullOrWhiteSpace(projectFolder)) return "";
        var folder = Path.GetFullPath(projectFolder);
        if (folder.IndexOf(';') >= 0)
            throw new InvalidDataException("Project palette paths cannot contain semicolons.");
        return Path.Combine(folder, "Related Files", "GarmeVia");
    }

    public static string GetProjectPaletteLocation(string projectFolder)
    {
        var root = GetProjectPublishRoot(projectFolder);
        // The length test relies on GetProjectPublishRoot returning "" for blank input, so no
        // relative "ToolPalettes" path is produced.
        return root.Length == 0 ? "" : Path.Combine(root, "ToolPalettes");
    }

    // Read the active Plant3D project without a compile-time dependency on
    // its API assembly.
    public static string GetCurrentProjectFolder()
    {
        // Takes the first loaded assembly that defines the type. The method returns "" when no
        // such assembly is loaded, no project is open, or the folder is blank.
        var plantInstanceType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType(
                "Autodesk.ProcessPower.PlantInstance.PlantApplication", throwOnError: false))
            .FirstOrDefault(t => t != null);
        var project = plantInstanceType?
            .GetProperty("CurrentProject", BindingFlags.Public | BindingFlags.Static)?
            .GetValue(null);
        if (project?.GetType().GetProperty("ProjectFolderPath")?.GetValue(project)
            is string folder && !string.IsNullOrWhiteSpace(folder))
            return Path.GetFullPath(folder);
        return "";
    }
}
