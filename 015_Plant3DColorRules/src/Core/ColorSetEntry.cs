using Plant3DColorRules.Models;

namespace Plant3DColorRules.Core;

/// <summary>
/// A color set together with where it lives — local, shared or project. Color sets never store
/// their location (a set is just its name and items), and two entries may share a Name: "Default"
/// can exist once in the local library, once in a shared library and once in the project. The
/// origin tells them apart and decides whether the set can be edited.
/// </summary>
public sealed class ColorSetEntry
{
    /// <summary>
    /// Defaults to an empty set so Name never dereferences null.
    /// </summary>
    public ColorSet Set { get; init; } = new();
    public ColorSetOrigin Origin { get; init; }

    /// <summary>Location of the backing file; empty when there is none.</summary>
    public string FilePath { get; init; } = "";

    public string Name => Set.Name;

    /// <summary>Only local sets can be edited.</summary>
    public bool IsReadOnly => Origin != ColorSetOrigin.Local;

    public string OriginLabel => Origin switch
    {
        ColorSetOrigin.Shared => "Shared",
        ColorSetOrigin.Project => "Project",
        _ => "Local",
    };

    /// <summary>Name with the origin in brackets.</summary>
    public string DisplayName => Name + " (" + OriginLabel + ")";

    /// <summary>Origin plus file path, or plus name when there is no file path.</summary>
    public string Key => $"{Origin}|{(string.IsNullOrWhiteSpace(FilePath) ? Name : FilePath)}";

    public override string ToString() => DisplayName;
}
