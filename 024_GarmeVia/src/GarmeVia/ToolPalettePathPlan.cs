using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarmeVia
{
    internal static class ToolPalettePathPlan
    {
        // Comparison must not rewrite the configuration just to spell a
        // valid path differently. Neither the original non-full string nor
        // a trailing slash identifies a distinct installation.
        internal static string Normalize(string path)
        {
            try
            {
                string expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                // For example "%APPDATA%/Pal/" and its expanded full path with backslashes both
                // become the same string with no trailing slash.
                return Path.GetFullPath(expanded.Replace('/', '\\')).TrimEnd('\\');
            }
            catch
            {
                // If expansion or GetFullPath throws (for example on illegal characters), a
                // textual normalization still allows comparison.
                return path.Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
            }
        }

        internal static bool Same(string left, string right)
            => string.Equals(Normalize(left), Normalize(right), StringComparison.OrdinalIgnoreCase);

        // ToolPaletteAutoLocateFilePath is shared by every AutoCAD release and locale. Only
        // remove what GarmeVia reported as its own; never blindly erase an entry whose
        // palette is merely temporarily unavailable.
        internal static (string PathValue, string Owned) Create(string existing, string owned, string desired)
        {
            List<string> entries = existing.Split(';').ToList();
            // When the recorded path equals the desired one, the entry is kept in place rather
            // than removed and re-appended.
            bool reinstalledCurrentPath = !string.IsNullOrEmpty(owned) && !string.IsNullOrEmpty(desired) && Same(owned, desired);

            if (!string.IsNullOrEmpty(owned) && !reinstalledCurrentPath)
            {
                // Only the first matching entry is removed; duplicates written by others stay.
                int index = entries.FindIndex(entry => !string.IsNullOrWhiteSpace(entry) && Same(entry, owned));
                if (index >= 0)
                    entries.RemoveAt(index);
            }

            string pathValue = string.Join(";", entries);
            // An empty desired path means removing the owned entry only and claiming nothing.
            if (string.IsNullOrEmpty(desired))
                return (pathValue, "");

            bool alreadyPresent = entries.Any(entry => !string.IsNullOrWhiteSpace(entry) && Same(entry, desired));
            // If someone else already lists the path, GarmeVia does not claim it, so a later
            // uninstall will not remove their entry.
            if (alreadyPresent)
                return (pathValue, reinstalledCurrentPath ? owned : "");

            // Avoids a leading ";" on an empty value and a doubled ";;" when the value already
            // ends with one.
            string separator = pathValue.Length == 0 || pathValue.EndsWith(";", StringComparison.Ordinal) ? "" : ";";
            return (pathValue + separator + desired, desired);
        }
    }
}
