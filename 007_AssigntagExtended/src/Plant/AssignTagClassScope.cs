namespace AssigntagExtended.Plant;

/// <summary>
/// Which project part a class belongs to: the P&amp;ID part ("PnId") or the 3D piping part
/// ("Piping"). Selects the class list of the config and the part whose classes are read.
/// </summary>
public enum AssignTagClassScope
{
    PnId,
    Plant3D
}
