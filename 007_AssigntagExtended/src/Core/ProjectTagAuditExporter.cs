using System.Collections.Generic;
using System.Linq;
using AssigntagExtended.Models;
using Plant3DToolkit.Export;

namespace AssigntagExtended.Core;

/// <summary>Writes the project tag audit's drawing rows to an .xlsx workbook.</summary>
internal static class ProjectTagAuditExporter
{
    public static void ExportXlsx(string path, IEnumerable<ProjectTagAuditDrawing> drawings)
    {
        // The rows are copied first: the column readers index into the list while the file is written.
        List<ProjectTagAuditDrawing> rows = drawings.ToList();
        ExcelWorkbookColumn[] columns =
        {
            new("Drawing", r => rows[r].DrawingName, 32),
            new("Path", r => rows[r].DrawingPath, 60),
            new("Total", r => rows[r].TotalCount, 10),
            new("OK", r => rows[r].OkCount, 10),
            new("Errors", r => rows[r].ErrorCount, 10),
            new("Sources", r => rows[r].Sources, 40),
            new("Problems", r => rows[r].Summary, 48),
        };
        ExcelWorkbookExporter.Export(path, columns, rows.Count, "Project Tag Audit");
    }
}
