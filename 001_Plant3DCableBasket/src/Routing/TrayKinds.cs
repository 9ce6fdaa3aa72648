namespace Plant3DCableBasket.Routing;

/// <summary>The fitting kinds a junction definition places in a tray network.</summary>
internal enum TrayJunctionKind { Tee, Cross, Reducer }

/// <summary>How much of a tray's shape is drawn: every wire, rung and flange, or the plain envelope.</summary>
internal enum TrayGraphicsMode { Detailed, Lightweight }

/// <summary>The point of the tray section that follows the picked route line.</summary>
internal enum TrayInsertionPoint { Middle, Bottom, Top, Left, Right }

/// <summary>How straights meet at a corner routed without a bend fitting.</summary>
internal enum TrayCornerJoint { Overlap, Miter }

/// <summary>The product model identifiers and component roles of the library's series files.</summary>
internal static class TrayKinds
{
    internal const string ModelIdSheetTray = "SheetTray";
    internal const string ModelIdWireBasket = "WireBasket";
    internal const string ModelIdCableLadder = "CableLadder";
    internal const string RoleStraight = "Straight";
    internal const string RoleHorizontalBend = "HorizontalBend";
    internal const string RoleVerticalBend = "VerticalBend";
    internal const string RoleTee = "Tee";
    internal const string RoleCross = "Cross";
    internal const string RoleReducer = "Reducer";
    internal const string RoleSideTee = "SideTee";
}

/// <summary>How a series routes: with its own fittings, straights overlapping at corners, or straights only.</summary>
internal static class TrayProductRouting
{
    internal const string Fittings = "Fittings";
    internal const string StraightOverlap = "StraightOverlap";
    internal const string StraightOnly = "StraightOnly";
}
