/*
 * Turns a chosen list of bill-of-material property names into spreadsheet columns and passes the
 * rows to the shared workbook exporter. Each cell value is read by reflection on the row property.
 */
using Plant3DToolkit.Export;

namespace Plant3DCableBasket.Bom;

internal static class TrayBomExcelExport
{
    internal static void Export(
        string path,
        IReadOnlyList<TrayBomRow> rows,
        IEnumerable<string>? properties = null)
    {
        var available = TrayBomBuilder.DefaultColumns.Concat(TrayBomBuilder.ExtraColumns)
            .ToDictionary(c => c.Property, StringComparer.Ordinal);
        var selected = (properties ?? TrayBomBuilder.DefaultColumns.Select(c => c.Property)).ToArray();
        // A null selection means the default columns. An empty list, a repeated name, or a name in
        // neither column list throws before any workbook is written.
        if (selected.Length == 0 || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length ||
            selected.Any(p => !available.ContainsKey(p)))
        { throw new InvalidDataException("Select distinct supported BOM columns for export."); }
        var columns = selected.Select(p =>
        {
            var property = typeof(TrayBomRow).GetProperty(p)!;
            // Description is 52 wide, other string properties 24, and every non-string property
            // 16.
            var width = p == nameof(TrayBomRow.Description) ? 52 :
                property.PropertyType == typeof(string) ? 24 : 16;
            return new ExcelWorkbookColumn(available[p].Header, r => property.GetValue(rows[r]), width);
        }).ToArray();
        ExcelWorkbookExporter.Export(path, columns, rows.Count, "Bill of material");
    }
}
