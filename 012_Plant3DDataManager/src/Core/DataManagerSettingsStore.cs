/*
 * Reads and writes the plugin settings as indented JSON, combining a shared file with a per-user
 * file. Load reads both through Normalize and merges them scope by scope, while Save writes only
 * the per-user file. The shared path comes from a small location file when that file names a path.
 * Otherwise it is a default under the roaming application data folder, seeded once from a
 * project-folder copy, with an older settings file as a read fallback. Read failures yield default
 * settings, while SetCustomConfigRoot and ClearCustomConfigPath let I/O errors surface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;

using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

internal static class DataManagerSettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    private const string ConfigFileName = "Plant3DDataManager.json";
    private const string UserConfigFileName = "Plant3DDataManager.user.json";
    private const string LocationFileName = "Plant3DDataManager.location.json";

    public static DataManagerSettings Load(Document? doc)
    {
        DataManagerSettings shared = LoadShared(doc);
        DataManagerSettings user = LoadUserConfig(doc);

        // A user file with no scopes, no last scope and a NaN window left edge is taken as holding
        // no saved state, so the shared settings are returned as they are.
        if (user.Scopes.Count == 0 && string.IsNullOrEmpty(user.LastScope)
            && double.IsNaN(user.Window.Left))
        {
            return shared;
        }

        // The higher Version is kept and a non-empty user LastScope wins. The scope dictionary
        // starts as a copy of the shared one with the same comparer, so the shared instance is not
        // changed below.
        DataManagerSettings merged = new()
        {
            Version = System.Math.Max(shared.Version, user.Version),
            LastScope = !string.IsNullOrEmpty(user.LastScope) ? user.LastScope : shared.LastScope,
            Window = user.Window ?? shared.Window,
            Scopes = new Dictionary<string, ScopeSettings>(shared.Scopes, shared.Scopes.Comparer)
        };

        // Scopes found only in the user file are copied whole, and scopes found in both files go
        // through MergeScope. Scopes found only in the shared file stay as they are.
        foreach ((string key, ScopeSettings userScope) in user.Scopes)
        {
            if (!merged.Scopes.TryGetValue(key, out ScopeSettings? sharedScope))
            {
                merged.Scopes[key] = CloneScope(userScope);
            }
            else
            {
                merged.Scopes[key] = MergeScope(sharedScope, userScope);
            }
        }

        return merged;
    }

    /// <summary>
    /// Writes the given settings to the per-user file only, creating its folder first; the shared
    /// file is not touched here. Any I/O or serialization error is swallowed without being
    /// reported.
    /// </summary>
    public static void Save(Document? doc, DataManagerSettings settings)
    {
        try
        {
            string userPath = GetUserConfigPath(doc);
            Directory.CreateDirectory(Path.GetDirectoryName(userPath)!);
            File.WriteAllText(userPath, JsonSerializer.Serialize(settings, Options));
        }
        catch
        {
        }
    }

    public static DataManagerSettings LoadShared(Document? doc)
    {
        try
        {
            // Resolving this path may copy a project-folder file into place as a side effect,
            // before the existence check below.
            string path = SharedSettingsPath(doc);
            if (!File.Exists(path))
            {
                // When the shared file is missing, the older settings file is read instead if it
                // exists. If neither file exists, default settings are returned.
                path = File.Exists(LegacySettingsPath()) ? LegacySettingsPath() : path;
            }

            if (!File.Exists(path))
                return new DataManagerSettings();

            DataManagerSettings? loaded = JsonSerializer.Deserialize<DataManagerSettings>(File.ReadAllText(path), Options);
            return Normalize(loaded);
        }
        catch
        {
            return new DataManagerSettings();
        }
    }

    public static DataManagerSettings LoadUserConfig(Document? doc)
    {
        try
        {
            string path = GetUserConfigPath(doc);
            if (!File.Exists(path))
                return new DataManagerSettings();

            DataManagerSettings? loaded = JsonSerializer.Deserialize<DataManagerSettings>(File.ReadAllText(path), Options);
            return Normalize(loaded);
        }
        catch
        {
            return new DataManagerSettings();
        }
    }

    public static string GetUserConfigPath(Document? doc)
    {
        return Path.Combine(UserSettingsFolder(), UserConfigFileName);
    }

    public static string SharedSettingsPath(Document? doc)
    {
        string locationPath = GetLocationPath();
        string configPath;
        try
        {
            // A path named in the location file takes precedence and is returned without checking
            // that a file exists there. LoadShared then applies its legacy fallback if the file is
            // missing.
            string? configured = TryReadConfiguredPath(locationPath, doc);
            if (!string.IsNullOrWhiteSpace(configured))
                return configured;
        }
        catch
        {
        }

        configPath = Path.Combine(UserSettingsFolder(), ConfigFileName);
        // Migration is attempted each time the default path is resolved, but it copies only while
        // no file exists at that path.
        TryMigrateLegacyProjectSettings(doc, configPath);
        return configPath;
    }

    public static string SetCustomConfigRoot(Document? doc, string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
            throw new ArgumentException("Folder is required.", nameof(rootFolder));

        // Environment variables are expanded and the folder is made absolute. The location file
        // then stores that folder plus the fixed config file name, but the config file itself is
        // not created here.
        string normalizedFolder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(rootFolder));
        string configPath = Path.Combine(normalizedFolder, ConfigFileName);
        string? dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        string locationPath = GetLocationPath();
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        TryWriteConfiguredPath(locationPath, configPath);
        return configPath;
    }

    public static void ClearCustomConfigPath(Document? doc)
    {
        // Deleting the location file makes SharedSettingsPath fall back to the default path on its
        // next call.
        string locationPath = GetLocationPath();
        if (File.Exists(locationPath))
            File.Delete(locationPath);
    }

    /// <summary>
    /// Reports only the read-only attribute of the per-user file; a missing file or any error
    /// counts as writable.
    /// </summary>
    public static bool IsConfigReadOnly(Document? doc)
    {
        try
        {
            string path = GetUserConfigPath(doc);
            if (!File.Exists(path))
                return false;

            return (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }
        catch
        {
            return false;
        }
    }

    public static string SettingsPath(Document? doc)
    {
        return SharedSettingsPath(doc);
    }

    private static string GetLocationPath()
    {
        return Path.Combine(UserSettingsFolder(), LocationFileName);
    }

    private static string? TryReadConfiguredPath(string locationPath, Document? doc)
    {
        try
        {
            if (!File.Exists(locationPath))
                return null;

            ConfigLocation? loc = JsonSerializer.Deserialize<ConfigLocation>(File.ReadAllText(locationPath), Options);
            // A blank ConfigPath counts as not configured, and so does any parse or I/O error.
            // Otherwise environment variables are expanded and the result is made absolute.
            return string.IsNullOrWhiteSpace(loc?.ConfigPath) ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(loc!.ConfigPath));
        }
        catch
        {
            return null;
        }
    }

    private static void TryWriteConfiguredPath(string locationPath, string configPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        ConfigLocation loc = new() { ConfigPath = configPath };
        File.WriteAllText(locationPath, JsonSerializer.Serialize(loc, Options));
    }

    private sealed class ConfigLocation
    {
        public string ConfigPath { get; set; } = "";
    }

    private static string LegacySettingsPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia", "DataManagerSettings.json");
    }

    private static string UserSettingsFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");
    }

    /// <summary>
    /// Copies the settings file from the project's Related Files\Custom plugins folder to the new
    /// default path. The early return and overwrite set to false leave an existing file there
    /// untouched, and failures are ignored.
    /// </summary>
    private static void TryMigrateLegacyProjectSettings(Document? doc, string newPath)
    {
        try
        {
            if (File.Exists(newPath))
                return;

            string projectFolder = GetProjectFolder(doc);
            string oldPath = Path.Combine(projectFolder, "Related Files", "Custom plugins", ConfigFileName);
            if (!File.Exists(oldPath))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Copy(oldPath, newPath, overwrite: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Repairs deserialized settings so later code can rely on non-null collections and values in
    /// range. Nulls become empty objects, zoom, preview limit and pane width are brought into
    /// range, and an undefined LoadScope becomes CurrentDrawing.
    /// </summary>
    private static DataManagerSettings Normalize(DataManagerSettings? settings)
    {
        if (settings is null)
            settings = new DataManagerSettings();

        settings.Window ??= new WindowLayoutSettings();
        settings.Window.NavigationPaneWidth = NormalizeNavigationPaneWidth(settings.Window.NavigationPaneWidth);
        // Settings stored with a Version below 2 have SelectedFields cleared in every scope. A
        // file that omits Version keeps the initializer value 2 and is not cleared. Every result
        // is then stamped as version 2.
        bool upgradeSavedViews = settings.Version < 2;
        settings.Scopes ??= new Dictionary<string, ScopeSettings>(System.StringComparer.OrdinalIgnoreCase);
        // Scopes are copied into a new case-insensitive dictionary, so key lookups ignore case
        // whatever comparer the deserialized dictionary carries. A null scope value becomes a
        // fresh ScopeSettings.
        Dictionary<string, ScopeSettings> normalizedScopes = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (var kv in settings.Scopes)
        {
            ScopeSettings scope = kv.Value ?? new ScopeSettings();
            if (upgradeSavedViews)
                scope.SelectedFields.Clear();
            scope.HiddenFamilies ??= new List<string>();
            scope.HiddenClasses ??= new List<string>();
            scope.SelectedClasses ??= new List<string>();
            scope.Columns ??= new List<ColumnLayoutSettings>();
            scope.Views ??= new List<DataManagerViewSettings>();
            scope.HiddenDefaultColumns ??= new List<string>();
            scope.ZoomFactor = ClampZoomFactor(scope.ZoomFactor);
            scope.PreviewRowLimit = NormalizePreviewRowLimit(scope.PreviewRowLimit);
            if (!System.Enum.IsDefined(typeof(DataManagerLoadScope), scope.LoadScope))
                scope.LoadScope = DataManagerLoadScope.CurrentDrawing;
            normalizedScopes[kv.Key] = scope;
        }
        settings.Scopes = normalizedScopes;
        settings.Version = 2;
        return settings;
    }

    /// <summary>
    /// Values that are NaN, infinite or non-positive fall back to the default 20, and others are
    /// clamped to 2 to 100. For example, -5 gives 20, 1 gives 2, 150 gives 100 and 35 stays 35.
    /// </summary>
    public static double ClampZoomFactor(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            return DataManagerSettings.DefaultZoomFactor;

        return System.Math.Clamp(value, DataManagerSettings.MinZoomFactor, DataManagerSettings.MaxZoomFactor);
    }

    /// <summary>
    /// Only the fixed choices 0, 250, 500, 1000 and 5000 are kept; any other value, such as 300,
    /// becomes the default 250.
    /// </summary>
    public static int NormalizePreviewRowLimit(int value)
    {
        return value switch
        {
            0 => 0,
            250 => 250,
            500 => 500,
            1000 => 1000,
            5000 => 5000,
            _ => DataManagerSettings.DefaultPreviewRowLimit
        };
    }

    /// <summary>
    /// A NaN or infinite width becomes 240, and others are clamped to 170 to 600, so 100 gives 170
    /// and 800 gives 600.
    /// </summary>
    public static double NormalizeNavigationPaneWidth(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 240;

        return System.Math.Min(600, System.Math.Max(170, value));
    }

    /// <summary>
    /// Each list is copied into a new List, so the merged settings share no list objects with the
    /// user settings. The elements, such as column and view entries, remain the same objects.
    /// </summary>
    private static ScopeSettings CloneScope(ScopeSettings s) => new()
    {
        SelectedClasses = s.SelectedClasses.ToList(),
        SelectedFields = s.SelectedFields.ToList(),
        HiddenFamilies = s.HiddenFamilies.ToList(),
        HiddenClasses = s.HiddenClasses.ToList(),
        Columns = s.Columns.ToList(),
        ActiveView = s.ActiveView,
        Views = s.Views.ToList(),
        SearchText = s.SearchText,
        ZoomOnSelect = s.ZoomOnSelect,
        ZoomFactor = s.ZoomFactor,
        LoadScope = s.LoadScope,
        PreviewRowLimit = s.PreviewRowLimit,
        HiddenDefaultColumns = s.HiddenDefaultColumns.ToList()
    };

    /// <summary>
    /// SelectedClasses, ZoomOnSelect, LoadScope and PreviewRowLimit come from the user side alone.
    /// A user zoom equal to the default 20 counts as unset, so shared 40 with user 20 gives 40,
    /// while user 35 gives 35. Shared views whose JSON matches a user view are dropped before the
    /// user views are appended, so identical views appear once.
    /// </summary>
    private static ScopeSettings MergeScope(ScopeSettings shared, ScopeSettings user)
    {
        // The list fields are combined with de-duplication, so an entry present in both files
        // appears once.
        ScopeSettings merged = new()
        {
            SelectedClasses = user.SelectedClasses.ToList(),
            SelectedFields = shared.SelectedFields.Union(user.SelectedFields).ToList(),
            HiddenFamilies = shared.HiddenFamilies.Union(user.HiddenFamilies).ToList(),
            HiddenClasses = shared.HiddenClasses.Union(user.HiddenClasses).ToList(),
            ActiveView = !string.IsNullOrEmpty(user.ActiveView) ? user.ActiveView : shared.ActiveView,
            SearchText = user.SearchText ?? shared.SearchText,
            ZoomOnSelect = user.ZoomOnSelect,
            ZoomFactor = user.ZoomFactor != DataManagerSettings.DefaultZoomFactor ? user.ZoomFactor : shared.ZoomFactor,
            LoadScope = user.LoadScope,
            PreviewRowLimit = user.PreviewRowLimit,
            Views = shared.Views.Where(v => !user.Views.Any(u => JsonSerializer.Serialize(u, Options) == JsonSerializer.Serialize(v, Options))).Concat(user.Views).ToList(),
            HiddenDefaultColumns = shared.HiddenDefaultColumns.Union(user.HiddenDefaultColumns).ToList()
        };

        // Column layouts are matched by Key ignoring case, and user entries replace shared ones. A
        // shared "Size" and a user "size" therefore leave only the user's entry.
        Dictionary<string, ColumnLayoutSettings> columnsByKey = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (ColumnLayoutSettings layout in shared.Columns)
        {
            columnsByKey[layout.Key] = layout;
        }

        foreach (ColumnLayoutSettings layout in user.Columns)
        {
            columnsByKey[layout.Key] = layout;
        }

        merged.Columns = columnsByKey.Values.ToList();

        return merged;
    }

    /// <summary>
    /// Tries each source in turn and returns the first folder found: the current plant project's
    /// folder, then an upward search from the drawing's folder. Next come the PROJECT_PATH variable
    /// of the Piping part, or else the PnId part, then the drawing's own folder, and finally the
    /// user settings folder. Errors in any step are ignored.
    /// </summary>
    private static string GetProjectFolder(Document? doc)
    {
        try
        {
            string? current = PlantApplication.CurrentProject?.ProjectFolderPath;
            if (!string.IsNullOrWhiteSpace(current))
                return current;
        }
        catch
        {
        }

        try
        {
            string? docDir = doc is null ? null : Path.GetDirectoryName(doc.Name);
            const int maxLevels = 8;
            int levels = 0;

            // Checks at most 8 folders, starting with the drawing's own, and stops at the first
            // that holds Project.xml or ProjectAnchor.ank, or at the root. For example, a drawing
            // at C:\P\Dwg\A\x.dwg checks A, Dwg, P, then C:\.
            while (!string.IsNullOrEmpty(docDir) && levels++ < maxLevels)
            {
                if (File.Exists(Path.Combine(docDir, "Project.xml"))
                    || File.Exists(Path.Combine(docDir, "ProjectAnchor.ank")))
                {
                    return docDir;
                }

                string? parent = Path.GetDirectoryName(docDir);
                if (string.IsNullOrEmpty(parent) || parent == docDir)
                    break;
                docDir = parent;
            }
        }
        catch
        {
        }

        try
        {
            // The PnId part is tried when the Piping lookup gives null. If the indexer throws
            // instead, the catch skips this step.
            var projectPart = PlantApplication.CurrentProject?.ProjectParts?["Piping"]
                ?? PlantApplication.CurrentProject?.ProjectParts?["PnId"];
            if (projectPart is not null)
            {
                projectPart.GetProjectVariable("PROJECT_PATH", out string projectPath);
                if (!string.IsNullOrWhiteSpace(projectPath))
                    return projectPath;
            }
        }
        catch
        {
        }

        try
        {
            string? docDir = doc is null ? null : Path.GetDirectoryName(doc.Name);
            if (!string.IsNullOrWhiteSpace(docDir))
                return docDir;
        }
        catch
        {
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");
    }
}
