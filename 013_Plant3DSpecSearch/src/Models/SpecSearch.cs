/*
 * Data shapes for spec searching: the combined result of loading specs, the spec file sources
 * found during discovery, and searchable part rows with their property values and detail fields.
 */
using System.Collections.ObjectModel;

namespace Plant3DSpecSearch.Models;

public sealed class SpecSearchLoadResult
{
    public List<string> Specs { get; } = [];

    public List<string> Types { get; } = [];

    public List<SpecSearchRow> Rows { get; } = [];

    public List<string> Warnings { get; } = [];

    public string ProjectFolder { get; set; } = "";

    public bool LoadedAllSpecs { get; set; }

    /// <summary>
    /// Spec names compare ignoring case, so "CS150" and "cs150" count as one loaded spec.
    /// </summary>
    public HashSet<string> LoadedSpecs { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class SpecSource
{
    public long Id { get; init; }

    public string Name { get; init; } = "";

    public string RelativePath { get; init; } = "";

    public string Path { get; init; } = "";

    /// <summary>
    /// Unlike the init-only path members, this one can be filled in after construction.
    /// </summary>
    public string ResolvedPath { get; set; } = "";

    /// <summary>
    /// A spec the Spec Bar opened through Plant that the project's drawings table does not list.
    /// </summary>
    public bool IsQuickAccessSupplemental { get; init; }
}

internal sealed class SpecSourceDiscoveryResult
{
    public string ProjectFolder { get; init; } = "";

    public List<SpecSource> Sources { get; } = [];

    public List<string> Warnings { get; } = [];
}

public sealed class SpecSearchRow
{
    public string Spec { get; init; } = "";

    public string Type { get; init; } = "";

    public string Size { get; init; } = "";

    public string SizeRange { get; init; } = "";

    public string LongDescription { get; init; } = "";

    public string ItemCode { get; init; } = "";

    public string SpecDefault { get; init; } = "";

    /// <summary>
    /// Property values keyed by property name; an empty dictionary by default means every GetValue
    /// lookup returns an empty string.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values { get; init; }
        = new Dictionary<string, string>();

    public string SourceTable { get; init; } = "";

    public string SourceFile { get; init; } = "";

    public string SourcePath { get; init; } = "";

    public string SearchText { get; init; } = "";

    public ObservableCollection<SpecSearchField> DetailFields { get; } = [];

    /// <summary>
    /// Returns an empty string rather than null for a missing property, so bindings and text
    /// searches need no null checks.
    /// </summary>
    public string GetValue(string propertyName)
    {
        return Values.TryGetValue(propertyName, out var value) ? value : "";
    }
}

public sealed record SpecSearchField(string Name, string Value);
