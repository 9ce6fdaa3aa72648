namespace Plant3DInteractiveExport.Core;

/// <summary>
/// A link from an OPC marker on a source page to its counterpart on a destination page.
/// </summary>
public sealed record ProjectOpcLink(
    string SourcePageKey,
    Bounds2 SourceBounds,
    string DestinationPageKey,
    Point2 DestinationPoint,
    Bounds2 DestinationBounds);
