/*
 * Writes a two-row, three-column workbook with ExcelWorkbookExporter and reads it back with the
 * Open XML SDK to check the sheet name, header row, cell values, widths and the hidden column.
 * Each column pairs a header with a function from row index to value and a width, so values come
 * from Rows through the index the exporter passes in. Each test instance makes a temp folder and
 * removes it in Dispose. The second test shows that an export failing partway leaves the earlier
 * file byte for byte and no extra file.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DToolkit.Export;
using Xunit;

namespace Program.Tests.Shared;

public class ExcelWorkbookExporterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "gv-xlsx-" + Guid.NewGuid().ToString("N"));

    public ExcelWorkbookExporterTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    private static readonly (string Tag, double Size, string? Note)[] Rows =
    {
        ("P-101", 150, "main line"),
        ("P-102", 80.5, null),
    };

    private static ExcelWorkbookColumn[] Columns() =>
    [
        new("Tag", r => Rows[r].Tag, 20),
        new("Size", r => Rows[r].Size, 10),
        new("Note", r => Rows[r].Note!, 30, Hidden: true),
    ];

    [Fact]
    public void An_exported_workbook_reads_back_with_its_header_and_rows()
    {
        var path = Path.Combine(_folder, "bom.xlsx");
        ExcelWorkbookExporter.Export(path, Columns(), Rows.Length, "Bill of material");

        using var document = SpreadsheetDocument.Open(path, false);
        // An empty list of validation errors means the package passes the SDK's schema checks.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document).Select(e => e.Description));
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single();
        Assert.Equal("Bill of material", sheet.Name!.Value);
        var worksheet = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet;
        // Each row becomes a map from column letters to cell text, taking the leading letters of
        // the cell reference, so B2 becomes B.
        var rows = worksheet.GetFirstChild<SheetData>()!.Elements<Row>()
            .Select(row => row.Elements<Cell>().ToDictionary(c => new string(c.CellReference!.Value!.TakeWhile(char.IsLetter).ToArray()), Text))
            .ToList();

        // One header row plus two data rows.
        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "Tag", "Size", "Note" }, new[] { rows[0]["A"], rows[0]["B"], rows[0]["C"] });
        Assert.Equal("P-101", rows[1]["A"]);
        // Numbers are parsed with the invariant culture because cell values store '.' as the
        // decimal separator.
        Assert.Equal(150, double.Parse(rows[1]["B"], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("main line", rows[1]["C"]);
        Assert.Equal(80.5, double.Parse(rows[2]["B"], System.Globalization.CultureInfo.InvariantCulture));
        // An empty value leaves its cell out rather than writing an empty string.
        Assert.False(rows[2].ContainsKey("C"));
        var columns = worksheet.GetFirstChild<Columns>()!.Elements<Column>().ToList();
        // Index 2 is the Note column, the one marked Hidden.
        Assert.True(columns[2].Hidden?.Value);
        Assert.Equal(20, columns[0].Width!.Value);
    }

    [Fact]
    public void A_failing_export_leaves_the_earlier_workbook_and_no_temporary_file()
    {
        var path = Path.Combine(_folder, "specs.xlsx");
        ExcelWorkbookExporter.Export(path, Columns(), Rows.Length, "Spec Browser");
        var before = File.ReadAllBytes(path);

        // The value function throws as soon as the exporter asks for any row's value.
        ExcelWorkbookColumn[] failing = [new("Tag", r => throw new InvalidOperationException("row " + r), 10)];
        Assert.Throws<InvalidOperationException>(() => ExcelWorkbookExporter.Export(path, failing, 1, "Spec Browser"));

        Assert.Equal(before, File.ReadAllBytes(path));
        // The folder still holds only the earlier workbook.
        Assert.Equal(new[] { path }, Directory.GetFiles(_folder));
    }

    /// <summary>
    /// Inline strings keep their text in InlineString; other cells carry it in CellValue.
    /// </summary>
    private static string Text(Cell cell) => cell.DataType?.Value == CellValues.InlineString
        ? cell.InlineString!.InnerText
        : cell.CellValue!.Text;
}
