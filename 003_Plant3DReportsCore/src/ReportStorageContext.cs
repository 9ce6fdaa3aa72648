/*
 * Decides where report history is stored for one project. Load prefers the user's personal
 * settings file, then the shared project's ReportsStorage.json, then default settings, and reports
 * which source it used. Resolve turns the chosen mode into a storage root for ReportHistory.
 * SaveUser and ExportShared call Resolve first, so settings that cannot resolve are not written.
 * FollowShared deletes the personal file so that Load falls back to the shared or default
 * settings.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Plant3DReports.Core;

public sealed class ReportStorageSettings
{
    public ReportStorageMode Mode { get; set; }
    public string PersonalFolder { get; set; } = "";
}

/// <summary>Bounds report storage settings and paths to the active project identity.</summary>
public sealed class ReportStorageContext
{
    public string ProjectFolder { get; }
    public string ProjectKey { get; }
    public string? SharedProjectFolder { get; }
    /// <summary>
    /// The personal settings file always lives in the project folder, whatever mode it selects, and
    /// is keyed by the sanitized user name.
    /// </summary>
    public string UserSettingsPath => Path.Combine(ProjectFolder, "Related Files", "GarmeVia", "Reports", "Users",
        ReportHistory.Sanitize(Environment.UserName), "ReportsStorage.user.json");
    public string? SharedSettingsPath => SharedProjectFolder is null ? null
        : Path.Combine(SharedProjectFolder, "ReportsStorage.json");

    public ReportStorageContext(string projectFolder, string projectKey, string? sharedProjectFolder)
    {
        ProjectFolder = Path.GetFullPath(projectFolder);
        // The key is sanitized before the empty check, so it can serve as one folder name in the
        // personal mode path.
        ProjectKey = ReportHistory.Sanitize(projectKey);
        // A blank shared folder becomes null, which makes SharedSettingsPath null as well.
        SharedProjectFolder = string.IsNullOrWhiteSpace(sharedProjectFolder) ? null : Path.GetFullPath(sharedProjectFolder);
        if (ProjectKey.Length == 0) throw new ArgumentException("A project identity is required.");
    }

    public (ReportStorageSettings Settings, string Source) Load()
    {
        if (File.Exists(UserSettingsPath)) return (Read(UserSettingsPath), "Personal settings for this project");
        if (SharedSettingsPath is not null && File.Exists(SharedSettingsPath)) return (Read(SharedSettingsPath), "Shared project settings");
        return (new ReportStorageSettings(), "Default: project Related Files");
    }

    /// <summary>
    /// A file that holds JSON null throws instead of falling back to defaults.
    /// </summary>
    private static ReportStorageSettings Read(string path) =>
        JsonSerializer.Deserialize<ReportStorageSettings>(File.ReadAllText(path), ReportHistory.JsonOptions)
            ?? throw new InvalidDataException("Report storage settings are empty: " + path);

    public string Resolve(ReportStorageSettings settings)
    {
        switch (settings.Mode)
        {
            case ReportStorageMode.RelatedFiles:
                return Path.Combine(ProjectFolder, "Related Files", "GarmeVia", "Reports");
            case ReportStorageMode.SharedProject:
                if (SharedProjectFolder is null)
                    throw new InvalidOperationException("Configure the Shared Admin Folder in Settings before using shared project reports.");
                return Path.Combine(SharedProjectFolder, "Reports");
            case ReportStorageMode.PersonalFolder:
                // Environment variables are expanded, and the path must then be rooted.
                // "%USERPROFILE%\Reports" resolves to <profile>\Reports\<key>\Reports, while
                // "Reports" alone throws.
                var expanded = Environment.ExpandEnvironmentVariables(settings.PersonalFolder.Trim());
                if (string.IsNullOrWhiteSpace(expanded) || !Path.IsPathRooted(expanded))
                    throw new InvalidDataException("Choose an absolute personal reports folder.");
                return Path.Combine(Path.GetFullPath(expanded), ProjectKey, "Reports");
            default:
                throw new InvalidDataException("Unknown report storage mode. Review Settings → Reports.");
        }
    }

    /// <summary>
    /// Resolve is called only so that invalid settings throw; the path it returns is not used.
    /// </summary>
    public void SaveUser(ReportStorageSettings settings) { Resolve(settings); ReportHistory.WriteJson(UserSettingsPath, settings); }

    public void ExportShared(ReportStorageSettings settings)
    {
        if (SharedSettingsPath is null) throw new InvalidOperationException("Configure the Shared Admin Folder first.");
        if (settings.Mode == ReportStorageMode.PersonalFolder)
            throw new InvalidOperationException("A personal folder cannot be exported as shared settings. Choose Shared project folder or Related Files.");
        Resolve(settings); ReportHistory.WriteJson(SharedSettingsPath, settings);
    }

    public void FollowShared()
    {
        if (File.Exists(UserSettingsPath)) File.Delete(UserSettingsPath);
    }
}
