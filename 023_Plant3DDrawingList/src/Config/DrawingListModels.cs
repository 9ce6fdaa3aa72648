/*
 * Defines the editable drawing-list layout (a named profile of Excel columns, each filled from a
 * title-block attribute or a latest-revision field) and a static store that keeps profiles as JSON
 * files in a shared folder. The folder comes from a per-user settings file under the
 * application-data directory. When that file is missing or unreadable, every store call sees an
 * empty path: loading yields an empty catalog and saving throws. Loading and saving both run
 * Normalize, which trims text and rejects bad profiles, so files that fail validation are left out
 * of the catalog. Save and delete raise CatalogChanged so open views can reload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DDrawingList.Config;

/// <summary>Single column in the Excel drawing list.</summary>
public sealed class DrawingListColumn
{
    public string Header { get; set; } = "Column";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DrawingListSource Source { get; set; } = DrawingListSource.TitleBlockAttribute;
    public string SourceKey { get; set; } = "";
    public string DateFormat { get; set; } = "";

    /// <summary>
    /// Copies all four values into a new instance; the profile's Clone uses this so edits to cloned
    /// columns do not reach the source profile's list.
    /// </summary>
    public DrawingListColumn Clone() => new()
    { Header = Header, Source = Source, SourceKey = SourceKey, DateFormat = DateFormat };
}

/// <summary>Project-wide drawing-list layout.</summary>
public sealed class DrawingListProfile
{
    /// <summary>
    /// Normalize accepts only this version, so a file with any other Version is rejected on load
    /// and on save.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Returns a fresh list on every call so each new profile owns its columns. The date column
    /// formats as two-digit day, two-digit month and four-digit year, separated by dots.
    /// </summary>
    public static List<DrawingListColumn> CreateDefaultColumns() => new(5)
    {
        new() { Header = "Drawing Number", Source = DrawingListSource.TitleBlockAttribute, SourceKey = "DRAWING_NO" },
        new() { Header = "Description", Source = DrawingListSource.TitleBlockAttribute, SourceKey = "DESCRIPTION" },
        new() { Header = "Revision", Source = DrawingListSource.LatestRevisionField, SourceKey = "revision-code" },
        new() { Header = "Revision Date", Source = DrawingListSource.LatestRevisionField, SourceKey = "date", DateFormat = "dd.MM.yyyy" },
        new() { Header = "Revision Description", Source = DrawingListSource.LatestRevisionField, SourceKey = "description" }
    };

    public int Version { get; set; } = CurrentVersion;
    public string Name { get; set; } = "New Drawing List";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DrawingListKind DrawingKind { get; set; }
    public string TitleBlockName { get; set; } = "";
    public bool IncludeSubfolders { get; set; } = true;
    /// <summary>
    /// Starts with the five default columns. JSON that sets Columns replaces the list, and an
    /// explicit null becomes an empty list in Normalize, which then rejects it.
    /// </summary>
    public List<DrawingListColumn> Columns { get; set; } = CreateDefaultColumns();

    /// <summary>
    /// Deep copy: the column list and every column are new objects, so an editor can change the
    /// clone and discard it without altering the catalog entry.
    /// </summary>
    public DrawingListProfile Clone() => new()
    {
        Version = Version,
        Name = Name,
        DrawingKind = DrawingKind,
        TitleBlockName = TitleBlockName,
        IncludeSubfolders = IncludeSubfolders,
        Columns = Columns.Select(c => c.Clone()).ToList()
    };
}

/// <summary>Catalog record without exposing its source path as profile metadata.</summary>
public sealed class DrawingListProfileEntry
{
    public DrawingListProfile Profile { get; init; } = new();
    /// <summary>
    /// The path the profile was read from; pass it to SaveShared as previousPath so a rename
    /// removes the old file.
    /// </summary>
    public string FilePath { get; init; } = "";
    public string DisplayName => Profile.Name;
    /// <summary>
    /// Returns the profile name so list controls that call ToString show it directly.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Stores shared Drawing List profiles in the same GarmeVia root as shared views.
/// File name remains a compatibility key; each profile's Name is the UI identity.
/// </summary>
public static class DrawingListProfileStore
{
    public const string Extension = ".drawinglist.json";
    /// <summary>
    /// Raised with a null sender and empty arguments after a save or delete, so handlers must
    /// reload the catalog to see what changed.
    /// </summary>
    public static event EventHandler? CatalogChanged;
    private static readonly JsonSerializerOptions Options = CreateOptions();

    /// <summary>
    /// Returns the DrawingList subfolder of the configured shared root. It returns an empty string
    /// when the settings file is absent, its Folder is blank, or reading fails. Environment
    /// variables in the stored folder are expanded before the path is made absolute, so
    /// %USERPROFILE%\Shared becomes that user's full profile path plus \Shared\DrawingList.
    /// </summary>
    public static string GetSharedFolder()
    {
        var location = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GarmeVia", "SharedViewsStorageLocation.json");
        try
        {
            if (!File.Exists(location)) return "";
            var link = JsonSerializer.Deserialize<Location>(File.ReadAllText(location), Options);
            return string.IsNullOrWhiteSpace(link?.Folder) ? ""
                : Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(link.Folder)), "DrawingList");
        }
        catch { return ""; }
    }

    public static IReadOnlyList<DrawingListProfileEntry> LoadCatalog()
    {
        var folder = GetSharedFolder();
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return Array.Empty<DrawingListProfileEntry>();

        // Only the top folder is scanned. Files that cannot be read or fail validation come back
        // null from LoadEntry and are dropped, and the rest are sorted by profile name, ignoring
        // case.
        return Directory.GetFiles(folder, "*" + Extension, SearchOption.TopDirectoryOnly)
            .Select(LoadEntry)
            .Where(e => e != null)
            .Cast<DrawingListProfileEntry>()
            .OrderBy(e => e.Profile.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static DrawingListProfileEntry? LoadEntry(string path)
    {
        try
        {
            var profile = JsonSerializer.Deserialize<DrawingListProfile>(File.ReadAllText(path), Options);
            // Normalize tolerates null and throws InvalidDataException for an unsupported version
            // or invalid columns. The catch turns that into a null result, so one bad file does
            // not break the catalog.
            Normalize(profile);
            return profile == null ? null : new DrawingListProfileEntry { Profile = profile, FilePath = path };
        }
        catch { return null; }
    }

    public static string SaveShared(DrawingListProfile profile, string? previousPath = null)
    {
        // Validation runs first and trims the caller's profile in place, so an invalid profile
        // throws before anything touches disk.
        Normalize(profile);
        var folder = GetSharedFolder();
        if (string.IsNullOrWhiteSpace(folder))
            throw new InvalidOperationException("Shared Admin Folder is not configured in GarmeVia Settings.");
        Directory.CreateDirectory(folder);

        // The file name comes from the trimmed name, so renaming a profile changes its file. Two
        // names that sanitize alike map to one file, and the later save overwrites it; for
        // example, Area/1 is written as Area_1.drawinglist.json.
        var path = Path.Combine(folder, Sanitize(profile.Name) + Extension);
        // Writing to a side file first means a failed serialization or write leaves the existing
        // profile file untouched; the copy then replaces the target.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(profile, Options));
        File.Copy(temp, path, true);
        File.Delete(temp);
        // On rename the caller passes the old file path. It is deleted only after the new file is
        // written, and only when the two paths differ after full-path resolution, compared
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(previousPath) && !PathsEqual(previousPath, path) && File.Exists(previousPath))
            File.Delete(previousPath);
        CatalogChanged?.Invoke(null, EventArgs.Empty);
        return path;
    }

    public static void DeleteShared(string path)
    {
        var folder = GetSharedFolder();
        // The path is made absolute before the containment check, so a path with .. segments is
        // judged by where it really lands. A missing file is not an error, and the event still
        // fires.
        var full = Path.GetFullPath(path);
        if (string.IsNullOrWhiteSpace(folder) || !IsWithin(full, folder))
            throw new InvalidOperationException("The selected profile is not in the shared DrawingList folder.");
        if (File.Exists(full)) File.Delete(full);
        CatalogChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Version and name are checked first. Text is trimmed before the heading checks, so ' Rev '
    /// and 'rev' count as duplicates under the case-insensitive comparison.
    /// </summary>
    private static void Normalize(DrawingListProfile? profile)
    {
        if (profile == null) return;
        if (profile.Version != DrawingListProfile.CurrentVersion)
            throw new InvalidDataException($"Drawing List profile version {profile.Version} is not supported.");
        profile.Name = (profile.Name ?? "").Trim();
        if (profile.Name.Length == 0) throw new InvalidDataException("The Drawing List profile has no name.");
        profile.TitleBlockName = (profile.TitleBlockName ?? "").Trim();
        profile.Columns ??= new();
        foreach (var c in profile.Columns)
        {
            c.Header = (c.Header ?? "").Trim();
            c.SourceKey = (c.SourceKey ?? "").Trim();
            c.DateFormat = (c.DateFormat ?? "").Trim();
        }
        if (profile.Columns.Count == 0 || profile.Columns.Any(c => c.Header.Length == 0))
            throw new InvalidDataException("Add at least one column and give every column a heading.");
        if (profile.Columns.Select(c => c.Header).Distinct(StringComparer.OrdinalIgnoreCase).Count() != profile.Columns.Count)
            throw new InvalidDataException("Every Excel column heading must be unique.");
        // Only these two lookup-based sources need a key; columns of any other source may keep it
        // empty.
        if (profile.Columns.Any(c => c.Source is DrawingListSource.TitleBlockAttribute or DrawingListSource.LatestRevisionField
            && c.SourceKey.Length == 0))
            throw new InvalidDataException("Title-block and revision columns require a Source Key.");
    }

    /// <summary>
    /// Each invalid file-name character becomes an underscore, then surrounding spaces and dots are
    /// removed.
    /// </summary>
    private static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        return new string(chars).Trim().Trim('.');
    }
    private static bool PathsEqual(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The folder gets a trailing separator before the prefix test, so a sibling such as
    /// ...\DrawingListOld\x.json does not count as inside ...\DrawingList.
    /// </summary>
    private static bool IsWithin(string path, string folder)
        => path.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    private static JsonSerializerOptions CreateOptions()
    {
        // Property names match regardless of case, and enums are written as their names,
        // consistent with the per-property converters on the models.
        var o = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }
    private sealed class Location { public string Folder { get; set; } = ""; }
}
