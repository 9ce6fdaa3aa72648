/*
 * Serializable settings that tell the context search which P&ID and Piping classes, relationships
 * and roles identify lines and valve or instrument components, and how a component's fields match
 * spec parts. The validator checks these settings, and the templates fill them with standard Plant
 * names. Every list and string starts non-null.
 */
using System.Collections.Generic;

namespace Plant3DSpecSearch.Context;

public sealed class ContextFieldMap
{
    public string SourceProperty { get; set; } = "";
    public string DestinationProperty { get; set; } = "";
}

public sealed class ContextLineRule
{
    public string Name { get; set; } = "";
    public string PipingClass { get; set; } = "";
    public string PnIdClass { get; set; } = "";
    /// <summary>
    /// The default relationship and role names below match the ones the automatic template sets.
    /// </summary>
    public bool IncludeDerivedClasses { get; set; } = true;
    public string PipingRelationship { get; set; } = "P3dLineGroupPartRelationship";
    public string PipingComponentRole { get; set; } = "Part";
    public string PipingLineRole { get; set; } = "LineGroup";

    /// <summary>
    /// Each entry names a P&amp;ID relationship type plus its component and line roles. The
    /// validator requires at least one entry and different component and line roles.
    /// </summary>
    public List<ContextRelationshipRule> PnIdRelationships { get; set; } = new();
}

public sealed class ContextRelationshipRule
{
    public string Table { get; set; } = "";
    public string ComponentRole { get; set; } = "";
    public string LineRole { get; set; } = "";
}

public sealed class ContextComponentRule
{
    public string Name { get; set; } = "";
    /// <summary>
    /// The validator rejects values that are not defined members of the enum.
    /// </summary>
    public ContextComponentCategory Category { get; set; }
    public string PnIdClass { get; set; } = "";
    public string PipingClass { get; set; } = "";
    public bool IncludeDerivedClasses { get; set; } = true;
    public string DisplayTagProperty { get; set; } = "";
    public List<string> SpecPartTypes { get; set; } = new();
    public string SpecSizeProperty { get; set; } = "NominalDiameter";
    public string SpecSizeUnitProperty { get; set; } = "NominalUnit";
    /// <summary>
    /// SourceProperty is a field of the P&amp;ID class and DestinationProperty is a spec property.
    /// Destinations must be unique, ignoring case.
    /// </summary>
    public List<ContextFieldMap> SpecMatches { get; set; } = new();
    public List<ContextFieldMap> IdentityFields { get; set; } = new();
}

public sealed class ContextSearchProfile
{
    /// <summary>
    /// The validator accepts only version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public List<ContextLineRule> LineRules { get; set; } = new();
    public List<ContextComponentRule> ComponentRules { get; set; } = new();
}
