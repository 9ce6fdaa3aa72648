// WeldPipelineRelationships.cs
namespace WeldManager.Core;

/// <summary>Pure rules for mapping a selected CAD pipeline to its line groups and members.</summary>
internal static class WeldPipelineRelationships
{
    /// <summary>
    /// The key ignores spaces, underscores and case, so "Pipe Line_Group" becomes "pipelinegroup".
    /// </summary>
    private static string Key(string name) => name.Replace(" ", "").Replace("_", "").ToLowerInvariant();

    internal static bool IsLineGroup(string name) => Key(name) is "p3dlinegroup" or "pipelinegroup" or "pipelinegroups" or "linegroup" or "linegroups";

    /// <summary>
    /// Tags are compared case-insensitively after trimming. For example, with tag "L-100", selected
    /// group 5 tagged "L-101", and groups (5,"L-101"), (7,"l-100 ") and (0,"L-100"), the tag set is
    /// {L-100, L-101} and the result is {5, 7}. ID 0 is dropped.
    /// </summary>
    internal static HashSet<int> MatchingGroups(IEnumerable<(int ID, string LineTag)> groups, int selectedGroup, string lineTag)
    {
        var rows = groups.ToList();
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(lineTag)) tags.Add(lineTag.Trim());

        // The selected group's own tag may differ from the given tag while
        // still being part of the same pipeline.
        foreach (var selected in rows.Where(g => g.ID == selectedGroup))
            if (!string.IsNullOrWhiteSpace(selected.LineTag)) tags.Add(selected.LineTag.Trim());

        var result = rows.Where(g => g.ID > 0 && tags.Contains(g.LineTag.Trim())).Select(g => g.ID).ToHashSet();
        if (selectedGroup > 0) result.Add(selectedGroup);
        return result;
    }

    internal static IReadOnlyList<int> Members(string relationshipName, IReadOnlyList<(string RoleClass, int RoleID)> roles, int groupId)
    {
        // A group ID of zero or less means no group, so no members are returned.
        if (groupId <= 0) return Array.Empty<int>();
        // For the part relationship every role counts whatever its class; for any other
        // relationship, classes are filtered by name.
        bool isPartRelationship = Key(relationshipName) == "p3dlinegrouppartrelationship";

        // The group must appear as a role in the relationship, with a line-group class unless it
        // is the part relationship. Otherwise the relationship has nothing to do with this group.
        bool belongsToGroup = roles.Any(role => role.RoleID == groupId && (isPartRelationship || IsLineGroup(role.RoleClass)));
        if (!belongsToGroup) return Array.Empty<int>();

        // For example, under a non-part relationship with group 9 and roles (LineGroup,9),
        // (Pipe,12), (Pipe,12), (Valve,15), the result is [12].
        return roles.Where(role => role.RoleID > 0 && role.RoleID != groupId
            && (isPartRelationship || Key(role.RoleClass) is "part" or "pipe" or "p3dline" or "pipeline" or "line"))
            .Select(role => role.RoleID).Distinct().ToList();
    }
}
