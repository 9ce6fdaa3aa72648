namespace Plant3DDrawingRegister.Core;

/// <summary>
/// The project drawing types Create Drawing can number; each maps to one project part (see
/// DrawingKindExtensions.ProjectPartKey).
/// </summary>
public enum DrawingKind
{
    PnId,
    Ortho,
    Plant3D
}
