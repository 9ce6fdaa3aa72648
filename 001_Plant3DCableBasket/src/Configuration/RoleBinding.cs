namespace Plant3DCableBasket.Configuration;

/// <summary>
/// One native spec part bound to a role of a profile. The exact identity (native class, part id
/// and GUID) selects the part; PortProfiles names the profile each port continues into, Aliases
/// name the native parameters behind the semantic dimensions ("width", "height", "width:S2", ...).
/// The lowest Priority wins among bindings of one role.
/// </summary>
public sealed record RoleBinding
{
    public ComponentRole Role { get; init; }
    public string NativeClass { get; init; } = "";
    public int PartId { get; init; }
    public string PartGuid { get; init; } = "";
    public string? CanonicalInletPortName { get; init; }
    public Dictionary<string, string> PortProfiles { get; init; } = new();
    public Dictionary<string, string> Aliases { get; init; } = new();
    public int Priority { get; init; }
}
