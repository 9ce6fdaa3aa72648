namespace Plant3DUtilities.Core;

/// <summary>
/// Identifies one drawing and block whose definition is copied into
/// selected target drawings.
/// </summary>
public sealed record BlockRedefinitionSource(
    string DrawingPath,
    string BlockName);
