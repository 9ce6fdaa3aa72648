using System;
using System.IO;
using System.Text.Json;

namespace Plant3DToolkit.CableTray
{
    /// <summary>
    /// Where the CableTray and Support product library lives: a folder the user chose (kept in
    /// CableTrayLibrary.json in the settings folder) or the default under the settings folder.
    /// </summary>
    internal sealed class CableTrayLibraryLocation
    {
        private const string SettingsFile = "CableTrayLibrary.json";
        private readonly string _settingsFolder;

        /// <param name="settingsFolder">The folder holding the setting; null is the user's roaming GarmeVia folder.</param>
        internal CableTrayLibraryLocation(string? settingsFolder = null)
        {
            _settingsFolder = string.IsNullOrWhiteSpace(settingsFolder)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia")
                : Path.GetFullPath(settingsFolder);
        }

        internal string SettingsPath => Path.Combine(_settingsFolder, SettingsFile);

        internal string DefaultFolder => Path.Combine(_settingsFolder, "CableTray", "Library");

        /// <summary>The chosen folder, or DefaultFolder when none was saved.</summary>
        internal string Folder
        {
            get
            {
                if (!File.Exists(SettingsPath))
                    return DefaultFolder;
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(SettingsPath));
                // A setting without a Folder value reads as the default; a malformed file throws,
                // so the settings window can report it.
                return document.RootElement.TryGetProperty("Folder", out JsonElement folder)
                    && folder.GetString() is { } value && !string.IsNullOrWhiteSpace(value)
                        ? Path.GetFullPath(Environment.ExpandEnvironmentVariables(value))
                        : DefaultFolder;
            }
        }

        /// <summary>Saves folder as the library location and creates it.</summary>
        internal void Save(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(Environment.ExpandEnvironmentVariables(folder)))
                throw new ArgumentException("Choose a full folder path for the library.", nameof(folder));
            string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder));
            Directory.CreateDirectory(full);
            Directory.CreateDirectory(_settingsFolder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new { Folder = full }));
        }

        /// <summary>Goes back to DefaultFolder.</summary>
        internal void Reset()
        {
            if (File.Exists(SettingsPath))
                File.Delete(SettingsPath);
        }
    }
}
