/*
 * Keeps report runs on disk under Root\History, one directory per run, where run.json marks a run
 * as finished. Build creates the directory with CreateRunDirectory and calls Complete on success.
 * It always calls DiscardIncompleteRun afterwards, which leaves finished runs alone. Load reads
 * back only runs whose metadata points at their own folder and at an existing report inside Root.
 * Previous picks the latest earlier run with the same signature as a comparison baseline. Per-user
 * settings and added templates live under Root\Users\<sanitized user name>.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Plant3DReports.Core;

/// <summary>
/// HeaderRow defaults to 1. SaveSettings rejects a header row outside 1 to 100000, and more than
/// 256 keys or ignored columns.
/// </summary>
public sealed class ComparisonSettings { public string Sheet { get; set; } = ""; public int HeaderRow { get; set; } = 1; public string[] Keys { get; set; } = Array.Empty<string>(); public string[] Ignored { get; set; } = Array.Empty<string>(); public string KeySource { get; set; } = ""; }

public sealed class ReportRun
{
    public string DirectoryPath { get; set; } = "";
    public string ReportName { get; set; } = "";
    public string TemplatePath { get; set; } = "";
    public string Signature { get; set; } = "";
    public string ReportFile { get; set; } = "";
    public string[] Drawings { get; set; } = Array.Empty<string>();
    /// <summary>Human scope label. An empty drawing selection is a whole-project run.</summary>
    public string ScopeLabel => Drawings.Length == 0 ? "Whole project"
        : string.Join(", ", Drawings.Select(Path.GetFileName));
    public DateTimeOffset Created { get; set; }
    /// <summary>
    /// Created is shown in local time using the short "g" date and time pattern, followed by the
    /// report name and the scope.
    /// </summary>
    public string DisplayName => $"{Created.ToLocalTime():g} — {ReportName} — {ScopeLabel}";
}

public sealed class ReportHistory
{
    /// <summary>
    /// Always a full path: either the given storage root or a fixed Reports folder under the
    /// project's Related Files. IsWithin compares every checked path against it.
    /// </summary>
    public string Root { get; }

    /// <param name="storageRoot">Optional already-resolved shared or personal storage root.</param>
    public ReportHistory(string projectFolder, string? storageRoot = null)
        => Root = Path.GetFullPath(storageRoot ?? Path.Combine(Path.GetFullPath(projectFolder), "Related Files", "GarmeVia", "Reports"));

    public static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Upper-casing the template path and the drawings makes case-only differences give the same
    /// signature. The scope is "project" when there are no drawings, or else a JSON array of the
    /// sorted, upper-cased paths. The fixed "xls" part marks the Excel target.
    /// </summary>
    public static string Signature(byte[] template, string templatePath, string creatorVersion,
        IEnumerable<string>? drawings = null)
    {
        var normalized = NormalizeDrawings(drawings);
        var scope = normalized.Length == 0 ? "project"
            : "drawings:" + JsonSerializer.Serialize(normalized.Select(p => p.ToUpperInvariant()));
        return Hash(Encoding.UTF8.GetBytes(
            Hash(template) + "|" + Path.GetFullPath(templatePath).ToUpperInvariant() + "|" + creatorVersion + "|" + scope + "|xls"));
    }

    /// <summary>Absolute, case-insensitive, de-duplicated and deterministic.</summary>
    public static string[] NormalizeDrawings(IEnumerable<string>? drawings) =>
        (drawings ?? Array.Empty<string>()).Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A UTC timestamp followed by a GUID gives a unique name that sorts by creation time.
    /// </summary>
    public string CreateRunDirectory()
    {
        var directory = Path.Combine(Root, "History", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public void Complete(ReportRun run)
    {
        // Both paths must resolve inside Root, and the report must exist with a non-zero length.
        // Only then is run.json written, which marks the run as finished.
        if (!IsWithin(run.DirectoryPath) || !IsWithin(run.ReportFile) || !File.Exists(run.ReportFile) || new FileInfo(run.ReportFile).Length == 0)
            throw new InvalidDataException("No non-empty report was produced. This run has not been added to history.");
        WriteJson(Path.Combine(run.DirectoryPath, "run.json"), run);
    }

    /// <summary>Physically remove an unfinished run directory directly inside History.</summary>
    internal void DiscardIncompleteRun(string directory)
    {
        // Acts only on an existing direct child of History that has no run.json, so finished runs
        // and anything outside History are left untouched.
        var history = Path.GetFullPath(Path.Combine(Root, "History"));
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(directory)), history, StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(directory, "run.json"))
            || !Directory.Exists(directory))
            return;
        try
        {
            // Do not follow a reparse point or delete contents outside it.
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
            // Only top-level files are deleted, and the directory is removed non-recursively. A
            // run that contains subfolders therefore raises IOException, which is swallowed and
            // leaves the directory in place.
            foreach (var file in Directory.GetFiles(directory)) File.Delete(file);
            Directory.Delete(directory, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public List<ReportRun> Load()
    {
        var historyRoot = Path.Combine(Root, "History");
        if (!Directory.Exists(historyRoot)) return new List<ReportRun>();
        var runs = new List<ReportRun>();
        foreach (var dir in Directory.GetDirectories(historyRoot))
        {
            var metadata = Path.Combine(dir, "run.json");
            if (!File.Exists(metadata)) continue;
            try
            {
                // A run.json whose DirectoryPath names another folder is ignored, so each listed
                // run belongs to the folder it was read from.
                var run = JsonSerializer.Deserialize<ReportRun>(File.ReadAllText(metadata), JsonOptions);
                if (run is not null && string.Equals(Path.GetFullPath(run.DirectoryPath), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)
                    && IsWithin(run.ReportFile) && File.Exists(run.ReportFile)) runs.Add(run);
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or IOException) { /* skip corrupt run */ }
        }
        return runs.OrderByDescending(r => r.Created).ToList();
    }

    /// <summary>
    /// Reloads history from disk. Load returns runs newest first, so the first match is the most
    /// recent run with the same signature created before this one, or null when there is none.
    /// </summary>
    public ReportRun? Previous(ReportRun run) => Load().FirstOrDefault(r => r.Signature == run.Signature && r.Created < run.Created);

    public void WriteComparison(ReportRun run, JsonElement summary, JsonElement settings, JsonElement notes)
    {
        if (!IsWithin(run.DirectoryPath)) throw new InvalidDataException("Invalid report history path.");
        WriteJson(Path.Combine(run.DirectoryPath, "comparison.json"), new { created = DateTimeOffset.UtcNow,
            baseline = Previous(run)?.DirectoryPath, summary, settings, notes });
    }

    public ComparisonSettings LoadSettings(string templatePath)
    {
        var path = SettingsPath(templatePath);
        return File.Exists(path) ? JsonSerializer.Deserialize<ComparisonSettings>(File.ReadAllText(path), JsonOptions) ?? new() : new();
    }

    public void SaveSettings(string templatePath, ComparisonSettings settings)
    {
        if (settings.HeaderRow is < 1 or > 100_000 || settings.Keys.Length > 256 || settings.Ignored.Length > 256)
            throw new InvalidDataException("Invalid comparison settings.");
        WriteJson(SettingsPath(templatePath), settings);
    }

    /// <summary>
    /// The file name is the hash of the upper-cased full template path, so a user gets one settings
    /// file per template whatever the case of the path.
    /// </summary>
    private string SettingsPath(string templatePath)
        => Path.Combine(Root, "Users", Sanitize(Environment.UserName), Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(templatePath).ToUpperInvariant())) + ".user.json");

    private string CatalogPath => Path.Combine(Root, "Users", Sanitize(Environment.UserName), "templates.user.json");

    public List<string> AddedTemplates() => File.Exists(CatalogPath)
        ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(CatalogPath), JsonOptions) ?? new() : new();

    public void AddTemplate(string path) => WriteJson(CatalogPath, AddedTemplates().Append(Path.GetFullPath(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// Every character that is invalid in a file name becomes an underscore, so "a/b" becomes
    /// "a_b".
    /// </summary>
    public static string Sanitize(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// The separator appended to the root means that, for root "C:\R", the path "C:\R\x" is inside
    /// while "C:\R" itself and "C:\Rx\y" are not.
    /// </summary>
    public bool IsWithin(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Root.TrimEnd(Path.DirectorySeparatorChar);
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The unique temp file sits beside the target, so the final Replace or Move stays in one
        // folder. The finally block deletes it if any step fails.
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(value, JsonOptions));
            if (File.Exists(path))
            {
                try
                {
                    // Replace keeps the existing file's ACL, metadata and name.
                    File.Replace(tempPath, path, null);
                }
                catch (IOException)
                {
                    // When Replace throws IOException or is unsupported, the temp content is
                    // copied over the target instead.
                    File.Copy(tempPath, path, true);
                    File.Delete(tempPath);
                }
                catch (PlatformNotSupportedException)
                {
                    File.Copy(tempPath, path, true);
                    File.Delete(tempPath);
                }
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }
}
