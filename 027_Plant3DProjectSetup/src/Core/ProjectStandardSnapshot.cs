/*
 * Holds one captured project definition: descriptive metadata, a flat list of setup entries,
 * per-area coverage flags and capture warnings. The comparison reads the entries, coverage and
 * warnings, and exception matching also uses the project name and source path.
 */
using System;
using System.Collections.Generic;
namespace Plant3DProjectSetup.Core;
/// <summary>Merged project definition. Distinguishes absent, empty and unknown.</summary>
public sealed class ProjectStandardSnapshot
{
    public int SchemaVersion { get; set; } = 1;
    public string StandardName { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CapturedAtUtc { get; set; }
    public string ProjectName { get; set; } = "";
    public string ProjectVersion { get; set; } = "";
    public string SourceProjectPath { get; set; } = "";
    public List<SetupEntry> Entries { get; set; } = new();
    public List<SetupCoverage> Coverage { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
/// <summary>
/// Value is kept apart from ValueState. The comparer shows the raw value only when the state is Set
/// and shows the bracketed state name otherwise.
/// </summary>
public sealed class SetupEntry { public string Area { get; set; } = ""; public string ClassName { get; set; } = ""; public string ItemName { get; set; } = ""; public string Field { get; set; } = ""; public string? Value { get; set; } public SetupValueState ValueState { get; set; } public string OriginClass { get; set; } = ""; public bool IsInherited { get; set; } }
/// <summary>
/// Supported false, or an area absent from one snapshot, makes the comparer report the area as
/// Unresolved with Detail as the shown value.
/// </summary>
public sealed class SetupCoverage { public string Area { get; set; } = ""; public bool Supported { get; set; } public string Detail { get; set; } = ""; }
