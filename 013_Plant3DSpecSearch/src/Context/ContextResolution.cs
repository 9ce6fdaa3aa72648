/*
 * Result objects that the context search fills. Line candidates hold the tag candidates found for
 * them, and components carry their ports and the line groups they belong to. ContextResolution
 * gathers the lines together with diagnostic messages and the load time. Most members are settable
 * data holders. The computed members derive their text from other properties or from the matching
 * rule.
 */
using System;
using System.Collections.Generic;

namespace Plant3DSpecSearch.Context;

public sealed class ContextPort
{
    public string Name { get; set; } = "";
    public double NominalValue { get; set; }
    public string NominalUnit { get; set; } = "";
    /// <summary>
    /// Uses the invariant culture so the number never takes a locale's comma. For example, 2.5 in
    /// shows as "N1: 2.5 in".
    /// </summary>
    public string Display =>
        $"{Name}: {NominalValue.ToString(System.Globalization.CultureInfo.InvariantCulture)} {NominalUnit}";
    public override string ToString() => Display;
}

public sealed class ContextComponent
{
    public int RowId { get; set; }
    public string ProjectPath { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string Handle { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string Spec { get; set; } = "";
    public List<ContextPort> Ports { get; } = new();
    /// <summary>
    /// Property names are looked up ignoring case.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A set, so the same line group recorded twice counts once.
    /// </summary>
    public HashSet<int> LineGroupRowIds { get; } = new();
    public ContextPort? SelectedPort { get; set; }
}

public sealed class ContextTagCandidate
{
    public int RowId { get; set; }
    public string ClassName { get; set; } = "";
    /// <summary>
    /// The category is read through Rule, so changing Rule changes the category.
    /// </summary>
    public ContextComponentCategory Category => Rule.Category;
    public string Drawing { get; set; } = "";
    public string DisplayTag { get; set; } = "";
    public ContextComponentRule Rule { get; set; } = new();
    public Dictionary<string, string> Properties { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public ContextPlacementStatus PlacementStatus { get; set; }
    /// <summary>
    /// Any status other than Placed or NotFound shows as "Unresolved".
    /// </summary>
    public string PlacementLabel =>
        PlacementStatus switch
        {
            ContextPlacementStatus.Placed => "Already placed in 3D",
            ContextPlacementStatus.NotFound => "Not found in 3D",
            _ => "Unresolved"
        };
    public string PlacementDetail { get; set; } = "";
    public System.Collections.Generic.IReadOnlyList<SpecValveType> SpecValveTypes { get; set; } =
        new System.Collections.Generic.List<SpecValveType>();
    public string TagWarning { get; set; } = "";
}

public sealed class ContextLineCandidate
{
    public int RowId { get; set; }
    public string Display { get; set; } = "";
    public System.Collections.Generic.List<ContextTagCandidate> Tags { get; } = new();
    public override string ToString() => Display;
}

public sealed class ContextResolution
{
    public List<ContextLineCandidate> Lines { get; } = new();
    public List<string> Diagnostics { get; } = new();
    /// <summary>
    /// Null until a load time is set.
    /// </summary>
    public DateTime? DataLoadedAt { get; set; }
}
