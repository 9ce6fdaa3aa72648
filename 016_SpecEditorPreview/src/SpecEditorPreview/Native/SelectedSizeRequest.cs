/*
 * Builds a native preview request, under the copied anchor's catalog path, for the size selected
 * in the editor snapshot. The size is identified either by a saved block GUID taken from the Block
 * Name property or, when that key is absent, by the visible size parameters matched across catalog
 * families. If neither is usable, or the family and size descriptions are missing, it throws
 * InvalidOperationException with guidance for the user.
 */
using SpecEditorPreview.Integration;
using SpecEditorPreview.Protocol;

namespace SpecEditorPreview.Native;

internal static class SelectedSizeRequest
{
    internal static NativePreviewRequest Create(CopiedFamilyAnchor anchor,EditorSnapshot snapshot)
    {
        if(!snapshot.Success) throw new InvalidOperationException(snapshot.Message);
        string? family=snapshot.Properties.GetValueOrDefault("Long Description (Family)");
        string? size=snapshot.Properties.GetValueOrDefault("Long Description (Size)");
        if(string.IsNullOrWhiteSpace(family)||string.IsNullOrWhiteSpace(size)||string.IsNullOrWhiteSpace(snapshot.Size))
            throw new InvalidOperationException("The upper selection did not expose both family/size descriptions and one selected size. Keep these fields and Size Parameters visible, or copy one exact catalog size row.");
        // The presence of the Block Name key alone selects block mode, so an empty or non-GUID
        // value fails rather than falling back to the parameters.
        bool fromBlock=snapshot.Properties.TryGetValue("Block Name",out var blockName);
        var blockId=Guid.Empty;
        if(fromBlock&&(!Guid.TryParse(blockName,out blockId)||blockId==Guid.Empty))
            throw new InvalidOperationException("Block Name must identify a saved size. Save to Catalog or copy one exact saved size row.");
        if(!fromBlock&&snapshot.GeometryParameters.Count==0)
            throw new InvalidOperationException("Show the Size Parameters or saved Block Name, or copy the exact catalog size row.");
        // Parameter keys are compared ignoring case, so two parameters differing only by case
        // would make ToDictionary throw.
        return new NativePreviewRequest(Guid.NewGuid(),anchor.CatalogPath,fromBlock?blockId.ToString():"",true,new Dictionary<string,string>()){
            MatchAcrossCatalogFamilies=!fromBlock,
            FromEditorBlockName=fromBlock,
            SelectedFamilyDescription=family,
            SelectedSizeDescription=size,
            SelectedSize=snapshot.Size,
            SelectedProperties=fromBlock?null:snapshot.GeometryParameters.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase),
            SelectedNominalUnit=snapshot.Properties.GetValueOrDefault("Nominal Unit")};
    }
}
