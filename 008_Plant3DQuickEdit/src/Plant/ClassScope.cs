namespace Plant3DQuickEdit.Plant;

/// <summary>
/// Which project part a class belongs to: the P&amp;ID part ("PnId"), the
/// 3D piping part ("Piping"), or the spec catalogue.
/// </summary>
public enum ClassScope
{
    PnID,
    Plant3D,
    Spec,
}
