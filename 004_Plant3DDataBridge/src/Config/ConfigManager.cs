using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;

namespace Plant3DDataBridge.Config;

/// <summary>
/// Finds, reads and writes the Data Bridge settings of the active Plant project.
/// The project file (Plant3DDataBridge.json) lies in the project's Related Files\Custom plugins
/// folder, or in the project's folder under the shared admin folder once one is configured
/// (GarmeVia Settings writes its pointer, SharedConfigLocation.json, in the user's settings).
/// Each user's own file (Plant3DDataBridge.user.json) lies in the user's settings, per project.
/// </summary>
public static class ConfigManager
{
    public const string ConfigFileName = "Plant3DDataBridge.json";
    public const string UserConfigFileName = "Plant3DDataBridge.user.json";
    private const string SharedConfigLocationFileName = "SharedConfigLocation.json";
    private const string IdentityMarkerFileName = "ProjectIdentity.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The user's GarmeVia settings folder (the pointer files of GarmeVia Settings live here).</summary>
    internal static string UserSettingsRoot { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");

    // ── Project ────────────────────────────────────────────────────────────

    public static string GetProjectFolder(Document doc)
        => CurrentProject(doc).ProjectFolderPath;

    public static ProjectIdentity GetProjectIdentity(Document doc)
    {
        var project = CurrentProject(doc);
        return ProjectIdentity.Read(project.ProjectName, project.ProjectXmlPath, project.ProjectFolderPath);
    }

    private static Autodesk.ProcessPower.ProjectManager.PlantProject CurrentProject(Document doc)
    {
        if (doc == null) throw new ArgumentNullException(nameof(doc));
        return PlantApplication.CurrentProject
            ?? throw new InvalidOperationException("No Plant 3D project is open.");
    }

    // ── Paths ──────────────────────────────────────────────────────────────

    public static string GetDefaultConfigPath(Document doc)
        => Path.Combine(GetProjectFolder(doc), "Related Files", "Custom plugins", ConfigFileName);

    /// <summary>The shared project file when a shared admin folder is configured, else the default.</summary>
    public static string GetEffectiveConfigPath(Document doc)
        => GetConfiguredSharedProjectResolution(doc)?.ConfigPath ?? GetDefaultConfigPath(doc);

    public static string GetUserConfigPath(Document doc)
    {
        var identity = GetProjectIdentity(doc);
        return Path.Combine(UserSettingsRoot, "DataBridge", SafeName(identity.ProjectName) + " [" + identity.ShortId + "]", UserConfigFileName);
    }

    // ── Shared admin folder ────────────────────────────────────────────────

    /// <summary>The resolution under the configured shared admin folder, or null when none is configured.</summary>
    public static SharedProjectResolution? GetConfiguredSharedProjectResolution(Document doc)
    {
        var root = ReadSharedRoot();
        return string.IsNullOrWhiteSpace(root) ? null : GetSharedProjectResolution(doc, root!);
    }

    /// <summary>
    /// The project's folder under a shared admin folder: Projects\&lt;name&gt;, or
    /// Projects\&lt;name&gt;_&lt;short id&gt; when a folder of that name belongs to another project.
    /// </summary>
    public static SharedProjectResolution GetSharedProjectResolution(Document doc, string rootFolder)
    {
        var identity = GetProjectIdentity(doc);
        var root = Path.GetFullPath(rootFolder);
        var folder = Path.Combine(root, "Projects", SafeName(identity.ProjectName));
        SharedProjectIdentityStatus status;
        if (!Directory.Exists(folder)) status = SharedProjectIdentityStatus.NotCreated;
        else
        {
            var marker = ReadMarker(folder);
            if (marker == null) status = SharedProjectIdentityStatus.MarkerMissing;
            else if (SameIdentity(marker, identity)) status = SharedProjectIdentityStatus.Verified;
            else
            {
                folder += "_" + identity.ShortId;
                status = SharedProjectIdentityStatus.NameCollision;
            }
        }
        return new SharedProjectResolution
        {
            RootFolder = root,
            Identity = identity,
            ProjectFolderPath = folder,
            ConfigPath = Path.Combine(folder, ConfigFileName),
            IdentityStatus = status,
        };
    }

    /// <summary>Creates the shared project folder and its identity marker; returns the folder.</summary>
    public static string EnsureSharedProjectFolder(SharedProjectResolution? resolution)
    {
        if (resolution == null)
            throw new InvalidOperationException("Configure the Shared Admin Folder in GarmeVia Settings first.");
        Directory.CreateDirectory(resolution.ProjectFolderPath);
        var marker = ReadMarker(resolution.ProjectFolderPath);
        if (marker == null)
        {
            WriteAllTextAtomic(Path.Combine(resolution.ProjectFolderPath, IdentityMarkerFileName), JsonSerializer.Serialize(new IdentityMarker
            {
                ProjectName = resolution.Identity.ProjectName,
                IdentityKind = resolution.Identity.IdentityKind,
                IdentityValue = resolution.Identity.IdentityValue,
            }, JsonOptions));
        }
        else if (!SameIdentity(marker, resolution.Identity))
            throw new InvalidOperationException("The shared folder '" + resolution.ProjectFolderPath + "' belongs to another project.");
        return resolution.ProjectFolderPath;
    }

    /// <summary>Makes rootFolder the shared admin folder, prepares this project's folder in it and returns its config path.</summary>
    public static string SetCustomConfigRoot(Document doc, string rootFolder)
    {
        var root = Path.GetFullPath(rootFolder);
        var resolution = GetSharedProjectResolution(doc, root);
        EnsureSharedProjectFolder(resolution);
        WriteAllTextAtomic(Path.Combine(UserSettingsRoot, SharedConfigLocationFileName),
            JsonSerializer.Serialize(new SharedLocation { Folder = root }, JsonOptions));
        return resolution.ConfigPath;
    }

    /// <summary>Returns to the project's own config file.</summary>
    public static void ClearCustomConfigPath(Document doc)
    {
        var pointer = Path.Combine(UserSettingsRoot, SharedConfigLocationFileName);
        if (File.Exists(pointer)) File.Delete(pointer);
    }

    // ── File state ─────────────────────────────────────────────────────────

    public static BridgeConfigFileState GetConfigFileState(Document doc) => GetFileState(GetEffectiveConfigPath(doc));

    public static BridgeConfigFileState GetUserConfigFileState(Document doc) => GetFileState(GetUserConfigPath(doc));

    /// <summary>True when the user's file exists and cannot be read or written: setup can only be viewed.</summary>
    public static bool IsConfigReadOnly(Document doc)
    {
        var state = GetUserConfigFileState(doc);
        return state.Exists && (!state.CanRead || state.IsReadOnly);
    }

    public static BridgeConfigFileState GetFileState(string path)
    {
        var state = new BridgeConfigFileState { Path = path, Exists = File.Exists(path) };
        if (!state.Exists) return state;
        try
        {
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
            state.CanRead = true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            state.Error = ex.Message;
        }
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0) state.IsReadOnly = true;
            else using (File.Open(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            state.IsReadOnly = true;
        }
        return state;
    }

    // ── Load and save ──────────────────────────────────────────────────────

    /// <summary>
    /// The project file with the user's file laid over it: the user's data sources and
    /// configurations replace the project's of the same name and add to them, and the user's sync
    /// flags apply when the user has a file. Null when neither file exists.
    /// </summary>
    public static BridgeConfig? LoadMergedForDocument(Document doc)
    {
        var projectPath = GetEffectiveConfigPath(doc);
        var userPath = GetUserConfigPath(doc);
        var shared = File.Exists(projectPath) ? Load(projectPath) : null;
        var user = File.Exists(userPath) ? Load(userPath) : null;
        return Merge(shared, user);
    }

    internal static BridgeConfig? Merge(BridgeConfig? shared, BridgeConfig? user)
    {
        if (shared == null && user == null) return null;
        var flags = user ?? shared!;
        var merged = new BridgeConfig
        {
            SyncOnOpen = flags.SyncOnOpen,
            SyncOnSave = flags.SyncOnSave,
            SuppressSyncPreview = flags.SuppressSyncPreview,
        };
        foreach (var source in new[] { shared, user })
        {
            if (source == null) continue;
            foreach (var ds in source.DataSources)
            {
                merged.DataSources.RemoveAll(d => string.Equals(d.Name, ds.Name, StringComparison.OrdinalIgnoreCase));
                merged.DataSources.Add(ds);
            }
            foreach (var cfg in source.Configurations)
            {
                merged.Configurations.RemoveAll(c => string.Equals(c.Name, cfg.Name, StringComparison.OrdinalIgnoreCase));
                merged.Configurations.Add(cfg);
            }
        }
        return merged;
    }

    public static BridgeConfig Load(string path)
    {
        BridgeConfig? config;
        try
        {
            config = JsonSerializer.Deserialize<BridgeConfig>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("The Data Bridge settings file '" + path + "' is not valid: " + ex.Message, ex);
        }
        config ??= new BridgeConfig();
        // Lists written as null in hand-edited files read as empty.
        config.DataSources = (config.DataSources ?? new()).Where(d => d != null).ToList();
        config.Configurations = (config.Configurations ?? new()).Where(c => c != null).ToList();
        foreach (var ds in config.DataSources)
        {
            ds.SelectedClasses ??= new();
            ds.ODataAuthentication ??= new();
        }
        foreach (var cfg in config.Configurations)
        {
            cfg.ConditionMappings ??= new();
            cfg.PropertyMappings ??= new();
            cfg.InteractiveFilters ??= new();
            cfg.DisplayColumns ??= new();
        }
        return config;
    }

    public static void Save(BridgeConfig config, string path)
        => WriteAllTextAtomic(path, JsonSerializer.Serialize(config, JsonOptions));

    // ── Helpers ────────────────────────────────────────────────────────────

    private static string? ReadSharedRoot()
    {
        var pointer = Path.Combine(UserSettingsRoot, SharedConfigLocationFileName);
        if (!File.Exists(pointer)) return null;
        try { return JsonSerializer.Deserialize<SharedLocation>(File.ReadAllText(pointer), JsonOptions)?.Folder; }
        catch (JsonException) { return null; }
    }

    private static IdentityMarker? ReadMarker(string folder)
    {
        var path = Path.Combine(folder, IdentityMarkerFileName);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<IdentityMarker>(File.ReadAllText(path), JsonOptions); }
        catch (JsonException) { return null; }
    }

    private static bool SameIdentity(IdentityMarker marker, ProjectIdentity identity)
        => string.Equals(marker.IdentityKind, identity.IdentityKind, StringComparison.Ordinal)
        && string.Equals(marker.IdentityValue, identity.IdentityValue, StringComparison.Ordinal);

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((name ?? "").Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "Project" : safe;
    }

    private static void WriteAllTextAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    private sealed class SharedLocation
    {
        public string Folder { get; set; } = "";
    }

    private sealed class IdentityMarker
    {
        public string ProjectName { get; set; } = "";
        public string IdentityKind { get; set; } = "";
        public string IdentityValue { get; set; } = "";
    }
}
