/*
 * Resolves, reads and writes the connector tree's column layout, which is kept in two JSON files:
 * a shared definition whose location can be redirected through a small location file, and a
 * per-user file that stays in one folder under the roaming application data. Load merges the two,
 * with shared columns first and user columns appended. Save and Open touch only the user file, and
 * Open first seeds it by copying opc-tree-columns.json from the PIDConnectorHelper app data folder
 * or by writing an empty list. Every read drops columns without a Property and passes the rest
 * through Normalize. Most failures are answered with defaults, an empty list or a fallback path
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.Runtime;
using PIDConnectorHelper.Models;
using PlantApp = Autodesk.ProcessPower.PlantInstance;

namespace PIDConnectorHelper.Core;

public static class ConnectorTreeConfigService
{
    private const string ConfigFileName = "PIDConnectorHelper.json";
    private const string UserConfigFileName = "PIDConnectorHelper.user.json";
    private const string LocationFileName = "PIDConnectorHelper.location.json";
    /// <summary>
    /// Shared by every read and write here: property names match regardless of case when reading,
    /// and files are written indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    // Path of the *shared* (team) config for the current project.
    public static string ConfigPath => GetSharedConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
    /// <summary>
    /// Resolved again on each access. The active document is passed along, but the resulting path
    /// is the same for every drawing.
    /// </summary>
    public static string UserConfigPath => GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

    /// <summary>
    /// Shared columns come first, then user columns: shared [Line, Tag] plus user [Size] gives
    /// [Line, Tag, Size]. Because LoadShared falls back to DefaultColumns, the defaults also head
    /// the list when no shared file exists.
    /// </summary>
    public static List<ConnectorTreeColumn> Load()
    {
        var shared = LoadShared();
        var user = LoadUser();
        if (shared.Count == 0) return user.Count > 0 ? user : DefaultColumns();
        if (user.Count == 0) return shared;
        return shared.Concat(user).ToList();
    }

    /// <summary>
    /// Never returns an empty list. A missing file, unreadable or invalid JSON, a null Columns
    /// value, or a list whose entries all lack a Property each yield the two default columns.
    /// </summary>
    public static List<ConnectorTreeColumn> LoadShared()
    {
        var path = GetSharedConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        if (!File.Exists(path))
            return DefaultColumns();

        try
        {
            var config = JsonSerializer.Deserialize<ConnectorTreeConfig>(File.ReadAllText(path), JsonOptions);
            var columns = config?.Columns?
                .Where(c => !string.IsNullOrWhiteSpace(c.Property))
                .Select(Normalize)
                .ToList();
            return columns is { Count: > 0 } ? columns : DefaultColumns();
        }
        catch
        {
            return DefaultColumns();
        }
    }

    /// <summary>
    /// Unlike LoadShared, every failure here gives an empty list, so a missing or broken user file
    /// adds nothing to the merge in Load.
    /// </summary>
    public static List<ConnectorTreeColumn> LoadUser()
    {
        var path = GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        if (!File.Exists(path))
            return new List<ConnectorTreeColumn>();

        try
        {
            var config = JsonSerializer.Deserialize<ConnectorTreeConfig>(File.ReadAllText(path), JsonOptions);
            var columns = config?.Columns?
                .Where(c => !string.IsNullOrWhiteSpace(c.Property))
                .Select(Normalize)
                .ToList();
            return columns ?? new List<ConnectorTreeColumn>();
        }
        catch
        {
            return new List<ConnectorTreeColumn>();
        }
    }

    /// <summary>
    /// Writes only the user file and creates its folder first. Entries without a Property are
    /// dropped and the rest are normalized, which changes the passed column objects in place.
    /// </summary>
    public static void Save(IEnumerable<ConnectorTreeColumn> columns)
    {
        var path = GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);

        var config = new ConnectorTreeConfig
        {
            Columns = columns.Where(c => !string.IsNullOrWhiteSpace(c.Property)).Select(Normalize).ToList()
        };

        // An empty or all-blank layout is saved as an empty column list, so the user file adds
        // nothing to the merge.
        File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>
    /// Ensures the user file exists, then asks the shell to open it with the program associated
    /// with .json files. UseShellExecute is what lets a document path stand in for an executable
    /// here.
    /// </summary>
    public static void Open()
    {
        EnsureUserExists();
        Process.Start(new ProcessStartInfo
        {
            FileName = GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument),
            UseShellExecute = true
        });
    }

    private static void EnsureUserExists()
    {
        var path = GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
        if (File.Exists(path)) return;

        // Carry the user's columns forward from the previous location the
        // first time this version runs
        TryMigrateOldUserConfig(path);
        // The migration may have created the file; if so, the copied columns win over an empty
        // starter file.
        if (File.Exists(path)) return;

        // The starter file holds an empty list rather than the defaults, so Load returns the
        // shared columns unchanged instead of appending a second copy of them.
        var config = new ConnectorTreeConfig { Columns = new List<ConnectorTreeColumn>() };
        File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>One-time copy from the old per-user location
    /// (%APPDATA%\PIDConnectorHelper\opc-tree-columns.json) so personal
    /// columns survive the move to the new config folder.</summary>
    private static void TryMigrateOldUserConfig(string newPath)
    {
        try
        {
            var legacy = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "PIDConnectorHelper", "opc-tree-columns.json");
            if (!File.Exists(legacy)) return;
            var folder = Path.GetDirectoryName(newPath);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            // With overwrite disabled, an existing file at newPath is kept and the copy throws;
            // the catch below absorbs that.
            File.Copy(legacy, newPath, overwrite: false);
        }
        catch
        {
            // No migration is fine — an empty user file will be written
        }
    }

    /// <summary>
    /// Mutates and returns the same instance. A blank Header takes the Property text, and Width is
    /// raised to at least 40, so 0 or 25 becomes 40 while 150 stays 150.
    /// </summary>
    private static ConnectorTreeColumn Normalize(ConnectorTreeColumn column)
    {
        column.Header = string.IsNullOrWhiteSpace(column.Header) ? column.Property : column.Header;
        column.Width = column.Width < 40 ? 40 : column.Width;
        return column;
    }

    /// <summary>
    /// Builds a new list and new column objects on every call, so Normalize or callers changing
    /// them cannot alter later defaults.
    /// </summary>
    private static List<ConnectorTreeColumn> DefaultColumns()
    {
        return new List<ConnectorTreeColumn>
        {
            new() { Header = "Line", Property = "Line", Width = 150 },
            new() { Header = "Tag", Property = "Tag", Width = 120 }
        };
    }

    // ---- Shared (team) config location ----

    private static string GetSharedConfigPath(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        // A path read from the location file wins. Otherwise the shared file sits beside the user
        // file in one folder, and each resolution may first copy a project config there while that
        // default file is absent.
        var locationPath = GetLocationPath();
        try
        {
            var configured = TryReadConfiguredPath(locationPath, doc);
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
        }
        catch
        {
            // Fall through to the default location
        }

        var defaultPath = Path.Combine(GetUserConfigFolder(), ConfigFileName);
        TryMigrateLegacyProjectConfig(doc, defaultPath);
        return defaultPath;
    }

    /// <summary>
    /// The doc argument does not influence the result: every project and drawing uses one per-user
    /// file.
    /// </summary>
    public static string GetUserConfigPath(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        return Path.Combine(GetUserConfigFolder(), UserConfigFileName);
    }

    /// <summary>Points the SHARED config at a network folder, so a team shares one
    /// definition. Only the shared definition moves — each user's own columns stay local.</summary>
    public static string SetCustomConfigRoot(Autodesk.AutoCAD.ApplicationServices.Document doc, string rootFolder)
    {
        // Blank input is rejected before anything is written. Otherwise environment variables are
        // expanded and the path is made absolute, so %USERPROFILE%\Team becomes a full path ending
        // in Team\PIDConnectorHelper.json. Only the folder is created and the location file
        // rewritten; no config content is copied there.
        if (string.IsNullOrWhiteSpace(rootFolder))
            throw new ArgumentException("Folder is required.", nameof(rootFolder));

        var expanded = System.Environment.ExpandEnvironmentVariables(rootFolder);
        var configPath = Path.Combine(Path.GetFullPath(expanded), ConfigFileName);
        var folder = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);

        var locationPath = GetLocationPath();
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        TryWriteConfiguredPath(locationPath, configPath);

        return configPath;
    }

    public static void ClearCustomConfigPath(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        // Deleting the location file sends GetSharedConfigPath back to the default path on its
        // next call. The file at the custom location is left in place.
        var locationPath = GetLocationPath();
        if (File.Exists(locationPath)) File.Delete(locationPath);
    }

    /// <summary>
    /// Checks the ReadOnly attribute of the per-user file, not the shared one. A missing file or
    /// any error counts as not read-only.
    /// </summary>
    public static bool IsConfigReadOnly(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        try
        {
            var path = GetUserConfigPath(doc);
            return File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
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
    /// Returns null for a missing, unreadable or invalid location file or a blank ConfigPath, so
    /// the caller uses the default. A relative stored path is made absolute against the process's
    /// current directory.
    /// </summary>
    private static string TryReadConfiguredPath(string locationPath, Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        try
        {
            if (!File.Exists(locationPath))
                return null;

            var location = JsonSerializer.Deserialize<ConfigLocation>(File.ReadAllText(locationPath), JsonOptions);
            return string.IsNullOrWhiteSpace(location?.ConfigPath) ? null :
                Path.GetFullPath(System.Environment.ExpandEnvironmentVariables(location.ConfigPath));
        }
        catch
        {
            return null;
        }
    }

    private static void TryWriteConfiguredPath(string locationPath, string configPath)
    {
        // Unlike the readers, this catches nothing, so write errors reach the caller of
        // SetCustomConfigRoot.
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);
        var location = new ConfigLocation { ConfigPath = configPath };
        File.WriteAllText(locationPath, JsonSerializer.Serialize(location, JsonOptions));
    }

    /// <summary>
    /// Copies the project's Related Files\Custom plugins config to the default shared location only
    /// while that location has no file, so an existing shared file is never replaced. Any failure,
    /// including inside GetProjectFolder, leaves no file there, and LoadShared then returns the
    /// defaults.
    /// </summary>
    private static void TryMigrateLegacyProjectConfig(Autodesk.AutoCAD.ApplicationServices.Document doc, string newPath)
    {
        try
        {
            if (File.Exists(newPath)) return;
            var legacyConfig = Path.Combine(GetProjectFolder(doc), "Related Files", "Custom plugins", ConfigFileName);
            if (!File.Exists(legacyConfig)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Copy(legacyConfig, newPath, overwrite: false);
        }
        catch
        {
            // No migration is fine — defaults will be written
        }
    }

    /// <summary>
    /// Common parent folder of the user file, the default shared file and the location file, under
    /// roaming application data.
    /// </summary>
    private static string GetUserConfigFolder()
    {
        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "GarmeVia");
    }

    private static string GetProjectFolder(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        try
        {
            // Sources are tried in order, each guarded so an exception just moves on to the next:
            // the Plant project folder, a search upward from the drawing, the PROJECT_PATH project
            // variable, and the drawing's own folder. The last fallback is a PIDConnectorHelper
            // folder under application data.
            var anchorFolder = PlantApp.PlantApplication.CurrentProject?.ProjectFolderPath;
            if (!string.IsNullOrWhiteSpace(anchorFolder))
                return anchorFolder;
        }
        catch
        {
        }

        try
        {
            var current = doc is not null ? Path.GetDirectoryName(doc.Name) : null;
            var depth = 0;
            // depth++ < 8 allows at most eight folders, counting the drawing's own. For a drawing
            // at X\Proj\Dwgs\A.dwg it checks Dwgs, then Proj, then X, and it stops early once
            // GetDirectoryName returns null or the same path.
            while (!string.IsNullOrEmpty(current) && depth++ < 8)
            {
                if (File.Exists(Path.Combine(current, "Project.xml")) ||
                    File.Exists(Path.Combine(current, "ProjectAnchor.ank")))
                    return current;
                var parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || parent == current) break;
                current = parent;
            }
        }
        catch
        {
        }

        try
        {
            // If the PnId part gives null, the Piping part is used. An exception from either
            // lookup is caught below, and the drawing folder is tried next.
            var project = PlantApp.PlantApplication.CurrentProject?.ProjectParts?["PnId"]
                          ?? PlantApp.PlantApplication.CurrentProject?.ProjectParts?["Piping"];
            if (project is not null)
            {
                project.GetProjectVariable("PROJECT_PATH", out var projectFolder);
                if (!string.IsNullOrEmpty(projectFolder))
                    return projectFolder;
            }
        }
        catch
        {
        }

        try
        {
            if (doc is not null)
            {
                var drawingFolder = Path.GetDirectoryName(doc.Name);
                if (!string.IsNullOrEmpty(drawingFolder))
                    return drawingFolder;
            }
        }
        catch
        {
        }

        return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PIDConnectorHelper");
    }

    /// <summary>
    /// JSON shape of both column files: an object holding a Columns array.
    /// </summary>
    private sealed class ConnectorTreeConfig
    {
        public List<ConnectorTreeColumn> Columns { get; set; } = new();
    }

    /// <summary>
    /// JSON shape of the location file, which holds only the shared config path.
    /// </summary>
    private sealed class ConfigLocation
    {
        public string ConfigPath { get; set; } = "";
    }
}
