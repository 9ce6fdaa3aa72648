namespace AssigntagExtended.Models;

/// <summary>One drawing of the project tag audit, with its counts and problem summary.</summary>
public sealed class ProjectTagAuditDrawing
{
    public long DrawingId { get; init; }
    public string DrawingName { get; init; } = "";
    public string DrawingPath { get; init; } = "";
    public int TotalCount { get; init; }
    public int OkCount { get; init; }
    public int ErrorCount { get; init; }

    /// <summary>Audited rows per source category, e.g. "Equipment: 3; Valves: 2".</summary>
    public string Sources { get; init; } = "";

    /// <summary>Problems counted over the drawing's rows, e.g. "Unassigned: 2".</summary>
    public string Summary { get; init; } = "";
}
