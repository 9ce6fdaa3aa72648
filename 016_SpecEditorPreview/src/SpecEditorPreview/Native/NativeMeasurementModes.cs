namespace SpecEditorPreview.Native;

/// <summary>
/// What a measurement pick snaps to: ports, vertices and feature edges first (Automatic), only the
/// hit face's plane (FacePlanes), only the hit surface point (Surface), or only port centres (Ports).
/// </summary>
internal enum NativeMeasurementSnapMode
{
    Automatic,
    FacePlanes,
    Surface,
    Ports
}

/// <summary>
/// Where a measurement pick came from.
/// </summary>
internal enum NativeMeasurementPickKind
{
    FaceProxy,
    Surface,
    PortCentre,
    PreciseVertex,
    ApproximateEdge,
    NativePort
}

/// <summary>
/// How the distance between two picks is dimensioned: the straight distance, its X, Y and Z
/// components, or the gap between two parallel face planes.
/// </summary>
internal enum NativeDimensionMode
{
    Direct,
    Components,
    FacePlanes
}
