namespace Plant3DUtilities.Core;

/// <summary>Where a drawing stands in the export plan and, after the run, its outcome.</summary>
public enum PlainAutoCadExportItemStatus
{
    Ready,
    WillSkip,
    Blocked,
    Exported,
    Skipped,
    Failed,
    Cancelled
}

/// <summary>The DWG version the export is saved in (the -EXPORTTOAUTOCAD format keyword).</summary>
public enum AutoCadDwgFormat
{
    Dwg2007,
    Dwg2010,
    Dwg2013,
    Native2018Plus
}

/// <summary>How xrefs are bound into the export: as plain blocks (Insert) or with prefixed names (Bind).</summary>
public enum XrefBindType
{
    Insert,
    Bind
}

/// <summary>What happens when an export target already exists.</summary>
public enum ExistingExportPolicy
{
    Replace,
    Skip
}

/// <summary>A named set of drawings saved for a later export.</summary>
public sealed class ExportSelectionSet
{
    public string Name { get; set; } = "";

    public PlantDrawingCategory Category { get; set; } = PlantDrawingCategory.Plant3D;

    public List<string> DrawingPaths { get; set; } = new();

    public DateTimeOffset SavedAt { get; set; }
}
