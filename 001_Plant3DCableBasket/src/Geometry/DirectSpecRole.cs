/*
 * Holds one directly specified spec role: its geometry, role, script, native class, string
 * parameters and part GUIDs, with Parameters and PartGuids starting empty.
 */
using System.Collections.Generic;

namespace Plant3DCableBasket.Geometry;

public sealed record DirectSpecRole
{
    public string Geometry { get; init; } = "SimpleTray";
    public string Role { get; init; } = "Straight";
    public string Script { get; init; } = "";
    public string NativeClass { get; init; } = "Coupling";
    public Dictionary<string, string> Parameters { get; init; } = new();
    public List<string> PartGuids { get; init; } = new();
}
