namespace Plant3DCableBasket.Resolution;

/// <summary>The three Plant 3D route folders + the supports folder that "Route Trays" places components into.</summary>
internal static class TrayRouteCategories
{
    internal const string WireMesh = "Wire Mesh Trays";
    internal const string Trays    = "Cable Trays";
    internal const string Ladders  = "Cable Ladders";
    internal const string Supports = "Supports";

    /// <summary>The route folder a chosen tray type files into — wire mesh by its basket face, otherwise by tray vs ladder.</summary>
    internal static string Of(DirectTraySpecChoice choice)
        => choice.Profile.Basket is not null ? WireMesh
         : choice.Profile.Ladder is not null ? Ladders
         : Trays;

    /// <summary>
    /// Lists each route folder and the supports folder once, covering every folder this tool places
    /// components into.
    /// </summary>
    internal static readonly string[] Names = [WireMesh, Trays, Ladders, Supports];
}
