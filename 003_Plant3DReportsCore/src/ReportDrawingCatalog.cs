/*
 * Lists the P&ID and 3D piping drawings of the open Plant project for selection. Each entry has a
 * full path and a label prefixed "P&ID: " or "3D: ". Project parts that are missing and drawings
 * without a usable path are skipped, each file appears once, and the list is sorted by label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DReports.Core;

public sealed class ReportDrawing
{
    public string FilePath { get; init; } = "";
    public string DisplayName { get; init; } = "";
}

public static class ReportDrawingCatalog
{
    public static List<ReportDrawing> Load()
    {
        var project = PlantApplication.CurrentProject ?? throw new InvalidOperationException("Open a Plant project first.");
        var result = new List<ReportDrawing>();
        foreach (var part in new[] { "PnId", "Piping" })
        {
            if (project.ProjectParts?[part] is not { } projectPart) continue;
            foreach (var drawing in projectPart.GetPnPDrawingFiles())
            {
                var relative = drawing.RelativeFileName ?? "";
                var path = drawing.ResolvedFilePath ?? drawing.AbsoluteFileName ?? "";
                // A relative name replaces the resolved path only when it lands inside the project
                // folder. The separator appended to the root stops a sibling such as "<project>X"
                // from matching, and a name that climbs out with ".." keeps the resolved path.
                if (!string.IsNullOrWhiteSpace(relative) && !Path.IsPathRooted(relative))
                {
                    var candidate = Path.GetFullPath(Path.Combine(project.ProjectFolderPath, relative));
                    var root = Path.GetFullPath(project.ProjectFolderPath).TrimEnd(Path.DirectorySeparatorChar);
                    if (candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) path = candidate;
                }
                if (string.IsNullOrWhiteSpace(path)) continue;
                path = Path.GetFullPath(path);
                // Duplicates are found ignoring case. P&ID drawings are read first, so a file
                // listed in both parts keeps its P&ID label.
                if (!result.Any(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new ReportDrawing { FilePath = path, DisplayName =
                        (part == "PnId" ? "P&ID: " : "3D: ") + (string.IsNullOrWhiteSpace(relative) ? Path.GetFileName(path) : relative) });
            }
        }
        return result.OrderBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
