/*
 * Converts each spec column into the toolkit's workbook column, wrapping its value getter, and
 * passes them with the row count to the workbook exporter under the sheet name "Spec Browser".
 */
using Plant3DToolkit.Export;

namespace Plant3DSpecSearch.Core;

internal static class SpecSearchExcelExport
{
    public static void Export(
        string path,
        IReadOnlyList<SpecExcelColumn> columns,
        int rowCount)
    {
        ExcelWorkbookExporter.Export(
            path,
            columns.Select(c => new ExcelWorkbookColumn(
                c.Header,
                r => c.ValueGetter(r),
                c.Width,
                c.Hidden)).ToArray(),
            rowCount,
            "Spec Browser");
    }
}
