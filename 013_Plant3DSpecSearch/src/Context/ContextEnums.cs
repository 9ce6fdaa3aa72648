namespace Plant3DSpecSearch.Context;

/// <summary>
/// The P&amp;ID components the context search looks for on a line.
/// </summary>
public enum ContextComponentCategory
{
    Valve,
    Instrument
}

/// <summary>
/// Whether a P&amp;ID component already has its 3D counterpart.
/// </summary>
public enum ContextPlacementStatus
{
    Unresolved,
    Placed,
    Ambiguous,
    NotFound
}
