/*
 * Decides whether the assign-next action applies to audit rows. A row qualifies when its audit
 * source key is one of three categories. If the key is blank, the key resolved from its source
 * class name is checked instead.
 */
using AssigntagExtended.Models;

namespace AssigntagExtended.Core;

internal static class TagAuditActionPolicy
{
    private static readonly HashSet<string> AssignNextCategories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "category:InlineAssets",
            "category:Instruments",
            "category:Equipment"
        };

    public static bool CanAssignNext(TagAuditItem item)
    {
        string source = item.AuditSourceKey;
        if (string.IsNullOrWhiteSpace(source))
        {
            source = AuditSourceCategoryService.Resolve(item.SourceClassName).Key;
        }

        return AssignNextCategories.Contains(source);
    }

    public static bool CanAssignNext(IReadOnlyCollection<TagAuditItem> items)
    {
        // An empty selection yields false even though All would be true.
        return items.Count > 0 && items.All(CanAssignNext);
    }
}
