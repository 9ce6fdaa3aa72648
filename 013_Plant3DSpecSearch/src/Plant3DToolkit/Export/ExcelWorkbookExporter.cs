/*
 * Writes an .xlsx workbook with the Open XML SDK. The workbook is built in a dot-prefixed
 * temporary file next to the target and moved into place only once the package has been saved.
 * Export writes the header at row 1, then asks each column's ValueGetter for indexes 0 to
 * rowCount-1 and places them from row 2 on. Cell chooses the cell type by the value's runtime
 * type. Text uses inline strings, so no shared string table is built. The sheet gets a frozen
 * first row, widths for each column and an autofilter over the whole written range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Plant3DToolkit.Export;

/// <summary>
/// Writes one worksheet to an .xlsx workbook: a bold, frozen header row from the columns, then
/// one row per index read through each column's getter.
/// </summary>
internal static class ExcelWorkbookExporter
{
    public static void Export(
        string path,
        IReadOnlyList<ExcelWorkbookColumn> columns,
        int rowCount,
        string sheet)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("An output path is required.", nameof(path));
        if (columns == null || columns.Count == 0) throw new ArgumentException("At least one column is required.", nameof(columns));
        // A rowCount of zero is allowed and gives a sheet with only the header row.
        if (rowCount < 0) throw new ArgumentOutOfRangeException(nameof(rowCount));

        // The workbook is built in a temporary file beside the target and moved over it at the
        // end, so a failed export leaves any earlier file untouched.
        string full = Path.GetFullPath(path);
        // The name joins a dot, the target's file name and a fresh GUID, e.g. report.xlsx becomes
        // .report.xlsx.<32 hex digits>.tmp in the same folder, so the final move stays on one
        // volume.
        string temp = Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var document = SpreadsheetDocument.Create(temp, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
                styles.Stylesheet = Stylesheet();

                var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                var data = new SheetData();
                // Spreadsheet rows are 1-based, and row 1 is reserved for the header.
                var header = new Row { RowIndex = 1U };
                for (int c = 0; c < columns.Count; c++)
                    header.Append(TextCell(c, 1, columns[c].Header, HeaderStyle));
                data.Append(header);

                for (int r = 0; r < rowCount; r++)
                {
                    // Data index r goes to sheet row r+2, e.g. the first value row, r = 0, lands
                    // on row 2 under the header.
                    uint rowIndex = (uint)r + 2;
                    var row = new Row { RowIndex = rowIndex };
                    for (int c = 0; c < columns.Count; c++)
                    {
                        // Cell returns null for empty values, and those cells are left out rather
                        // than written blank.
                        if (Cell(c, rowIndex, columns[c].ValueGetter(r)) is { } cell)
                            row.Append(cell);
                    }
                    data.Append(row);
                }

                var worksheet = new Worksheet();
                // The pane splits after one row and makes A2 the first scrolling cell, which
                // freezes the header row.
                worksheet.Append(new SheetViews(new SheetView(
                    new Pane
                    {
                        VerticalSplit = 1D,
                        TopLeftCell = "A2",
                        ActivePane = PaneValues.BottomLeft,
                        State = PaneStateValues.Frozen,
                    })
                { TabSelected = true, WorkbookViewId = 0U }));
                // Column numbers are 1-based. A width of zero or less falls back to 12, and Hidden
                // is set only when true, so visible columns carry no attribute.
                worksheet.Append(new Columns(columns.Select((column, c) => new Column
                {
                    Min = (uint)c + 1,
                    Max = (uint)c + 1,
                    Width = column.Width > 0 ? column.Width : 12,
                    CustomWidth = true,
                    Hidden = column.Hidden ? true : null,
                })));
                // The worksheet's children follow the schema order: sheetViews, cols, sheetData,
                // then autoFilter. Excel rejects a file whose elements are out of that order.
                worksheet.Append(data);
                // The filter covers the header and every data row, e.g. 3 columns and 10 rows give
                // A1:C11.
                worksheet.Append(new AutoFilter { Reference = "A1:" + ColumnName(columns.Count - 1) + (rowCount + 1).ToString(CultureInfo.InvariantCulture) });
                worksheetPart.Worksheet = worksheet;

                workbookPart.Workbook.Append(new Sheets(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1U,
                    Name = SheetName(sheet),
                }));
                workbookPart.Workbook.Save();
            }

            // File.Move does not overwrite an existing file, so an earlier target is deleted just
            // before the move.
            if (File.Exists(full)) File.Delete(full);
            File.Move(temp, full);
        }
        finally
        {
            // After a successful move the temporary file is already gone, so this delete only acts
            // when something threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// These are indexes into the CellFormats built by Stylesheet: 0 is the default, 1 is bold and
    /// 2 is the date format.
    /// </summary>
    private const uint HeaderStyle = 1;
    private const uint DateStyle = 2;

    /// <summary>
    /// The fills None and Gray125 fill the two fill slots Excel reserves at ids 0 and 1. The third
    /// cell format uses built-in number format 22, a date-and-time format.
    /// </summary>
    private static Stylesheet Stylesheet() => new(
        new Fonts(new Font(), new Font(new Bold())) { Count = 2U },
        new Fills(
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 }))
        { Count = 2U },
        new Borders(new Border()) { Count = 1U },
        new CellFormats(
            new CellFormat(),
            new CellFormat { FontId = 1U, ApplyFont = true },
            new CellFormat { NumberFormatId = 22U, ApplyNumberFormat = true })
        { Count = 3U });

    private static Cell? Cell(int column, uint row, object? value)
    {
        switch (value)
        {
            case null:
            case DBNull:
                // Null and DBNull, like empty strings below, produce no cell at all.
                return null;
            case string text:
                return text.Length == 0 ? null : TextCell(column, row, text, 0);
            case bool flag:
                return new Cell { CellReference = Reference(column, row), DataType = CellValues.Boolean, CellValue = new CellValue(flag ? "1" : "0") };
            case DateTime date:
                // A date is stored as an OLE Automation serial number with the date style. The R
                // format writes the double so it reads back exactly.
                return new Cell { CellReference = Reference(column, row), StyleIndex = DateStyle, CellValue = new CellValue(date.ToOADate().ToString("R", CultureInfo.InvariantCulture)) };
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                // Every numeric type goes through double first, only to check for NaN and
                // infinity.
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Infinity and NaN have no number form in a worksheet; they are written as text.
                if (double.IsNaN(number) || double.IsInfinity(number))
                    return TextCell(column, row, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", 0);
                // Invariant culture always writes a decimal point, e.g. 1.5 stays 1.5 instead of
                // 1,5 under a comma-decimal culture.
                return new Cell { CellReference = Reference(column, row), DataType = CellValues.Number, CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)!) };
            default:
                // Any other type is written as text formatted with the current culture, unlike the
                // numbers above.
                return TextCell(column, row, Convert.ToString(value, CultureInfo.CurrentCulture) ?? "", 0);
        }
    }

    private static Cell TextCell(int column, uint row, string text, uint style) => new()
    {
        CellReference = Reference(column, row),
        DataType = CellValues.InlineString,
        StyleIndex = style == 0 ? null : style,
        InlineString = new InlineString(new Text(XmlSafe(text)) { Space = SpaceProcessingModeValues.Preserve }),
    };

    private static string Reference(int column, uint row) => ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);

    private static string ColumnName(int index)
    {
        // 0 -> A, 25 -> Z, 26 -> AA.
        string name = "";
        // The loop counts in base 26 with no zero digit. For index 27, n = 28 gives B, then n = 1
        // gives A, so the result is AB.
        for (int n = index + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    /// <summary>Characters that XML 1.0 cannot hold are dropped; a cell holds at most 32,767.</summary>
    private static string XmlSafe(string text)
    {
        // Keeps tab, line feed, carriage return and every char from space upward except U+FFFE and
        // U+FFFF. All other control characters are dropped.
        var safe = new string(text.Where(ch => ch == '\t' || ch == '\n' || ch == '\r' || ch >= ' ' && ch != '\uFFFE' && ch != '\uFFFF').ToArray());
        // The limit is applied after filtering and counts UTF-16 chars.
        return safe.Length > 32767 ? safe.Substring(0, 32767) : safe;
    }

    /// <summary>Excel sheet names are 1-31 characters without : \ / ? * [ ].</summary>
    private static string SheetName(string? sheet)
    {
        // Forbidden characters become underscores, then surrounding spaces and apostrophes are
        // trimmed, e.g. " 'A/B' " gives A_B.
        var name = new string((sheet ?? "").Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 ? '_' : ch).ToArray()).Trim().Trim('\'');
        // A name left empty after trimming falls back to Sheet1, and a longer name is cut to 31
        // characters.
        if (name.Length == 0) name = "Sheet1";
        return name.Length > 31 ? name.Substring(0, 31) : name;
    }
}
