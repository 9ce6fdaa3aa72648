/*
 * Moves Data Manager grid data to and from Excel files using the Open XML SDK. Export maps each
 * grid column to a workbook column and hands them to the shared workbook exporter. Import reads
 * the first worksheet's header row and value rows, resolving shared strings through CellText.
 * SaveImportResultCopy writes into a copy: it finds or adds a comment column, places comments with
 * SetCell, and rebuilds the changes sheet. ColumnIndex and ColumnName convert between column
 * letters and zero-based indices, and every cell lookup and write depends on them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DToolkit.Export;

namespace Plant3DDataManager.Core;

/// <summary>
/// The Data Manager's Excel exchange: exports the filtered grid to one worksheet with the grid's
/// header texts (so an import maps them back), reads the first worksheet of a workbook back, and
/// writes a marked copy of an imported workbook with the import comments and a sheet of
/// before/after changes.
/// </summary>
internal static class ExcelExportImport
{
    private const string SheetName = "Data Manager";
    /// <summary>
    /// An earlier result copy's comment column is found by this exact header text, so changing it
    /// makes a rerun add a second comment column.
    /// </summary>
    private const string CommentHeader = "GarmeVia Import Comment";
    private const string ChangesSheetName = "GarmeVia Import Changes";

    public static void Export(string path, IReadOnlyList<ExcelExportColumn> columns, int rowCount)
    {
        // Editable columns are made wider so the user sees where values may be typed.
        var workbookColumns = columns
            .Select(column => new ExcelWorkbookColumn(
                column.Header,
                rowIndex => column.ValueGetter(rowIndex) ?? "",
                column.Editable ? 22 : 16,
                column.Hidden))
            .ToList();
        ExcelWorkbookExporter.Export(path, workbookColumns, rowCount, SheetName);
    }

    /// <summary>
    /// Reads the first worksheet: its first row gives the headers, every later row with any value
    /// gives one imported row whose values line up with the headers (missing cells are null).
    /// </summary>
    public static ImportedExcelSheet Import(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("The file holds no workbook.");
        var sheet = workbookPart.Workbook.Sheets?.Elements<Sheet>().FirstOrDefault()
            ?? throw new InvalidDataException("The workbook holds no worksheet.");
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;

        var headers = new List<string>();
        var rows = new List<ImportedExcelRow>();
        foreach (var row in worksheetPart.Worksheet.Descendants<Row>())
        {
            // RowIndex is the one-based sheet row, and each imported row keeps it as its sheet row
            // number; only rows that lack it get a position from the counts gathered so far.
            var rowIndex = (int)(row.RowIndex?.Value ?? (uint)(rows.Count + headers.Count + 1));
            // Keyed by zero-based column, so gaps in a sparse row stay missing; if a reference
            // repeats, the last cell wins.
            var cells = new SortedDictionary<int, string?>();
            foreach (var cell in row.Elements<Cell>())
            {
                var column = ColumnIndex(cell.CellReference?.Value);
                if (column >= 0)
                    cells[column] = CellText(cell, sharedStrings);
            }

            if (headers.Count == 0)
            {
                // The header width comes from the highest used column, so header cells in A1 and
                // C1 give width 3 and headers ["x", "", "y"]. A header row with no cells leaves
                // headers empty, so the next row is tried as the header.
                var width = cells.Count == 0 ? 0 : cells.Keys.Max() + 1;
                for (var c = 0; c < width; c++)
                    headers.Add(cells.TryGetValue(c, out var header) ? (header ?? "").Trim() : "");
                continue;
            }

            // This also drops rows with no cells at all, because All is true on an empty set.
            if (cells.Values.All(string.IsNullOrEmpty))
                continue;

            var values = new string?[headers.Count];
            // Values in columns to the right of the last header are discarded.
            foreach (var pair in cells.Where(pair => pair.Key < headers.Count))
                values[pair.Key] = pair.Value;
            rows.Add(new ImportedExcelRow(rowIndex, values));
        }

        if (headers.Count == 0)
            throw new InvalidDataException("The first worksheet has no header row.");
        return new ImportedExcelSheet(headers, rows);
    }

    /// <summary>
    /// Copies the workbook beside itself with "-import-result" added to its name, writes each
    /// comment into a comment column of the first worksheet at the commented sheet row, adds the
    /// changes sheet, and returns the copy's path.
    /// </summary>
    public static string SaveImportResultCopy(
        string path,
        IReadOnlyDictionary<int, string> rowComments,
        IReadOnlyList<ExcelImportChange> changes)
    {
        // For example, C:\x\data.xlsx becomes C:\x\data-import-result.xlsx, and an existing copy
        // is overwritten.
        var full = Path.GetFullPath(path);
        var copy = Path.Combine(
            Path.GetDirectoryName(full)!,
            Path.GetFileNameWithoutExtension(full) + "-import-result" + Path.GetExtension(full));
        File.Copy(full, copy, true);

        using var document = SpreadsheetDocument.Open(copy, true);
        var workbookPart = document.WorkbookPart!;
        var sheets = workbookPart.Workbook.Sheets!;
        var first = sheets.Elements<Sheet>().First();
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(first.Id!);
        var data = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;

        // The comment column follows the last used column, or reuses the comment column of an
        // earlier result copy.
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable;
        var headerRow = data.Elements<Row>().FirstOrDefault();
        var commentColumn = 0;
        // Until the comment header is found, commentColumn grows to one past the widest used
        // column: cells up to F (index 5) give 6, which is column G.
        foreach (var cell in data.Descendants<Cell>())
        {
            var column = ColumnIndex(cell.CellReference?.Value);
            if (column < 0) continue;
            if (headerRow != null && cell.Parent == headerRow && CellText(cell, sharedStrings) == CommentHeader)
            {
                commentColumn = column;
                break;
            }
            commentColumn = Math.Max(commentColumn, column + 1);
        }

        // Row 1 is treated as the header row, matching Import.
        SetCell(data, 1, commentColumn, CommentHeader);
        foreach (var pair in rowComments)
            SetCell(data, (uint)pair.Key, commentColumn, pair.Value);

        // A changes sheet from an earlier run is replaced.
        foreach (var old in sheets.Elements<Sheet>().Where(s => s.Name?.Value == ChangesSheetName).ToList())
        {
            // The part is deleted while the Sheet element still holds its Id, then the element
            // itself is removed.
            workbookPart.DeletePart(workbookPart.GetPartById(old.Id!));
            old.Remove();
        }

        if (changes.Count > 0)
        {
            var changesPart = workbookPart.AddNewPart<WorksheetPart>();
            var changesData = new SheetData();
            var headers = new[] { "Sheet row", "Drawing", "Row ID", "Class", "Property", "Old value", "New value", "Source" };
            for (var c = 0; c < headers.Length; c++)
                SetCell(changesData, 1, c, headers[c]);
            // Change rows start at 2, below the header row.
            var rowNumber = 2U;
            foreach (var change in changes)
            {
                var values = new[]
                {
                    change.SourceRow.ToString(CultureInfo.InvariantCulture), change.Drawing,
                    change.RowId.ToString(CultureInfo.InvariantCulture), change.ClassName, change.Property,
                    change.OldValue, change.NewValue, change.Source
                };
                for (var c = 0; c < values.Length; c++)
                    SetCell(changesData, rowNumber, c, values[c] ?? "");
                rowNumber++;
            }

            changesPart.Worksheet = new Worksheet(changesData);
            // The new sheet gets the highest existing SheetId plus one: with sheets 1 and 2 it
            // gets 3.
            var sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value ?? 0U).DefaultIfEmpty(0U).Max() + 1;
            sheets.Append(new Sheet { Id = workbookPart.GetIdOfPart(changesPart), SheetId = sheetId, Name = ChangesSheetName });
        }

        worksheetPart.Worksheet.Save();
        workbookPart.Workbook.Save();
        return copy;
    }

    private static void SetCell(SheetData data, uint rowIndex, int column, string text)
    {
        // Rows are matched by RowIndex, so a row without one never matches and a new row is
        // created instead.
        var row = data.Elements<Row>().FirstOrDefault(r => r.RowIndex?.Value == rowIndex);
        if (row == null)
        {
            row = new Row { RowIndex = rowIndex };
            // The new row goes before the first row with a higher index, which keeps rows in
            // ascending order.
            var next = data.Elements<Row>().FirstOrDefault(r => (r.RowIndex?.Value ?? 0) > rowIndex);
            if (next != null) data.InsertBefore(row, next);
            else data.Append(row);
        }

        // For column 27 and row 5 this gives "AB5".
        var reference = ColumnName(column) + rowIndex.ToString(CultureInfo.InvariantCulture);
        // Every written value is an inline string, so numbers are stored as text.
        var cell = new Cell
        {
            CellReference = reference,
            DataType = CellValues.InlineString,
            InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        };
        var existing = row.Elements<Cell>().FirstOrDefault(c => c.CellReference?.Value == reference);
        if (existing != null)
        {
            // The replacement cell has no style index, so any formatting on the old cell is lost.
            row.ReplaceChild(cell, existing);
            return;
        }

        // Cells stay in column order, as Excel requires.
        var after = row.Elements<Cell>().FirstOrDefault(c => ColumnIndex(c.CellReference?.Value) > column);
        if (after != null) row.InsertBefore(cell, after);
        else row.Append(cell);
    }

    private static string? CellText(Cell cell, SharedStringTable? sharedStrings)
    {
        // Inline strings carry their text directly, with no CellValue.
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText;
        var raw = cell.CellValue?.InnerText;
        if (raw == null)
            return null;
        if (cell.DataType?.Value == CellValues.SharedString)
        {
            // Shared-string cells hold an index into the table; an unparsable or out-of-range
            // index gives null.
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                && sharedStrings?.ElementAtOrDefault(index) is { } item
                ? item.InnerText
                : null;
        }

        // Booleans are stored as "1" or "0".
        if (cell.DataType?.Value == CellValues.Boolean)
            return raw == "1" ? "TRUE" : "FALSE";
        // Numbers and dates come back as stored, so a date is its serial number, not formatted
        // text.
        return raw;
    }

    /// <summary>"A1" -> 0, "AB7" -> 27; -1 when the reference has no column letters.</summary>
    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
            return -1;
        var index = 0;
        var letters = 0;
        foreach (var ch in reference!)
        {
            // Only the leading letters count. For "AB7": A gives 1, then B gives 1*26+2=28, and
            // 28-1 returns 27.
            if (!char.IsLetter(ch)) break;
            index = index * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            letters++;
        }
        return letters == 0 ? -1 : index - 1;
    }

    private static string ColumnName(int index)
    {
        var name = "";
        // This is bijective base 26 with no zero digit. Index 27 starts at n=28: (27%26) gives
        // 'B', then n=27/26=1 gives 'A', so the name is "AB". Index 25 starts at n=26 and gives
        // only "Z".
        for (var n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }
}
