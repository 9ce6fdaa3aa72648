/*
 * Models for a comparison across up to three sources A, B and C. A ValidationIssue holds the key,
 * field and value per source, the kind of outcome and, where known, the rows it came from.
 * ValidationRow holds one record's values by field name with its drawing and class. The record and
 * request types carry load progress and the fields, families and classes to load.
 */
using System;
using System.Collections.Generic;

namespace Plant3DDataValidator.Models
{
    public sealed class ValidationIssue
    {
        public ValidationIssueKind Kind { get; set; }
        /// <summary>
        /// The enum member's name, e.g. "ValueMismatch".
        /// </summary>
        public string Status => Kind.ToString();
        public string Key { get; set; } = "";
        public string FieldA { get; set; } = "";
        public string FieldB { get; set; } = "";
        public string FieldC { get; set; } = "";
        public string ValueA { get; set; } = "";
        public string ValueB { get; set; } = "";
        public string ValueC { get; set; } = "";
        public string Message { get; set; } = "";
        public ValidationRow? RowA { get; set; }
        public ValidationRow? RowB { get; set; }
        public ValidationRow? RowC { get; set; }
        /// <summary>
        /// A live row wins; with no row object attached, the stored text is shown instead.
        /// </summary>
        public string LocationA => RowA is null ? SavedLocationA : FormatLocation(RowA);
        public string LocationB => RowB is null ? SavedLocationB : FormatLocation(RowB);
        public string LocationC => RowC is null ? SavedLocationC : FormatLocation(RowC);
        public string SavedLocationA { get; set; } = "";
        public string SavedLocationB { get; set; } = "";
        public string SavedLocationC { get; set; } = "";
        public ValueAgreementState ValueAAgreement { get; set; }
        public ValueAgreementState ValueBAgreement { get; set; }
        public ValueAgreementState ValueCAgreement { get; set; }
        /// <summary>
        /// Field names are looked up case-insensitively.
        /// </summary>
        public Dictionary<string, string> SavedExtraValues { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public bool IsSelected { get; set; } = true;

        private static string FormatLocation(ValidationRow row)
        {
            if (row is null)
                return "";

            // Falls back to SourceName when no drawing name is set. Example: DrawingName "",
            // SourceName "Piping", ClassName "Pump" gives "Piping / Pump".
            var drawing = string.IsNullOrWhiteSpace(row.DrawingName) ? row.SourceName : row.DrawingName;
            return string.IsNullOrWhiteSpace(row.ClassName) ? drawing : drawing + " / " + row.ClassName;
        }
    }

    public sealed class ValidationRow
    {
        public ValidatorSourceKind SourceKind { get; set; }
        public int RowId { get; set; }
        public string SourceName { get; set; } = "";
        public string FamilyName { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string DrawingName { get; set; } = "";
        public string DrawingPath { get; set; } = "";
        public Autodesk.ProcessPower.DataLinks.DataLinksManager? DataLinksManager { get; set; }
        /// <summary>
        /// Keys compare case-insensitively, so Text("tag") finds a value stored under "Tag".
        /// </summary>
        public Dictionary<string, object> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing field and a null value both give an empty string.
        /// </summary>
        public string Text(string field)
            => Values.TryGetValue(field, out var value) ? value?.ToString() ?? "" : "";
    }

    /// <summary>
    /// Total is optional and defaults to null.
    /// </summary>
    public sealed record ValidatorLoadProgress(
        string Phase,
        int RowsLoaded,
        int Processed,
        int? Total = null);

    public sealed class ValidatorRowLoadRequest
    {
        public IReadOnlyCollection<string> Fields { get; init; } = Array.Empty<string>();
        public IReadOnlyCollection<string> Families { get; init; } = Array.Empty<string>();
        public IReadOnlyCollection<string> Classes { get; init; } = Array.Empty<string>();

        public bool UseClassFilter { get; init; }

        public int MaxRows { get; init; }
    }
}
