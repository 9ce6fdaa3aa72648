/*
 * Persists one validation result set as indented JSON in a single file under the user's
 * application data folder, and restores it later. Save first checks through CanPersist that the
 * run is known to be OData-free and built from two or more sources, each PnId or Piping; if not,
 * it deletes any existing file instead of writing. ToSnapshot and ToRowSnapshot flatten live
 * issues and rows into the plain snapshot classes, and a caller-supplied delegate supplies the
 * extra column values. Load reads the file back and deletes it whenever it is unreadable, carries
 * another Version or fails the same persistence check, so a stale result is not returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// 【ValidationResultSnapshotStore.cs】
    /// 勘合済みのValidation結果を永続化で。
    ///	Validationの土台になっているPlant側のデータがOData対象かを含めて、Validation結果として一貫性のある場合だけ保存し、
    ///	古い結果をそのまま表示しない責務を持つでー。
    /// </summary>
    public sealed class ValidationResultSnapshot
    {
        /// <summary>
        /// Written as CurrentVersion on save; a loaded file with any other number is deleted.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Nullable, so a file that lacks this property reads back as null, and CanRestore rejects
        /// that as unknown.
        /// </summary>
        public bool? ContainsOData { get; set; }
        public DateTimeOffset ValidatedAt { get; set; }
        /// <summary>
        /// The source kinds of the run; restoring requires two or more, each PnId or Piping.
        /// </summary>
        public List<ValidatorSourceKind> SourceKinds { get; set; } = new List<ValidatorSourceKind>();
        public List<ValidationResultPropertyColumn> ResultColumns { get; set; } =
            new List<ValidationResultPropertyColumn>();
        public List<ValidationIssueSnapshot> Issues { get; set; } = new List<ValidationIssueSnapshot>();
    }

    public sealed class ValidationIssueSnapshot
    {
        public ValidationIssueKind Kind { get; set; }
        public string Key { get; set; } = "";
        public string FieldA { get; set; } = "";
        public string FieldB { get; set; } = "";
        public string FieldC { get; set; } = "";
        public string ValueA { get; set; } = "";
        public string ValueB { get; set; } = "";
        public string ValueC { get; set; } = "";
        public string LocationA { get; set; } = "";
        public string LocationB { get; set; } = "";
        public string LocationC { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a deserialized issue without this property counts as selected.
        /// </summary>
        public bool IsSelected { get; set; } = true;
        /// <summary>
        /// Null when the live row was missing or had no positive RowId; see ToRowSnapshot.
        /// </summary>
        public ValidationRowSnapshot RowA { get; set; }
        public ValidationRowSnapshot RowB { get; set; }
        public ValidationRowSnapshot RowC { get; set; }
        public ValueAgreementState ValueAAgreement { get; set; }
        public ValueAgreementState ValueBAgreement { get; set; }
        public ValueAgreementState ValueCAgreement { get; set; }
        /// <summary>
        /// Keyed by result column header, ignoring case, and filled per column by the delegate
        /// passed to Save.
        /// </summary>
        public Dictionary<string, string> ExtraValues { get; set; } =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ValidationRowSnapshot
    {
        public string SourceName { get; set; } = "";
        public ValidatorSourceKind SourceKind { get; set; }
        public string FamilyName { get; set; } = "";
        public string ClassName { get; set; } = "";
        public int RowId { get; set; }
        public string DrawingName { get; set; } = "";
        public string DrawingPath { get; set; } = "";
    }

    public static class ValidationResultSnapshotStore
    {
        // 読込はこのVersionと一致する結果だけ許可する。
        private const int CurrentVersion = 2;
        /// <summary>
        /// Used for both writing and reading; only indentation changes, so property names are
        /// written as declared and matched case-sensitively on read.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public static ValidationResultSnapshot Load()
        {
            return LoadFromPath(SnapshotPath());
        }

        /// <summary>
        /// Returns null for a missing file; for a file that is malformed, deserializes to null, has
        /// another Version or fails CanPersist, it also deletes the file before returning null.
        /// </summary>
        internal static ValidationResultSnapshot LoadFromPath(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                var snapshot = JsonSerializer.Deserialize<ValidationResultSnapshot>(text, Options);
                if (!CanRestore(snapshot))
                {
                    ClearPath(path);
                    return null;
                }
                return snapshot;
            }
            catch
            {
                // Any read or parse exception is handled like an invalid snapshot, so a corrupt
                // file is removed instead of failing on every load.
                ClearPath(path);
                return null;
            }
        }

        public static void Save(DateTimeOffset validatedAt,
            IEnumerable<ValidationIssue> issues,
            IReadOnlyList<ValidationResultPropertyColumn> resultColumns,
            System.Func<ValidationIssue, ValidationResultPropertyColumn, string> extraValue,
            IReadOnlyCollection<ValidatorSourceKind> sourceKinds = null,
            bool? containsOData = null)
        {
            SaveToPath(SnapshotPath(), validatedAt, issues, resultColumns, extraValue,
                sourceKinds, containsOData);
        }

        internal static void SaveToPath(string path, DateTimeOffset validatedAt,
            IEnumerable<ValidationIssue> issues,
            IReadOnlyList<ValidationResultPropertyColumn> resultColumns,
            System.Func<ValidationIssue, ValidationResultPropertyColumn, string> extraValue,
            IReadOnlyCollection<ValidatorSourceKind> sourceKinds,
            bool? containsOData = null)
        {
            // Rejecting here also means a null sourceKinds never reaches the ToList call below.
            if (!CanPersist(sourceKinds, containsOData))
            {
                // 作業対象の状態が判定不能なままの結果は、表示できるUI状態が
                // 残っていても永続化しない。古い同パスの結果もここで破棄する。
                ClearPath(path);
                return;
            }

            // ContainsOData is stored as false because CanPersist has just accepted only a known
            // false; result columns are rebuilt keeping only Source and Field.
            var snapshot = new ValidationResultSnapshot
            {
                Version = CurrentVersion,
                SourceKinds = sourceKinds.ToList(),
                ContainsOData = false,
                ValidatedAt = validatedAt,
                ResultColumns = resultColumns.Select(c => new ValidationResultPropertyColumn
                {
                    Source = c.Source,
                    Field = c.Field
                }).ToList(),
                Issues = issues.Select(issue => ToSnapshot(issue, resultColumns, extraValue)).ToList()
            };
            // Creates the folder on first save; WriteAllText replaces the whole file, so only the
            // latest result set is kept.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,
                JsonSerializer.Serialize(snapshot, Options));
        }

        public static void Clear()
        {
            ClearPath(SnapshotPath());
        }

        /// <summary>
        /// Deletion errors are swallowed so that clearing never throws back into Load or Save.
        /// </summary>
        internal static void ClearPath(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        // ODataを含まないと判明していて、対応する元データが二つ以上ある場合だけ受け付ける。
        internal static bool CanPersist(IReadOnlyCollection<ValidatorSourceKind> sourceKinds,
            bool? containsOData)
        {
            // Accepts only a known false; null (unknown) is rejected like true. Example: PnId plus
            // Piping with false passes, a single source fails, and any kind outside the
            // two listed fails.
            return containsOData == false && sourceKinds != null && sourceKinds.Count >= 2
                && sourceKinds.All(kind => kind == ValidatorSourceKind.PnId
                    || kind == ValidatorSourceKind.Piping);
        }

        /// <summary>
        /// A null snapshot gives a null Version, which fails the comparison before CanPersist is
        /// reached.
        /// </summary>
        internal static bool CanRestore(ValidationResultSnapshot snapshot)
        {
            // ODataが判明しないJSONからは再ロード経路を作らず、古い状態として消去する、、
            return snapshot?.Version == CurrentVersion
                && CanPersist(snapshot.SourceKinds, snapshot.ContainsOData);
        }

        /// <summary>
        /// Converts to the machine's local time zone before formatting; the pattern is fixed, and
        /// CurrentCulture affects only culture-dependent parts such as the ':' time separator and
        /// the calendar.
        /// </summary>
        public static string FormatLocal(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
        }

        private static ValidationIssueSnapshot ToSnapshot(ValidationIssue issue,
            IReadOnlyList<ValidationResultPropertyColumn> resultColumns,
            System.Func<ValidationIssue, ValidationResultPropertyColumn, string> extraValue)
        {
            // Because keys ignore case, a later column whose header differs only in case replaces
            // the earlier column's value.
            var extras = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var column in resultColumns)
                extras[column.Header] = extraValue(issue, column);
            return new ValidationIssueSnapshot
            {
                Kind = issue.Kind,
                Key = issue.Key,
                FieldA = issue.FieldA,
                FieldB = issue.FieldB,
                FieldC = issue.FieldC,
                ValueA = issue.ValueA,
                ValueB = issue.ValueB,
                ValueC = issue.ValueC,
                LocationA = issue.LocationA,
                LocationB = issue.LocationB,
                LocationC = issue.LocationC,
                Message = issue.Message,
                RowA = ToRowSnapshot(issue.RowA),
                RowB = ToRowSnapshot(issue.RowB),
                RowC = ToRowSnapshot(issue.RowC),
                ValueAAgreement = issue.ValueAAgreement,
                ValueBAgreement = issue.ValueBAgreement,
                ValueCAgreement = issue.ValueCAgreement,
                IsSelected = issue.IsSelected,
                ExtraValues = extras
            };
        }

        private static ValidationRowSnapshot ToRowSnapshot(ValidationRow row)
        {
            // Rows without a positive RowId are stored as null, not with an unusable id.
            if (row == null || row.RowId <= 0) return null;
            return new ValidationRowSnapshot
            {
                SourceName = row.SourceName,
                SourceKind = row.SourceKind,
                FamilyName = row.FamilyName,
                ClassName = row.ClassName,
                RowId = row.RowId,
                DrawingName = row.DrawingName,
                DrawingPath = row.DrawingPath
            };
        }

        /// <summary>
        /// One fixed per-user location shared by Save, Load and Clear.
        /// </summary>
        private static string SnapshotPath()
        {
            var folder = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData);
            return Path.Combine(folder, "GarmeVia", "Plant3DDataValidatorResults.json");
        }
    }
}
