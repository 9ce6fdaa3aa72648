/*
 * Stores, per project folder, a map from "drawing path|row id" keys to icon strings in a JSON
 * file. EnsureLoaded must run first: it points the in-memory map at the file for the given folder,
 * and Set does nothing until it has. Every read and change of the map happens under one lock,
 * while Set writes a copy of the map to disk outside the lock and ignores write failures. Keys
 * compare case-insensitively, so the same path written in different case shares one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PIDConnectorHelper.Core
{
    /// <summary>
    /// Per-project cache mapping a connector row (drawing + Plant3D row id)
    /// to the icon resolved from its flow direction. The result is persisted
    /// so the icon can be read from this file on later runs.
    /// File: Custom plugins\PIDConnectorHelper.flowdir.json.
    /// </summary>
    public static class FlowDirectionCache
    {
        private static readonly object _lock = new object();
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
        };
        private static Dictionary<string, string> _entries =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _loadedPath = null;

        /// <summary>
        /// Reloads only when the resolved path differs, ignoring case; switching folders discards
        /// the previous entries. An unreadable or corrupt file leaves an empty map but still
        /// records the path, so the next Set rewrites the file.
        /// </summary>
        public static void EnsureLoaded(string projectFolder)
        {
            string path = ResolvePath(projectFolder);
            lock (_lock)
            {
                if (string.Equals(_loadedPath, path, StringComparison.OrdinalIgnoreCase))
                    return;

                _entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _loadedPath = path;
                try
                {
                    if (File.Exists(path))
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(
                            File.ReadAllText(path));
                        if (loaded != null)
                            foreach (var kv in loaded) _entries[kv.Key] = kv.Value;
                    }
                }
                catch { /* corrupt or unreadable cache is not fatal */ }
            }
        }

        public static string TryGet(string drawingPath, int rowId)
        {
            if (string.IsNullOrEmpty(drawingPath)) return null;
            lock (_lock)
            {
                return _entries.TryGetValue(MakeKey(drawingPath, rowId), out var icon) ? icon : null;
            }
        }

        public static void Set(string drawingPath, int rowId, string icon)
        {
            if (string.IsNullOrEmpty(drawingPath) || string.IsNullOrEmpty(icon)) return;

            Dictionary<string, string> snapshot;
            string path;
            lock (_lock)
            {
                if (_loadedPath == null) return; // never loaded - nothing to persist
                string key = MakeKey(drawingPath, rowId);
                // An unchanged icon (compared case-sensitively) causes no disk write.
                if (_entries.TryGetValue(key, out string existing) && existing == icon)
                    return;
                _entries[key] = icon;
                // The copy lets serialization run outside the lock without seeing later changes.
                snapshot = new Dictionary<string, string>(_entries);
                path = _loadedPath;
            }

            // Persist outside the lock; failures are swallowed.
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, JsonSerializer.Serialize(snapshot, JsonOptions));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Example: drawing "A.dwg" with row 42 gives the key "A.dwg|42".
        /// </summary>
        private static string MakeKey(string drawingPath, int rowId) =>
            string.Format("{0}|{1}", drawingPath, rowId);

        private static string ResolvePath(string projectFolder)
        {
            // A blank folder falls back to a file under the user's roaming application data
            // folder.
            if (string.IsNullOrEmpty(projectFolder))
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PIDConnectorHelper", "PIDConnectorHelper.flowdir.json");
            }
            return Path.Combine(projectFolder, "Related Files", "Custom plugins",
                "PIDConnectorHelper.flowdir.json");
        }
    }
}
