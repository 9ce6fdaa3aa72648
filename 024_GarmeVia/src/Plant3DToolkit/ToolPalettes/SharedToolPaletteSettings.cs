/*
 * Resolves the folders used for tool palettes. One is a shared location named in a JSON pointer
 * file under the user's roaming application data. The other sits under the current Plant project
 * folder, which is found by reflection. An empty string means "not configured" throughout, and
 * invalid configured paths throw InvalidDataException.
 */
using System.Text.Json;

namespace Plant3DToolkit.ToolPalettes;

internal static class SharedToolPaletteSettings
{
    internal static string SettingsFolder
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");
        }
    }

    internal static string PointerPath => Path.Combine(SettingsFolder, "SharedAdminLocation.json");

    public static string GetSharedLocation()
    {
        // A missing pointer file means no shared location; a malformed file makes
        // JsonDocument.Parse throw, and that exception is not caught here.
        if (!File.Exists(PointerPath))
            return "";

        using var document = JsonDocument.Parse(File.ReadAllText(PointerPath));
        if (!document.RootElement.TryGetProperty("Folder", out var folderProperty))
            return "";

        var folder = folderProperty.GetString();
        if (string.IsNullOrWhiteSpace(folder))
            return "";

        // Environment variables are expanded before validation, so the expanded value is what must
        // be absolute.
        folder = Environment.ExpandEnvironmentVariables(folder.Trim());
        var isUnc = folder.StartsWith(@"\\", StringComparison.Ordinal) ||
            folder.StartsWith("//", StringComparison.Ordinal);
        // "D:/Palettes" passes as a drive path, while "C:Palettes" and "Palettes" fail both tests
        // and are rejected.
        var isDriveLetter = folder.Length >= 3 &&
            char.IsLetter(folder[0]) &&
            folder[1] == ':' &&
            (folder[2] == '\\' || folder[2] == '/');
        if (folder.IndexOf(';') >= 0 || (!isUnc && !isDriveLetter))
            throw new InvalidDataException("Shared Location must be an absolute folder path without semicolons.");

        // GetFullPath normalises separators and resolves any ".." segments in the accepted path.
        return Path.GetFullPath(folder);
    }

    public static string GetPaletteLocation()
    {
        var root = GetSharedLocation();
        return string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "ToolPalettes");
    }

    public static string GetProjectPublishRoot(string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(projectFolder))
            return "";

        // A relative project folder is resolved against the process's current directory before the
        // semicolon check.
        var root = Path.GetFullPath(projectFolder);
        if (root.IndexOf(';') >= 0)
            throw new InvalidDataException("Project palette paths cannot contain semicolons.");
        return Path.Combine(root, "Related Files", "GarmeVia");
    }

    public static string GetProjectPaletteLocation(string projectFolder)
    {
        var root = GetProjectPublishRoot(projectFolder);
        return root.Length == 0 ? "" : Path.Combine(root, "ToolPalettes");
    }

    public static string GetCurrentProjectFolder()
    {
        // The Plant application type is looked up by name in any loaded assembly, so no
        // compile-time reference is needed. If the type, the current project or its folder path is
        // missing, the result is an empty string.
        var applicationType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Autodesk.ProcessPower.PlantInstance.PlantApplication", false))
            .FirstOrDefault(type => type != null);
        var project = applicationType
            ?.GetProperty("CurrentProject", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            ?.GetValue(null);
        var folder = project?.GetType()
            .GetProperty("ProjectFolderPath")
            ?.GetValue(project) as string;
        return string.IsNullOrWhiteSpace(folder) ? "" : Path.GetFullPath(folder);
    }
}
