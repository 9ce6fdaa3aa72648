namespace Plant3DDataBridge.Sync;

/// <summary>
/// The exact owner + bolt-set key used to decide whether the current representative of a child set is
/// that child set. Count/mark/diameter are deliberately excluded because they may be corrected while
/// preserving the set; changing DrawingId or a BoltSet handle selects a different child set.
/// </summary>
public sealed record BoltSetIdentity(int OwnerRowId, int DrawingId, long OwnerHandle, int SubIndex)
{
    /// <summary>
    /// Any unset part (zero owner row, drawing, handle or sub-index) makes this false, even when
    /// both identities are equal, so unsaved sets never match.
    /// </summary>
    public bool IsSameTarget(BoltSetIdentity? current)
        => OwnerRowId > 0 && DrawingId > 0 && OwnerHandle != 0 && SubIndex > 0 && this == current;
}
