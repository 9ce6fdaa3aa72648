/*
 * Holds one component's row id, tag, class, drawing locations and values, with the same fields set
 * on DataManagerRow but a plain Scope string in place of a context. CrossNavigationDrawing
 * describes each affected drawing.
 */
using System;
using System.Collections.Generic;

namespace Plant3DDataManager.Core;

internal sealed class CrossNavigationItem
{
    public int RowId { get; set; }
    public bool IsPipelineGroup { get; set; }
    public string Scope { get; set; } = "";
    public string Tag { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string FamilyName { get; set; } = "";
    public string DrawingName { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    /// <summary>
    /// Keys are compared ignoring case, so "tag" and "Tag" address the same entry.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<CrossNavigationDrawing> AffectedDrawings { get; set; } = new();
    public List<int> AffectedRowIds { get; set; } = new();
}

internal sealed class CrossNavigationDrawing
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
}
