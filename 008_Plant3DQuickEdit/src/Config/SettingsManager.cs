/*
 * Keeps two per-user boolean preferences in a JSON file under the roaming application-data folder,
 * caching the settings object in a static field after the first read. Every getter and setter goes
 * through Load, which returns that cached instance. A setter therefore changes the instance in
 * place before Save writes the whole object back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Plant3DQuickEdit.Config;

public static class SettingsManager
{
    private static readonly string SettingsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Plant3DQuickEdit");

    private static readonly string SettingsFile = Path.Combine(SettingsDir, "settings.json");

    /// <summary>
    /// Set by the first Load even when it fell back to defaults, so the file is read at most once
    /// per session.
    /// </summary>
    private static UserSettings? _cache;

    private class UserSettings
    {
        /// <summary>
        /// Initial values apply when the file is missing or lacks the property.
        /// </summary>
        public bool ManualReload { get; set; } = false;
        public bool PickAddZero { get; set; } = true;
    }

    public static bool GetManualReload() => Load().ManualReload;

    public static void SaveManualReload(bool value)
    {
        var s = Load();
        s.ManualReload = value;
        Save(s);
    }

    public static bool GetPickAddZero() => Load().PickAddZero;

    public static void SavePickAddZero(bool value)
    {
        var s = Load();
        s.PickAddZero = value;
        Save(s);
    }

    private static UserSettings Load()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                var obj = JsonSerializer.Deserialize<UserSettings>(json);
                // A missing, unreadable or malformed file, or one holding JSON null, silently
                // yields defaults.
                if (obj != null) return _cache = obj;
            }
        }
        catch { }
        return _cache = new UserSettings();
    }

    private static void Save(UserSettings settings)
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsFile, json);
            _cache = settings;
        }
        catch (Exception ex)
        {
            // If writing fails, the new value is already in the cached object and stays in effect
            // for the session. The failure goes to the active drawing's command line, falling back
            // to Trace when no editor can be reached.
            try
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    $"\nPlant3DQuickEdit: Failed to save settings — {ex.Message}\n");
            }
            catch { Trace.WriteLine($"Plant3DQuickEdit: Failed to save settings — {ex.Message}"); }
        }
    }
}
