/*
 * Data that flows through matching: MatchObject is one row from either side, MatchResult is what
 * the evaluator returns for one source and PairEvaluation is the outcome of comparing one pair.
 * Both dictionaries on MatchObject look up keys case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace Plant3DToolkit.Matching;

public sealed class MatchObject
{
    /// <summary>
    /// Together with Scope, it forms the key used to drop repeated rows.
    /// </summary>
    public int RowId { get; set; }
    /// <summary>
    /// The evaluator compares this case-insensitively with "PnId" and "Piping"; any other value
    /// leaves the result Unresolved.
    /// </summary>
    public string Scope { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string Tag { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public List<string> AncestorClasses { get; set; } = new List<string>();

    public string TagFormat { get; set; } = "";

    public Dictionary<string, string> MappedProperties { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string MappedClass { get; set; } = "";

    /// <summary>
    /// Piping class names the P&amp;ID mapping pairs with <see cref="ClassName"/>; empty if unmapped.
    /// </summary>
    public List<string> MappedPipingClasses { get; set; } = new List<string>();
}

/// <summary>
/// Unresolved is the starting status; it stays that way for an unknown scope, an uncovered class or
/// an incomplete snapshot.
/// </summary>
public enum MatchStatus
{
    Unique,
    NoCounterpart,
    Ambiguous,
    InsufficientIdentity,
    Unresolved
}

public sealed class MatchResult
{
    public MatchStatus Status { get; set; }
    public MatchObject Source { get; set; } = new MatchObject();
    /// <summary>
    /// The evaluator may replace this list with the narrowed subset of candidates whose class
    /// agrees.
    /// </summary>
    public List<MatchObject> Candidates { get; set; } = new List<MatchObject>();
    public List<string> Reasons { get; set; } = new List<string>();
}

public sealed class PairEvaluation
{
    public bool IsMatch { get; set; }
    public bool IsIdentityValid { get; set; }
    public List<string> Reasons { get; set; } = new List<string>();
}
