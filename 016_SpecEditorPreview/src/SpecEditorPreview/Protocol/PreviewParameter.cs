/*
 * One parameter: name, text value, optional unit, source, editability and optional notice.
 */
namespace SpecEditorPreview.Protocol;

public sealed record PreviewParameter(
    string Name,
    string Value,
    string? Unit,
    string Source,
    bool Editable,
    string? Notice = null);
