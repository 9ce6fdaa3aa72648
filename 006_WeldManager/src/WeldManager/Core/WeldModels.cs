// WeldModels.cs
using System.Text.Json;

namespace WeldManager.Core;

/// <summary>
/// Holds per-user settings stored as JSON in the open project's folder. Load reads them and Save
/// writes them back to the same path.
/// </summary>
public sealed class WeldSettings
{
    public List<WeldNumberRule> NumberRules { get; set; } = [];
    public List<WeldPropertyMapping> Mappings { get; set; } = [];
    public bool AutoNumberNewWelds { get; set; }

    static string SettingsPath()
    {
        // With no project open, the folder resolves to empty and this throws, so both Load and
        // Save fail.
        string root = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Open a Plant 3D project first.");

        // Characters that are invalid in file names become '_', which gives each user a separate
        // file in the shared project folder.
        string user = string.Concat(Environment.UserName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(root, "Related Files", "Custom plugins", $"GarmeVia.WeldManager.{user}.user.json");
    }

    public static WeldSettings Load()
    {
        string path = SettingsPath();

        // First run: no file, use defaults. Save creates the file.
        if (!File.Exists(path)) return new();

        // A file containing the JSON literal null throws here, and malformed JSON throws from the
        // serializer.
        WeldSettings settings = JsonSerializer.Deserialize<WeldSettings>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Weld Manager settings are empty or invalid.");

        // An explicit null list in the JSON would survive deserialisation, so both lists are
        // restored to empty.
        settings.Mappings ??= [];
        settings.NumberRules ??= [];
        return settings;
    }

    public void Save()
    {
        string path = SettingsPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file first leaves the previous settings intact if serialising or
        // writing fails.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(
            this, new JsonSerializerOptions { WriteIndented = true }));
        // File.Replace needs an existing destination, so the first save moves the temporary file
        // into place instead.
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}

public sealed class WeldPropertyMapping
{
    public int Side { get; set; } = 1;
    public string SourceClass { get; set; } = "";
    public string SourceProperty { get; set; } = "";
    public string WeldClass { get; set; } = "";
    public string WeldProperty { get; set; } = "";
}

public sealed record WeldPropertyChange(int RowId, string ClassName, string Property, string OldValue, string NewValue, string Source);
