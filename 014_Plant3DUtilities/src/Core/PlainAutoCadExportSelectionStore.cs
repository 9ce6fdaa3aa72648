/*
 * Saves named export selection sets as indented JSON files ending in ".export.json", and loads
 * them back. Load merges an optional shared folder with a per-user folder, while Save writes only
 * to the per-user folder. Each folder location is read from an optional JSON config file under the
 * user's application data folder. If that file is missing, unreadable or names no folder, the
 * per-user location falls back to a default and the shared location becomes empty. An empty shared
 * location is skipped when loading.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Plant3DUtilities.Core;

public static class PlainAutoCadExportSelectionStore
{
    const string Extension = ".export.json";

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static List<ExportSelectionSet> Load()
    {
        Dictionary<string, ExportSelectionSet> values =
            new(StringComparer.OrdinalIgnoreCase);

        // The shared folder is read first so that a personal set with the same name replaces it.
        // Names are compared ignoring case, so a shared "Piping" and a personal "piping" leave
        // only the personal one.
        foreach (var item in LoadFromFolder(GetSharedFolder()))
            values[item.Name] = item;

        foreach (var item in LoadFromFolder(GetFolder()))
            values[item.Name] = item;

        // The merged sets are sorted by name, ignoring case.
        return values.Values
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static void Save(ExportSelectionSet selection)
    {
        string folder = GetFolder();
        Directory.CreateDirectory(folder);

        // This changes the caller's object. Blank paths are dropped, and repeated paths that
        // differ only in case are reduced to their first occurrence.
        selection.DrawingPaths = selection.DrawingPaths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        selection.SavedAt = DateTimeOffset.UtcNow;

        // The file name comes only from the sanitized set name. Two names that sanitize to the
        // same text write to the same file, so the later save replaces the earlier one.
        string path = Path.Combine(
            folder,
            SanitizeFileName(selection.Name) + Extension);
        File.WriteAllText(
            path,
            JsonSerializer.Serialize(selection, Options));
    }

    public static string GetFolder()
    {
        return Path.Combine(GetViewsFolder(), "Export");
    }

    public static string GetSharedFolder()
    {
        string sharedViews = GetSharedViewsFolder();
        // An empty result means there is no shared folder. LoadFromFolder then returns nothing,
        // because Directory.Exists is false for an empty path.
        if (string.IsNullOrWhiteSpace(sharedViews))
            return "";

        return Path.Combine(sharedViews, "Export");
    }

    static List<ExportSelectionSet> LoadFromFolder(string folder)
    {
        if (!Directory.Exists(folder))
            return new();

        var result = new List<ExportSelectionSet>();
        foreach (string file in Directory.GetFiles(folder, "*" + Extension))
        {
            try
            {
                ExportSelectionSet? selection = JsonSerializer
                    .Deserialize<ExportSelectionSet>(File.ReadAllText(file), Options);
                // Sets without a name are dropped, because Load uses the name as the merge key.
                if (selection is not null
                    && !string.IsNullOrWhiteSpace(selection.Name))
                {
                    result.Add(selection);
                }
            }
            catch
            {
                // Ignore unreadable files
            }
        }

        return result;
    }

    static string GetViewsFolder()
    {
        string configPath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "GarmeVia",
            "ViewsStorageLocation.json");

        try
        {
            if (File.Exists(configPath))
            {
                ViewsStorageLocationConfig? config = JsonSerializer
                    .Deserialize<ViewsStorageLocationConfig>(
                        File.ReadAllText(configPath));

                // The configured folder may contain environment variables such as %APPDATA%. These
                // are expanded and the path is made absolute. Any read or parse error falls
                // through to the default folder below.
                if (!string.IsNullOrWhiteSpace(config?.Folder))
                {
                    return Path.GetFullPath(
                        Environment.ExpandEnvironmentVariables(
                            config.Folder));
                }
            }
        }
        catch
        {
        }

        return Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "GarmeVia",
            "SavedViews");
    }

    /// <summary>
    /// This works the same way as GetViewsFolder but reads a separate config file. Its fallback is
    /// an empty string, not a default folder.
    /// </summary>
    static string GetSharedViewsFolder()
    {
        string configPath = Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "GarmeVia",
            "SharedViewsStorageLocation.json");

        try
        {
            if (File.Exists(configPath))
            {
                ViewsStorageLocationConfig? config = JsonSerializer
                    .Deserialize<ViewsStorageLocationConfig>(
                        File.ReadAllText(configPath));

                if (!string.IsNullOrWhiteSpace(config?.Folder))
                {
                    return Path.GetFullPath(
                        Environment.ExpandEnvironmentVariables(
                            config.Folder));
                }
            }
        }
        catch
        {
        }

        return "";
    }

    static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder builder = new();
        foreach (char character in name)
            builder.Append(Array.IndexOf(invalid, character) >= 0
                ? '_'
                : character);

        // Each invalid file-name character becomes an underscore. Spaces and dots are then trimmed
        // from both ends. For example, on Windows "My: Set." becomes "My_ Set".
        return builder.ToString().Trim().Trim('.');
    }

    /// <summary>
    /// This is the shape of both location config files. A missing Folder stays empty and so counts
    /// as not configured.
    /// </summary>
    sealed class ViewsStorageLocationConfig
    {
        public string Folder { get; set; } = "";
    }
}
