/*
 * Builds a drawing plan from the project's P&ID export inventory.
 */
using Plant3DDrawingList.Core;

namespace Plant3DInteractiveExport.Core;

public static class ProjectDrawingCollector
{
    public static ProjectDrawingPlan Collect() => new(ProjectPidExportInventory.Collect());
}
