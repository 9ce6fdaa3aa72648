/*
 * Collects the exported objects and issues for one scene and prepares them for viewing.
 * ValidateAndCenter checks counts, meshes, colors and opacities, and records the bounding box. It
 * then shifts every position so the box center lies at zero and adds that shift to Origin. Finally
 * it fills each object's corner normals through MeshShading. Because it rewrites positions, it
 * must run after Objects is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plant3DInteractiveExport.ThreeD;

public sealed class ExportScene
{
    public const int MaxObjects = 50000;
    public const int LargeModelWarningTriangles = 1000000;

    public string Title { get; set; } = "3D model";
    public string Units { get; set; } = "Undefined";
    public double[] Origin { get; set; } = new double[3]; // translated model coordinates
    public bool UseSourceColors { get; set; }
    public ExportColorLegend? ColorRules { get; set; }
    public List<ExportObject> Objects { get; set; } = new();
    public List<string> Issues { get; set; } = new();
    /// <summary>
    /// Rebuilt from Issues on every read.
    /// </summary>
    public System.Collections.Generic.List<string> IssueSummary => ExportIssueSummary.Create(Issues);

    public void ValidateAndCenter()
    {
        ValidateAndCenter(null);
    }

    public void ValidateAndCenter(Action<string, double?>? progress)
    {
        if (Objects.Count == 0) throw new InvalidDataException("No supported 3D geometry was found. See the export diagnostics.");
        if (Objects.Count > MaxObjects) throw new InvalidDataException("The export exceeds the 50,000 object limit. Export a smaller selection.");
        var min = new[] { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
        var max = new[] { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        foreach (var obj in Objects)
        {
            progress?.Invoke("Validating geometry…", null);
            // At least three vertices (nine coordinates), whole xyz triples and whole index
            // triples.
            if (obj.Positions.Count < 9 || obj.Positions.Count % 3 != 0 || obj.Triangles.Count == 0 || obj.Triangles.Count % 3 != 0)
                throw new InvalidDataException("Invalid mesh for object " + obj.Handle + ".");
            if (obj.Color.Length != 3 || obj.Color.Any(c => !Finite(c) || c < 0 || c > 1)) throw new InvalidDataException("Invalid object color.");
            if (obj.RuleColor != null && (obj.RuleColor.Length != 3 || obj.RuleColor.Any(c => !Finite(c) || c < 0 || c > 1)))
                throw new InvalidDataException("Invalid rule color.");
            if (!Finite(obj.Opacity) || obj.Opacity < 0 || obj.Opacity > 1) throw new InvalidDataException("Invalid material opacity.");
            if (!Finite(obj.RuleOpacity) || obj.RuleOpacity < 0 || obj.RuleOpacity > 1) throw new InvalidDataException("Invalid rule opacity.");
            // Indices are vertex numbers, so 12 coordinates allow indices 0 through 3.
            if (obj.Triangles.Any(i => i < 0 || i >= obj.Positions.Count / 3)) throw new InvalidDataException("Invalid triangle index for object " + obj.Handle + ".");
            for (int i = 0; i < obj.Positions.Count; i++)
            {
                // Reports every 65536 coordinates with no percentage, so very large meshes still
                // show activity.
                if (i % 65536 == 0) progress?.Invoke("Validating geometry…", null);
                double c = obj.Positions[i];
                if (!Finite(c)) throw new InvalidDataException("Non-finite geometry for object " + obj.Handle + ".");
                // i % 3 selects the axis: 0 for x, 1 for y, 2 for z.
                min[i % 3] = Math.Min(min[i % 3], c); max[i % 3] = Math.Max(max[i % 3], c);
            }
        }
        // Halving before adding keeps the midpoint finite even when min + max itself would
        // overflow. Example: x from -10 to 30 gives delta 10, and the centered x then spans -20 to
        // 20.
        var delta = Enumerable.Range(0, 3).Select(i => min[i] / 2 + max[i] / 2).ToArray();
        for (int i = 0; i < 3; i++)
        {
            // A span such as -1e308 to 1e308 overflows to infinity and is rejected along with any
            // span above 1e15.
            if (!Finite(max[i] - min[i]) || max[i] - min[i] > 1e15)
                throw new InvalidDataException("The model coordinate range is too large for a 3D viewer.");
        }
        foreach (var obj in Objects)
        {
            for (int i = 0; i < obj.Positions.Count; i++)
            {
                if (i % 65536 == 0) progress?.Invoke("Centering geometry…", null);
                obj.Positions[i] -= delta[i % 3];
            }
        }
        // Preserve the source reference point: original coordinate = translated coordinate + Origin.
        for (int i = 0; i < 3; i++) Origin[i] += delta[i];
        // Corner normals are calculated from the centered positions and do not change them.
        long total = Objects.Sum(o => (long)o.Triangles.Count);
        long completedTriangles = 0;
        // Passed to MeshShading as its checkpoint, so long meshes report often. The percentage
        // only advances between objects, because completedTriangles is updated after each object
        // finishes.
        void Shading()
        {
            progress?.Invoke("Preparing surface shading…", 100.0 * completedTriangles / total);
        }
        foreach (var obj in Objects)
        {
            Shading();
            obj.CornerNormals = MeshShading.CalculateCornerNormals(obj, Shading);
            completedTriangles += obj.Triangles.Count;
        }
    }
    private static bool Finite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
