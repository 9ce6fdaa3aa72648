/*
 * Reads every row of one named relationship type from a Plant database and turns it into
 * (component row id, line row id) pairs. It finds the type and both roles by case-insensitive
 * name, then reads each row's ids through the two roles. Any failure becomes a message in the
 * caller's diagnostics list and an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace Plant3DSpecSearch.Context;

public static class ContextRelationshipReader
{
    /// <summary>
    /// childRole names the component side (the pair Key) and parentRole names the line side (the
    /// pair Value).
    /// </summary>
    public static List<KeyValuePair<int, int>> Read(PnPDatabase db, string relationshipName, string childRole,
        string parentRole, List<string> diagnostics)
    {
        List<KeyValuePair<int, int>> pairs = [];
        try
        {
            // SingleOrDefault throws when more than one type matches by name ignoring case, and
            // that exception is caught below like a missing type.
            PnPRelationshipType? relationship = db.RelationshipTypes.Cast<PnPRelationshipType>()
                .SingleOrDefault(type => string.Equals(type.Name, relationshipName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The relationship type is unavailable.");
            var roles = relationship.RoleTypes.Cast<PnPRoleType>().Select(role => role.Name).ToList();
            string? child = roles.SingleOrDefault(role => string.Equals(role, childRole, StringComparison.OrdinalIgnoreCase));
            string? parent = roles.SingleOrDefault(role => string.Equals(role, parentRole, StringComparison.OrdinalIgnoreCase));
            if (child == null || parent == null || string.Equals(child, parent, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The configured component and line roles must exist and differ.");
            foreach (PnPRelationship row in relationship.Select())
            {
                int componentId = row[child], lineId = row[parent];
                // Rows whose component or line id is zero or negative are skipped.
                if (componentId > 0 && lineId > 0) pairs.Add(new KeyValuePair<int, int>(componentId, lineId));
            }
        }
        catch (Exception exception)
        {
            // The result is all or nothing: pairs gathered before a failure are discarded.
            pairs.Clear();
            diagnostics.Add("Relationship " + relationshipName + " incomplete: " + exception.Message);
        }
        return pairs;
    }
}
