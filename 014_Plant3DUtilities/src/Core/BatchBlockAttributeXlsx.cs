using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DToolkit.Export;

namespace Plant3DUtilities.Core;

/// <summary>
/// The batch editor's workbook: one row per drawing with the reference columns DwgTitle,
/// BlockName and Status, one column per attribute tag, and FilePath last. Import reads any such
/// sheet back as one dictionary per row, keyed by header.
/// </summary>
public static class BatchBlockAttributeXlsx
{
    private const string SheetName = "Attributes";

    public static void Export(string path, IReadOnlyList<BatchPreviewRow> rows, IReadOnlyList<string> tags)
    {
        var columns = new List<ExcelWorkbookColumn>
        {
            new("DwgTitle", r => rows[r].DwgTitle, 28),
            new("BlockName", r => rows[r].BlockName, 20),
            new("Status", r => rows[r].Status, 16),
        };
        foreach (var tag in tags)
            columns.Add(new ExcelWorkbookColumn(tag, r => rows[r][tag], 20));
        columns.Add(new ExcelWorkbookColumn("FilePath", r => rows[r].FilePath, 60));

        ExcelWorkbookExporter.Export(path, columns, rows.Count, SheetName);
    }

    /// <summary>
    /// Every row holds every header, an empty cell reading as "", so a cleared cell is told apart
    /// from a column the sheet does not have. Rows with no value at all are left out.
    /// </summary>
    public static List<Dictionary<string, string>> Import(string path)
    {
        var result = new List<Dictionary<string, string>>();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var document = SpreadsheetDocument.Open(stream, false);
        var workbookPart = document.WorkbookPart ?? throw new InvalidDataException("The workbook has no sheets.");
        var sheet = workbookPart.Workbook?.Sheets?.Elements<Sheet>().FirstOrDefault()
            ?? throw new InvalidDataException("The workbook has no sheets.");
        var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
        var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>()
            .Select(item => item.InnerText).ToList() ?? new List<string>();

        var data = worksheetPart.Worksheet.GetFirstChild<SheetData>();
        if (data is null)
            return result;

        Dictionary<int, string>? headers = null;
        foreach (var row in data.Elements<Row>())
        {
            var values = new Dictionary<int, string>();
            foreach (var cell in row.Elements<Cell>())
                values[ColumnIndex(cell.CellReference?.Value)] = CellText(cell, sharedStrings);

            if (headers is null)
            {
                headers = values.Where(v => !string.IsNullOrWhiteSpace(v.Value))
                    .ToDictionary(v => v.Key, v => v.Value.Trim());
                continue;
            }

            if (values.Values.All(string.IsNullOrWhiteSpace))
                continue;

            var item = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in headers)
                item[header.Value] = values.TryGetValue(header.Key, out var value) ? value : "";
            result.Add(item);
        }

        return result;
    }

    private static string CellText(Cell cell, IReadOnlyList<string> sharedStrings)
    {
        if (cell.DataType?.Value == CellValues.InlineString)
            return cell.InlineString?.InnerText ?? "";
        var raw = cell.CellValue?.Text ?? "";
        if (cell.DataType?.Value == CellValues.SharedString)
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < sharedStrings.Count
                ? sharedStrings[index]
                : "";
        if (cell.DataType?.Value == CellValues.Boolean)
            return raw == "1" ? "TRUE" : "FALSE";
        return raw;
    }

    /// <summary>"C7" gives 2; a cell without a reference counts as column A.</summary>
    private static int ColumnIndex(string? reference)
    {
        var index = 0;
        foreach (var ch in reference ?? "")
        {
            if (!char.IsLetter(ch)) break;
            index = index * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return Math.Max(index - 1, 0);
    }
}
