/*
 * Immutable result of reading the editor: outcome, description, size and properties, plus
 * init-only geometry parameters and read timing.
 */
namespace SpecEditorPreview.Integration;

public sealed record EditorSnapshot(
    bool Success,
    string Message,
    string Description,
    string Size,
    IReadOnlyDictionary<string, string> Properties)
{
    public IReadOnlyDictionary<string, string> GeometryParameters { get; init; } =
        new Dictionary<string, string>();
    public double ReadMilliseconds { get; init; }
    public string ReadDetail { get; init; } = "";
}
