/*
 * Stores the spec search user settings as indented JSON in a fixed file under the local
 * application data folder: extra property names and two optional column layouts. Both Load and
 * Save swallow errors. A missing, unreadable or invalid file loads as default settings, and a
 * failed write is silently ignored.
 */
using System.Text.Json;

namespace Plant3DSpecSearch.Core;

internal sealed class SpecSearchSettings
{
    public List<string> AdditionalProperties { get; set; } = [];
    public SpecSearchColumnLayout? CompactLayout { get; set; }
    public SpecSearchColumnLayout? WideLayout { get; set; }
}

internal sealed class SpecSearchColumnLayout
{
    public List<SpecSearchColumnSetting> Columns { get; set; } = [];
}

/// <summary>
/// Saved state of one column: its key, display position and width.
/// </summary>
internal sealed class SpecSearchColumnSetting
{
    public string Key { get; set; } = "";
    public int DisplayIndex { get; set; }
    public double Width { get; set; }
}

internal static class SpecSearchSettingsStore
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarmeVia",
        "SpecSearch.settings.json");

    public static SpecSearchSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new SpecSearchSettings();

            string json = File.ReadAllText(SettingsPath);
            // A JSON document that deserializes to null also falls back to defaults.
            return JsonSerializer.Deserialize<SpecSearchSettings>(json) ?? new SpecSearchSettings();
        }
        catch
        {
            return new SpecSearchSettings();
        }
    }

    public static void Save(SpecSearchSettings settings)
    {
        try
        {
            string folder = Path.GetDirectoryName(SettingsPath) ?? "";
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            // The caller's settings object is cleaned in place: blank names are removed,
            // duplicates are collapsed ignoring case with the first spelling kept, and the list is
            // sorted.
            settings.AdditionalProperties = settings.AdditionalProperties
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
        }
    }
}
