using System;
using System.Collections.Generic;

namespace Plant3DDataManager.Models;

/// <summary>
/// What one load read: the rows, the fields in display order and what is known of each field.
/// </summary>
internal sealed class DataManagerResult
{
    public List<DataManagerRow> Rows { get; } = [];

    public List<string> Fields { get; } = [];

    public List<string> Families { get; } = [];

    public List<string> Classes { get; } = [];

    public List<string> Warnings { get; } = [];

    public Dictionary<string, FieldSummary> FieldSummaries { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<string>> FieldOrigins { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> FieldDisplayNames { get; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class FieldSummary
{
    public string Name { get; set; } = "";

    public int Count { get; set; }

    public int EditableCount { get; set; }

    public int LockedCount { get; set; }

    public int TagCommandCount { get; set; }
}

/// <summary>
/// Whether a field may be edited in the grid, and why not.
/// </summary>
internal sealed class FieldAccess
{
    public string Name { get; set; } = "";

    public FieldAccessKind Kind { get; set; }

    public string Reason { get; set; } = "";

    public IReadOnlyList<string> ValueList { get; set; } = [];

    public bool IsEditable => Kind == FieldAccessKind.Editable;

    public bool HasValueList => ValueList?.Count > 0;
}

internal sealed class DrawingInfo
{
    public long Id { get; set; }

    public string Name { get; set; } = "";

    public string Path { get; set; } = "";
}

/// <summary>
/// An object in a drawing, named by the drawing's path and the object's handle.
/// </summary>
internal sealed record DrawingObjectReference(string DrawingPath, long HandleValue);

internal sealed class DuplicateTagDrawing
{
    public string Tag { get; set; } = "";

    public int RowId { get; set; }

    public string ProjectPartKey { get; set; } = "";

    public string DrawingName { get; set; } = "";

    public string DrawingPath { get; set; } = "";
}

/// <summary>
/// One staged cell edit: the row and field, the value before the first edit, the new value and
/// where the edit came from (manual edit, paste, Excel import).
/// </summary>
internal sealed record DataManagerCellChange(
    DataManagerRow Row,
    string Field,
    string OldValue,
    string NewValue,
    string Source);

/// <summary>
/// A total of zero or less shows an indeterminate progress bar.
/// </summary>
internal sealed record DataManagerLoadProgress(string Phase, int Current, int Total, string Detail)
{
    public bool IsIndeterminate => Total <= 0;
}
