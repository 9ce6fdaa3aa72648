/*
 * Records describing a copied catalog part selection and the outcome of reading it.
 */
namespace SpecEditorPreview.Integration;

public sealed record CopiedPartSelection(string CatalogPath,Guid PartSizeId,Guid FamilyId,string PartType,string Description,string SourceKind);

public sealed record CopiedPartReadResult(bool Success,string Message,CopiedPartSelection Selection);
