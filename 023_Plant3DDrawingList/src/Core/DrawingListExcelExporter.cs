using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DDrawingList.Config;
using Plant3DToolkit.Export;

namespace Plant3DDrawingList.Core;

/// <summary>
/// Writes the scanned drawing list to an .xlsx workbook: one column per profile column, in the
/// profile's order, and one row per drawing whose Include box is ticked.
/// </summary>
public static class DrawingListExcelExporter
{
    public static void Export(string path, DrawingListProfile profile, IEnumerable<DrawingListRow> rows)
    {
        List<DrawingListRow> included = rows.Where(row => row.Include).ToList();
        ExcelWorkbookColumn[] columns = profile.Columns.Select(column =>
        {
            string header = column.Header;
            // Wide enough for the heading and the longest value, within 10 to 60 characters.
            int longest = included.Select(row => row[header].Length).DefaultIfEmpty(0).Max();
            double width = Math.Min(60, Math.Max(10, Math.Max(longest, header.Length) + 2));
            return new ExcelWorkbookColumn(header, r => included[r][header], width);
        }).ToArray();
        ExcelWorkbookExporter.Export(path, columns, included.Count, "Drawing List");
    }
}
