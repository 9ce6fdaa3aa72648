/*
 * Plain data records for Excel import: raw sheet headers and rows with nullable cells, and one
 * detected property change with its old and new values.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace Plant3DDataManager.Core;

public sealed record ImportedExcelRow(int SheetRowIndex, IReadOnlyList<string?> Values);

public sealed record ImportedExcelSheet(IReadOnlyList<string> Headers, IReadOnlyList<ImportedExcelRow> Rows);

public sealed record ExcelImportChange(
    int SourceRow,
    string Drawing,
    int RowId,
    string ClassName,
    string Property,
    string OldValue,
    string NewValue,
    string Source);
