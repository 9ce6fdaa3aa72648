/*
 * Plain data holders for a color legend: a named property and its source, plus one item per key
 * with a label, an optional color, an opacity defaulting to 1.0, and a count.
 */
namespace Plant3DInteractiveExport.ThreeD;

public sealed class ExportColorLegend
{
    public string Name { get; set; } = "";
    public string PropertyName { get; set; } = "";
    public string PropertySource { get; set; } = "";
    public System.Collections.Generic.List<ExportColorLegendItem> Items { get; set; } = new();
}

public sealed class ExportColorLegendItem
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public double[]? Color { get; set; }
    public double Opacity { get; set; } = 1.0;
    public int Count { get; set; }
}
