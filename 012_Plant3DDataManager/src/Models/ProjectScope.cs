namespace Plant3DDataManager.Models;

/// <summary>
/// The project part and table family a data manager window reads.
/// </summary>
public enum ProjectScope
{
    Piping,
    PnId,
    PnIdPipelineGroups,
    PipingPipelineGroups
}

public static class ProjectScopeExtensions
{
    /// <summary>
    /// The P&amp;ID and 3D pipeline group scopes list one row per line group instead of one per part.
    /// </summary>
    public static bool IsPipelineGroupScope(this ProjectScope scope)
        => scope is ProjectScope.PnIdPipelineGroups or ProjectScope.PipingPipelineGroups;
}

/// <summary>
/// Full project reads every drawing of the part; current drawing keeps the rows linked to the
/// active drawing.
/// </summary>
public enum DataManagerLoadScope
{
    CurrentDrawing,
    FullProject
}

public enum DataManagerMode
{
    FullTable,
    PipelineGroups,
    PipingPipelineGroups
}

public enum FieldAccessKind
{
    Editable,
    Locked,
    TagCommand
}
