/*
 * Saves loaded validation data sets as compact JSON files in the user's application-data folder
 * and reads them back, so a repeat load with the same source and request can skip the data source.
 * Save turns a data set into a snapshot marked with the cache version, the current project folder
 * and a UTC time. It writes the snapshot to a file named by a SHA-256 hash of every input that
 * shapes the rows, then may remove old files. Load rebuilds the same path from the same inputs and
 * returns null for a missing file, an old version, another project or a read failure, and callers
 * take null as a cue to load afresh. Geometric-area sources skip the cache in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataBridge.Config;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core
{
    internal static class ValidationDataCacheStore
    {
        /// <summary>
        /// Written into every snapshot and also part of the hashed key, so raising it sends new
        /// data to fresh file names and makes Load reject files written under the old value.
        /// </summary>
        private const int CacheVersion = 1;
        private const string CleanupStampFileName = ".cleanup";
        /// <summary>
        /// Files last written more than fourteen days ago are deleted by the cleanup pass; a cache
        /// hit only reads the file, so age counts from the last Save.
        /// </summary>
        private static readonly TimeSpan CacheRetention = TimeSpan.FromDays(14d);
        /// <summary>
        /// Minimum gap between cleanup passes, measured from the stamp file's last write time.
        /// </summary>
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromDays(1d);
        /// <summary>
        /// The same options are used to write and to read, so property names match on both sides;
        /// the output is compact, with no indentation.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = false
        };

        /// <summary>
        /// Returns a data set rebuilt from the cache, or null whenever there is no usable entry;
        /// every kind of failure shows up as null.
        /// </summary>
        public static ValidationDataSet Load(ValidatorSourceOption source, ValidatorRowLoadRequest request)
        {
            // Point-in-polygon (geometric area) sources are never read from the cache, so they are
            // always reloaded.
            if (source.Definition is DataSourceDef definition
                && definition.DataSourceType == DataSourceType.GeometricArea)
            {
                return null;
            }

            try
            {
                // The path depends on the current project and on the request, so changing any
                // requested field, family or class, the class-filter switch or the row limit
                // points to a different file.
                string path = CachePath(source, request);
                if (!File.Exists(path))
                {
                    return null;
                }

                ValidationDataSetSnapshot snapshot = JsonSerializer.Deserialize<ValidationDataSetSnapshot>(File.ReadAllText(path), Options);
                // A file written under another cache version is treated as a miss rather than
                // mapped into the current types.
                if (snapshot == null || snapshot.Version != CacheVersion)
                {
                    return null;
                }
                // Rejects a file found under this name but recorded for another project folder;
                // IsCurrentProject decides how an empty recorded path is treated.
                if (!IsCurrentProject(snapshot.ProjectPath))
                {
                    return null;
                }

                return ToDataSet(source, snapshot);
            }
            catch
            {
                // Unreadable files, malformed JSON and errors from the platform all end here as a
                // cache miss.
                return null;
            }
        }

        /// <summary>
        /// Writes the data set to the cache file for this source and request, replacing any earlier
        /// file at that path; all failures are swallowed, so a failed write only means the next
        /// Load misses.
        /// </summary>
        public static void Save(ValidatorSourceOption source, ValidatorRowLoadRequest request, ValidationDataSet dataSet)
        {
            // Same exclusion as in Load, so geometric-area results are never written.
            if (source.Definition is DataSourceDef definition
                && definition.DataSourceType == DataSourceType.GeometricArea)
            {
                return;
            }

            try
            {
                ValidationDataSetSnapshot snapshot = FromDataSet(dataSet);
                string path = CachePath(source, request);
                // Creates the cache folder on first use and does nothing if it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(snapshot, Options));
                // Cleanup runs only after a successful write, and ShouldRunCleanup limits it
                // further to once per cleanup interval.
                CleanupStaleFiles();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the timestamp in the machine's local time zone to the minute; for example, 14:05
        /// UTC on a machine at UTC+2 prints as 16:05.
        /// </summary>
        public static string FormatRefreshedAt(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Builds new lists and dictionaries from the data set's collections, and both maps get
        /// case-insensitive keys in the snapshot.
        /// </summary>
        private static ValidationDataSetSnapshot FromDataSet(ValidationDataSet dataSet)
        {
            return new ValidationDataSetSnapshot
            {
                Version = CacheVersion,
                ProjectPath = CurrentProjectPath(),
                RefreshedAt = DateTimeOffset.UtcNow,
                Fields = dataSet.Fields.ToList(),
                Families = dataSet.Families.ToList(),
                Classes = dataSet.Classes.ToList(),
                ClassFamilies = new Dictionary<string, string>(dataSet.ClassFamilies, StringComparer.OrdinalIgnoreCase),
                FieldDisplayNames = new Dictionary<string, string>(dataSet.FieldDisplayNames, StringComparer.OrdinalIgnoreCase),
                Rows = dataSet.Rows.Select(ToSnapshot).ToList()
            };
        }

        /// <summary>
        /// Each value is reduced to its ToString text, and null is stored as an empty string, so
        /// rows read back from the cache hold strings rather than the original typed values.
        /// </summary>
        private static ValidationRowSnapshot ToSnapshot(ValidationRow row)
        {
            return new ValidationRowSnapshot
            {
                SourceName = row.SourceName,
                SourceKind = row.SourceKind,
                FamilyName = row.FamilyName,
                ClassName = row.ClassName,
                RowId = row.RowId,
                DrawingName = row.DrawingName,
                DrawingPath = row.DrawingPath,
                Values = row.Values.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value?.ToString() ?? "",
                    StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Rebuilds a live data set from a snapshot; the caller's source option is attached instead
        /// of anything stored, and the snapshot's RefreshedAt is not carried into the result.
        /// </summary>
        private static ValidationDataSet ToDataSet(ValidatorSourceOption source, ValidationDataSetSnapshot snapshot)
        {
            ValidationDataSet dataSet = new ValidationDataSet
            {
                Source = source
            };
            dataSet.Fields.AddRange(snapshot.Fields);
            dataSet.Families.AddRange(snapshot.Families);
            dataSet.Classes.AddRange(snapshot.Classes);
            // Entries are copied one at a time into the data set's own maps, so those maps keep
            // whatever key comparer they were created with.
            foreach (KeyValuePair<string, string> entry in snapshot.ClassFamilies)
            {
                dataSet.ClassFamilies[entry.Key] = entry.Value;
            }
            foreach (KeyValuePair<string, string> entry in snapshot.FieldDisplayNames)
            {
                dataSet.FieldDisplayNames[entry.Key] = entry.Value;
            }

            // Rows get a DataLinksManager only when the source definition is a Project; for any
            // other definition, including a DataSourceDef, it stays null.
            Project project = source.Definition as Project;
            DataLinksManager manager = project != null ? project.DataLinksManager : null;
            foreach (ValidationRowSnapshot row in snapshot.Rows)
            {
                ValidationRow validationRow = new ValidationRow
                {
                    SourceName = row.SourceName,
                    SourceKind = row.SourceKind,
                    FamilyName = row.FamilyName,
                    ClassName = row.ClassName,
                    RowId = row.RowId,
                    DrawingName = row.DrawingName,
                    DrawingPath = row.DrawingPath,
                    DataLinksManager = manager
                };
                foreach (KeyValuePair<string, string> value in row.Values)
                {
                    // Assigning through the indexer means a repeated key overwrites the earlier
                    // entry instead of throwing.
                    validationRow.Values[value.Key] = value.Value;
                }
                dataSet.Rows.Add(validationRow);
            }

            return dataSet;
        }

        /// <summary>
        /// Joins the cache version, project folder, source identity and the request lists with '|'
        /// and hashes the result into the file name. Each list is sorted case-insensitively, so the
        /// fields [B, a] and [a, B] give the same name, and list items use a separator different
        /// from '|' so they cannot merge into neighbouring parts.
        /// </summary>
        private static string CachePath(ValidatorSourceOption source, ValidatorRowLoadRequest request)
        {
            string keyText = string.Join("|", new object[]
            {
                CacheVersion,
                CurrentProjectPath(),
                SourceCacheKey(source),
                string.Join("\u001f", request.Fields.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)),
                string.Join("\u001f", request.Families.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)),
                request.UseClassFilter,
                string.Join("\u001f", request.Classes.OrderBy(c => c, StringComparer.OrdinalIgnoreCase)),
                request.MaxRows
            });
            return Path.Combine(CacheFolder(), Hash(keyText) + ".json");
        }

        /// <summary>
        /// Identifies a plain source by kind and name; a DataSourceDef also adds its type,
        /// connection string, table or view, sheet and entity set, so two definitions with the same
        /// name that point at different data get separate files.
        /// </summary>
        private static string SourceCacheKey(ValidatorSourceOption source)
        {
            DataSourceDef definition = source.Definition as DataSourceDef;
            if (definition == null)
            {
                return string.Format("{0}:{1}", source.Kind, source.Name);
            }
            return string.Format(
                "{0}:{1}:{2}:{3}:{4}:{5}:{6}",
                source.Kind,
                source.Name,
                definition.DataSourceType,
                definition.ConnectionString,
                definition.TableOrView,
                definition.SheetName,
                definition.EntitySet);
        }

        /// <summary>
        /// Per-user application-data folder; every cache file and the cleanup stamp sit directly
        /// inside it.
        /// </summary>
        private static string CacheFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarmeVia",
                "DataValidatorCache");
        }

        /// <summary>
        /// Returns the open project's folder as a full path, or an empty string when no project is
        /// open, the folder is blank, or reading it throws.
        /// </summary>
        private static string CurrentProjectPath()
        {
            try
            {
                string path = PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
                if (!string.IsNullOrWhiteSpace(path))
                {
                    return Path.GetFullPath(path);
                }
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// A snapshot with an empty recorded path matches any project. Otherwise the stored path
        /// must equal the current one, ignoring case, and nothing can match while no project is
        /// open.
        /// </summary>
        private static bool IsCurrentProject(string projectPath)
        {
            string current = CurrentProjectPath();
            try
            {
                // If the stored path cannot be turned into a full path, the raw string is compared
                // as it stands.
                projectPath = Path.GetFullPath(projectPath);
            }
            catch
            {
            }
            return string.IsNullOrWhiteSpace(projectPath)
                || (!string.IsNullOrWhiteSpace(current)
                    && string.Equals(current, projectPath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text written as lowercase hex, so the 32 hash bytes become 64
        /// characters.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Deletes cache files last written before the retention cutoff, then refreshes the stamp
        /// file; it runs only when ShouldRunCleanup allows and skips any file it cannot check or
        /// delete.
        /// </summary>
        private static void CleanupStaleFiles()
        {
            try
            {
                string folder = CacheFolder();
                if (!Directory.Exists(folder) || !ShouldRunCleanup(folder))
                {
                    return;
                }
                DateTime cutoff = DateTime.UtcNow.Subtract(CacheRetention);
                // Only .json files are matched, so the stamp file is never deleted here.
                foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(file) < cutoff)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
                // Only the stamp's last write time matters to ShouldRunCleanup; the text written
                // into it is never read back.
                File.WriteAllText(Path.Combine(folder, CleanupStampFileName), DateTimeOffset.UtcNow.ToString("O"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when no stamp exists yet or the stamp was last written at least one cleanup
        /// interval ago.
        /// </summary>
        private static bool ShouldRunCleanup(string folder)
        {
            string stampPath = Path.Combine(folder, CleanupStampFileName);
            if (File.Exists(stampPath))
            {
                return File.GetLastWriteTimeUtc(stampPath) <= DateTime.UtcNow.Subtract(CleanupInterval);
            }
            return true;
        }

        /// <summary>
        /// Serialized form of a cached data set; each collection has a default value, so a property
        /// missing from the JSON gives an empty collection instead of null.
        /// </summary>
        private sealed class ValidationDataSetSnapshot
        {
            public int Version { get; set; }
            public string ProjectPath { get; set; } = "";
            public DateTimeOffset RefreshedAt { get; set; }
            public List<ValidationRowSnapshot> Rows { get; set; } = new List<ValidationRowSnapshot>();
            public List<string> Fields { get; set; } = new List<string>();
            public List<string> Families { get; set; } = new List<string>();
            public List<string> Classes { get; set; } = new List<string>();
            public Dictionary<string, string> ClassFamilies { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> FieldDisplayNames { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Serialized form of one row; it has no DataLinksManager, and ToDataSet attaches one from
        /// the source.
        /// </summary>
        private sealed class ValidationRowSnapshot
        {
            public string SourceName { get; set; } = "";
            public ValidatorSourceKind SourceKind { get; set; }
            public int RowId { get; set; }
            public string FamilyName { get; set; } = "";
            public string ClassName { get; set; } = "";
            public string DrawingName { get; set; } = "";
            public string DrawingPath { get; set; } = "";
            public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
