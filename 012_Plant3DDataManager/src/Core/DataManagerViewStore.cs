/*
 * Saves and loads named view settings as indented JSON files, one file per view, in a folder per
 * project scope. Load merges an optional shared folder with the per-user folder, and the per-user
 * file wins when two views share a name (ignoring case); the result is sorted by name. Save writes
 * only to the per-user folder and never to the shared one. Both folder roots come from optional
 * JSON location files in the user's application data folder, which are read again on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

internal static class DataManagerViewStore
{
    /// <summary>
    /// Load's file search and Save's file name both use this suffix, so changing it hides every
    /// view file saved with the old one.
    /// </summary>
    private const string Extension = ".view.json";
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public static List<DataManagerViewSettings> Load(ProjectScope scope)
    {
        // Because the keys ignore case, "Pipes" and "pipes" count as one view, and whichever is
        // assigned last is kept.
        var loaded = new Dictionary<string, DataManagerViewSettings>(StringComparer.OrdinalIgnoreCase);
        // Shared views are loaded first; a private view with the same name
        // overrides them.
        foreach (var view in LoadFromFolder(GetSharedFolder(scope)))
            loaded[view.Name] = view;
        // Directory.GetFiles returns files in no guaranteed order, so if two files in one folder
        // hold the same name, which one survives is not fixed.
        foreach (var view in LoadFromFolder(GetFolder(scope)))
            loaded[view.Name] = view;
        // Sorting ignores case, which matches the comparer used for the dictionary keys.
        return loaded.Values.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void Save(ProjectScope scope, DataManagerViewSettings view)
    {
        var folder = GetFolder(scope);
        Directory.CreateDirectory(folder);
        // The caller's own object is changed here, so after Save it carries the new Version and
        // SavedAt values.
        view.Version = 2;
        view.SavedAt = DateTimeOffset.UtcNow;
        // Names that differ only in invalid characters map to the same file. For example, "A/B"
        // and "A:B" both become "A_B.view.json", and the second save overwrites the first.
        var path = Path.Combine(folder, SanitizeFileName(view.Name) + Extension);
        File.WriteAllText(path, JsonSerializer.Serialize(view, Options));
    }

    /// <summary>
    /// The layout is &lt;views root&gt;\DataManager\&lt;scope text&gt;, so each scope reads and
    /// writes its own folder.
    /// </summary>
    public static string GetFolder(ProjectScope scope) =>
        Path.Combine(GetViewsFolder(), "DataManager", scope.ToString());

    /// <summary>The shared views folder, or an empty string when no shared
    /// location is configured.</summary>
    public static string GetSharedFolder(ProjectScope scope)
    {
        var root = GetSharedViewsFolder();
        return string.IsNullOrWhiteSpace(root)
            ? "" : Path.Combine(root, "DataManager", scope.ToString());
    }

    private static List<DataManagerViewSettings> LoadFromFolder(string folder)
    {
        // An empty folder string, as GetSharedFolder returns when nothing is configured, yields no
        // views instead of searching the current directory.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return [];

        var views = new List<DataManagerViewSettings>();
        foreach (var path in Directory.GetFiles(folder, "*" + Extension))
        {
            // If any file fails to read or parse, that one file is skipped and the others still
            // load.
            try
            {
                var view = JsonSerializer.Deserialize<DataManagerViewSettings>(File.ReadAllText(path), Options);
                // Files without a name are dropped because the name is the merge key in Load.
                if (view == null || string.IsNullOrWhiteSpace(view.Name)) continue;
                // After this step, callers can rely on every list property being non-null, even
                // for older files that left them out.
                Normalize(view);
                views.Add(view);
            }
            catch { }
        }
        return views;
    }

    private static void Normalize(DataManagerViewSettings view)
    {
        view.SelectedClasses ??= [];
        view.SelectedFields ??= [];
        view.HiddenFamilies ??= [];
        view.HiddenClasses ??= [];
        view.Columns ??= [];
        view.HiddenDefaultColumns ??= [];
    }

    /// <summary>The per-user views root, optionally overridden by a
    /// <c>ViewsStorageLocation.json</c>.</summary>
    private static string GetViewsFolder()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var configPath = Path.Combine(appData, "GarmeVia", "ViewsStorageLocation.json");
        try
        {
            if (File.Exists(configPath))
            {
                // No options are passed, so property matching is case-sensitive and the JSON key
                // must be spelled "Folder".
                var config = JsonSerializer.Deserialize<ViewsStorageLocationConfig>(File.ReadAllText(configPath));
                // Environment variables such as %USERPROFILE% are expanded, and a relative path is
                // resolved against the process's current directory.
                if (!string.IsNullOrWhiteSpace(config?.Folder))
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(config.Folder));
            }
        }
        catch { }
        // This default is used when the location file is missing, unreadable, or has a blank
        // Folder.
        return Path.Combine(appData, "GarmeVia", "SavedViews");
    }

    /// <summary>The shared views folder named in a
    /// <c>SharedViewsStorageLocation.json</c> (e.g. a network share the whole
    /// team can read). Views stored there combine with each user's own views.
    /// Optional.</summary>
    private static string GetSharedViewsFolder()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var configPath = Path.Combine(appData, "GarmeVia", "SharedViewsStorageLocation.json");
        try
        {
            if (File.Exists(configPath))
            {
                var config = JsonSerializer.Deserialize<ViewsStorageLocationConfig>(File.ReadAllText(configPath));
                if (!string.IsNullOrWhiteSpace(config?.Folder))
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(config.Folder));
            }
        }
        catch { }
        // An empty string means no shared location, and LoadFromFolder then returns nothing for
        // it.
        return "";
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new System.Text.StringBuilder();
        foreach (var ch in name)
            builder.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        // Trimming spaces first and then dots turns " ..My View. " into "My View". A name made
        // only of dots becomes "", which gives the file ".view.json".
        return builder.ToString().Trim().Trim('.');
    }

    /// <summary>
    /// Both location files are read into this type; only Folder is read from them.
    /// </summary>
    private sealed class ViewsStorageLocationConfig
    {
        public string Folder { get; set; } = "";
    }
}
