/*
 * Maps drawing-list column keys onto the revision fields of the revision configuration, preferring
 * a field ID and falling back to a unique label. It then rewrites each revision column's key to
 * the canonical ID.
 */
using Plant3DRevisionManager.Core;

namespace Plant3DDrawingList.Config;

public static class DrawingListRevisionFields
{
    public static RevisionFieldDefinition? Resolve(string key, IReadOnlyList<RevisionFieldDefinition> fields)
    {
        key = key.Trim();
        // ID is the canonical value. Accept an exact manager label when it is unambiguous too.
        return fields.FirstOrDefault(f => string.Equals(f.Id, key, StringComparison.OrdinalIgnoreCase))
            ?? (fields.Where(f => string.Equals(f.Label, key, StringComparison.OrdinalIgnoreCase)).Take(2).ToList() is { Count: 1 } matches ? matches[0] : null);
    }

    /// <summary>
    /// Changes the profile in place and throws on the first revision column that cannot be
    /// resolved; with no revision columns, a null config is accepted.
    /// </summary>
    public static void ResolveColumns(DrawingListProfile profile, RevisionProjectConfig? config)
    {
        foreach (var column in profile.Columns.Where(c => c.Source == DrawingListSource.LatestRevisionField))
        {
            if (config == null) throw new InvalidDataException("Revision fields could not be loaded. Open a drawing and check the Revision Manager configuration.");
            var resolved = Resolve(column.SourceKey, config.Fields);
            if (resolved == null) throw new InvalidDataException($"Column '{column.Header}': revision field '{column.SourceKey}' is unknown or ambiguous. Select a field by name in Drawing List Configurator.");
            column.SourceKey = resolved.Id;
        }
    }
}
