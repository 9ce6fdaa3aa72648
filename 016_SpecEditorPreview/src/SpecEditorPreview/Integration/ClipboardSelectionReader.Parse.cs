using System.IO;
using System.Text.Json;

namespace SpecEditorPreview.Integration;

public sealed partial class ClipboardSelectionReader
{
    /// <summary>
    /// Field names of the copied part's JSON object. The editor has written the family field with a
    /// misspelled name too; that alias is read only where the caller allows it.
    /// </summary>
    private const string CatalogPathField = "CatalogPath";
    private const string FamilyIdField = "PartFamilyId";
    private const string FamilyIdTypoAlias = "PartFamiliyId";
    private const string SizeIdField = "PartSizeId";
    private const string PartTypeField = "PartType";
    private const string DescriptionField = "Description";

    /// <summary>
    /// Reads one copied catalog family or size. The root must be a single JSON object without
    /// repeated property names, naming a saved .pcat file by its full path, a nonempty family GUID
    /// and the component class. A size row also carries its nonempty size GUID; a family row has
    /// none, which fails when an exact size is required.
    /// </summary>
    private static CopiedPartReadResult ParseCore(string json, bool requireExactSize, bool allowTypoAlias)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Failure("The copied Autodesk component is not one catalog row. " + Instructions);
            if (HasDuplicateProperties(root))
                return Failure("The copied Autodesk component repeats a field; it is ambiguous and was not used.");
            string path = String(root, CatalogPathField).Trim();
            if (path.Length == 0 || !Path.IsPathRooted(path) ||
                !string.Equals(Path.GetExtension(path), ".pcat", StringComparison.OrdinalIgnoreCase))
                return Failure("The copied component does not name a saved .pcat catalog file. " + Instructions);
            string family = String(root, FamilyIdField);
            string alias = String(root, FamilyIdTypoAlias);
            // The alias only stands in for a missing family field; both present must agree.
            if (root.TryGetProperty(FamilyIdTypoAlias, out _))
            {
                if (!allowTypoAlias)
                    return Failure("The copied component uses an unsupported family field. Copy the family or size row again from the Catalog Browser.");
                if (family.Length == 0) family = alias;
                else if (!string.Equals(family, alias, StringComparison.OrdinalIgnoreCase))
                    return Failure("The copied component names two different families.");
            }
            if (!Guid.TryParse(family, out var familyId) || familyId == Guid.Empty)
                return Failure("The copied component has no saved family GUID. " + Instructions);
            string size = String(root, SizeIdField);
            var sizeId = Guid.Empty;
            if (size.Length > 0 && (!Guid.TryParse(size, out sizeId) || sizeId == Guid.Empty))
                return Failure("The copied component's size GUID is invalid. " + Instructions);
            if (requireExactSize && sizeId == Guid.Empty)
                return Failure("A catalog family was copied, not one exact size row. " + Instructions);
            string partType = String(root, PartTypeField).Trim();
            if (partType.Length == 0)
                return Failure("The copied component does not name its component class. " + Instructions);
            var selection = new CopiedPartSelection(path, sizeId, familyId, partType,
                String(root, DescriptionField).Trim(), sizeId == Guid.Empty ? "Family" : "Size");
            return new CopiedPartReadResult(true,
                sizeId == Guid.Empty ? "Copied catalog family identified." : "Copied catalog size identified.",
                selection);
        }
        catch (JsonException)
        {
            return Failure("The copied Autodesk component is not in the expected JSON format. " + Instructions);
        }
    }
}
