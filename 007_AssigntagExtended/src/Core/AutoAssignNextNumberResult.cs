/*
 * Result of an automatic next-number assignment: success and message, plus optional tag and column
 * details and whether the plant write happened.
 */
namespace AssigntagExtended.Core;

public sealed record AutoAssignNextNumberResult(
    bool Success,
    string Message,
    string? ClassName = null,
    string? ColumnName = null,
    string? ColumnValue = null,
    string? AssembledTag = null,
    IReadOnlyList<string>? WrittenColumns = null,
    string? CandidateSource = null,
    bool PlantWriteApplied = false);
