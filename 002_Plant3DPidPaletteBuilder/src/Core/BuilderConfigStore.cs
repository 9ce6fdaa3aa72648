/*
 * Reads and writes the palette builder's JSON configuration under the project's "Related Files"
 * folder, and derives file-name-safe palette names. Load rejects content whose schema name or
 * version differs from what Save stamps. It then fills null palette and item lists so callers can
 * iterate without null checks. Save writes through a temporary file while holding an exclusive
 * lock file, and keeps the previous file as a ".bak" copy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// Stores designer state beside the project.
/// </summary>
public static class BuilderConfigStore
{
    public const string ConfigFileName = "GarmeVia_PIDPalette.json";

    /// <summary>
    /// Case-insensitive property matching lets files whose property casing differs still load, and
    /// null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string ProjectConfigPath(string projectPath) =>
        Path.Combine(projectPath, "Related Files", "GarmeVia", "PID Palette Builder", ConfigFileName);
    public static bool Exists(string projectPath) => File.Exists(ProjectConfigPath(projectPath));

    public static BuilderConfig Load(string path)
    {
        // Deserialize yields null for a JSON literal null, which is reported the same way as
        // invalid content.
        var cfg = JsonSerializer.Deserialize<BuilderConfig>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("The palette configuration is empty or invalid.");
        if (!string.Equals(cfg.Schema, "GarmeVia.PIDPalette", StringComparison.Ordinal))
            throw new InvalidDataException($"Unsupported palette configuration schema '{cfg.Schema}'.");
        if (cfg.SchemaVersion != 2)
            throw new InvalidDataException(
                $"Unsupported palette configuration version '{cfg.SchemaVersion}'. " +
                $"This builder supports version {2}.");
        cfg.Palettes ??= [];
        foreach (var palette in cfg.Palettes)
            palette.Items ??= [];
        return cfg;
    }

    public static void Save(BuilderConfig config, string path)
    {
        config.Schema = "GarmeVia.PIDPalette";
        config.SchemaVersion = 2;
        config.Generated = DateTimeOffset.Now;
        config.GeneratedBy = Environment.UserName;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Opening the lock file with FileShare.None makes a second concurrent Save fail here
        // instead of interleaving writes. The handle is released when the method ends.
        using var writerLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Loading the existing file first means that a file that is unreadable, or has another
        // schema or version, throws here and is never overwritten.
        if (File.Exists(path)) Load(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(config, Options));
            // File.Replace swaps the new content in and keeps the old file as ".bak". The finally
            // block removes the temporary file if either step failed.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Example on Windows: "  Valves: Main. " trims to "Valves: Main.", the colon becomes "_", and
    /// the trailing dot is removed, giving "Valves_ Main".
    /// </summary>
    public static string PortableName(string value)
    {
        var name = value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(name)) return "Palette";
        // Only the part before the first dot is compared, so "con.xtp" and "LPT1" get a leading
        // underscore while "COM0" and "CONSOLE" do not.
        var stem = name.Split('.')[0];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            (stem.Length == 4 &&
             (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
              stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
             stem[3] is >= '1' and <= '9'))
            name = "_" + name;
        return name;
    }
}
