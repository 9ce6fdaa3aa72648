/*
 * Records for reporting progress and the outcome of locking weld numbers across pipeline groups.
 */
using System.Collections.Generic;

namespace Plant3DDataManager.Core;

internal sealed record PipelineWeldLockProgress(int Completed, int Total, string PipelineTag, string Activity);

internal sealed record PipelineWeldLockActionResult(int Requested, int Succeeded, IReadOnlyList<string> Details)
{
    /// <summary>
    /// Needs at least one request, all of them succeeded; zero requested counts as failure.
    /// </summary>
    public bool Success => Requested > 0 && Succeeded == Requested;

    public string Summary =>
        $"Lock Weld Numbers finished: {Succeeded:n0} of {Requested:n0} pipeline group(s) succeeded." +
        (Succeeded > 0 ? " Changes are pending in the current drawing; save/check in to keep them." : "");
}
