/*
 * Checks a search profile and returns a list of readable error messages, empty when the profile is
 * usable. Without a schema it only checks that values are present and well formed. With a schema
 * it also checks that classes, properties, relationship types and roles exist in the project.
 * Local helpers append to one shared errors list. After each rule is checked, Prefix labels every
 * message that rule added, using the index recorded before the rule's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DSpecSearch.Context;

public static class ContextProfileValidator
{
    /// <summary>
    /// A null or empty rule list produces one "at least one" message and is then skipped by the
    /// loops below through the ?? [] fallback.
    /// </summary>
    public static List<string> Validate(ContextSearchProfile profile, ContextProjectSchema? schema = null)
    {
        List<string> errors = [];
        if (profile.Version != 1) errors.Add("Only context profile version 1 is supported.");
        if (string.IsNullOrWhiteSpace(profile.Name)) errors.Add("Give the profile a name.");
        // Schema read failures are reported as profile errors, so a profile can't pass while a
        // scope's schema is unavailable.
        if (schema != null) errors.AddRange(schema.Errors);
        if (profile.LineRules == null || profile.LineRules.Count == 0)
            errors.Add("Add at least one line match rule.");
        if (profile.ComponentRules == null || profile.ComponentRules.Count == 0)
            errors.Add("Add at least one valve/instrument component rule.");

        foreach (var line in profile.LineRules ?? [])
        {
            if (line == null)
            {
                errors.Add("Null line rule.");
                continue;
            }
            // Records where this rule's messages begin, so Prefix labels only them. For example,
            // "PnId: unknown class/table 'X'." becomes "Line rule 'Main': PnId: unknown
            // class/table 'X'.".
            int first = errors.Count;
            Class("Piping", line.PipingClass);
            Class("PnId", line.PnIdClass);
            Role("Piping", line.PipingRelationship, line.PipingComponentRole, line.PipingLineRole);
            if (line.PnIdRelationships == null || line.PnIdRelationships.Count == 0)
                errors.Add("at least one P&ID line relationship is required.");
            else foreach (var item in line.PnIdRelationships)
                Role("PnId", item.Table, item.ComponentRole, item.LineRole);
            Prefix(first, "Line rule", line.Name);

        }

        foreach (var component in profile.ComponentRules ?? [])
        {
            if (component == null)
            {
                errors.Add("Null component rule.");
                continue;
            }
            int first = errors.Count;
            // This catches numeric values that match no enum member, such as an out-of-range
            // number stored in a profile.
            if (!Enum.IsDefined(typeof(ContextComponentCategory), component.Category))
                errors.Add(component.Name + ": category must be Valve or Instrument.");
            Class("PnId", component.PnIdClass);
            Class("Piping", component.PipingClass);
            if (component.SpecPartTypes == null || component.SpecPartTypes.Count == 0 ||
                component.SpecPartTypes.Any(string.IsNullOrWhiteSpace))
                errors.Add(component.Name + ": choose explicit spec part types.");
            if (string.IsNullOrWhiteSpace(component.SpecSizeProperty) ||
                string.IsNullOrWhiteSpace(component.SpecSizeUnitProperty))
                errors.Add(component.Name + ": spec size and unit properties are required.");
            Fields(component.SpecMatches, component.PnIdClass, component.Name + " spec match");
            if (!string.IsNullOrWhiteSpace(component.DisplayTagProperty))
                Field("PnId", component.PnIdClass, component.DisplayTagProperty);

            Prefix(first, "Component rule", component.Name);
        }
        // Duplicate messages are removed only after prefixing, so identical problems in two
        // differently named rules are both kept.
        return errors.Distinct().ToList();

        // A blank rule name is shown as "Unnamed", so errors from several unnamed rules can
        // collapse into one after Distinct.
        void Prefix(int firstError, string kind, string? name)
        {
            string label = string.IsNullOrWhiteSpace(name) ? "Unnamed" : name!;
            for (int i = firstError; i < errors.Count; i++)
                errors[i] = $"{kind} '{label}': {errors[i]}";
        }

        // Without a schema only a non-blank class name is required. With a schema, a scope missing
        // from Scopes also makes the class unknown.
        void Class(string scope, string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                errors.Add(scope + ": an explicit class is required.");
            else if (schema != null && (!schema.Scopes.TryGetValue(scope, out var tables) || !tables.ContainsKey(name)))
                errors.Add(scope + ": unknown class/table '" + name + "'.");
        }

        void Field(string scope, string table, string field)
        {
            if (string.IsNullOrWhiteSpace(field))
                errors.Add(scope + "/" + table + ": property is required.");
            else if (schema != null && (!schema.Scopes.TryGetValue(scope, out var tables)
                || !tables.TryGetValue(table, out var fields) || !fields.Contains(field, StringComparer.OrdinalIgnoreCase)))
                errors.Add(scope + "/" + table + ": unknown property '" + field + "'.");
        }

        // Destinations are grouped case-insensitively, so "Size" and "size" count as duplicates.
        // Two blank destinations also count, on top of their "spec property is required" messages.
        void Fields(List<ContextFieldMap>? maps, string source, string label)
        {
            if (maps == null || maps.Count == 0) { errors.Add(label + ": at least one exact field mapping is required."); return; }
            foreach (var map in maps)
            {
                if (map == null) { errors.Add(label + ": null field mapping."); continue; }
                Field("PnId", source, map.SourceProperty);
                if (string.IsNullOrWhiteSpace(map.DestinationProperty)) errors.Add(label + ": spec property is required.");
            }
            if (maps.Where(m => m != null).GroupBy(m => m.DestinationProperty, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                errors.Add(label + ": duplicate destination fields are ambiguous.");
        }

        // The role list is set only when the schema has the relationship type. With no schema, a
        // blank table or an unknown table, roles are checked only for being non-blank.
        void Role(string scope, string table, string component, string line)
        {
            List<string>? roles = null;
            if (string.IsNullOrWhiteSpace(table)) errors.Add(scope + ": an explicit relationship type is required.");
            else if (schema != null && (!schema.Relationships.TryGetValue(scope, out var relationships) || !relationships.TryGetValue(table, out roles)))
                errors.Add(scope + ": unknown relationship type '" + table + "'.");
            foreach (var role in new[] { component, line })
            {
                if (string.IsNullOrWhiteSpace(role)) errors.Add(scope + "/" + table + ": relationship role is required.");
                else if (roles != null && !roles.Contains(role, StringComparer.OrdinalIgnoreCase))
                    errors.Add(scope + "/" + table + ": unknown relationship role '" + role + "'.");
            }
            // Two blank roles also trip this check, next to their "role is required" messages.
            if (string.Equals(component, line, StringComparison.OrdinalIgnoreCase))
                errors.Add(table + ": component and line roles must differ.");
        }
    }
}
