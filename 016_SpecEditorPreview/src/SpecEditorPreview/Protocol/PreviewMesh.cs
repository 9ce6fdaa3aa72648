/*
 * One named mesh with a role, flat Positions doubles and Triangles indices.
 */
namespace SpecEditorPreview.Protocol;

public sealed record PreviewMesh(
    string Name,
    string Role,
    double[] Positions,
    int[] Triangles);
