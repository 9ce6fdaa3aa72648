using System.Text;
using System.Text.Json;
using Plant3DColorRules.Models;
using Plant3DToolkit.ToolPalettes;

namespace Plant3DColorRules.Core;

/// <summary>
/// The color set library: one JSON file per set, in the user's local folder, in the shared admin
/// folder (when one is configured) and in the project's Related Files. Only local sets are written.
/// </summary>
public static class ColorSetStore
{
    const string Extension = ".json";
    const string FolderName = "ColorRules";

    /// <summary>Raised when sets were saved or deleted, or the catalog may have changed otherwise.</summary>
    public static event EventHandler? CatalogChanged;

    public static void NotifyCatalogChanged() => CatalogChanged?.Invoke(null, EventArgs.Empty);

    /// <summary>The local sets' folder (%APPDATA%\GarmeVia\ColorRules).</summary>
    public static string GetFolder() => Path.Combine(SharedToolPaletteSettings.SettingsFolder, FolderName);

    /// <summary>The shared sets' folder under the Shared Admin Folder; empty when none is configured.</summary>
    public static string GetSharedFolder()
    {
        string location;
        try { location = SharedToolPaletteSettings.GetSharedLocation(); }
        catch { location = ""; }
        return string.IsNullOrEmpty(location) ? "" : Path.Combine(location, FolderName);
    }

    public static bool IsSharedFolderConfigured => GetSharedFolder().Length > 0;

    /// <summary>The project's sets (Related Files\GarmeVia\ColorRules); empty without an open project.</summary>
    public static string GetProjectFolder()
    {
        try
        {
            string folder = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
            string root = SharedToolPaletteSettings.GetProjectPublishRoot(folder);
            return root.Length == 0 ? "" : Path.Combine(root, FolderName);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>The local file a set of that name is saved to.</summary>
    public static string GetLocalPath(string name) => Path.Combine(GetFolder(), SanitizeFileName(name) + Extension);

    /// <summary>
    /// Every readable set, grouped by origin (local, shared, project) and sorted by name within a
    /// group. Unreadable files are skipped.
    /// </summary>
    public static IReadOnlyList<ColorSetEntry> LoadCatalog()
    {
        var result = new List<ColorSetEntry>();
        result.AddRange(LoadFolder(GetFolder(), ColorSetOrigin.Local));
        result.AddRange(LoadFolder(GetSharedFolder(), ColorSetOrigin.Shared));
        result.AddRange(LoadFolder(GetProjectFolder(), ColorSetOrigin.Project));
        return result;
    }

    /// <summary>
    /// Writes the set to its local file (named after the set) and returns the path. When the set
    /// was loaded from another local file (a rename), that file is removed.
    /// </summary>
    public static string SaveLocal(ColorSet set, string? existingPath)
    {
        if (set == null) throw new ArgumentNullException(nameof(set));
        if (string.IsNullOrWhiteSpace(set.Name)) throw new InvalidOperationException("A color set needs a name.");
        Directory.CreateDirectory(GetFolder());
        string path = GetLocalPath(set.Name);
        set.SavedAt = DateTimeOffset.Now;
        File.WriteAllText(path, JsonSerializer.Serialize(set, ColorSetJson.Options), Encoding.UTF8);
        if (!string.IsNullOrWhiteSpace(existingPath)
            && !string.Equals(Path.GetFullPath(existingPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)
            && IsLocalFile(existingPath!) && File.Exists(existingPath))
            File.Delete(existingPath);
        NotifyCatalogChanged();
        return path;
    }

    /// <summary>Deletes a local set's file; shared and project sets are read only.</summary>
    public static void DeleteLocal(ColorSetEntry entry)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (entry.Origin != ColorSetOrigin.Local || !IsLocalFile(entry.FilePath))
            throw new InvalidOperationException($"Color set '{entry.Name}' is not a local set and cannot be deleted.");
        if (File.Exists(entry.FilePath))
            File.Delete(entry.FilePath);
        NotifyCatalogChanged();
    }

    static bool IsLocalFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string folder = Path.GetFullPath(GetFolder()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    static IEnumerable<ColorSetEntry> LoadFolder(string folder, ColorSetOrigin origin)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return Array.Empty<ColorSetEntry>();
        var entries = new List<ColorSetEntry>();
        foreach (string file in Directory.GetFiles(folder, "*" + Extension))
        {
            try
            {
                ColorSet? set = JsonSerializer.Deserialize<ColorSet>(File.ReadAllText(file), ColorSetJson.Options);
                if (set == null) continue;
                // A file without a name inside is listed under its file name.
                if (string.IsNullOrWhiteSpace(set.Name)) set.Name = Path.GetFileNameWithoutExtension(file);
                entries.Add(new ColorSetEntry { Set = set, Origin = origin, FilePath = file });
            }
            catch
            {
                // An unreadable file does not hide the other sets.
            }
        }
        return entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    static string SanitizeFileName(string name)
    {
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        string clean = new string((name ?? "").Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim('.', ' ');
        return clean.Length == 0 ? "ColorSet" : clean;
    }
}
