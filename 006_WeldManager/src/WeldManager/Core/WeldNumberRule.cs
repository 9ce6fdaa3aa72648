/*
 * Describes a numbering series: a named set of weld classes with its own start number. It also
 * checks that a set of series can be numbered together without conflict.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WeldManager.Core;

/// <summary>A weld-number series: welds that use any of its classes are numbered
/// independently upward from the configured start.</summary>
public sealed class WeldNumberRule
{
    public string Name { get; set; } = "Weld series";
    public List<string> Classes { get; set; } = [];
    public int StartNumber { get; set; } = 1;
    /// <summary>
    /// Class membership ignores case, matching the comparer Validate uses to keep classes unique.
    /// </summary>
    internal bool Includes(string className) => Classes.Contains(className, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rejects numbers below 1, so a series never formats a non-positive number.
    /// </summary>
    internal string Format(int number) => number >= 1 ? number.ToString(CultureInfo.InvariantCulture)
        : throw new InvalidOperationException("Start number must be positive.");
    internal int ReadNumber(string value) => WeldNumberPlanning.PositiveNumber(value);

    /// <summary>
    /// Throws on the first problem found: a null or blank name, a name repeated after trimming
    /// (ignoring case), a start below 1, no classes, a blank class, or a class already claimed by
    /// an earlier series. Unique classes mean each weld falls into at most one series.
    /// </summary>
    internal static void Validate(IReadOnlyList<WeldNumberRule> rules)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in rules)
        {
            if (rule is null || string.IsNullOrWhiteSpace(rule.Name) || !names.Add(rule.Name.Trim()))
                throw new InvalidOperationException("Give every series a unique name.");
            if (rule.StartNumber < 1)
                throw new InvalidOperationException(rule.Name + ": start number must be positive.");
            if (rule.Classes is not { Count: > 0 })
                throw new InvalidOperationException(rule.Name + ": select at least one weld class.");
            foreach (var c in rule.Classes)
                if (string.IsNullOrWhiteSpace(c) || !classes.Add(c))
                    throw new InvalidOperationException("Each weld class can belong to only one series: " + c + ".");
        }
    }
}
