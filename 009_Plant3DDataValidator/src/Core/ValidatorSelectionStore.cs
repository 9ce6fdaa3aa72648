using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Plant3DDataBridge.Config;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// A saved validator selection: the sources, keys, classes, mappings, result columns and
    /// exclusion patterns of each side, by name.
    /// </summary>
    public sealed class ValidatorSelectionProfile
    {
        public string Name { get; set; } = "";
        [JsonIgnore]
        public string DisplayName => Name;
        /// <summary>
        /// The file the profile was read from; set on load, never stored in the file.
        /// </summary>
        [JsonIgnore]
        public string FilePath { get; set; } = "";
        public string SourceAName { get; set; } = "";
        public string SourceBName { get; set; } = "";
        public string SourceCName { get; set; } = "";
        public string KeyA { get; set; } = "";
        public string KeyB { get; set; } = "";
        public string KeyC { get; set; } = "";
        public List<string> FamiliesA { get; set; } = new List<string>();
        public List<string> FamiliesB { get; set; } = new List<string>();
        public List<string> FamiliesC { get; set; } = new List<string>();
        public List<string> ClassesA { get; set; } = new List<string>();
        public List<string> ClassesB { get; set; } = new List<string>();
        public List<string> ClassesC { get; set; } = new List<string>();
        public List<ValidationFieldMapping> Mappings { get; set; } = new List<ValidationFieldMapping>();
        public List<ValidationResultPropertyColumn> ResultColumns { get; set; } = new List<ValidationResultPropertyColumn>();
        public string ExcludeRegexA { get; set; } = "";
        public string ExcludeRegexB { get; set; } = "";
        public string ExcludeRegexC { get; set; } = "";
        public int PreviewRowLimit { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Local views are the user's own saved selections; shared views are read from the project's
    /// folder under the Data Bridge shared admin folder and are read-only here.
    /// </summary>
    public enum ValidatorViewOrigin
    {
        Local,
        Shared
    }

    /// <summary>
    /// One saved view as the ribbon lists it.
    /// </summary>
    public sealed class ValidatorViewEntry
    {
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public ValidatorViewOrigin Origin { get; set; }
        public string OriginLabel => Origin == ValidatorViewOrigin.Shared ? "Shared" : "Local";
        public ValidatorSelectionProfile Profile { get; set; } = new ValidatorSelectionProfile();
    }

    /// <summary>
    /// Saves validator selections as one JSON file each and lists them, local and shared, for the
    /// palette's selection list and the ribbon's saved views.
    /// </summary>
    public static class ValidatorSelectionStore
    {
        private const string FolderName = "DataValidatorSelections";

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// Raised after a selection is saved, so lists of saved views can be rebuilt.
        /// </summary>
        public static event EventHandler? CatalogChanged;

        /// <summary>
        /// The local selections, ordered by name; unreadable files are skipped.
        /// </summary>
        public static IReadOnlyList<ValidatorSelectionProfile> Load()
        {
            return ReadFolder(LocalFolder())
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Writes the selection to the local folder; a selection of the same name (ignoring case)
        /// is replaced.
        /// </summary>
        public static void Save(ValidatorSelectionProfile profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (string.IsNullOrWhiteSpace(profile.Name))
                throw new ArgumentException("A selection needs a name.", nameof(profile));

            string folder = LocalFolder();
            Directory.CreateDirectory(folder);
            // An older file of the same name under another file name (other casing) is replaced.
            foreach (var existing in ReadFolder(folder)
                         .Where(p => string.Equals(p.Name, profile.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                File.Delete(existing.FilePath);

            profile.Name = profile.Name.Trim();
            string path = Path.Combine(folder, FileNameFor(profile.Name));
            File.WriteAllText(path, JsonSerializer.Serialize(profile, Options));
            profile.FilePath = path;
            CatalogChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Local views first, then shared ones, each ordered by name.
        /// </summary>
        public static IReadOnlyList<ValidatorViewEntry> LoadCatalog()
        {
            var entries = new List<ValidatorViewEntry>();
            entries.AddRange(ReadFolder(LocalFolder())
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => ToEntry(p, ValidatorViewOrigin.Local)));
            string shared = SharedFolder();
            if (shared != null)
                entries.AddRange(ReadFolder(shared)
                    .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(p => ToEntry(p, ValidatorViewOrigin.Shared)));
            return entries;
        }

        /// <summary>
        /// Reads one saved view; null when the file is missing or cannot be read.
        /// </summary>
        public static ValidatorViewEntry? LoadEntry(string filePath, ValidatorViewOrigin origin)
        {
            var profile = ReadProfile(filePath);
            return profile == null ? null : ToEntry(profile, origin);
        }

        private static ValidatorViewEntry ToEntry(ValidatorSelectionProfile profile, ValidatorViewOrigin origin)
        {
            return new ValidatorViewEntry
            {
                Name = profile.Name,
                DisplayName = origin == ValidatorViewOrigin.Shared ? profile.Name + " (shared)" : profile.Name,
                FilePath = profile.FilePath,
                Origin = origin,
                Profile = profile
            };
        }

        private static IEnumerable<ValidatorSelectionProfile> ReadFolder(string folder)
        {
            if (!Directory.Exists(folder))
                yield break;

            foreach (string path in Directory.GetFiles(folder, "*.json"))
            {
                var profile = ReadProfile(path);
                if (profile != null)
                    yield return profile;
            }
        }

        private static ValidatorSelectionProfile? ReadProfile(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return null;
                var profile = JsonSerializer.Deserialize<ValidatorSelectionProfile>(File.ReadAllText(path), Options);
                if (profile == null || string.IsNullOrWhiteSpace(profile.Name))
                    return null;
                profile.FilePath = path;
                return profile;
            }
            catch
            {
                return null;
            }
        }

        private static string FileNameFor(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            return safe + ".json";
        }

        private static string LocalFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarmeVia",
                FolderName);
        }

        /// <summary>
        /// The project's folder under the configured shared admin folder; null when none is
        /// configured or no drawing is open.
        /// </summary>
        private static string? SharedFolder()
        {
            try
            {
                var document = Application.DocumentManager.MdiActiveDocument;
                if (document == null)
                    return null;
                var resolution = ConfigManager.GetConfiguredSharedProjectResolution(document);
                return resolution == null ? null : Path.Combine(resolution.ProjectFolderPath, "DataValidator");
            }
            catch
            {
                return null;
            }
        }
    }
}
