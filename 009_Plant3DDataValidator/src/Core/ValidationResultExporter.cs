using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DDataValidator.Models;
using Plant3DToolkit.Export;

namespace Plant3DDataValidator.Core
{
    /// <summary>
    /// Writes validation results to an .xlsx workbook: status, key, the compared fields, values and
    /// locations of each side, the message, then the extra result columns.
    /// </summary>
    public static class ValidationResultExporter
    {
        public static void ExportXlsx(
            string path,
            IReadOnlyList<ValidationIssue> issues,
            IReadOnlyList<ValidationResultPropertyColumn> columns,
            DateTimeOffset? validatedAt)
        {
            // The rows are copied first: the column readers index into the list while the file is
            // written.
            List<ValidationIssue> rows = issues.ToList();
            // Data C columns are written only when some result carries a C field, value or row.
            bool hasC = rows.Any(i => !string.IsNullOrEmpty(i.FieldC) || !string.IsNullOrEmpty(i.ValueC)
                                      || !string.IsNullOrEmpty(i.LocationC));
            string validated = validatedAt.HasValue ? ValidationResultSnapshotStore.FormatLocal(validatedAt.Value) : "";

            var sheetColumns = new List<ExcelWorkbookColumn>
            {
                new("Status", r => rows[r].Status, 16),
                new("Key", r => rows[r].Key, 24),
                new("Field A", r => rows[r].FieldA, 20),
                new("Value A", r => rows[r].ValueA, 24),
                new("Location A", r => rows[r].LocationA, 32),
                new("Field B", r => rows[r].FieldB, 20),
                new("Value B", r => rows[r].ValueB, 24),
                new("Location B", r => rows[r].LocationB, 32),
            };
            if (hasC)
            {
                sheetColumns.Add(new("Field C", r => rows[r].FieldC, 20));
                sheetColumns.Add(new("Value C", r => rows[r].ValueC, 24));
                sheetColumns.Add(new("Location C", r => rows[r].LocationC, 32));
            }
            sheetColumns.Add(new("Message", r => rows[r].Message, 60));
            foreach (var column in columns.Where(c => !string.IsNullOrWhiteSpace(c.Field)))
                sheetColumns.Add(new(column.Header, r => ExtraValue(rows[r], column), 20));
            sheetColumns.Add(new("Validated", r => validated, 20));

            ExcelWorkbookExporter.Export(path, sheetColumns, rows.Count, "Validation Results");
        }

        /// <summary>
        /// Saved extra values (a loaded view) come first; otherwise the field is read from the
        /// column's side, an unknown side reading row A.
        /// </summary>
        private static string ExtraValue(ValidationIssue issue, ValidationResultPropertyColumn column)
        {
            if (issue.SavedExtraValues.TryGetValue(column.Header, out var saved))
                return saved;

            ValidationRow? row = column.Source?.ToUpperInvariant() switch
            {
                "B" => issue.RowB,
                "C" => issue.RowC,
                _ => issue.RowA
            };
            return row?.Text(column.Field) ?? "";
        }
    }
}
