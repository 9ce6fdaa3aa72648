/*
 * Named port with position and direction arrays and optional end type and nominal size.
 */
namespace SpecEditorPreview.Protocol;

public sealed record PreviewPort(
        string Name,
        double[] Position,
        double[] Direction,
        string? EndType = null,
        double? NominalDiameter = null,
        string? NominalUnit = null)
{
    /// <summary>
    /// Starts empty rather than null, so entries can be added directly.
    /// </summary>
    public Dictionary<string, string> Properties { get; init; } = new();
}
