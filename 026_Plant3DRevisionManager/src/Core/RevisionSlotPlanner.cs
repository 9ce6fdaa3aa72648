using System.Collections.Generic;
using System.Linq;
namespace Plant3DRevisionManager.Core;

/// <summary>
/// Chooses which revisions a title block shows and in which order its rows receive them.
/// </summary>
public static class RevisionSlotPlanner
{
    /// <summary>
    /// Returns at most slotCount revisions, the newest by Sequence, in the order of ascending slot
    /// numbers: oldest first when the newest sits at the highest slot (Top), newest first when it
    /// sits at the lowest slot (Bottom). Fewer revisions than slots leave the trailing slots empty.
    /// </summary>
    public static IReadOnlyList<RevisionRecord> SelectForAscendingSlots(
        IEnumerable<RevisionRecord> revisions,
        int slotCount,
        NewestRevisionPlacement placement)
    {
        if (slotCount <= 0) return new List<RevisionRecord>();
        List<RevisionRecord> newest = revisions.OrderByDescending(revision => revision.Sequence).Take(slotCount).ToList();
        if (placement == NewestRevisionPlacement.Top) newest.Reverse();
        return newest;
    }
}
