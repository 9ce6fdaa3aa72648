using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

/// <summary>
/// Lock Weld Numbers for pipeline-group rows: each group is locked through one of its members in
/// the first writable affected drawing that holds one, with the Weld Manager's batch lock.
/// </summary>
internal static class PipelineWeldNumberAction
{
    public static PipelineWeldLockActionResult Lock(
        IReadOnlyList<DataManagerRow> rows,
        Action<PipelineWeldLockProgress>? progress = null)
    {
        var details = new List<string>();
        var succeeded = 0;
        var completed = 0;
        foreach (var row in rows)
        {
            progress?.Invoke(new PipelineWeldLockProgress(completed, rows.Count, row.DisplayTag, "Locking weld numbers"));
            try
            {
                var memberId = OpenMemberInAffectedDrawing(row);
                if (memberId.IsNull)
                {
                    details.Add($"{row.DisplayTag}: no writable drawing with a member pipe or line segment was found.");
                }
                else
                {
                    var result = WeldManager.Core.WeldNumberLocker
                        .LockCurrentDrawingPropertiesBatch(new[] { memberId })
                        .FirstOrDefault();
                    if (result?.Success == true)
                        succeeded++;
                    details.Add($"{row.DisplayTag}: {result?.Message ?? "No result."}");
                }
            }
            catch (Exception ex)
            {
                details.Add($"{row.DisplayTag}: {ex.Message}");
            }

            completed++;
            progress?.Invoke(new PipelineWeldLockProgress(completed, rows.Count, row.DisplayTag, "Locking weld numbers"));
        }

        return new PipelineWeldLockActionResult(rows.Count, succeeded, details);
    }

    /// <summary>
    /// Makes the first writable affected drawing that holds a member of the group active and
    /// returns that member; a null id when none does.
    /// </summary>
    private static ObjectId OpenMemberInAffectedDrawing(DataManagerRow row)
    {
        var paths = row.AffectedDrawings.Select(drawing => drawing.Path)
            .Append(row.DrawingPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (DataManagerWriter.IsDrawingReadOnly(path)) continue;
            var document = DrawingNavigationService.EnsureOpen(path);
            if (document == null) continue;
            var memberId = DrawingNavigationService.FindPipelineGroupGatewayObjectId(row, document);
            if (memberId.IsNull) continue;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
            return memberId;
        }

        return ObjectId.Null;
    }
}
