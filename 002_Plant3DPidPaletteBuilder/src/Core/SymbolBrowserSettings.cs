/*
 * Stores a user's Symbol Browser preferences for one project as JSON under that project's Related
 * Files folder. FilePath names the file from a hash of the domain and user name, so users sharing
 * a project each get their own file. Load returns defaults when no file exists, rejects empty
 * content or any version other than 1, and normalizes both key lists. Save writes to a temporary
 * file and then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Plant3DPidPaletteBuilder.Core;

// Per-user Symbol Browser preferences.
internal sealed class SymbolBrowserSettings
{
    public int Version { get; set; } = 1;
    public List<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public bool DarkPreviews { get; set; } = true;
    public bool IncludeChildren { get; set; } = true;
    public bool UseDisplayNames { get; set; } = true;
    public bool ShowMissingTagFormats { get; set; }
    public bool OnlyMissingTagFormats { get; set; }
    public bool ShowClasses { get; set; }

    /// <summary>
    /// Moves the key to the front of Recent after removing any case-insensitive duplicate, then
    /// trims the list to 30 entries. For example, adding a new key to a list of 30 makes 31
    /// entries, and the oldest one at index 30 is dropped.
    /// </summary>
    internal void Remember(string key)
    {
        Recent.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, key);
        if (Recent.Count > 30)
        {
            Recent.RemoveRange(30, Recent.Count - 30);
        }
    }

    internal static string FilePath(string projectPath)
    {
        using var hash = SHA256.Create();
        var user = Environment.UserDomainName + "\\" + Environment.UserName;
        var id = BitConverter.ToString(
            hash.ComputeHash(Encoding.UTF8.GetBytes(user))).Replace("-", "")[..16];
        return Path.Combine(
            projectPath, "Related Files", "GarmeVia",
            "Symbol Browser", id + ".user.json");
    }

    internal static SymbolBrowserSettings Load(string projectPath)
    {
        var path = FilePath(projectPath);
        if (!File.Exists(path)) return new SymbolBrowserSettings();
        var settings = JsonSerializer.Deserialize<SymbolBrowserSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Symbol Browser settings are empty.");
        if (settings.Version != 1)
            throw new InvalidDataException("Unsupported Symbol Browser settings version.");
        // Null lists in the JSON become empty, blank keys are removed, and case-insensitive
        // duplicates keep their first occurrence. Recent is also capped at 30 to match Remember.
        settings.Favorites = (settings.Favorites ?? new()).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        settings.Recent = (settings.Recent ?? new()).Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(30).ToList();
        return settings;
    }

    internal void Save(string projectPath)
    {
        var path = FilePath(projectPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target and has a unique name, so concurrent saves do
        // not overwrite each other's partial output.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            // File.Replace swaps the new content in and keeps the previous file as .bak; when
            // there is no existing file, a plain move is used. If writing or swapping fails, the
            // finally block deletes the leftover temporary file.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
