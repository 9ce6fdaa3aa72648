/*
 * Positional record carrying the outcome of one preview request, matched by RequestId, with
 * meshes, ports and optional init-only metadata.
 */
namespace SpecEditorPreview.Protocol;

public sealed record NativePreviewResult(
    Guid RequestId,
    bool Success,
    string? Message,
    string? Units,
    PreviewMesh[] Meshes,
    PreviewPort[] Ports)
{
    public string? PartSizeId { get; init; }

    public string? SourceFingerprint { get; init; }

    public string? FamilyId { get; init; }

    public string? Description { get; init; }

    public string? GeometryName { get; init; }

    public bool FromBlockDrawing { get; init; }

    public string? PartType { get; init; }

    /// <summary>
    /// Defaults to an empty array, and AppliedParameterOverrides to an empty dictionary, so neither
    /// is null unless an initializer assigns null.
    /// </summary>
    public PreviewParameter[] Parameters { get; init; } = Array.Empty<PreviewParameter>();

    public bool ParameterPreviewSupported { get; init; }

    public bool IsParameterPreview { get; init; }

    public Dictionary<string, string> AppliedParameterOverrides { get; init; } = [];
}
