/*
 * Plans weld numbers as a list of old-to-new changes without applying them. With series
 * configured, each series is numbered on its own from its start number. Without them, all eligible
 * welds share one sequence. Numbers still held elsewhere in the project are skipped, and only
 * eligible welds change: blank ones only, unless renumbering. NumberKey and DuplicateKey turn
 * numbers into keys, so equal numbers written differently compare as equal.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace WeldManager.Core;

internal sealed record WeldNumberSnapshot(int RowId, string ClassName, string Number);

public sealed record WeldNumberChange(int RowId, string ClassName, string OldValue, string NewValue);

internal static class WeldNumberPlanning
{
    /// <summary>
    /// Passes the drawing's own welds as the project, so only numbers within this drawing count as
    /// taken.
    /// </summary>
    internal static List<WeldNumberChange> BuildForDrawing(
        IReadOnlyList<WeldNumberSnapshot> ordered, bool renumber, HashSet<int> eligible = null,
        IReadOnlyList<WeldNumberRule> rules = null)
        => Build(ordered, ordered, renumber, eligible, rules);

    internal static int PositiveNumber(string value) => int.TryParse(value.Trim(),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : 0;

    /// <summary>
    /// Normalises a number for comparison. A plain positive integer drops its leading zeros, so
    /// "007" gives "7". Otherwise trailing digits are canonicalised after an upper-cased prefix, so
    /// "w-012" gives "W-12". Text with no positive trailing number is only upper-cased.
    /// </summary>
    internal static string NumberKey(string value)
    {
        value = value.Trim();
        var exact = PositiveNumber(value);
        if (exact > 0) return exact.ToString(CultureInfo.InvariantCulture);
        var digitStart = value.Length;
        while (digitStart > 0 && value[digitStart - 1] is >= '0' and <= '9') digitStart--;
        var trailing = PositiveNumber(value.Substring(digitStart));
        return trailing <= 0
            ? value.ToUpperInvariant()
            : value.Substring(0, digitStart).ToUpperInvariant() + trailing.ToString(CultureInfo.InvariantCulture);
    }

    internal static string DuplicateKey(string className, string number, IReadOnlyList<WeldNumberRule> rules)
    {
        if (string.IsNullOrWhiteSpace(number)) return "";
        // The first series that includes the class decides the key, so equal numbers in different
        // series don't collide; "007" in series "Shop" gives "SHOP|7".
        var rule = rules.FirstOrDefault(r => r.Includes(className));
        if (rule is null) return "unconfigured|" + NumberKey(number);
        var parsed = rule.ReadNumber(number);
        return rule.Name.Trim().ToUpperInvariant() + "|" +
               (parsed > 0 ? parsed.ToString(CultureInfo.InvariantCulture) : NumberKey(number));
    }

    internal static List<WeldNumberChange> Build(IReadOnlyList<WeldNumberSnapshot> ordered,
        IReadOnlyList<WeldNumberSnapshot> project, bool renumber, HashSet<int> eligible = null,
        IReadOnlyList<WeldNumberRule> rules = null)
    {
        if (rules is { Count: > 0 })
        {
            WeldNumberRule.Validate(rules);
            var planned = new List<WeldNumberChange>();
            foreach (var rule in rules)
            {
                var classOrdered = ordered.Where(w => rule.Includes(w.ClassName)).ToList();
                var classPending = classOrdered.Where(w => (eligible is null || eligible.Contains(w.RowId)) &&
                    (renumber || string.IsNullOrWhiteSpace(w.Number))).ToList();
                if (classPending.Count == 0) continue;
                var replacing = classPending.Select(w => w.RowId).ToHashSet();
                var considered = project.Concat(classOrdered).Where(w => rule.Includes(w.ClassName)).ToList();
                // When renumbering, the welds being replaced free their old numbers; every other
                // number in the series, across the project and this drawing, stays taken.
                var classUsed = considered.Where(w => !renumber || !replacing.Contains(w.RowId))
                    .Select(w => rule.ReadNumber(w.Number)).Where(n => n > 0).ToHashSet();
                var current = considered.Select(w => rule.ReadNumber(w.Number)).DefaultIfEmpty(0).Max();
                // Renumbering restarts at the start number; otherwise numbering continues after
                // the series maximum, e.g. start 100 with 100 and 101 used gives 102 and 103.
                var n = renumber || current < rule.StartNumber ? rule.StartNumber : checked(current + 1);
                for (var index = 0; index < classPending.Count; index++)
                {
                    while (classUsed.Contains(n)) n = checked(n + 1);
                    var weld = classPending[index];
                    planned.Add(new WeldNumberChange(weld.RowId, weld.ClassName, weld.Number, rule.Format(n)));
                    classUsed.Add(n);
                    // Advancing only between welds keeps checked arithmetic from overflowing after
                    // the last assignment.
                    if (index + 1 < classPending.Count) n = checked(n + 1);
                }
            }
            var byRow = planned.ToDictionary(p => p.RowId);
            // Changes come back in drawing order rather than series order; welds whose class no
            // series includes get no change.
            return ordered.Where(w => byRow.ContainsKey(w.RowId)).Select(w => byRow[w.RowId]).ToList();
        }

        var active = ordered.Where(w => eligible is null || eligible.Contains(w.RowId)).Select(w => w.RowId).ToHashSet();
        // Without series, one sequence spans all classes; when renumbering, only the eligible
        // welds' numbers are released.
        var used = project.Where(w => !renumber || !active.Contains(w.RowId))
            .Select(w => PositiveNumber(w.Number)).Where(n => n > 0).ToHashSet();
        var pending = ordered.Where(w => (eligible is null || eligible.Contains(w.RowId)) &&
            (renumber || string.IsNullOrWhiteSpace(w.Number))).ToList();
        var changes = new List<WeldNumberChange>();
        if (pending.Count == 0) return changes;

        var largest = project.Concat(ordered).Select(w => PositiveNumber(w.Number)).DefaultIfEmpty(0).Max();
        // For example, project numbers 3 and 7 with two blank welds yield 8 and 9; renumbering
        // starts at 1 and skips numbers still kept.
        var next = renumber ? 1 : checked(largest + 1);
        for (var index = 0; index < pending.Count; index++)
        {
            while (used.Contains(next)) next = checked(next + 1);
            var weld = pending[index];
            changes.Add(new WeldNumberChange(weld.RowId, weld.ClassName, weld.Number, next.ToString(CultureInfo.InvariantCulture)));
            used.Add(next);
            if (index + 1 < pending.Count) next = checked(next + 1);
        }
        return changes;
    }
}
