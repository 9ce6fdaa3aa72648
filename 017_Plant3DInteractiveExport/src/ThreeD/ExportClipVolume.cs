using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plant3DInteractiveExport.ThreeD;

/// <summary>
/// The Clipper's world-coordinate box for a 3D export. Exact clipping trims each mesh to the box
/// (cut surfaces stay open); otherwise a mesh that reaches into the box is kept whole.
/// </summary>
public sealed class ExportClipVolume
{
    public double[] Min { get; set; } = new double[3];
    public double[] Max { get; set; } = new double[3];
    public bool Exact { get; set; }

    /// <summary>Throws when the box is not three finite values per corner with Max above Min on every axis.</summary>
    public void Validate()
    {
        if (Min == null || Max == null || Min.Length != 3 || Max.Length != 3
            || Min.Concat(Max).Any(v => double.IsNaN(v) || double.IsInfinity(v))
            || Enumerable.Range(0, 3).Any(axis => !(Max[axis] > Min[axis])))
            throw new InvalidDataException("The Clipper box is invalid; recreate it before exporting.");
    }

    /// <summary>
    /// Limits one mesh to the box. Returns false when no part of the mesh lies in the box; the
    /// mesh is then left as it was. With Exact, the triangles are cut at the box faces.
    /// </summary>
    public bool Apply(ExportObject mesh, Action<string, double?> progress = null)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        var positions = new List<double>();
        var triangles = new List<int>();
        var kept = new Dictionary<int, int>();
        bool any = false;
        for (int t = 0; t + 2 < mesh.Triangles.Count; t += 3)
        {
            if (t % 65536 == 0) progress?.Invoke("Clipping geometry to the Clipper box…", null);
            var polygon = new List<double[]>(3);
            for (int c = 0; c < 3; c++) polygon.Add(Point(mesh, mesh.Triangles[t + c]));
            bool inside = polygon.All(Inside);
            var clipped = inside ? polygon : Clip(polygon);
            if (clipped.Count < 3) continue;
            any = true;
            if (!Exact) return true;
            if (inside)
            {
                // Uncut triangles keep sharing their original vertices.
                for (int c = 0; c < 3; c++)
                {
                    int source = mesh.Triangles[t + c];
                    if (!kept.TryGetValue(source, out int index)) { index = Add(positions, polygon[c]); kept.Add(source, index); }
                    triangles.Add(index);
                }
                continue;
            }
            // A clipped triangle is a convex polygon, so a fan from its first corner keeps the winding.
            var corners = clipped.Select(point => Add(positions, point)).ToArray();
            for (int i = 1; i + 1 < corners.Length; i++) { triangles.Add(corners[0]); triangles.Add(corners[i]); triangles.Add(corners[i + 1]); }
        }
        if (!any) return false;
        mesh.Positions = positions;
        mesh.Triangles = triangles;
        mesh.CornerNormals = Array.Empty<double>();
        return true;
    }

    private static double[] Point(ExportObject mesh, int index)
        => new[] { mesh.Positions[index * 3], mesh.Positions[index * 3 + 1], mesh.Positions[index * 3 + 2] };

    private static int Add(List<double> positions, double[] point)
    {
        positions.AddRange(point);
        return positions.Count / 3 - 1;
    }

    private bool Inside(double[] point)
        => Enumerable.Range(0, 3).All(axis => point[axis] >= Min[axis] && point[axis] <= Max[axis]);

    /// <summary>Sutherland-Hodgman clipping of a polygon against the six faces of the box.</summary>
    private List<double[]> Clip(List<double[]> polygon)
    {
        for (int axis = 0; axis < 3 && polygon.Count > 0; axis++)
        {
            polygon = ClipPlane(polygon, axis, Min[axis], true);
            polygon = ClipPlane(polygon, axis, Max[axis], false);
        }
        // A polygon that only touches the box on a face or edge has no area inside it.
        return polygon.Count >= 3 && Area(polygon) > 0 ? polygon : new List<double[]>();
    }

    private static List<double[]> ClipPlane(List<double[]> polygon, int axis, double limit, bool keepAbove)
    {
        var output = new List<double[]>();
        if (polygon.Count == 0) return output;
        bool In(double[] p) => keepAbove ? p[axis] >= limit : p[axis] <= limit;
        var previous = polygon[polygon.Count - 1];
        foreach (var current in polygon)
        {
            if (In(current) != In(previous))
            {
                double fraction = (limit - previous[axis]) / (current[axis] - previous[axis]);
                var cut = new double[3];
                for (int i = 0; i < 3; i++) cut[i] = previous[i] + fraction * (current[i] - previous[i]);
                cut[axis] = limit;
                output.Add(cut);
            }
            if (In(current)) output.Add(current);
            previous = current;
        }
        return output;
    }

    private static double Area(List<double[]> polygon)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 1; i + 1 < polygon.Count; i++)
        {
            double[] a = polygon[0], b = polygon[i], c = polygon[i + 1];
            double ux = b[0] - a[0], uy = b[1] - a[1], uz = b[2] - a[2], vx = c[0] - a[0], vy = c[1] - a[1], vz = c[2] - a[2];
            x += uy * vz - uz * vy; y += uz * vx - ux * vz; z += ux * vy - uy * vx;
        }
        return Math.Sqrt(x * x + y * y + z * z) / 2;
    }
}
