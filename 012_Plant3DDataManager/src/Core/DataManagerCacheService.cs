/*
 * Data holders for a cached Data Manager scan: a snapshot records one scope's rows, field lists
 * and summaries, families, classes and warnings, plus the project and document paths and refresh
 * time it came from. Each row snapshot carries a row's identity, drawing, affected drawings and
 * rows, values, and per-field access.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Plant3DDataManager.Models;
using Plant3DToolkit.Licensing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using A = DocumentFormat.OpenXml.Drawing;

namespace Plant3DDataManager.Core;

internal sealed class DataManagerCacheSnapshot
{
    public ProjectScope Scope { get; set; }

    public DataManagerLoadScope LoadScope { get; set; }

    public DateTimeOffset RefreshedAt { get; set; }

    public string ProjectPath { get; set; } = "";

    public string DocumentPath { get; set; } = "";

    public List<DataManagerRowSnapshot> Rows { get; set; } = [];

    public List<string> Fields { get; set; } = [];

    /// <summary>
    /// A newly constructed snapshot keys field data by name ignoring case.
    /// </summary>
    public Dictionary<string, FieldSummary> FieldSummaries { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<string>> FieldOrigins { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> Families { get; set; } = [];

    public List<string> Classes { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
}

/// <summary>
/// One scanned row; AffectedDrawings and AffectedRowIds start empty rather than null.
/// </summary>
internal sealed class DataManagerRowSnapshot
{
    public int RowId { get; set; }

    public bool IsPipelineGroup { get; set; }

    public string ClassName { get; set; } = "";

    public string FamilyName { get; set; } = "";

    public string DrawingName { get; set; } = "";

    public string DrawingPath { get; set; } = "";

    public List<DrawingInfo> AffectedDrawings { get; set; } = [];

    public List<int> AffectedRowIds { get; set; } = [];

    /// <summary>
    /// Values and Fields are created with case-insensitive keys so a field name resolves regardless
    /// of casing.
    /// </summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, FieldAccess> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> EditableFields { get; set; } = [];
}
