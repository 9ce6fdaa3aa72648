/*
 * Resolves, reads, merges and writes the plugin's JSON settings for AutoCAD documents. The shared
 * file's path comes from a redirect file in the per-user application data folder. Without a
 * redirect it is a default path in that folder, which may first be seeded by copying a legacy file
 * from the project folder. LoadForDocument caches the shared result by path in two static fields,
 * while the user file is read fresh on every call; LoadMergedForDocument layers the user settings
 * over the shared ones. SetCustomConfigRoot and ClearCustomConfigPath rewrite or delete the
 * redirect and then call Invalidate, so the next load resolves the path again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace AssigntagExtended.Config;

/// <summary>
/// Loads and saves <c>AssigntagExtended.json</c>.
///
/// Lookup order for the shared file:
/// 1. Optional location redirect at
///    <c>%APPDATA%\GarmeVia\AssigntagExtended.location.json</c>.
/// 2. Shared default at
///    <c>%APPDATA%\GarmeVia\AssigntagExtended.json</c>.
///
/// Merge order:
/// - Shared config contributes base classes, columns, display names,
///   and hidden audit sources.
/// - User config (<c>AssigntagExtended.user.json</c>) adds its own hidden
///   audit sources and class filters and extends class entries as an overlay.
///
/// Thread safety: simple last-write-wins cache keyed off the file path.
/// </summary>
public static class ConfigStore
{
    private const string ConfigFileName = "AssigntagExtended.json";
    private const string UserConfigFileName = "AssigntagExtended.user.json";
    private const string LocationFileName = "AssigntagExtended.location.json";

    /// <summary>
    /// One options instance is reused for every read and write. No case-insensitive option is set,
    /// so JSON property names must match the C# names exactly on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Cache pair: _cachedPath records which shared path _cached came from. Both are set together
    /// and cleared together by Invalidate, and a cache hit needs both the same path and a non-null
    /// config.
    /// </summary>
    private static string? _cachedPath;
    private static ExtendedConfig? _cached;

    /// <summary>
    /// Returns the config for the active document. Returns a default
    /// (empty) config if no file exists or it can't be parsed - clicks
    /// should never throw because the config is missing.
    /// </summary>
    public static ExtendedConfig LoadForDocument(Document doc)
    {
        // The path is resolved on every call, so editing or removing the redirect file changes the
        // compared path even without Invalidate.
        string path = GetSharedConfigPath(doc);
        if (_cachedPath == path && _cached != null)
            return _cached;

        // A missing file is cached as an empty config, so later calls skip the disk until the path
        // changes or Invalidate runs, even if the file appears meanwhile.
        if (!File.Exists(path))
        {
            _cached = new ExtendedConfig();
            _cachedPath = path;
            return _cached;
        }

        try
        {
            string json = File.ReadAllText(path);
            ExtendedConfig? cfg = JsonSerializer.Deserialize<ExtendedConfig>(json, JsonOptions);
            // Only Version values up to 1 are accepted. For example, a file with Version 2 parses
            // but falls through to the warning and then the empty default. A JSON null document
            // deserializes to null and yields the default with no message.
            if (cfg != null && cfg.Version <= 1)
            {
                cfg.Normalize();
                _cached = cfg;
                _cachedPath = path;
                return _cached;
            }
            if (cfg != null)
            {
                WriteToEditor(doc,
                    $"[AssigntagExtended] Config v{cfg.Version} at '{path}' is newer " +
                    "than this plugin (v1). Update the plugin.");
            }
        }
        catch (Exception ex)
        {
            WriteToEditor(doc, $"[AssigntagExtended] Failed to load config '{path}': {ex.Message}");
        }

        // Failures are cached too, so a broken or too-new file is reported once per path until
        // Invalidate, not on every click.
        _cached = new ExtendedConfig();
        _cachedPath = path;
        return _cached;
    }

    /// <summary>
    /// Reads the per-user overlay with the same version rule as the shared file but without
    /// caching, so each call re-reads the disk and returns a new instance.
    /// </summary>
    public static ExtendedConfig LoadUserConfig(Document doc)
    {
        string path = GetUserConfigPath(doc);
        if (!File.Exists(path))
            return new ExtendedConfig();

        try
        {
            string json = File.ReadAllText(path);
            ExtendedConfig? cfg = JsonSerializer.Deserialize<ExtendedConfig>(json, JsonOptions);
            if (cfg != null && cfg.Version <= 1)
            {
                cfg.Normalize();
                return cfg;
            }
            if (cfg != null)
            {
                WriteToEditor(doc,
                    $"[AssigntagExtended] User config v{cfg.Version} at '{path}' is newer " +
                    "than this plugin (v1). Update the plugin.");
            }
        }
        catch (Exception ex)
        {
            WriteToEditor(doc, $"[AssigntagExtended] Failed to load user config '{path}': {ex.Message}");
        }

        return new ExtendedConfig();
    }

    public static ExtendedConfig LoadMergedForDocument(Document doc)
    {
        ExtendedConfig shared = LoadForDocument(doc);
        ExtendedConfig user = LoadUserConfig(doc);

        // The shared object here is the cached instance itself, not a copy.
        shared.Normalize();
        user.Normalize();

        // The user file counts as an override only when it has any class entry, hidden source or
        // filter, or sets either flag to true. Otherwise the cached shared object is returned as
        // is. Because the flags are merged with OR below, a user false cannot turn off a shared
        // true.
        bool hasUserOverrides =
            user.PnIdClasses.Count > 0 ||
            user.Plant3DClasses.Count > 0 ||
            user.HiddenAuditSources.Count > 0 ||
            user.HiddenAuditClassFilters.Count > 0 ||
            user.TakeoverAssignTag ||
            user.SelectionQuickEditEnabled;

        if (!hasUserOverrides)
            return shared;

        // Version takes the larger value; hidden sources and filters are concatenated
        // shared-first, with no deduplication at this step.
        var merged = new ExtendedConfig
        {
            Version = Math.Max(shared.Version, user.Version),
            TakeoverAssignTag = user.TakeoverAssignTag || shared.TakeoverAssignTag,
            SelectionQuickEditEnabled = user.SelectionQuickEditEnabled || shared.SelectionQuickEditEnabled,
            HiddenAuditSources = shared.HiddenAuditSources.Concat(user.HiddenAuditSources).ToList(),
            HiddenAuditClassFilters = shared.HiddenAuditClassFilters.Concat(user.HiddenAuditClassFilters).ToList()
        };

        merged.PnIdClasses = MergeClassMaps(shared.PnIdClasses, user.PnIdClasses);
        merged.Plant3DClasses = MergeClassMaps(shared.Plant3DClasses, user.Plant3DClasses);
        // The merged object is new on every call and never stored in the cache.
        merged.Normalize();
        return merged;
    }

    /// <summary>
    /// Persists <paramref name="config"/> as the user overlay config.
    /// Creates the target folder if missing.
    /// </summary>
    public static void SaveForDocument(Document doc, ExtendedConfig config)
    {
        // Saving always targets the user overlay path, never the shared or redirected file.
        string path = GetUserConfigPath(doc);
        try
        {
            config.Normalize();
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The cache is left alone because it holds only the shared file, which this method
            // does not write.
            File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
        }
        catch (Exception ex)
        {
            WriteToEditor(doc, $"[AssigntagExtended] Failed to save user config '{path}': {ex.Message}");
        }
    }

    /// <summary>Discards the in-memory config so the next load re-reads the file.</summary>
    public static void Invalidate()
    {
        _cached = null;
        _cachedPath = null;
    }

    public static string GetUserConfigPath(Document doc)
    {
        return Path.Combine(GetUserConfigFolder(), UserConfigFileName);
    }

    /// <summary>
    /// A redirect naming a non-blank path wins; otherwise the default path is returned, after an
    /// attempt to seed it from the legacy project file.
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
            WriteToEditor(doc, $"[AssigntagExtended] Error resolving shared config path: {ex.Message}");
        }

        string defaultPath = Path.Combine(GetUserConfigFolder(), ConfigFileName);
        // Migration is attempted on every call that reaches the default path, but it copies only
        // while the default file is absent.
        TryMigrateLegacyProjectConfig(doc, defaultPath);
        return defaultPath;
    }

    public static string SetCustomConfigRoot(Document doc, string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(rootFolder))
            throw new ArgumentException("Folder is required.", nameof(rootFolder));

        // Environment variables are expanded and the result is made absolute; for example,
        // %USERPROFILE%\cfg becomes a full path ending in \cfg, and the shared file name is
        // appended.
        string resolvedRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(rootFolder));
        string sharedPath = Path.Combine(resolvedRoot, ConfigFileName);

        string? sharedDir = Path.GetDirectoryName(sharedPath);
        if (!string.IsNullOrWhiteSpace(sharedDir))
            Directory.CreateDirectory(sharedDir);

        string locationPath = GetLocationPath();
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        // The redirect stores the full file path, not the folder. Invalidate forces the next load
        // to resolve that path; if no file exists there yet, that load caches an empty config.
        TryWriteConfiguredPath(locationPath, sharedPath);
        Invalidate();
        return sharedPath;
    }

    /// <summary>
    /// With the redirect gone, GetSharedConfigPath falls back to the default path on the next load.
    /// </summary>
    public static void ClearCustomConfigPath(Document doc)
    {
        string locationPath = GetLocationPath();
        if (File.Exists(locationPath))
            File.Delete(locationPath);
        Invalidate();
    }

    /// <summary>
    /// Only the user overlay file's read-only attribute is checked; a missing file or any error
    /// counts as not read-only.
    /// </summary>
    public static bool IsConfigReadOnly(Document doc)
    {
        try
        {
            string userConfigPath = GetUserConfigPath(doc);
            if (!File.Exists(userConfigPath))
                return false;
            return File.GetAttributes(userConfigPath).HasFlag(FileAttributes.ReadOnly);
        }
        catch
        {
            return false;
        }
    }

    private static string GetLocationPath()
    {
        return Path.Combine(GetUserConfigFolder(), LocationFileName);
    }

    /// <summary>
    /// Read or parse errors are reported and turned into null, so a corrupt or blank redirect falls
    /// back to the default path.
    /// </summary>
    private static string? TryReadConfiguredPath(string locationPath, Document doc)
    {
        try
        {
            if (!File.Exists(locationPath)) return null;

            string json = File.ReadAllText(locationPath);
            ConfigLocation? location = JsonSerializer.Deserialize<ConfigLocation>(json, JsonOptions);
            if (location == null || string.IsNullOrWhiteSpace(location.ConfigPath))
                return null;

            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(location.ConfigPath));
        }
        catch (Exception ex)
        {
            WriteToEditor(doc, $"[AssigntagExtended] Failed to read config location '{locationPath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Unlike the read side, exceptions here are not caught and propagate to SetCustomConfigRoot's
    /// caller.
    /// </summary>
    private static void TryWriteConfiguredPath(string locationPath, string configPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        var location = new ConfigLocation { ConfigPath = configPath };
        File.WriteAllText(locationPath, JsonSerializer.Serialize(location, JsonOptions));
    }

    /// <summary>
    /// Copies a config from the project's legacy <c>Related Files\Custom plugins</c>
    /// folder to <paramref name="newPath"/> when no file exists there yet.
    /// </summary>
    private static void TryMigrateLegacyProjectConfig(Document doc, string newPath)
    {
        try
        {
            if (File.Exists(newPath)) return;

            // The legacy file lives under the project folder resolved for the document. The copy
            // never overwrites, so a file created there in the meantime is kept.
            string legacyPath = Path.Combine(
                ProjectFolderResolver.Resolve(doc), "Related Files", "Custom plugins", ConfigFileName);
            if (!File.Exists(legacyPath)) return;

            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Copy(legacyPath, newPath, overwrite: false);
        }
        catch
        {
            // migration is best-effort only
        }
    }

    /// <summary>
    /// Roaming application data folder plus a fixed subfolder; it holds the user file, the redirect
    /// file and the default shared file.
    /// </summary>
    private static string GetUserConfigFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarmeVia");
    }

    /// <summary>
    /// Copies the lists and the display-name map so merged results share no collections with the
    /// cached shared config. The map is rebuilt with a case-insensitive comparer whatever the
    /// source comparer was.
    /// </summary>
    private static ClassEntry CloneEntry(ClassEntry entry)
    {
        return new ClassEntry
        {
            ExtraColumns = entry.ExtraColumns.ToList(),
            QuickEditColumns = entry.QuickEditColumns.ToList(),
            DisplayNames = new Dictionary<string, string>(entry.DisplayNames, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Shared entries are cloned first; user entries then either add new classes or extend existing
    /// ones. For an existing class, columns are appended after the shared ones and user display
    /// names replace shared ones per column. For example, shared Pump {[A], A:'Alpha'} plus user
    /// pump {[B], a:'x'} gives Pump {[A,B], A:'x'}, because class and column keys compare
    /// case-insensitively and keep their first stored spelling.
    /// </summary>
    private static Dictionary<string, ClassEntry> MergeClassMaps(
        IReadOnlyDictionary<string, ClassEntry> shared,
        IReadOnlyDictionary<string, ClassEntry> user)
    {
        var result = new Dictionary<string, ClassEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var (className, entry) in shared)
            result[className] = CloneEntry(entry);

        foreach (var (className, entry) in user)
        {
            if (!result.TryGetValue(className, out ClassEntry? existing))
            {
                result[className] = CloneEntry(entry);
                continue;
            }

            var merged = new ClassEntry
            {
                ExtraColumns = existing.ExtraColumns.Concat(entry.ExtraColumns).ToList(),
                QuickEditColumns = existing.QuickEditColumns.Concat(entry.QuickEditColumns).ToList(),
                DisplayNames = new Dictionary<string, string>(existing.DisplayNames, StringComparer.OrdinalIgnoreCase)
            };

            foreach (var (column, label) in entry.DisplayNames)
                merged.DisplayNames[column] = label;

            result[className] = merged;
        }

        return result;
    }

    /// <summary>
    /// Shape of the redirect file: a single ConfigPath property.
    /// </summary>
    private sealed class ConfigLocation
    {
        public string ConfigPath { get; set; } = "";
    }

    /// <summary>
    /// A null document means no message is written; the surrounding newlines keep the message off
    /// the current prompt line.
    /// </summary>
    private static void WriteToEditor(Document? doc, string message)
    {
        try
        {
            doc?.Editor.WriteMessage("\n" + message + "\n");
        }
        catch
        {
            // Document may already be marked dead - swallow.
        }
    }
}
