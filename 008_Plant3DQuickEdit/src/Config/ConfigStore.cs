/*
 * Loads, merges and saves the plugin's JSON settings. There are two files: a shared file, whose
 * location can be redirected by a small location file, and a per-user file in the roaming
 * application-data folder. LoadMergedForDocument reads the shared config through a one-entry cache
 * keyed by its resolved path, reads the user config fresh, and overlays user classes, groups and
 * properties onto copies of the shared ones. Each load falls back to an empty QuickEditConfig when
 * the file is missing, unreadable or too new, and reports problems on the document's command line.
 * Each load also turns legacy tab layouts into flat groups. SaveForDocument writes only the user
 * file, and changing the shared location calls Invalidate so the next load re-reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;

namespace Plant3DQuickEdit.Config
{
    public static class ConfigStore
    {
        private const string ConfigFileName = "Plant3DQuickEdit.json";
        private const string UserConfigFileName = "Plant3DQuickEdit.user.json";
        private const string LocationFileName = "Plant3DQuickEdit.location.json";
        /// <summary>
        /// One options instance is used for every read and write here, so saved files are always
        /// indented.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        /// <summary>
        /// One-entry cache for the shared config only. It is valid while GetSharedConfigPath still
        /// resolves to this path. The user config is never cached.
        /// </summary>
        private static string? _cachedPath;
        private static QuickEditConfig? _cached;

        /// <summary>
        /// Returns the cached instance itself, so every caller gets the same object until
        /// Invalidate runs or the resolved path changes. A missing file is cached as an empty
        /// config, so a file created later at the same path is not seen until Invalidate.
        /// </summary>
        public static QuickEditConfig LoadForDocument(Document doc)
        {
            string path = GetSharedConfigPath(doc);
            if (_cachedPath == path && _cached != null)
                return _cached;

            if (!File.Exists(path))
            {
                _cached = new QuickEditConfig();
                _cachedPath = path;
                return _cached;
            }

            try
            {
                string json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<QuickEditConfig>(json, JsonOptions);
                // Any version up to CurrentVersion is accepted, and older files are migrated in
                // place. A JSON literal null deserializes to null and falls through to the empty
                // default.
                if (cfg != null && cfg.Version <= QuickEditConfig.CurrentVersion)
                {
                    MigrateLegacyTabs(cfg);
                    _cached = cfg;
                    _cachedPath = path;
                    return _cached;
                }
                // A newer file is reported but not used, and the empty default below is cached for
                // this path.
                if (cfg != null && cfg.Version > QuickEditConfig.CurrentVersion)
                    WriteToEditor(doc, $"[Plant3DQuickEdit] Config v{cfg.Version} at '{path}' is newer than this plugin (v{QuickEditConfig.CurrentVersion}). Update the plugin.");
            }
            catch (Exception ex)
            {
                WriteToEditor(doc, $"[Plant3DQuickEdit] Failed to load config '{path}': {ex.Message}");
            }

            // Failed loads also cache the empty default, so the warning appears once per path
            // rather than on every call, until Invalidate.
            _cached = new QuickEditConfig();
            _cachedPath = path;
            return _cached;
        }

        /// <summary>
        /// Uses the same version check and migration as the shared load but is uncached. Each call
        /// re-reads the file and returns a fresh object, or a new empty config when the file is
        /// absent, unreadable or newer.
        /// </summary>
        public static QuickEditConfig LoadUserConfig(Document doc)
        {
            string path = GetUserConfigPath(doc);
            if (!File.Exists(path))
                return new QuickEditConfig();

            try
            {
                string json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<QuickEditConfig>(json, JsonOptions);
                if (cfg != null && cfg.Version <= QuickEditConfig.CurrentVersion)
                {
                    MigrateLegacyTabs(cfg);
                    return cfg;
                }
                if (cfg != null && cfg.Version > QuickEditConfig.CurrentVersion)
                    WriteToEditor(doc, $"[Plant3DQuickEdit] User config v{cfg.Version} at '{path}' is newer than this plugin (v{QuickEditConfig.CurrentVersion}). Update the plugin.");
            }
            catch (Exception ex)
            {
                WriteToEditor(doc, $"[Plant3DQuickEdit] Failed to load user config '{path}': {ex.Message}");
            }

            return new QuickEditConfig();
        }

        private static void MigrateLegacyTabs(QuickEditConfig cfg)
        {
            MigrateScope(cfg.PnID);
            MigrateScope(cfg.Plant3D);
        }

        /// <summary>
        /// Converts the legacy Tabs layout of each class into its flat Groups list, mutating the
        /// loaded config in place.
        /// </summary>
        private static void MigrateScope(ScopeConfig scope)
        {
            foreach (ClassSettings cls in scope.Classes.Values)
            {
                if (cls.Tabs == null || cls.Tabs.Count == 0) continue;
                // A class that already has groups keeps them and only drops its tabs, so a file
                // carrying both layouts never gets duplicated groups.
                if (cls.Groups.Count > 0) { cls.Tabs = null; continue; }

                // The counter runs across all tabs, so groups get consecutive orders. For example,
                // tab A (Order 0) with groups x and y, and tab B (Order 1) with group z, become
                // A_x=0, A_y=1 and B_z=2. Prefixing with the tab Id keeps same-named groups from
                // different tabs apart.
                int order = 0;
                // Ties on Order are broken by title ignoring case, so the resulting group order is
                // deterministic.
                foreach (PaletteTab tab in cls.Tabs.OrderBy(t => t.Order).ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase))
                {
                    foreach (PaletteGroup g in tab.Groups)
                    {
                        var merged = new PaletteGroup
                        {
                            Id = tab.Id + "_" + g.Id,
                            Title = g.Title,
                            Order = order++,
                            IsCollapsedByDefault = g.IsCollapsedByDefault,
                            IsHeadline = g.IsHeadline,
                            Properties = g.Properties.Select(CloneProperty).ToList()
                        };
                        cls.Groups.Add(merged);
                    }
                }
                cls.Tabs = null;
            }
        }

        /// <summary>
        /// When the user file adds nothing (no classes in either scope and quick edit off), the
        /// cached shared object itself is returned. Otherwise a new config is built from copies and
        /// the cache is left untouched. The selection flag is ORed, so a user file cannot switch
        /// off a shared true.
        /// </summary>
        public static QuickEditConfig LoadMergedForDocument(Document doc)
        {
            var shared = LoadForDocument(doc);
            var user = LoadUserConfig(doc);
            if (user.PnID.Classes.Count == 0 && user.Plant3D.Classes.Count == 0 && !user.SelectionQuickEditEnabled)
                return shared;

            return new QuickEditConfig
            {
                Version = Math.Max(shared.Version, user.Version),
                SelectionQuickEditEnabled = user.SelectionQuickEditEnabled || shared.SelectionQuickEditEnabled,
                PnID = MergeScope(shared.PnID, user.PnID),
                Plant3D = MergeScope(shared.Plant3D, user.Plant3D),
            };
        }

        /// <summary>
        /// Starts from copies of every shared class, then handles each user class. Names missing
        /// from the merge are copied whole, and names present in both are combined field by field.
        /// </summary>
        private static ScopeConfig MergeScope(ScopeConfig shared, ScopeConfig user)
        {
            var merged = new ScopeConfig();

            foreach (var kvp in shared.Classes)
                merged.Classes[kvp.Key] = CloneClass(kvp.Value);

            foreach (var kvp in user.Classes)
            {
                string className = kvp.Key;
                var userClass = kvp.Value;

                if (!merged.Classes.TryGetValue(className, out var sharedClass))
                {
                    merged.Classes[className] = CloneClass(userClass);
                    continue;
                }

                // One-shot repair: an unmodified current seed is not a user stance.
                if (sharedClass.NativeDefaultsVersion < QuickEditConfig.CurrentNativeDefaultsVersion &&
                    userClass.NativeDefaultsVersion >= QuickEditConfig.CurrentNativeDefaultsVersion &&
                    QuickEditConfig.IsUntouchedEssentialSeed(sharedClass))
                {
                    // A shared class still on an older, untouched seed yields entirely to a user
                    // class already on the current seed, instead of being combined with it.
                    merged.Classes[className] = CloneClass(userClass);
                    continue;
                }

                // Lists are concatenated shared-first without removing duplicates, so a name in
                // both Visible lists appears twice. NativeDefaultsVersion takes the lower of the
                // two versions. Display names start from the shared map with its comparer, and
                // user entries then overwrite per key.
                var mergedClass = new ClassSettings
                {
                    NativeDefaultsVersion =
                        Math.Min(sharedClass.NativeDefaultsVersion, userClass.NativeDefaultsVersion),
                    Visible = [.. sharedClass.Visible, .. userClass.Visible],
                    ReadOnly = [.. sharedClass.ReadOnly, .. userClass.ReadOnly],
                    DisplayNames = new Dictionary<string, string>(sharedClass.DisplayNames, sharedClass.DisplayNames.Comparer),
                    QuickEditColumns = [.. sharedClass.QuickEditColumns, .. userClass.QuickEditColumns],
                    Groups = MergeGroups(sharedClass.Groups, userClass.Groups),
                };

                foreach (var dn in userClass.DisplayNames)
                    mergedClass.DisplayNames[dn.Key] = dn.Value;

                merged.Classes[className] = mergedClass;
            }

            return merged;
        }

        /// <summary>
        /// Copies every list and dictionary, so merged results never share mutable collections with
        /// the loaded or cached configs. The dictionary keeps the source's key comparer.
        /// </summary>
        private static ClassSettings CloneClass(ClassSettings cls)
        {
            return new ClassSettings
            {
                NativeDefaultsVersion = cls.NativeDefaultsVersion,
                Visible = cls.Visible.ToList(),
                ReadOnly = cls.ReadOnly.ToList(),
                DisplayNames = new Dictionary<string, string>(cls.DisplayNames, cls.DisplayNames.Comparer),
                QuickEditColumns = cls.QuickEditColumns.ToList(),
                Groups = cls.Groups.Select(CloneGroup).ToList(),
            };
        }

        // A user group with the same Id overrides the shared group's title, order and flags,
        // and its properties are merged; all other shared groups pass through as defaults;
        // unmatched user groups are appended.
        private static List<PaletteGroup> MergeGroups(List<PaletteGroup> shared, List<PaletteGroup> user)
        {
            // When either side is empty, the result is a straight copy of the other side in its
            // own order.
            if (user.Count == 0)
                return shared.Select(CloneGroup).ToList();
            if (shared.Count == 0)
                return user.Select(CloneGroup).ToList();

            var result = new List<PaletteGroup>();
            // Group ids match ignoring case. Two user groups with the same Id make ToDictionary
            // throw, and nothing in this method catches that.
            var userById = user.ToDictionary(g => g.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var sharedGroup in shared)
            {
                if (userById.TryGetValue(sharedGroup.Id, out var userGroup))
                {
                    var g = CloneGroup(sharedGroup);
                    // A blank user title keeps the shared title, but Order and both flags always
                    // come from the user group.
                    g.Title = string.IsNullOrWhiteSpace(userGroup.Title) ? g.Title : userGroup.Title;
                    g.Order = userGroup.Order;
                    g.IsCollapsedByDefault = userGroup.IsCollapsedByDefault;
                    g.IsHeadline = userGroup.IsHeadline;
                    g.Properties = MergeProperties(sharedGroup.Properties, userGroup.Properties);
                    result.Add(g);
                    // Removing each matched id leaves only user-only groups for the append loop
                    // below.
                    userById.Remove(sharedGroup.Id);
                }
                else
                {
                    result.Add(CloneGroup(sharedGroup));
                }
            }

            // User-only groups come after every shared group, keeping the user's Order values.
            foreach (var remaining in userById.Values)
                result.Add(CloneGroup(remaining));

            return result;
        }

        // Shared rows keep their position; rows only present in user input are appended.
        private static List<PaletteProperty> MergeProperties(List<PaletteProperty> shared, List<PaletteProperty> user)
        {
            // Only an empty user list takes the shortcut; an empty shared list simply yields
            // copies of the user rows.
            if (user.Count == 0)
                return shared.Select(CloneProperty).ToList();

            // Names match ignoring case. Two shared rows with the same name make ToDictionary
            // throw.
            var map = shared.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var userProp in user)
            {
                var prop = CloneProperty(userProp);
                if (map.TryGetValue(userProp.Name, out var sharedProp))
                {
                    // A user row with no override and Visible false is read as expressing no
                    // visibility, so it takes the shared row's Visible and VisibilityOverride
                    // while its other fields win. For example, shared Visible=true with user
                    // Visible=false and no override merges to Visible=true.
                    if (!userProp.VisibilityOverride.HasValue && !userProp.Visible)
                    {
                        prop.Visible = sharedProp.Visible;
                        prop.VisibilityOverride = sharedProp.VisibilityOverride;
                    }
                }
                // Assigning to an existing key keeps that entry's original key spelling, but the
                // stored row carries the user's Name.
                map[userProp.Name] = prop;
            }

            return map.Values.ToList();
        }

        private static PaletteGroup CloneGroup(PaletteGroup g) => new()
        {
            Id = g.Id,
            Title = g.Title,
            Order = g.Order,
            IsCollapsedByDefault = g.IsCollapsedByDefault,
            IsHeadline = g.IsHeadline,
            Properties = g.Properties.Select(CloneProperty).ToList()
        };

        private static PaletteProperty CloneProperty(PaletteProperty p) => new()
        {
            Name = p.Name,
            DisplayName = p.DisplayName,
            Order = p.Order,
            Priority = p.Priority,
            ReadOnly = p.ReadOnly,
            Visible = p.Visible,
            VisibilityOverride = p.VisibilityOverride
        };

        /// <summary>
        /// Serializes the whole given config into the user file only, creating the folder first.
        /// The shared file and the cache are untouched. Errors are reported and swallowed, so
        /// callers cannot tell that a save failed.
        /// </summary>
        public static void SaveForDocument(Document doc, QuickEditConfig config)
        {
            string path = GetUserConfigPath(doc);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string json = JsonSerializer.Serialize(config, JsonOptions);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                WriteToEditor(doc, $"[Plant3DQuickEdit] Failed to save user config '{path}': {ex.Message}");
            }
        }

        public static void Invalidate()
        {
            _cached = null;
            _cachedPath = null;
        }

        /// <summary>
        /// Resolves to the same file for every document: a fixed name in the per-user roaming
        /// folder.
        /// </summary>
        public static string GetUserConfigPath(Document doc)
        {
            return Path.Combine(GetUserConfigFolder(), UserConfigFileName);
        }

        /// <summary>
        /// A path stored in the location file wins. Otherwise the default file in the user folder
        /// is used, first seeded from a legacy project copy if it does not exist yet.
        /// LoadForDocument calls this on every load, so the location file is read even on a cache
        /// hit.
        /// </summary>
        public static string GetSharedConfigPath(Document doc)
        {
            string locationPath = GetLocationPath();
            try
            {
                string? configured = TryReadConfiguredPath(locationPath, doc);
                if (!string.IsNullOrWhiteSpace(configured))
                    return configured;
            }
            catch (Exception ex)
            {
                WriteToEditor(doc, $"[Plant3DQuickEdit] Error resolving shared config path: {ex.Message}");
            }

            string defaultPath = Path.Combine(GetUserConfigFolder(), ConfigFileName);
            TryMigrateLegacyProjectConfig(doc, defaultPath);
            return defaultPath;
        }

        /// <summary>
        /// Expands environment variables and makes the folder absolute against the current
        /// directory, so "%USERPROFILE%\cfg" becomes the profile folder plus
        /// "cfg\Plant3DQuickEdit.json". It creates the folder but not the JSON file, records the
        /// path, and clears the cache. IO errors here reach the caller.
        /// </summary>
        public static string SetCustomConfigRoot(Document doc, string rootFolder)
        {
            if (string.IsNullOrWhiteSpace(rootFolder))
                throw new ArgumentException("Folder is required.", nameof(rootFolder));

            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(rootFolder));
            string configPath = Path.Combine(full, ConfigFileName);

            string? dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            string locationPath = GetLocationPath();
            Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
            TryWriteConfiguredPath(locationPath, configPath);
            Invalidate();
            return configPath;
        }

        /// <summary>
        /// Deleting the location file makes the next resolve fall back to the default per-user
        /// path.
        /// </summary>
        public static void ClearCustomConfigPath(Document doc)
        {
            string locationPath = GetLocationPath();
            if (File.Exists(locationPath))
                File.Delete(locationPath);
            Invalidate();
        }

        /// <summary>
        /// Reads the user file's read-only attribute. A missing file or any error counts as
        /// writable.
        /// </summary>
        public static bool IsConfigReadOnly(Document doc)
        {
            try
            {
                string path = GetUserConfigPath(doc);
                if (!File.Exists(path))
                    return false;
                return (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            }
            catch { return false; }
        }

        private static string GetLocationPath()
        {
            return Path.Combine(GetUserConfigFolder(), LocationFileName);
        }

        private sealed class ConfigLocation
        {
            public string ConfigPath { get; set; } = "";
        }

        /// <summary>
        /// Returns null when the file is missing, the stored path is blank, or reading fails. A
        /// stored path is expanded and made absolute the same way SetCustomConfigRoot does, so
        /// hand-edited entries may use environment variables.
        /// </summary>
        private static string? TryReadConfiguredPath(string locationPath, Document doc)
        {
            try
            {
                if (!File.Exists(locationPath))
                    return null;

                string json = File.ReadAllText(locationPath);
                var location = JsonSerializer.Deserialize<ConfigLocation>(json, JsonOptions);
                return string.IsNullOrWhiteSpace(location?.ConfigPath)
                    ? null
                    : Path.GetFullPath(Environment.ExpandEnvironmentVariables(location.ConfigPath));
            }
            catch (Exception ex)
            {
                WriteToEditor(doc, $"[Plant3DQuickEdit] Failed to read config location '{locationPath}': {ex.Message}");
                return null;
            }
        }

        private static void TryWriteConfiguredPath(string locationPath, string configPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
            var location = new ConfigLocation { ConfigPath = configPath };
            string json = JsonSerializer.Serialize(location, JsonOptions);
            File.WriteAllText(locationPath, json);
        }

        /// <summary>
        /// Copies only when the new default file is absent, so an existing file is never
        /// overwritten. Any failure is silently ignored and the default path is still returned.
        /// </summary>
        private static void TryMigrateLegacyProjectConfig(Document doc, string newPath)
        {
            try
            {
                if (File.Exists(newPath))
                    return;

                string projectRoot = GetProjectFolder(doc);
                string legacyPath = Path.Combine(
                    projectRoot,
                    "Related Files",
                    "Custom plugins",
                    ConfigFileName);

                if (!File.Exists(legacyPath))
                    return;

                Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
                File.Copy(legacyPath, newPath);
            }
            catch { }
        }

        private static string GetUserConfigFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarmeVia");
        }

        /// <summary>
        /// Tries each source in turn, swallowing its errors: the current project's folder path,
        /// then a walk up from the drawing's folder looking for Project.xml or ProjectAnchor.ank.
        /// After that it tries the PROJECT_PATH variable of the Piping part (or PnId when Piping is
        /// null), then the drawing's own folder, and finally the per-user folder.
        /// </summary>
        private static string GetProjectFolder(Document doc)
        {
            try
            {
                string? fromPlant = PlantApplication.CurrentProject?.ProjectFolderPath;
                if (!string.IsNullOrWhiteSpace(fromPlant))
                    return fromPlant!;
            }
            catch { }

            try
            {
                string? fileDir = doc != null ? Path.GetDirectoryName(doc.Name) : null;
                int guard = 0;
                // The guard allows eight checks: the drawing's folder and at most seven ancestors.
                while (!string.IsNullOrEmpty(fileDir) && guard++ < 8)
                {
                    if (File.Exists(Path.Combine(fileDir, "Project.xml")) ||
                        File.Exists(Path.Combine(fileDir, "ProjectAnchor.ank")))
                        return fileDir;
                    string? parent = Path.GetDirectoryName(fileDir);
                    // At a drive root GetDirectoryName returns null, which ends the walk.
                    if (string.IsNullOrEmpty(parent) || parent == fileDir)
                        break;
                    fileDir = parent;
                }
            }
            catch { }

            try
            {
                var project = PlantApplication.CurrentProject?.ProjectParts?["Piping"]
                              ?? PlantApplication.CurrentProject?.ProjectParts?["PnId"];
                if (project != null)
                {
                    project.GetProjectVariable("PROJECT_PATH", out string projectPath);
                    if (!string.IsNullOrEmpty(projectPath)) return projectPath;
                }
            }
            catch { }

            try
            {
                if (doc != null)
                {
                    string? fileDir = Path.GetDirectoryName(doc.Name);
                    if (!string.IsNullOrEmpty(fileDir)) return fileDir;
                }
            }
            catch { }

            return GetUserConfigFolder();
        }

        /// <summary>
        /// Surrounding newlines keep the message on its own command-line row. A null document or
        /// any editor error is silently ignored.
        /// </summary>
        private static void WriteToEditor(Document doc, string message)
        {
            try { doc?.Editor.WriteMessage($"\n{message}\n"); } catch { }
        }
    }
}
