/*
 * Records that report export progress and the final outcome; the result recounts its items by
 * status on every read and builds its summary from those counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DUtilities.Core;

public sealed record PlainAutoCadExportProgress(int Current, int Total, PlainAutoCadDrawing Drawing, string Stage, TimeSpan Elapsed, PlainAutoCadExportItemResult? Result = null);

public sealed record PlainAutoCadExportResult(IReadOnlyList<PlainAutoCadExportItemResult> Items, bool WasCancelled)
{
    /// <summary>
    /// Each count scans Items again when read, so Message walks the list four times.
    /// </summary>
    public int Exported => Items.Count(item => item.Status == PlainAutoCadExportItemStatus.Exported);
    public int Skipped => Items.Count(item => item.Status == PlainAutoCadExportItemStatus.Skipped);
    public int Failed => Items.Count(item => item.Status == PlainAutoCadExportItemStatus.Failed);
    public int Cancelled => Items.Count(item => item.Status == PlainAutoCadExportItemStatus.Cancelled);
    public string Message => $"Exported {Exported}, skipped {Skipped}, failed {Failed}, cancelled {Cancelled}.";
}
