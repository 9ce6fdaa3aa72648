// WeldPortProximity.cs
using Autodesk.ProcessPower.DataObjects;

namespace WeldManager.Core;

/// <summary>Finds coincident points without testing every pair in large selections.</summary>
internal static class WeldPortProximity
{
    /// <summary>
    /// Yields each coincident pair once as (earlier index, later index), because a point is only
    /// compared with points already bucketed.
    /// </summary>
    internal static IEnumerable<(int First, int Second)> Pairs(
        IReadOnlyList<(double X, double Y, double Z)> points, double tolerance)
    {
        // Bucket candidates by a grid cell equal to the tolerance. Comparing a
        // point with its own cell and all 26 neighbours preserves the exact
        // distance test while avoiding an O(n²) scan of every selected point.
        var cells = new Dictionary<(long X, long Y, long Z), List<int>>();
        for (int index = 0; index < points.Count; index++)
        {
            var point = points[index];
            // With tolerance 0.5, a point at X = 1.2 falls in cell 2 and one at X = -0.1 in cell
            // -1; Floor keeps negative coordinates in the right cell. The tolerance must be
            // positive.
            var cell = ((long)Math.Floor(point.X / tolerance), (long)Math.Floor(point.Y / tolerance), (long)Math.Floor(point.Z / tolerance));
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
                if (cells.TryGetValue((cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz), out var previous))
                    foreach (int first in previous)
                    {
                        var other = points[first];
                        double x = point.X - other.X, y = point.Y - other.Y, z = point.Z - other.Z;
                        // The test is inclusive, so points exactly one tolerance apart still pair;
                        // two points within tolerance are at most one cell apart on each axis, so
                        // the neighbour scan misses none.
                        if (Math.Sqrt(x * x + y * y + z * z) <= tolerance) yield return (first, index);
                    }
            // The point is added after its own scan so it is never paired with itself.
            if (!cells.TryGetValue(cell, out var current)) cells[cell] = current = [];
            current.Add(index);
        }
    }
}

/// <summary>
/// Identifies the drawing shown in a weld preview. Prefers a drawing number
/// from PnPDrawings over the DWG filename.
/// </summary>
internal sealed record WeldPreviewDrawing(string Number, string FileName)
{
    internal static WeldPreviewDrawing Resolve(Autodesk.AutoCAD.ApplicationServices.Document document,
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, PnPDatabase db)
    {
        string file = Path.GetFileName(document.Name);
        if (string.IsNullOrWhiteSpace(file)) file = "Active drawing";

        try
        {
            int drawingId = dlm.GetDrawingId(document.Database);
            var table = db.Tables["PnPDrawings"];
            if (drawingId > 0 && table is not null)
            {
                var rows = table.Select($"PnPID={drawingId}");
                // Only a single matching row is trusted; otherwise the filename is used.
                if (rows.Length == 1)
                    foreach (var column in table.AllColumns.Cast<PnPColumn>().Where(c => IsNumberColumn(c.Name))
                        .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        string number = Convert.ToString(rows[0][column.Name])?.Trim() ?? "";
                        if (number.Length > 0) return new(number, file);
                    }
            }
        }
        catch
        {
            // Preview must not block editing.
        }
        // Without a drawing number, the filename serves as both number and name.
        return new(file, file);
    }

    private static bool IsNumberColumn(string name)
    {
        // Spaces, underscores and other separators are removed so "Drawing Number" and
        // "DRAWING_NUMBER" both match.
        string key = new(name.Where(char.IsLetterOrDigit).ToArray());
        key = key.ToLowerInvariant();
        return key == "pnid" || key.EndsWith("drawingnumber", StringComparison.Ordinal)
            || key.EndsWith("dwgnumber", StringComparison.Ordinal)
            || key.EndsWith("sheetnumber", StringComparison.Ordinal);
    }
}
