using Plant3DDrawingList.Core;

namespace Plant3DInteractiveExport.Core;

/// <summary>
/// The editable multi-drawing export set.  Reordering refuses an order that is incomplete,
/// duplicated or out of range.
/// </summary>
public sealed class ProjectDrawingPlan
{
    public ProjectDrawingPlan(IEnumerable<PidExportDrawing> drawings)
    {
        // The input is copied to a list, so later changes to the caller's sequence do not alter
        // this plan.
        Drawings = drawings?.ToList() ?? throw new ArgumentNullException(nameof(drawings));
    }

    public IReadOnlyList<PidExportDrawing> Drawings { get; }

    /// <summary>
    /// A drawing with a non-empty error text is not counted as available, but its layouts still
    /// count toward the layout totals below.
    /// </summary>
    public int AvailableDrawingCount => Drawings.Count(d => d.Error.Length == 0);
    public int LayoutCount => Drawings.Sum(d => d.Layouts.Count);
    public int PrintableLayoutCount => Drawings.Sum(d => d.Layouts.Count(l => l.IsReadyForPlot));
    public int LayoutsNeedingPlotSetup => Drawings.Sum(d => d.Layouts.Count(l => l.NeedsPlotSetup));

    /// <summary>
    /// Creates a new immutable plan with exactly the requested order.  Every source drawing must
    /// appear once and no index may be duplicated or out of range.
    /// </summary>
    public ProjectDrawingPlan Reorder(IReadOnlyList<int> sourceIndices)
    {
        if (sourceIndices == null) throw new ArgumentNullException(nameof(sourceIndices));
        // The three checks together require a permutation, e.g. for three drawings {2,0,1} is
        // accepted while {0,0,1} or {0,1,3} is rejected.
        if (sourceIndices.Count != Drawings.Count ||
            sourceIndices.Any(i => i < 0 || i >= Drawings.Count) ||
            sourceIndices.Distinct().Count() != Drawings.Count)
            throw new ArgumentException(
                "The new order must contain every drawing index exactly once.",
                nameof(sourceIndices));
        // The current plan is left unchanged; the same drawing objects are shared by both plans.
        return new ProjectDrawingPlan(sourceIndices.Select(i => Drawings[i]));
    }
}
