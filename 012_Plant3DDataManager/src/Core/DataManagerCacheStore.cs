/*
 * Keeps a per-user SQLite cache of Data Manager load results, so a later load can reuse rows and
 * field statistics instead of rebuilding them. Each cache file is named by a SHA-256 hash of the
 * current project path, scope, load scope, drawing path and selected class set, and its metadata
 * table repeats those values so a file can be checked before use. Load picks the newest usable
 * file, either the exact one or one built for a wider class set, and then trims its rows and
 * recomputes the aggregates for the request. Save and SaveAsync rewrite a file inside one
 * transaction, and ApplyPartialRefresh or the partial path of SaveAsync replace only the rows of
 * some classes. CleanupStaleFiles deletes files last written more than fourteen days ago, at most
 * once a day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.Runtime;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Microsoft.Data.Sqlite;

namespace Plant3DDataManager.Core
{
    internal static partial class DataManagerCacheStore
    {
        /// <summary>
        /// Written to each file's metadata; ReadSnapshot, IsSupersetCandidate and
        /// IsCurrentCacheFormat reject any file whose stored value differs, so a change here makes
        /// all existing files misses until a full save rewrites them.
        /// </summary>
        private const int CacheFormatVersion = 2;
        /// <summary>
        /// Minimum gap between cleanup passes, measured from the last write time of the stamp file.
        /// </summary>
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// Cache files, and their WAL side files, not written within this span are deleted by
        /// cleanup.
        /// </summary>
        private static readonly TimeSpan CacheRetention = TimeSpan.FromDays(14);
        private const string CleanupStampFileName = ".cleanup";
        /// <summary>
        /// Class set key meaning "no class restriction"; ParseClassSetKey turns it back into null,
        /// and the matching code treats it as a superset of every selection.
        /// </summary>
        private const string AllClassesKey = "*";
        /// <summary>
        /// Joins the sorted class names in a class set key.
        /// </summary>
        private const char ClassSetSeparator = '\u001F';
        /// <summary>
        /// Metadata key under which the class set key is stored, read back by IsSupersetCandidate.
        /// </summary>
        private const string SelectedClassesMetadataKey = "SelectedClasses";

        /// <summary>
        /// Default serializer options shared by row writes and reads, so payloads round-trip with
        /// the same settings.
        /// </summary>
        private static readonly JsonSerializerOptions RowJsonOptions = new();

        /// <summary>
        /// Returns a cached snapshot for the request, or null on a miss or on any failure. A file
        /// found under the exact request hash is used as is; a file for a wider class set has its
        /// rows filtered to selectedClasses and its aggregates recomputed. Null selectedClasses
        /// means all classes, and only exact or all-class files can then serve it.
        /// </summary>
        public static DataManagerCacheSnapshot Load(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            IReadOnlySet<string> selectedClasses = null)
        {
            try
            {
                // Ranks the exact file and all wider-set files by refresh time; null means no
                // usable file exists.
                CacheCandidate candidate = FindBestCandidate(context, loadScope, document, selectedClasses);
                if (candidate == null)
                {
                    return null;
                }

                using SqliteConnection connection = OpenConnection(candidate.Path);

                // Filtering is needed only when the chosen file covers more classes than were
                // asked for. An exact file, or a request for all classes, is read whole.
                HashSet<string> classFilter = candidate.IsExact || selectedClasses == null
                    ? null
                    : new HashSet<string>(selectedClasses, StringComparer.OrdinalIgnoreCase);
                DataManagerCacheSnapshot snapshot = ReadSnapshot(
                    connection,
                    classFilter?.AsReadOnlySet());
                // The stored project path is checked again here because the exact-file candidate
                // is chosen only on its file name and refresh time.
                if (snapshot == null || !IsCurrentProject(snapshot.ProjectPath))
                {
                    return null;
                }

                if (snapshot.Scope != context.Scope || snapshot.LoadScope != loadScope)
                {
                    return null;
                }

                // The stored field lists, summaries and family lists describe the wider class set,
                // so they are rebuilt from the rows that passed the filter.
                if (classFilter != null)
                {
                    RestrictSnapshotToRows(snapshot);
                }

                return snapshot;
            }
            catch
            {
                // Any database, JSON or file error is treated as a cache miss, so the caller falls
                // back to a fresh load.
                return null;
            }
        }

        /// <summary>
        /// Replaces the whole cache file for this request with the given result. Exceptions are not
        /// caught here; when one is thrown, the transaction is disposed without a commit and SQLite
        /// rolls it back, so the previous file content stays.
        /// </summary>
        public static void Save(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            Models.DataManagerResult result,
            DateTimeOffset refreshedAt,
            IReadOnlySet<string> selectedClasses = null,
            Action<Models.DataManagerLoadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            // First progress report; the step and total are zero because row writing has not
            // started.
            progress?.Invoke(new Models.DataManagerLoadProgress(
                "Preparing cache snapshot",
                0,
                0,
                $"{result.Rows.Count:n0} row(s)"));

            // Rows are left out of this snapshot and handed to WriteSnapshot separately. The
            // dictionaries get case-insensitive comparers so lookups on read behave the same as
            // lookups on write.
            DataManagerCacheSnapshot snapshot = new()
            {
                ProjectPath = CurrentProjectPath(),
                Scope = context.Scope,
                LoadScope = loadScope,
                DocumentPath = DocumentPath(document),
                RefreshedAt = refreshedAt,
                Fields = result.Fields.ToList(),
                FieldSummaries = new Dictionary<string, Models.FieldSummary>(result.FieldSummaries, StringComparer.OrdinalIgnoreCase),
                FieldOrigins = result.FieldOrigins.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value.ToList(),
                    StringComparer.OrdinalIgnoreCase),
                Families = result.Families.ToList(),
                Classes = result.Classes.ToList(),
                Warnings = result.Warnings.ToList()
            };

            // The class set is part of the hash, so a save for {A,B} writes a different file than
            // a save for all classes or for {A}.
            string path = CachePath(context, loadScope, document, selectedClasses);
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            using SqliteConnection connection = OpenConnection(path);
            // A file without cache_rows has some other table layout. All known tables are dropped
            // before CreateSchema, because CREATE TABLE IF NOT EXISTS would otherwise keep a
            // same-named table with different columns.
            if (!TableExists(connection, "cache_rows"))
            {
                DropLegacySchema(connection);
            }
            using SqliteTransaction transaction = connection.BeginTransaction();
            CreateSchema(connection, transaction);
            // WriteMetadata uses plain INSERTs, so existing metadata keys must be cleared first or
            // their primary keys would collide.
            ClearCache(connection, transaction);
            WriteSnapshot(connection, transaction, snapshot, ClassSetKey(selectedClasses),
                result.Rows.Select(ToSnapshot).ToList(), progress, cancellationToken);
            transaction.Commit();
        }

        /// <summary>
        /// Replaces only the rows of classesToUpdate in the exact cache file for loadedClasses,
        /// then rewrites every aggregate table from mergedResult, which must already describe all
        /// classes after the merge. Returns false for an empty class set or on any error, and true
        /// after a commit or a full save.
        /// </summary>
        public static bool ApplyPartialRefresh(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            IReadOnlySet<string> classesToUpdate,
            IReadOnlyList<Models.DataManagerRow> refreshedRows,
            Models.DataManagerResult mergedResult,
            DateTimeOffset refreshedAt,
            IReadOnlySet<string> loadedClasses = null)
        {
            if (classesToUpdate.Count == 0)
            {
                // Nothing to replace; the file is left untouched.
                return false;
            }

            string path = CachePath(context, loadScope, document, loadedClasses);
            try
            {
                // The format probe uses its own connection, which is disposed at the end of this
                // block, before the writing connection below is opened.
                bool hasCurrentCache = File.Exists(path);
                if (hasCurrentCache)
                {
                    using SqliteConnection exactConnection = OpenConnection(path);
                    hasCurrentCache = IsCurrentCacheFormat(exactConnection);
                }

                if (!hasCurrentCache)
                {
                    // With no usable file to patch, the merged result is saved in full, so the
                    // file still ends up current. No progress callback or cancellation token is
                    // passed on.
                    Save(context, loadScope, document, mergedResult, refreshedAt, loadedClasses);
                    return true;
                }

                using SqliteConnection connection = OpenConnection(path);
                using SqliteTransaction transaction = connection.BeginTransaction();
                // Tables already exist in a current-format file; the call only guards against a
                // missing aggregate table.
                CreateSchema(connection, transaction);
                // Returns -1 for an empty table, so new rows then start at index 0.
                int maxRowIndex = ReadMaxRowIndex(connection, transaction);
                DeleteRowsForClasses(connection, transaction, classesToUpdate);
                // Refreshed rows are appended after the highest remaining index instead of taking
                // the freed slots, so ReadRows returns the updated classes after all untouched
                // rows. For example, with a maximum index of 99 and three new rows, they get 100,
                // 101 and 102. Rows whose class is not in classesToUpdate are ignored.
                WriteCompactRows(connection, transaction,
                    refreshedRows.Where(row => classesToUpdate.Contains(row.ClassName)).Select(ToSnapshot),
                    maxRowIndex + 1);
                RewriteAggregateTables(connection, transaction, mergedResult);
                // Only the RefreshedAt key changes; the stored class set key, paths and scopes
                // stay as they were.
                UpdateRefreshedAt(connection, transaction, refreshedAt);
                transaction.Commit();
                return true;
            }
            catch
            {
                // The transaction is disposed without a commit, so any partial change is rolled
                // back and the caller sees false.
                return false;
            }
        }

        /// <summary>
        /// Async form of Save that can also patch only classesToUpdate. Row conversion runs on the
        /// calling context and awaits checkpoint before each row, so the caller controls when that
        /// loop pauses. All database work then runs on the thread pool. Cancellation is checked
        /// before each row, inside the database task, and again just before the commit.
        /// </summary>
        public static async Task SaveAsync(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            Models.DataManagerResult result,
            DateTimeOffset refreshedAt,
            IReadOnlySet<string> selectedClasses,
            Func<Task> checkpoint,
            CancellationToken cancellationToken,
            IReadOnlySet<string> classesToUpdate = null)
        {
            // Path and key are computed before any await, from the request values as passed in.
            string path = CachePath(context, loadScope, document, selectedClasses);
            string classSetKey = ClassSetKey(selectedClasses);
            DataManagerCacheSnapshot snapshot = new()
            {
                ProjectPath = CurrentProjectPath(),
                Scope = context.Scope,
                LoadScope = loadScope,
                DocumentPath = DocumentPath(document),
                RefreshedAt = refreshedAt,
                Fields = result.Fields.ToList(),
                FieldSummaries = new Dictionary<string, Models.FieldSummary>(result.FieldSummaries, StringComparer.OrdinalIgnoreCase),
                FieldOrigins = result.FieldOrigins.ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value.ToList(),
                    StringComparer.OrdinalIgnoreCase),
                Families = result.Families.ToList(),
                Classes = result.Classes.ToList(),
                Warnings = result.Warnings.ToList()
            };

            foreach (Models.DataManagerRow row in result.Rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Awaited once per row before the row is copied; cancellation is checked just
                // before it.
                await checkpoint();
                snapshot.Rows.Add(ToSnapshot(row));
            }

            // A copy with a case-insensitive comparer, used both to pick the rows to write and as
            // the set of classes to delete.
            HashSet<string> updatedClasses = classesToUpdate == null
                ? null
                : new HashSet<string>(classesToUpdate, StringComparer.OrdinalIgnoreCase);
            // The token passed to Task.Run also means the delegate never starts if cancellation
            // comes first.
            await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using SqliteConnection connection = OpenConnection(path);
                // Partial mode needs both a requested class set and a file already in the current
                // format. OpenConnection creates a missing file, but the empty database fails the
                // format check, so a full write follows.
                bool isPartial = updatedClasses != null && IsCurrentCacheFormat(connection);
                // Checked after the format probe: a file lacking cache_rows has already failed
                // that probe, so it is reset and written in full.
                if (!TableExists(connection, "cache_rows"))
                {
                    DropLegacySchema(connection);
                }
                using SqliteTransaction transaction = connection.BeginTransaction();
                CreateSchema(connection, transaction);
                if (isPartial)
                {
                    int maxRowIndex = ReadMaxRowIndex(connection, transaction);
                    DeleteRowsForClasses(connection, transaction, updatedClasses.AsReadOnlySet());
                    WriteCompactRows(connection, transaction,
                        snapshot.Rows.Where(row => updatedClasses.Contains(row.ClassName)),
                        maxRowIndex + 1, null, cancellationToken);
                    // The new snapshot's aggregates are wrapped in a result object so the same
                    // RewriteAggregateTables used by ApplyPartialRefresh can store them.
                    Models.DataManagerResult mergedResult = new();
                    mergedResult.Fields.AddRange(snapshot.Fields);
                    mergedResult.Families.AddRange(snapshot.Families);
                    mergedResult.Classes.AddRange(snapshot.Classes);
                    mergedResult.Warnings.AddRange(snapshot.Warnings);
                    foreach (KeyValuePair<string, Models.FieldSummary> summary in snapshot.FieldSummaries)
                    {
                        mergedResult.FieldSummaries[summary.Key] = summary.Value;
                    }
                    foreach (KeyValuePair<string, List<string>> origins in snapshot.FieldOrigins)
                    {
                        mergedResult.FieldOrigins[origins.Key] = origins.Value;
                    }
                    RewriteAggregateTables(connection, transaction, mergedResult);
                    UpdateRefreshedAt(connection, transaction, refreshedAt);
                }
                else
                {
                    // Full rewrite: every table is emptied and the snapshot, its class set key and
                    // all its rows are written from index 0.
                    ClearCache(connection, transaction);
                    WriteSnapshot(connection, transaction, snapshot, classSetKey, snapshot.Rows, null, cancellationToken);
                }
                // A cancellation that arrives during writing throws here, and the disposed
                // transaction rolls back every change.
                cancellationToken.ThrowIfCancellationRequested();
                transaction.Commit();
            }, cancellationToken);
        }

        /// <summary>
        /// Turns a cached snapshot back into a result the rest of the program uses, attaching
        /// context to every row because snapshots do not store it. Field origin lists are copied
        /// into new lists, so later edits to the result do not change the snapshot.
        /// </summary>
        public static Models.DataManagerResult ToResult(Models.ProjectPartContext context, DataManagerCacheSnapshot snapshot)
        {
            Models.DataManagerResult result = new();
            result.Fields.AddRange(snapshot.Fields);
            foreach (KeyValuePair<string, Models.FieldSummary> summary in snapshot.FieldSummaries)
            {
                result.FieldSummaries[summary.Key] = summary.Value;
            }
            foreach (KeyValuePair<string, List<string>> origins in snapshot.FieldOrigins)
            {
                result.FieldOrigins[origins.Key] = origins.Value.ToList();
            }
            result.Families.AddRange(snapshot.Families);
            result.Classes.AddRange(snapshot.Classes);
            result.Warnings.AddRange(snapshot.Warnings);
            result.Rows.AddRange(snapshot.Rows.Select(r => ToRow(context, r)));
            return result;
        }

        /// <summary>
        /// Runs at most once per CleanupInterval, deleting cache databases and their WAL side files
        /// whose last write is older than CacheRetention. Each file is handled on its own, so one
        /// locked or failing file does not stop the rest; every error is swallowed.
        /// </summary>
        public static void CleanupStaleFiles()
        {
            try
            {
                string folder = CacheFolder();
                // A missing folder returns before the stamp is written, so the next call checks
                // again.
                if (!Directory.Exists(folder) || !ShouldRunCleanup(folder))
                {
                    return;
                }

                // For example, a file last written fifteen days ago is before this cutoff and is
                // deleted, while one written thirteen days ago is kept.
                DateTime cutoffUtc = DateTime.UtcNow.Subtract(CacheRetention);
                foreach (string path in EnumerateCacheArtifacts(folder))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(path) < cutoffUtc)
                        {
                            File.Delete(path);
                        }
                    }
                    catch
                    {
                        // Best effort only; stale cache should never block normal CAD work.
                    }
                }

                // Stamped after the pass even when some deletions failed, so the next attempt
                // waits a full interval.
                TouchCleanupStamp(folder);
            }
            catch
            {
                // Best effort only; stale cache should never block normal CAD work.
            }
        }

        /// <summary>
        /// Shown in local time as year-month-day and 24-hour hours:minutes, without seconds or
        /// offset.
        /// </summary>
        public static string FormatRefreshedAt(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Copies a live row into its serializable form. Lists and dictionaries are copied, the
        /// dictionaries with case-insensitive comparers, so later changes to the row do not reach a
        /// snapshot being saved. The Context is not carried over.
        /// </summary>
        private static DataManagerRowSnapshot ToSnapshot(Models.DataManagerRow row)
        {
            return new DataManagerRowSnapshot
            {
                RowId = row.RowId,
                ClassName = row.ClassName,
                FamilyName = row.FamilyName,
                DrawingName = row.DrawingName,
                DrawingPath = row.DrawingPath,
                IsPipelineGroup = row.IsPipelineGroup,
                AffectedDrawings = row.AffectedDrawings.ToList(),
                AffectedRowIds = row.AffectedRowIds.ToList(),
                Values = new Dictionary<string, string>(row.Values, StringComparer.OrdinalIgnoreCase),
                Fields = new Dictionary<string, Models.FieldAccess>(row.Fields, StringComparer.OrdinalIgnoreCase),
                EditableFields = row.EditableFields.ToList()
            };
        }

        /// <summary>
        /// Rebuilds a live row from a snapshot. Collections are filled into the row's own instances
        /// rather than assigned, so whatever comparers the row type sets up for them stay in place.
        /// </summary>
        private static Models.DataManagerRow ToRow(Models.ProjectPartContext context, DataManagerRowSnapshot snapshot)
        {
            Models.DataManagerRow row = new()
            {
                Context = context,
                RowId = snapshot.RowId,
                ClassName = snapshot.ClassName,
                FamilyName = snapshot.FamilyName,
                DrawingName = snapshot.DrawingName,
                DrawingPath = snapshot.DrawingPath,
                IsPipelineGroup = snapshot.IsPipelineGroup
            };
            foreach (Models.DrawingInfo drawing in snapshot.AffectedDrawings)
            {
                row.AffectedDrawings.Add(drawing);
            }
            row.AffectedRowIds.AddRange(snapshot.AffectedRowIds);
            foreach (KeyValuePair<string, string> value in snapshot.Values)
            {
                row.Values[value.Key] = value.Value;
            }
            foreach (KeyValuePair<string, Models.FieldAccess> field in snapshot.Fields)
            {
                row.Fields[field.Key] = field.Value;
            }
            foreach (string field in snapshot.EditableFields)
            {
                row.EditableFields.Add(field);
            }
            return row;
        }

        /// <summary>
        /// Compares a cached project path with the currently open project after both are normalised
        /// with Path.GetFullPath. A normalisation failure leaves that path as it was. An empty
        /// current path never matches, so with no project open every cache file is refused.
        /// </summary>
        private static bool IsCurrentProject(string projectPath)
        {
            string current = CurrentProjectPath();
            try
            {
                // Path.GetFullPath throws on an empty string; the catch keeps "" here, which then
                // makes the method return false.
                current = Path.GetFullPath(current);
            }
            catch
            {
            }

            try
            {
                // A null stored path also throws and is kept as null, and the comparison below
                // then fails.
                projectPath = Path.GetFullPath(projectPath);
            }
            catch
            {
            }

            return !string.IsNullOrWhiteSpace(current) &&
                   string.Equals(current, projectPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One cache file that could answer a load, with the values FindBestCandidate ranks it by.
        /// </summary>
        private sealed class CacheCandidate
        {
            public string Path { get; init; } = "";
            /// <summary>
            /// True only for the file whose name is the hash of exactly the requested key.
            /// </summary>
            public bool IsExact { get; init; }
            public DateTimeOffset RefreshedAt { get; init; }
            /// <summary>
            /// Number of classes the file covers, used to prefer the narrowest file; int.MaxValue
            /// stands for an all-classes file or an all-classes request.
            /// </summary>
            public int ClassCount { get; init; }
        }

        /// <summary>
        /// Builds the file path from a key joining the project path, scope, load scope, document
        /// path and class set key with "|". The document path is included only for CurrentDrawing
        /// loads, so other load scopes share one file per project, scope and class set. The key is
        /// hashed, giving 64 lowercase hex characters plus ".sqlite".
        /// </summary>
        private static string CachePath(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            IReadOnlySet<string> selectedClasses = null)
        {
            string key = string.Join("|",
                CurrentProjectPath(),
                context.Scope,
                loadScope,
                loadScope == Models.DataManagerLoadScope.CurrentDrawing ? DocumentPath(document) : "",
                ClassSetKey(selectedClasses));
            return Path.Combine(CacheFolder(), Hash(key) + ".sqlite");
        }

        /// <summary>
        /// Null means all classes and maps to AllClassesKey. Otherwise names are sorted
        /// case-insensitively before joining, so {Valve, Pipe} and {Pipe, Valve} give the same key
        /// and the same file. An empty set gives an empty key.
        /// </summary>
        private static string ClassSetKey(IReadOnlySet<string> selectedClasses)
        {
            return selectedClasses == null
                ? AllClassesKey
                : string.Join(ClassSetSeparator.ToString(), selectedClasses.OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reverses ClassSetKey: AllClassesKey gives null, an empty key gives an empty set, and any
        /// other key is split on the separator into a case-insensitive set.
        /// </summary>
        private static HashSet<string> ParseClassSetKey(string key)
        {
            if (key == AllClassesKey)
            {
                return null;
            }

            HashSet<string> classes = new(StringComparer.OrdinalIgnoreCase);
            if (key.Length == 0)
            {
                return classes;
            }

            foreach (string name in key.Split(ClassSetSeparator))
            {
                classes.Add(name);
            }

            return classes;
        }

        /// <summary>
        /// Ranks the exact cache file and every other cache file in the folder that covers a
        /// superset of the requested classes, and returns the best one or null. The ranking is:
        /// newest RefreshedAt first; on a tie, an exact file before a superset file; then the file
        /// covering fewer classes.
        /// </summary>
        private static CacheCandidate FindBestCandidate(
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            Autodesk.AutoCAD.ApplicationServices.Document document,
            IReadOnlySet<string> selectedClasses)
        {
            string path = CachePath(context, loadScope, document, selectedClasses);
            string folder = CacheFolder();
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Mirrors CachePath: the drawing path matters only for CurrentDrawing loads.
            string documentPath = loadScope == Models.DataManagerLoadScope.CurrentDrawing
                ? DocumentPath(document)
                : "";
            CacheCandidate best = null;

            // Replaces best when the new candidate ranks higher. For example, an exact file
            // refreshed at 10:00 loses to a superset file refreshed at 10:05; at equal times the
            // exact file wins; and between two superset files at equal times covering 3 and 8
            // classes, the 3-class file wins.
            void Consider(CacheCandidate candidate)
            {
                if (best == null ||
                    candidate.RefreshedAt > best.RefreshedAt ||
                    (candidate.RefreshedAt == best.RefreshedAt &&
                        ((candidate.IsExact && !best.IsExact) ||
                         (candidate.IsExact == best.IsExact && candidate.ClassCount < best.ClassCount))))
                {
                    best = candidate;
                }
            }

            // The exact file is judged only by its name and a readable refresh time; project,
            // scope and format are checked later by Load through ReadSnapshot.
            if (File.Exists(path) && TryReadProbeMetadata(path, out Dictionary<string, string> exactMetadata) &&
                TryGetRefreshedAt(exactMetadata, out DateTimeOffset exactRefreshedAt))
            {
                Consider(new CacheCandidate
                {
                    Path = path,
                    IsExact = true,
                    RefreshedAt = exactRefreshedAt,
                    ClassCount = selectedClasses?.Count ?? int.MaxValue
                });
            }

            foreach (string file in Directory.EnumerateFiles(folder, "*.sqlite"))
            {
                // The exact file was already considered above.
                if (string.Equals(file, path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    if (!TryReadProbeMetadata(file, out Dictionary<string, string> metadata))
                    {
                        continue;
                    }

                    // A file qualifies only if its format, scope, load scope and project match and
                    // its class set contains every requested class. A file without a parseable
                    // refresh time is also skipped.
                    if (!IsSupersetCandidate(metadata, context, loadScope, documentPath, selectedClasses, out int classCount) ||
                        !TryGetRefreshedAt(metadata, out DateTimeOffset refreshedAt))
                    {
                        continue;
                    }

                    Consider(new CacheCandidate
                    {
                        Path = file,
                        IsExact = false,
                        RefreshedAt = refreshedAt,
                        ClassCount = classCount
                    });
                }
                catch
                {
                    // Ignore unreadable or legacy cache databases.
                }
            }

            return best;
        }

        /// <summary>
        /// Decides whether a cache file's metadata describes the same project, scope, load scope
        /// and, for CurrentDrawing loads, the same drawing, and a class set containing every
        /// selected class. classCount reports the file's class count, or int.MaxValue for an
        /// all-classes file.
        /// </summary>
        private static bool IsSupersetCandidate(
            Dictionary<string, string> metadata,
            Models.ProjectPartContext context,
            Models.DataManagerLoadScope loadScope,
            string documentPath,
            IReadOnlySet<string> selectedClasses,
            out int classCount)
        {
            classCount = 0;
            // Every required key must exist and parse; any missing or mismatched value rejects the
            // file.
            if (!metadata.TryGetValue("CacheFormatVersion", out string formatText) ||
                !int.TryParse(formatText, out int formatVersion) ||
                formatVersion != CacheFormatVersion ||
                !metadata.TryGetValue(SelectedClassesMetadataKey, out string classSetKey) ||
                !metadata.TryGetValue("Scope", out string scopeText) ||
                !Enum.TryParse(scopeText, out Models.ProjectScope scope) ||
                scope != context.Scope ||
                !metadata.TryGetValue("LoadScope", out string loadScopeText) ||
                !Enum.TryParse(loadScopeText, out Models.DataManagerLoadScope cachedLoadScope) ||
                cachedLoadScope != loadScope ||
                !metadata.TryGetValue("ProjectPath", out string projectPath) ||
                !IsCurrentProject(projectPath))
            {
                return false;
            }

            if (loadScope == Models.DataManagerLoadScope.CurrentDrawing)
            {
                // For a drawing-scoped load, an empty current drawing path never matches, even if
                // the stored path is empty too.
                if (!metadata.TryGetValue("DocumentPath", out string cachedDocumentPath) ||
                    string.IsNullOrWhiteSpace(documentPath) ||
                    !string.Equals(cachedDocumentPath, documentPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            HashSet<string> cachedClasses = ParseClassSetKey(classSetKey);
            // An all-classes file covers any selection, including an all-classes request.
            if (cachedClasses == null)
            {
                classCount = int.MaxValue;
                return true;
            }

            // A restricted file cannot answer an all-classes request.
            if (selectedClasses == null)
            {
                return false;
            }

            classCount = cachedClasses.Count;
            // Example: selection {Pipe, Valve} against a file for {Pipe, Pump, Valve} passes with
            // classCount 3; against a file for {Pipe, Pump} it fails because Valve is missing. An
            // empty selection passes against any restricted file.
            return selectedClasses.All(cachedClasses.Contains);
        }

        /// <summary>
        /// Parses the stored round-trip timestamp; on failure refreshedAt stays default and false
        /// is returned.
        /// </summary>
        private static bool TryGetRefreshedAt(Dictionary<string, string> metadata, out DateTimeOffset refreshedAt)
        {
            refreshedAt = default;
            return metadata.TryGetValue("RefreshedAt", out string value) &&
                   DateTimeOffset.TryParse(value, out refreshedAt);
        }

        /// <summary>
        /// Rebuilds the snapshot's aggregates from the rows it still holds after filtering, because
        /// the stored ones describe the wider class set. Fields and field origins are cut to the
        /// field keys present on some row; summaries, classes and families are recounted from
        /// scratch.
        /// </summary>
        private static void RestrictSnapshotToRows(DataManagerCacheSnapshot snapshot)
        {
            HashSet<string> presentFields = new(StringComparer.OrdinalIgnoreCase);
            // Per summary name, four counters: total, editable, locked and tag-command.
            Dictionary<string, int[]> summaryCounts = new(StringComparer.OrdinalIgnoreCase);

            foreach (DataManagerRowSnapshot row in snapshot.Rows)
            {
                foreach (KeyValuePair<string, Models.FieldAccess> field in row.Fields)
                {
                    presentFields.Add(field.Key);
                    Models.FieldAccess access = field.Value;
                    // Summaries are keyed by the access's own Name when it has one, and by the
                    // row's field key otherwise; presentFields always uses the field key.
                    string name = string.IsNullOrEmpty(access?.Name) ? field.Key : access.Name;
                    if (!summaryCounts.TryGetValue(name, out int[] counts))
                    {
                        counts = new int[4];
                        summaryCounts[name] = counts;
                    }

                    counts[0]++;
                    switch (access?.Kind)
                    {
                        case Models.FieldAccessKind.Editable:
                            counts[1]++;
                            break;
                        case Models.FieldAccessKind.TagCommand:
                            counts[3]++;
                            break;
                        // A null access or any kind other than Editable or TagCommand is counted
                        // as locked.
                        default:
                            counts[2]++;
                            break;
                    }
                }
            }

            // Keeps the stored field order and drops fields no remaining row carries.
            snapshot.Fields = snapshot.Fields.Where(presentFields.Contains).ToList();
            snapshot.FieldSummaries = summaryCounts.ToDictionary(kv => kv.Key, kv => new Models.FieldSummary
            {
                Name = kv.Key,
                Count = kv.Value[0],
                EditableCount = kv.Value[1],
                LockedCount = kv.Value[2],
                TagCommandCount = kv.Value[3]
            }, StringComparer.OrdinalIgnoreCase);
            snapshot.FieldOrigins = snapshot.FieldOrigins
                .Where(kv => presentFields.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Distinct class names of the remaining rows, compared and sorted case-insensitively.
            snapshot.Classes = snapshot.Rows.Select(r => r.ClassName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Families are ordered by row count, largest first, then by name. For example, rows
            // Pump×3, Valve×3 and Tank×1 give Pump, Valve, Tank.
            snapshot.Families = snapshot.Rows.GroupBy(r => r.FamilyName, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Key)
                .ToList();
        }

        /// <summary>
        /// All cache files and the cleanup stamp live in one folder under the user's roaming
        /// application data.
        /// </summary>
        private static string CacheFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GarmeVia",
                "DataManagerCache");
        }

        /// <summary>
        /// True when the stamp file is missing or was last written at least CleanupInterval ago.
        /// </summary>
        private static bool ShouldRunCleanup(string folder)
        {
            string stampPath = Path.Combine(folder, CleanupStampFileName);
            return !File.Exists(stampPath) ||
                   File.GetLastWriteTimeUtc(stampPath) <= DateTime.UtcNow.Subtract(CleanupInterval);
        }

        /// <summary>
        /// Rewrites the stamp file; its last write time, not its text, is what ShouldRunCleanup
        /// reads.
        /// </summary>
        private static void TouchCleanupStamp(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, CleanupStampFileName), DateTimeOffset.UtcNow.ToString("O"));
            }
            catch
            {
                // Best effort only; stale cache should never block normal CAD work.
            }
        }

        /// <summary>
        /// Besides the databases, yields the -wal and -shm side files that WAL journal mode creates
        /// next to each database, so they are aged out too.
        /// </summary>
        private static IEnumerable<string> EnumerateCacheArtifacts(string folder)
        {
            foreach (string path in Directory.EnumerateFiles(folder, "*.sqlite"))
            {
                yield return path;
            }

            foreach (string path in Directory.EnumerateFiles(folder, "*.sqlite-wal"))
            {
                yield return path;
            }

            foreach (string path in Directory.EnumerateFiles(folder, "*.sqlite-shm"))
            {
                yield return path;
            }
        }

        /// <summary>
        /// Full path of the document's name, "" for a null document, and the raw name when
        /// GetFullPath rejects it.
        /// </summary>
        private static string DocumentPath(Autodesk.AutoCAD.ApplicationServices.Document document)
        {
            try
            {
                return document == null ? "" : Path.GetFullPath(document.Name);
            }
            catch
            {
                return document?.Name ?? "";
            }
        }

        /// <summary>
        /// SHA-256 of the UTF-8 key gives 32 bytes, which ToLowerHex turns into a 64-character file
        /// name.
        /// </summary>
        private static string Hash(string value)
        {
            using SHA256 sha = SHA256.Create();
            return ToLowerHex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// Two lowercase hex digits per byte; for example, a byte of 10 becomes "0a".
        /// </summary>
        private static string ToLowerHex(byte[] bytes)
        {
            StringBuilder builder = new(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }

        private static SqliteConnection OpenConnection(string path)
        {
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            SqliteConnection connection = new(builder.ToString());
            connection.Open();
            ExecuteNonQuery(connection, null, "PRAGMA journal_mode=WAL;");
            ExecuteNonQuery(connection, null, "PRAGMA synchronous=NORMAL;");
            ExecuteNonQuery(connection, null, "PRAGMA foreign_keys=ON;");
            return connection;
        }

        /// <summary>
        /// Creates any missing table. Each row is stored as one JSON payload in cache_rows, with
        /// its class name in a separate indexed column so DeleteRowsForClasses and ReadRows can
        /// select by class without parsing the payload. row_index is an INTEGER PRIMARY KEY and
        /// sets the order rows are read back in.
        /// </summary>
        private static void CreateSchema(SqliteConnection connection, SqliteTransaction transaction)
        {
            ExecuteNonQuery(connection, transaction, """
                CREATE TABLE IF NOT EXISTS metadata (
                    key TEXT PRIMARY KEY,
                    value TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS cache_rows (
                    row_index INTEGER PRIMARY KEY,
                    class_name TEXT NOT NULL,
                    payload BLOB NOT NULL
                );

                CREATE TABLE IF NOT EXISTS list_items (
                    list_name TEXT NOT NULL,
                    position INTEGER NOT NULL,
                    value TEXT NOT NULL,
                    PRIMARY KEY (list_name, position)
                );

                CREATE TABLE IF NOT EXISTS field_summaries (
                    name TEXT PRIMARY KEY,
                    count INTEGER NOT NULL,
                    editable_count INTEGER NOT NULL,
                    locked_count INTEGER NOT NULL,
                    tag_command_count INTEGER NOT NULL
                );

                CREATE TABLE IF NOT EXISTS field_origins (
                    field TEXT NOT NULL,
                    position INTEGER NOT NULL,
                    origin TEXT NOT NULL,
                    PRIMARY KEY (field, position)
                );

                CREATE INDEX IF NOT EXISTS idx_cache_rows_class ON cache_rows(class_name);
                """);
        }

        /// <summary>
        /// True only when both core tables exist and the stored format number equals
        /// CacheFormatVersion; partial updates rely on this before patching a file.
        /// </summary>
        private static bool IsCurrentCacheFormat(SqliteConnection connection)
        {
            if (!TableExists(connection, "cache_rows") || !TableExists(connection, "metadata"))
            {
                return false;
            }
            Dictionary<string, string> metadata = ReadMetadata(connection);
            return metadata.TryGetValue("CacheFormatVersion", out string value) &&
                   int.TryParse(value, out int version) &&
                   version == CacheFormatVersion;
        }

        /// <summary>
        /// Drops every table name this store knows, including the per-row tables of another layout,
        /// so CreateSchema starts from nothing. It runs with no transaction, before the write
        /// transaction begins.
        /// </summary>
        private static void DropLegacySchema(SqliteConnection connection)
        {
            ExecuteNonQuery(connection, null, """
                DROP TABLE IF EXISTS metadata;
                DROP TABLE IF EXISTS rows;
                DROP TABLE IF EXISTS row_values;
                DROP TABLE IF EXISTS row_fields;
                DROP TABLE IF EXISTS editable_fields;
                DROP TABLE IF EXISTS affected_drawings;
                DROP TABLE IF EXISTS affected_row_ids;
                DROP TABLE IF EXISTS cache_rows;
                DROP TABLE IF EXISTS list_items;
                DROP TABLE IF EXISTS field_summaries;
                DROP TABLE IF EXISTS field_origins;
                """);
        }

        /// <summary>
        /// Empties the current tables but keeps them, inside the caller's transaction, so a
        /// rollback restores the old content. The table names come from this fixed list.
        /// </summary>
        private static void ClearCache(SqliteConnection connection, SqliteTransaction transaction)
        {
            foreach (string table in new[] { "metadata", "cache_rows", "list_items",
                "field_summaries", "field_origins" })
            {
                ExecuteNonQuery(connection, transaction, $"DELETE FROM {table};");
            }
        }

        /// <summary>
        /// COALESCE turns the NULL that MAX returns on an empty table into -1.
        /// Microsoft.Data.Sqlite returns integers as long, which is narrowed to int here.
        /// </summary>
        private static int ReadMaxRowIndex(SqliteConnection connection, SqliteTransaction transaction)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT COALESCE(MAX(row_index), -1) FROM cache_rows;";
            object result = command.ExecuteScalar();
            return result is long l ? (int)l : result is int i ? i : -1;
        }

        /// <summary>
        /// Runs one DELETE per class name, reusing a single command and rebinding its parameter.
        /// </summary>
        private static void DeleteRowsForClasses(
            SqliteConnection connection,
            SqliteTransaction transaction,
            IReadOnlySet<string> classesToUpdate)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM cache_rows WHERE class_name = $className;";
            SqliteParameter className = command.Parameters.Add("$className", SqliteType.Text);
            foreach (string classToRemove in classesToUpdate)
            {
                className.Value = classToRemove;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces the field summaries, field origins and the four named lists with those of
        /// mergedResult. Metadata and cache_rows are not touched, so a partial refresh keeps its
        /// stored class set key and its untouched rows.
        /// </summary>
        private static void RewriteAggregateTables(
            SqliteConnection connection,
            SqliteTransaction transaction,
            Models.DataManagerResult mergedResult)
        {
            ExecuteNonQuery(connection, transaction, "DELETE FROM field_summaries;");
            foreach (Models.FieldSummary summary in mergedResult.FieldSummaries.Values)
            {
                WriteFieldSummary(connection, transaction, summary);
            }
            ExecuteNonQuery(connection, transaction, "DELETE FROM field_origins;");
            foreach (KeyValuePair<string, List<string>> origins in mergedResult.FieldOrigins)
            {
                WriteFieldOrigins(connection, transaction, origins.Key, origins.Value);
            }
            ExecuteNonQuery(connection, transaction, "DELETE FROM list_items " +
                "WHERE list_name IN ('Fields','Families','Classes','Warnings');");
            WriteList(connection, transaction, "Fields", mergedResult.Fields);
            WriteList(connection, transaction, "Families", mergedResult.Families);
            WriteList(connection, transaction, "Classes", mergedResult.Classes);
            WriteList(connection, transaction, "Warnings", mergedResult.Warnings);
        }

        /// <summary>
        /// An UPDATE, so it changes the timestamp only when the RefreshedAt key already exists, as
        /// WriteSnapshot writes it. The value uses the round-trip "O" format that TryGetRefreshedAt
        /// and ReadSnapshot parse.
        /// </summary>
        private static void UpdateRefreshedAt(
            SqliteConnection connection,
            SqliteTransaction transaction,
            DateTimeOffset refreshedAt)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE metadata SET value = $value WHERE key = 'RefreshedAt';";
            command.Parameters.AddWithValue("$value", refreshedAt.ToString("O"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the whole snapshot, or returns null when the metadata table is missing or any
        /// required key is absent or fails to parse. DocumentPath is optional and defaults to "".
        /// classFilter is passed through to ReadRows; the aggregate tables are read unfiltered.
        /// </summary>
        private static DataManagerCacheSnapshot ReadSnapshot(
            SqliteConnection connection,
            IReadOnlySet<string> classFilter = null)
        {
            if (!TableExists(connection, "metadata"))
            {
                return null;
            }

            Dictionary<string, string> metadata = ReadMetadata(connection);
            if (!metadata.TryGetValue("CacheFormatVersion", out string formatText) ||
                !int.TryParse(formatText, out int formatVersion) ||
                formatVersion != CacheFormatVersion ||
                !metadata.TryGetValue("ProjectPath", out string projectPath) ||
                !metadata.TryGetValue("Scope", out string scopeText) ||
                !metadata.TryGetValue("LoadScope", out string loadScopeText) ||
                !metadata.TryGetValue("RefreshedAt", out string refreshedAtText) ||
                !Enum.TryParse(scopeText, out Models.ProjectScope scope) ||
                !Enum.TryParse(loadScopeText, out Models.DataManagerLoadScope loadScope) ||
                !DateTimeOffset.TryParse(refreshedAtText, out DateTimeOffset refreshedAt))
            {
                return null;
            }

            return new DataManagerCacheSnapshot
            {
                ProjectPath = projectPath,
                Scope = scope,
                LoadScope = loadScope,
                DocumentPath = metadata.TryGetValue("DocumentPath", out string docPath) ? docPath : "",
                RefreshedAt = refreshedAt,
                Fields = ReadList(connection, "Fields"),
                Families = ReadList(connection, "Families"),
                Classes = ReadList(connection, "Classes"),
                Warnings = ReadList(connection, "Warnings"),
                FieldSummaries = ReadFieldSummaries(connection),
                FieldOrigins = ReadFieldOrigins(connection),
                Rows = ReadRows(connection, classFilter)
            };
        }

        /// <summary>
        /// Writes every metadata key, the four lists, field summaries, field origins and then the
        /// rows from index 0. It must follow ClearCache in the same transaction, because the
        /// metadata and list inserts would collide with existing keys.
        /// </summary>
        private static void WriteSnapshot(SqliteConnection connection, SqliteTransaction transaction,
            DataManagerCacheSnapshot snapshot, string classSetKey, IReadOnlyList<DataManagerRowSnapshot> rows,
            Action<Models.DataManagerLoadProgress> progress, CancellationToken cancellationToken)
        {
            WriteMetadata(connection, transaction, "CacheFormatVersion", CacheFormatVersion.ToString());
            // Stored so IsSupersetCandidate can later tell which classes this file covers.
            WriteMetadata(connection, transaction, SelectedClassesMetadataKey, classSetKey);
            WriteMetadata(connection, transaction, "ProjectPath", snapshot.ProjectPath);
            WriteMetadata(connection, transaction, "Scope", snapshot.Scope.ToString());
            WriteMetadata(connection, transaction, "LoadScope", snapshot.LoadScope.ToString());
            WriteMetadata(connection, transaction, "DocumentPath", snapshot.DocumentPath);
            WriteMetadata(connection, transaction, "RefreshedAt", snapshot.RefreshedAt.ToString("O"));
            WriteList(connection, transaction, "Fields", snapshot.Fields);
            WriteList(connection, transaction, "Families", snapshot.Families);
            WriteList(connection, transaction, "Classes", snapshot.Classes);
            WriteList(connection, transaction, "Warnings", snapshot.Warnings);

            foreach (Models.FieldSummary summary in snapshot.FieldSummaries.Values)
            {
                WriteFieldSummary(connection, transaction, summary);
            }

            foreach (KeyValuePair<string, List<string>> origins in snapshot.FieldOrigins)
            {
                WriteFieldOrigins(connection, transaction, origins.Key, origins.Value);
            }

            WriteCompactRows(connection, transaction, rows, 0, progress, cancellationToken);
        }

        /// <summary>
        /// Inserts rows with consecutive row_index values from startIndex, each serialized as UTF-8
        /// JSON. The sequence is turned into a list once so its count is known for progress.
        /// Progress is reported after the first row, every 250th row and the last; for 600 rows
        /// that is after rows 1, 250, 500 and 600.
        /// </summary>
        private static void WriteCompactRows(SqliteConnection connection, SqliteTransaction transaction,
            IEnumerable<DataManagerRowSnapshot> rows, int startIndex,
            Action<Models.DataManagerLoadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            IReadOnlyList<DataManagerRowSnapshot> materialized = rows as IReadOnlyList<DataManagerRowSnapshot>
                ?? rows.ToList();
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO cache_rows (row_index, class_name, payload) VALUES ($rowIndex, $className, $payload);
                """;
            SqliteParameter rowIndex = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter className = command.Parameters.Add("$className", SqliteType.Text);
            SqliteParameter payload = command.Parameters.Add("$payload", SqliteType.Blob);
            // Prepared once and rebound per row; only the parameter values change in the loop.
            command.Prepare();
            for (int i = 0; i < materialized.Count; i++)
            {
                // Checked before each insert, so cancellation stops within one row, and the
                // caller's transaction then rolls back.
                cancellationToken.ThrowIfCancellationRequested();
                DataManagerRowSnapshot row = materialized[i];
                rowIndex.Value = startIndex + i;
                className.Value = row.ClassName;
                payload.Value = JsonSerializer.SerializeToUtf8Bytes(row, RowJsonOptions);
                command.ExecuteNonQuery();

                int completed = i + 1;
                if (completed == 1 || completed == materialized.Count || completed % 250 == 0)
                {
                    progress?.Invoke(new Models.DataManagerLoadProgress(
                        "Saving cache",
                        completed,
                        materialized.Count,
                        $"{completed:n0} of {materialized.Count:n0} row(s)"));
                }
            }
        }

        /// <summary>
        /// Loads every key/value pair into a dictionary with case-insensitive keys. It runs without
        /// a transaction, so it sees only committed data.
        /// </summary>
        private static Dictionary<string, string> ReadMetadata(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT key, value FROM metadata;";
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                result[reader.GetString(0)] = reader.GetString(1);
            }
            return result;
        }

        /// <summary>
        /// A plain INSERT: the key is the primary key, so writing a key that is already present
        /// throws.
        /// </summary>
        private static void WriteMetadata(SqliteConnection connection, SqliteTransaction transaction, string key, string value)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO metadata (key, value) VALUES ($key, $value);";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns one named list in the order of its stored positions, or an empty list when
        /// nothing is stored under that name.
        /// </summary>
        private static List<string> ReadList(SqliteConnection connection, string listName)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT value
                FROM list_items
                WHERE list_name = $listName
                ORDER BY position;
                """;
            command.Parameters.AddWithValue("$listName", listName);
            using SqliteDataReader reader = command.ExecuteReader();
            List<string> values = new();
            while (reader.Read())
            {
                values.Add(reader.GetString(0));
            }
            return values;
        }

        /// <summary>
        /// Stores the list under listName with positions 0, 1, 2 and so on, matching the ORDER BY
        /// in ReadList. Null items become "" because the value column is NOT NULL.
        /// </summary>
        private static void WriteList(SqliteConnection connection, SqliteTransaction transaction, string listName, IReadOnlyList<string> values)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO list_items (list_name, position, value) VALUES ($listName, $position, $value);";
            SqliteParameter listParameter = command.Parameters.Add("$listName", SqliteType.Text);
            SqliteParameter position = command.Parameters.Add("$position", SqliteType.Integer);
            SqliteParameter value = command.Parameters.Add("$value", SqliteType.Text);
            listParameter.Value = listName;
            for (int i = 0; i < values.Count; i++)
            {
                position.Value = i;
                value.Value = values[i] ?? "";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rebuilds the summaries, keyed case-insensitively by the stored name.
        /// </summary>
        private static Dictionary<string, Models.FieldSummary> ReadFieldSummaries(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT name, count, editable_count, locked_count, tag_command_count
                FROM field_summaries;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<string, Models.FieldSummary> result = new(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                Models.FieldSummary summary = new()
                {
                    Name = reader.GetString(0),
                    Count = reader.GetInt32(1),
                    EditableCount = reader.GetInt32(2),
                    LockedCount = reader.GetInt32(3),
                    TagCommandCount = reader.GetInt32(4)
                };
                result[summary.Name] = summary;
            }
            return result;
        }

        /// <summary>
        /// name is the primary key of field_summaries, so the caller must have cleared the table,
        /// or must not write two summaries with the same name.
        /// </summary>
        private static void WriteFieldSummary(SqliteConnection connection, SqliteTransaction transaction, Models.FieldSummary summary)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO field_summaries
                    (name, count, editable_count, locked_count, tag_command_count)
                VALUES
                    ($name, $count, $editableCount, $lockedCount, $tagCommandCount);
                """;
            command.Parameters.AddWithValue("$name", summary.Name);
            command.Parameters.AddWithValue("$count", summary.Count);
            command.Parameters.AddWithValue("$editableCount", summary.EditableCount);
            command.Parameters.AddWithValue("$lockedCount", summary.LockedCount);
            command.Parameters.AddWithValue("$tagCommandCount", summary.TagCommandCount);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// ORDER BY field, position returns each field's origins together and in stored order, so
        /// they can be appended to one list per field.
        /// </summary>
        private static Dictionary<string, List<string>> ReadFieldOrigins(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT field, origin
                FROM field_origins
                ORDER BY field, position;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<string, List<string>> result = new(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                string field = reader.GetString(0);
                if (!result.TryGetValue(field, out List<string> values))
                {
                    values = new List<string>();
                    result[field] = values;
                }
                values.Add(reader.GetString(1));
            }
            return result;
        }

        /// <summary>
        /// Stores one field's origins at positions 0, 1, 2 and so on; null entries become "".
        /// </summary>
        private static void WriteFieldOrigins(SqliteConnection connection, SqliteTransaction transaction, string field, IReadOnlyList<string> origins)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO field_origins (field, position, origin) VALUES ($field, $position, $origin);
                """;
            SqliteParameter fieldParameter = command.Parameters.Add("$field", SqliteType.Text);
            SqliteParameter position = command.Parameters.Add("$position", SqliteType.Integer);
            SqliteParameter origin = command.Parameters.Add("$origin", SqliteType.Text);
            fieldParameter.Value = field;
            for (int i = 0; i < origins.Count; i++)
            {
                position.Value = i;
                origin.Value = origins[i] ?? "";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads rows in row_index order and deserializes each payload. Rows outside classFilter
        /// are skipped before their JSON is parsed, and entries whose payload is not a blob or that
        /// deserialize to null are skipped as well.
        /// </summary>
        private static List<DataManagerRowSnapshot> ReadRows(SqliteConnection connection, IReadOnlySet<string> classFilter = null)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload, class_name
                FROM cache_rows
                ORDER BY row_index;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            List<DataManagerRowSnapshot> rows = new();
            while (reader.Read())
            {
                // The filter uses the set's own comparer; the one built in Load ignores case.
                if (classFilter != null && !classFilter.Contains(reader.GetString(1)))
                {
                    continue;
                }

                byte[] payload = reader[0] as byte[];
                if (payload == null)
                {
                    continue;
                }

                DataManagerRowSnapshot row = JsonSerializer.Deserialize<DataManagerRowSnapshot>(payload, RowJsonOptions);
                if (row == null)
                {
                    continue;
                }

                // JSON deserialization produces dictionaries with default comparers, so both are
                // rebuilt with case-insensitive ones to match the rest of the code, and absent
                // collections become empty ones.
                row.Values = new Dictionary<string, string>(row.Values ?? new(), StringComparer.OrdinalIgnoreCase);
                row.Fields = new Dictionary<string, Models.FieldAccess>(row.Fields ?? new(), StringComparer.OrdinalIgnoreCase);
                row.EditableFields ??= new List<string>();
                row.AffectedDrawings ??= new List<Models.DrawingInfo>();
                row.AffectedRowIds ??= new List<int>();
                rows.Add(row);
            }
            return rows;
        }

        private static Dictionary<int, Dictionary<string, string>> ReadAllRowValues(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT row_index, field, value FROM row_values ORDER BY row_index;";
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<int, Dictionary<string, string>> result = new();
            while (reader.Read())
            {
                int rowIndex = reader.GetInt32(0);
                if (!result.TryGetValue(rowIndex, out Dictionary<string, string> values))
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    result[rowIndex] = values;
                }
                values[reader.GetString(1)] = reader.GetString(2);
            }
            return result;
        }

        private static Dictionary<int, Dictionary<string, Models.FieldAccess>> ReadAllRowFields(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT row_index, field, name, kind, reason FROM row_fields ORDER BY row_index;";
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<int, Dictionary<string, Models.FieldAccess>> result = new();
            while (reader.Read())
            {
                int rowIndex = reader.GetInt32(0);
                if (!result.TryGetValue(rowIndex, out Dictionary<string, Models.FieldAccess> fields))
                {
                    fields = new Dictionary<string, Models.FieldAccess>(StringComparer.OrdinalIgnoreCase);
                    result[rowIndex] = fields;
                }
                string field = reader.GetString(1);
                fields[field] = new Models.FieldAccess
                {
                    Name = reader.GetString(2),
                    Kind = Enum.IsDefined(typeof(Models.FieldAccessKind), reader.GetInt32(3))
                        ? (Models.FieldAccessKind)reader.GetInt32(3)
                        : Models.FieldAccessKind.Locked,
                    Reason = reader.GetString(4)
                };
            }
            return result;
        }

        private static Dictionary<int, List<string>> ReadAllEditableFields(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT row_index, field
                FROM editable_fields
                ORDER BY row_index, position;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<int, List<string>> result = new();
            while (reader.Read())
            {
                int rowIndex = reader.GetInt32(0);
                if (!result.TryGetValue(rowIndex, out List<string> values))
                {
                    values = new List<string>();
                    result[rowIndex] = values;
                }
                values.Add(reader.GetString(1));
            }
            return result;
        }

        private static Dictionary<int, List<Models.DrawingInfo>> ReadAllAffectedDrawings(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT row_index, drawing_id, name, path
                FROM affected_drawings
                ORDER BY row_index, position;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<int, List<Models.DrawingInfo>> result = new();
            while (reader.Read())
            {
                int rowIndex = reader.GetInt32(0);
                if (!result.TryGetValue(rowIndex, out List<Models.DrawingInfo> drawings))
                {
                    drawings = new List<Models.DrawingInfo>();
                    result[rowIndex] = drawings;
                }
                drawings.Add(new Models.DrawingInfo
                {
                    Id = reader.GetInt64(1),
                    Name = reader.GetString(2),
                    Path = reader.GetString(3)
                });
            }
            return result;
        }

        private static Dictionary<int, List<int>> ReadAllAffectedRowIds(SqliteConnection connection)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = """
                SELECT row_index, row_id
                FROM affected_row_ids
                ORDER BY row_index, position;
                """;
            using SqliteDataReader reader = command.ExecuteReader();
            Dictionary<int, List<int>> result = new();
            while (reader.Read())
            {
                int rowIndex = reader.GetInt32(0);
                if (!result.TryGetValue(rowIndex, out List<int> ids))
                {
                    ids = new List<int>();
                    result[rowIndex] = ids;
                }
                ids.Add(reader.GetInt32(1));
            }
            return result;
        }

        private static void WriteRow(SqliteConnection connection, SqliteTransaction transaction, int rowIndex, DataManagerRowSnapshot row)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO rows
                    (row_index, row_id, class_name, family_name, drawing_name, drawing_path, is_pipeline_group)
                VALUES
                    ($rowIndex, $rowId, $className, $familyName, $drawingName, $drawingPath, $isPipelineGroup);
                """;
            command.Parameters.AddWithValue("$rowIndex", rowIndex);
            command.Parameters.AddWithValue("$rowId", row.RowId);
            command.Parameters.AddWithValue("$className", row.ClassName);
            command.Parameters.AddWithValue("$familyName", row.FamilyName);
            command.Parameters.AddWithValue("$drawingName", row.DrawingName);
            command.Parameters.AddWithValue("$drawingPath", row.DrawingPath);
            command.Parameters.AddWithValue("$isPipelineGroup", row.IsPipelineGroup != false ? 1 : 0);
            command.ExecuteNonQuery();

            WriteRowValues(connection, transaction, rowIndex, row.Values);
            WriteRowFields(connection, transaction, rowIndex, row.Fields);
            WriteRowList(connection, transaction, "editable_fields", "field", rowIndex, row.EditableFields);
            WriteAffectedDrawings(connection, transaction, rowIndex, row.AffectedDrawings);
            WriteAffectedRowIds(connection, transaction, rowIndex, row.AffectedRowIds);
        }

        private static void WriteRowValues(SqliteConnection connection, SqliteTransaction transaction, int rowIndex, IReadOnlyDictionary<string, string> values)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO row_values (row_index, field, value) VALUES ($rowIndex, $field, $value);";
            SqliteParameter rowParam = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter field = command.Parameters.Add("$field", SqliteType.Text);
            SqliteParameter value = command.Parameters.Add("$value", SqliteType.Text);
            rowParam.Value = rowIndex;
            foreach (KeyValuePair<string, string> item in values)
            {
                field.Value = item.Key;
                value.Value = item.Value ?? "";
                command.ExecuteNonQuery();
            }
        }

        private static void WriteRowFields(SqliteConnection connection, SqliteTransaction transaction, int rowIndex, IReadOnlyDictionary<string, Models.FieldAccess> fields)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO row_fields (row_index, field, name, kind, reason)
                VALUES ($rowIndex, $field, $name, $kind, $reason);
                """;
            SqliteParameter rowParam = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter field = command.Parameters.Add("$field", SqliteType.Text);
            SqliteParameter name = command.Parameters.Add("$name", SqliteType.Text);
            SqliteParameter kind = command.Parameters.Add("$kind", SqliteType.Integer);
            SqliteParameter reason = command.Parameters.Add("$reason", SqliteType.Text);
            rowParam.Value = rowIndex;
            foreach (KeyValuePair<string, Models.FieldAccess> item in fields)
            {
                field.Value = item.Key;
                name.Value = item.Value.Name;
                kind.Value = (int)item.Value.Kind;
                reason.Value = item.Value.Reason;
                command.ExecuteNonQuery();
            }
        }

        private static void WriteRowList(SqliteConnection connection, SqliteTransaction transaction, string tableName, string valueColumn, int rowIndex, IReadOnlyList<string> values)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"INSERT INTO {tableName} (row_index, position, {valueColumn}) VALUES ($rowIndex, $position, $value);";
            SqliteParameter rowParam = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter position = command.Parameters.Add("$position", SqliteType.Integer);
            SqliteParameter value = command.Parameters.Add("$value", SqliteType.Text);
            rowParam.Value = rowIndex;
            for (int i = 0; i < values.Count; i++)
            {
                position.Value = i;
                value.Value = values[i] ?? "";
                command.ExecuteNonQuery();
            }
        }

        private static void WriteAffectedDrawings(SqliteConnection connection, SqliteTransaction transaction, int rowIndex, IReadOnlyList<Models.DrawingInfo> drawings)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO affected_drawings (row_index, position, drawing_id, name, path)
                VALUES ($rowIndex, $position, $drawingId, $name, $path);
                """;
            SqliteParameter rowParam = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter position = command.Parameters.Add("$position", SqliteType.Integer);
            SqliteParameter drawingId = command.Parameters.Add("$drawingId", SqliteType.Integer);
            SqliteParameter name = command.Parameters.Add("$name", SqliteType.Text);
            SqliteParameter path = command.Parameters.Add("$path", SqliteType.Text);
            rowParam.Value = rowIndex;
            for (int i = 0; i < drawings.Count; i++)
            {
                position.Value = i;
                drawingId.Value = drawings[i].Id;
                name.Value = drawings[i].Name;
                path.Value = drawings[i].Path;
                command.ExecuteNonQuery();
            }
        }

        private static void WriteAffectedRowIds(SqliteConnection connection, SqliteTransaction transaction, int rowIndex, IReadOnlyList<int> rowIds)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO affected_row_ids (row_index, position, row_id) VALUES ($rowIndex, $position, $rowId);";
            SqliteParameter rowParam = command.Parameters.Add("$rowIndex", SqliteType.Integer);
            SqliteParameter position = command.Parameters.Add("$position", SqliteType.Integer);
            SqliteParameter rowId = command.Parameters.Add("$rowId", SqliteType.Integer);
            rowParam.Value = rowIndex;
            for (int i = 0; i < rowIds.Count; i++)
            {
                position.Value = i;
                rowId.Value = rowIds[i];
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks sqlite_master for a table of that exact name; ExecuteScalar returns null when no
        /// row matches.
        /// </summary>
        private static bool TableExists(SqliteConnection connection, string tableName)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
            command.Parameters.AddWithValue("$name", tableName);
            return command.ExecuteScalar() != null;
        }

        private static void ExecuteNonQuery(SqliteConnection connection, SqliteTransaction transaction, string commandText)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = commandText;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Folder of the open Plant project, or "" when no project is open or the Plant API throws.
        /// The empty value makes IsCurrentProject reject every cache file, while CachePath still
        /// hashes it into the key.
        /// </summary>
        private static string CurrentProjectPath()
        {
            try
            {
                return Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
            }
            catch
            {
                return "";
            }
        }
    }
}
