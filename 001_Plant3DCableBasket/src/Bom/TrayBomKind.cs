namespace Plant3DCableBasket.Bom;

/// <summary>What a bill-of-material component is: a routed tray item or a native display part.</summary>
internal enum TrayBomKind
{
    Straight,
    HorizontalBend,
    VerticalBend,
    Tee,
    Cross,
    Transition,
    DirectCableTray,
    HorizontalElbowFitting,
    VerticalTeeFitting
}
