/*
 * Declares two immutable records that hold only strings; their generated equality compares every
 * field by value.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace AssigntagExtended.Plant;

/// <summary>
/// Positional parameters become init-only properties, in the order they are declared.
/// </summary>
public sealed record CandidateLookupResult(
    string ColumnValue,
    string AssembledTag,
    string Registry,
    string MatchedClass);

public sealed record EnlistmentMatch(
    string Registry,
    string Table,
    string Column);
