/*
 * Shape of the JSON request line sent to the renderer; the positional members are always present,
 * and the init-only members are null or false unless set.
 */
using System;
using System.Collections.Generic;

namespace SpecEditorPreview.Protocol;

public sealed record NativePreviewRequest(
    Guid RequestId,
    string CatalogPath,
    string PartSizeId,
    bool IncludeOperator,
    Dictionary<string, string> ParameterOverrides)
{
    /// <summary>
    /// When non-blank, the client requires the successful result's FamilyId to parse to the same
    /// GUID.
    /// </summary>
    public string FamilyId { get; init; }

    public string PartType { get; init; }

    public bool FromEditorBlockName { get; init; }

    public string SelectedFamilyDescription { get; init; }

    public string SelectedSizeDescription { get; init; }

    public string SelectedSize { get; init; }

    public string SelectedNominalUnit { get; init; }

    public Dictionary<string, string> SelectedProperties { get; init; }

    public string ExpectedSourceFingerprint { get; init; }

    /// <summary>
    /// When true, a successful result must also carry a non-blank PartType.
    /// </summary>
    public bool MatchAcrossCatalogFamilies { get; init; }
}
