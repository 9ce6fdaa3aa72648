/*
 * Builds the built-in search profile from fixed Plant class, relationship and role names. When a
 * project schema is given, it first drops component rules whose classes or matched fields that
 * schema lacks. Line rules are never dropped here, so a missing line class only shows up later as
 * a validator error. The private helpers keep the rule literals short and give every component
 * rule the same spec size settings and field mapping.
 */
using System;
using System.Linq;

namespace Plant3DSpecSearch.Context;

public static class ContextProfileTemplates
{
    public const string AutomaticName = "Automatic (Plant tags)";

    /// <summary>
    /// With a null schema the full profile is returned unfiltered, so it still needs validation
    /// before use.
    /// </summary>
    public static ContextSearchProfile CreateAutomatic(ContextProjectSchema? schema = null)
    {
        ContextSearchProfile profile = new()
        {
            Name = AutomaticName,
            LineRules = [new ContextLineRule
            {
                Name = "Line (Plant tags)",
                PipingClass = "P3dLineGroup",
                PnIdClass = "PipeLineGroup",
                IncludeDerivedClasses = true,
                PipingRelationship = "P3dLineGroupPartRelationship",
                PipingComponentRole = "Part",
                PipingLineRole = "LineGroup",
                PnIdRelationships =
                [
                    Relationship("PipeLineGroupRelationship", "PipeLine", "PipeLineGroup"),
                    Relationship("LineInlineAsset", "Asset", "Line"),
                    Relationship("LineStartAsset", "Asset", "Line"),
                    Relationship("LineEndAsset", "Asset", "Line")
                ]
            }],
            ComponentRules = [
                Component("Valves (Plant tags)", ContextComponentCategory.Valve, "HandValves", "Valve", "Valve"),
                Component("Inline instruments (Plant tags)", ContextComponentCategory.Instrument, "InlineInstruments", "InlineInstrument", "InlineInstrument")
            ]
        };
        // A component rule survives only if its P&ID class and its Piping class exist and every
        // SpecMatches source field is a column of the P&ID class. For example, a project with no
        // InlineInstruments table keeps only the valve rule.
        if (schema != null)
            profile.ComponentRules.RemoveAll(rule => !Has(schema, "PnId", rule.PnIdClass) || !Has(schema, "Piping", rule.PipingClass) ||
                !rule.SpecMatches.All(map => HasField(schema, "PnId", rule.PnIdClass, map.SourceProperty)));
        return profile;
    }

    /// <summary>
    /// Every rule built here maps the P&amp;ID "Size" field onto the spec "NominalDiameter"
    /// property, so the Size column must exist for the rule to survive schema filtering.
    /// </summary>
    static ContextComponentRule Component(string name, ContextComponentCategory category, string pnIdClass,
        string pipingClass, string specType) => new()
    {
        Name = name,
        Category = category,
        PnIdClass = pnIdClass,
        PipingClass = pipingClass,
        IncludeDerivedClasses = true,
        DisplayTagProperty = "Tag",
        SpecPartTypes = [specType],
        SpecSizeProperty = "NominalDiameter",
        SpecSizeUnitProperty = "NominalUnit",
        SpecMatches = [Map("Size", "NominalDiameter")]
    };

    static bool Has(ContextProjectSchema schema, string scope, string table) =>
        schema.Scopes.TryGetValue(scope, out var tables) && tables.ContainsKey(table);

    /// <summary>
    /// Table lookup follows the case-insensitive dictionaries that ContextProjectSchema.Read
    /// builds, while the column match is made case-insensitive explicitly.
    /// </summary>
    static bool HasField(ContextProjectSchema schema, string scope, string table, string field) =>
        schema.Scopes.TryGetValue(scope, out var tables) && tables.TryGetValue(table, out var fields) &&
        fields.Contains(field, StringComparer.OrdinalIgnoreCase);

    static ContextFieldMap Map(string source, string destination) => new()
    {
        SourceProperty = source,
        DestinationProperty = destination
    };

    static ContextRelationshipRule Relationship(string table, string component, string line) => new()
    {
        Table = table,
        ComponentRole = component,
        LineRole = line
    };
}
