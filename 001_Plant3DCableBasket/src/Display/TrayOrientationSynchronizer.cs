/*
 * Decides whether a displayed tray must be reattached after its geometry changes, by comparing old
 * and new axes or bend shapes within a tolerance, and supplies the exception for that case.
 */
namespace Plant3DCableBasket.Display;

internal static class TraySyncOrientation
{
    /// <summary>
    /// Only a finite, nonzero axis that stays parallel to the old one, or reverses it, keeps the
    /// attachment.
    /// </summary>
    internal static bool StraightNeedsReattach(TrayDisplayVector previousAxis, TrayDisplayVector currentAxis) => !(previousAxis.IsFinite && currentAxis.IsFinite && previousAxis.Length >= 1e-7 && currentAxis.Length >= 1e-7 && previousAxis.Unit().Cross(currentAxis.Unit()).Length <= 1e-7);
    internal static bool BendNeedsReattach(TrayFittingShape previous, TrayFittingShape current) => (previous.X - current.X).Length > 1e-7 || (previous.Normal - current.Normal).Length > 1e-7;
}

internal sealed class TrayDisplayReattachRequiredException : System.InvalidOperationException
{
    public TrayDisplayReattachRequiredException(string message) : base(message) { }
}
