/*
 * Holds one exported object: flat xyz positions, index triples into them, base and rule colors
 * with opacities, and properties looked up case-insensitively. CornerNormals is filled by
 * ExportScene after centering.
 */
using System.Collections.Generic;

namespace Plant3DInteractiveExport.ThreeD;

public sealed class ExportObject
{
    public string Handle { get; set; } = "";
    public double Opacity { get; set; } = 1.0;
    public string Name { get; set; } = "";
    public string Layer { get; set; } = "0";
    public Dictionary<string, string> Properties { get; set; } =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// RGB components in 0..1; ExportScene rejects any other length or range.
    /// </summary>
    public double[] Color { get; set; } = new[] { .65, .72, .80 };
    public double[] RuleColor { get; set; } = null;
    public string RuleBucket { get; set; } = null;
    public double RuleOpacity { get; set; } = 1.0;
    public string OwnerHandle { get; set; } = null;
    public bool IsInsulation { get; set; } = false;
    public List<double> Positions { get; set; } = new();
    /// <summary>
    /// Each index names a vertex whose coordinates start at Positions[index * 3].
    /// </summary>
    public List<int> Triangles { get; set; } = new();
    // Combined unit normals, three doubles per triangle corner.
    public double[] CornerNormals { get; set; } = System.Array.Empty<double>();
}
