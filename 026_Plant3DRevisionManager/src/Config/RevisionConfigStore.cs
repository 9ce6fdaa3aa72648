using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DRevisionManager.Core;
namespace Plant3DRevisionManager.Config;

/// <summary>
/// Revision configuration files: the user's own at %APPDATA%\GarmeVia\Plant3DRevisionManager.user.json,
/// and the shared (admin) one that Plant3DRevisionManager.location.json points at (written by the
/// shared admin folder setting), else %APPDATA%\GarmeVia\Plant3DRevisionManager.json.
/// A user file, when present, wins over the shared one.
/// </summary>
public static class RevisionConfigStore
{
    private const string ConfigFileName = "Plant3DRevisionManager.json";
    private const string UserConfigFileName = "Plant3DRevisionManager.user.json";
    private const string LocationFileName = "Plant3DRevisionManager.location.json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The configuration in force: the user's file, else the shared one, else a default with no
    /// title-block profile. A file that cannot be read throws, so the command reports it.
    /// </summary>
    public static RevisionProjectConfig LoadEffective(Document? document)
    {
        RevisionProjectConfig? admin = Load(GetSharedPath(document));
        RevisionProjectConfig? user = Load(GetUserPath(document));
        RevisionProjectConfig effective = RevisionConfigMerger.MergeAdminWithUser(admin ?? new RevisionProjectConfig(), user);
        Normalize(effective);
        return effective;
    }

    /// <summary>
    /// A copy of the effective configuration for the settings window to edit.
    /// </summary>
    public static RevisionProjectConfig LoadEditableDraft(Document? document) => LoadEffective(document).Clone();

    public static void SaveUser(Document? document, RevisionProjectConfig config) => Write(GetUserPath(document), config);

    /// <summary>
    /// Writes the configuration to a file the administrator places as the shared one.
    /// </summary>
    public static void ExportAdminCandidate(Document? document, RevisionProjectConfig config, string path) => Write(path, config);

    public static string GetUserPath(Document? document) => Path.Combine(GetUserConfigFolder(), UserConfigFileName);

    public static string GetSharedPath(Document? document)
    {
        string locationPath = Path.Combine(GetUserConfigFolder(), LocationFileName);
        try
        {
            if (File.Exists(locationPath))
            {
                string? configured = JsonSerializer.Deserialize<ConfigLocation>(File.ReadAllText(locationPath), JsonOptions)?.ConfigPath;
                if (!string.IsNullOrWhiteSpace(configured))
                    return Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));
            }
        }
        catch { }
        return Path.Combine(GetUserConfigFolder(), ConfigFileName);
    }

    /// <summary>
    /// True when the shared file exists and reads as a revision configuration.
    /// </summary>
    public static bool HasAdminConfiguration(Document? document)
    {
        try { return Load(GetSharedPath(document)) != null; }
        catch { return false; }
    }

    /// <summary>
    /// Fills missing lists, keeps the revision-code field first and present once, trims labels and
    /// tags, and drops row mappings with a blank tag. Changes the config in place.
    /// </summary>
    public static void Normalize(RevisionProjectConfig config)
    {
        config.Version = RevisionProjectConfig.CurrentVersion;
        config.Fields = (config.Fields ?? new List<RevisionFieldDefinition>()).Where(field => field != null).ToList();
        RevisionFieldDefinition? system = config.Fields.FirstOrDefault(field => field.IsSystem);
        if (system == null)
            system = RevisionProjectConfig.CreateDefaultFields()[0];
        config.Fields.RemoveAll(field => field.IsSystem);
        config.Fields.Insert(0, system);
        system.Type = RevisionFieldType.RevisionCode;
        system.Required = true;
        foreach (RevisionFieldDefinition field in config.Fields)
        {
            field.Label = (field.Label ?? "").Trim();
            field.DisplayFormat = (field.DisplayFormat ?? "").Trim();
            field.TrueText ??= "";
            field.FalseText ??= "";
        }
        config.Profiles = (config.Profiles ?? new List<TitleBlockProfile>()).Where(profile => profile != null).ToList();
        foreach (TitleBlockProfile profile in config.Profiles)
        {
            profile.EffectiveBlockName = (profile.EffectiveBlockName ?? "").Trim();
            profile.Rows = (profile.Rows ?? new List<RevisionRowMapping>()).Where(row => row != null).OrderBy(row => row.Slot).ToList();
            foreach (RevisionRowMapping row in profile.Rows)
            {
                row.AttributeTags = (row.AttributeTags ?? new Dictionary<string, string>())
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                    .ToDictionary(pair => pair.Key, pair => pair.Value.Trim(), StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Null when the file is missing; throws when it is unreadable or newer than this version.
    /// </summary>
    private static RevisionProjectConfig? Load(string path)
    {
        if (!File.Exists(path)) return null;
        RevisionProjectConfig? config;
        try { config = JsonSerializer.Deserialize<RevisionProjectConfig>(File.ReadAllText(path), JsonOptions); }
        catch (JsonException ex) { throw new InvalidDataException($"The revision configuration '{path}' is not valid: {ex.Message}", ex); }
        if (config == null) throw new InvalidDataException($"The revision configuration '{path}' is empty.");
        if (config.Version > RevisionProjectConfig.CurrentVersion)
            throw new InvalidDataException($"The revision configuration '{path}' has version {config.Version}, newer than this GarmeVia version supports.");
        return config;
    }

    /// <summary>
    /// Normalizes a copy and writes it through a temporary file, so a failed write keeps the old file.
    /// </summary>
    private static void Write(string path, RevisionProjectConfig config)
    {
        RevisionProjectConfig copy = config.Clone();
        Normalize(copy);
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(copy, JsonOptions));
        File.Copy(temp, path, true);
        File.Delete(temp);
    }

    private static string GetUserConfigFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia");

    private sealed class ConfigLocation
    {
        public string ConfigPath { get; set; } = "";
    }
}
