/*
 * Condenses raw issue strings into one line per distinct reason. Create parses each string, counts
 * it into its group and keeps any object handles, then orders the groups by priority tier and,
 * within a tier, by first appearance. IssueGroup accumulates the counts and renders the final
 * line.
 */
using System.Text.RegularExpressions;

namespace Plant3DInteractiveExport.ThreeD;

/// <summary>
/// Produces a deterministic operator-facing explanation without discarding diagnostic detail.
/// Bare reports remain aggregate notices; reports with an object handle preserve that object in
/// their concise description.
/// </summary>
internal static class ExportIssueSummary
{
    /// <summary>
    /// Group 1 is one or more hex handles joined by '/', group 2 is the separator that marks an
    /// omission, and group 3 is the reason; "Object 1A/2B skipped in full: X" yields handle
    /// "1A/2B", omitted, reason "X".
    /// </summary>
    private static readonly Regex OwnerIssue = new Regex(
        @"^Object ([0-9A-Fa-f]+(?:/[0-9A-Fa-f]+)*)(: | skipped in full: )(.+)$",
        RegexOptions.CultureInvariant);

    public static System.Collections.Generic.List<string> Create(System.Collections.Generic.IEnumerable<string> issues)
    {
        var groups = new System.Collections.Generic.Dictionary<string, IssueGroup>(System.StringComparer.Ordinal);
        foreach (var rawIssue in issues)
        {
            // A string that does not match keeps its full text as the reason and contributes no
            // handle.
            var match = OwnerIssue.Match(rawIssue);
            bool owned = match.Success, omitted = owned && match.Groups[2].Value == " skipped in full: ";
            string reason = owned ? match.Groups[3].Value : rawIssue;
            // Affected and omitted objects are separate facts even when the source reason is identical.
            string key = (omitted ? "omitted:" : "notice:") + reason;
            if (!groups.TryGetValue(key, out var group))
            {
                // Lower tiers sort first: omitted Xref reasons 0, other omissions 1, unavailable
                // properties or metadata connection 2, unlisted notices 3, "pipe exported as" 4,
                // "connector subparts " 5.
                int priority = omitted && reason.StartsWith("Xref '", System.StringComparison.Ordinal) ? 0 :
                    omitted ? 1 :
                    reason.IndexOf("properties unavailable", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                        reason.StartsWith("Plant metadata connection unavailable", System.StringComparison.Ordinal) ? 2 :
                        reason.StartsWith("pipe exported as", System.StringComparison.Ordinal) ? 4 :
                        reason.StartsWith("connector subparts ", System.StringComparison.Ordinal) ? 5 : 3;
                // groups.Count before the Add is this group's first-seen index, which breaks ties
                // inside a priority tier.
                group = new IssueGroup(reason, omitted, priority, groups.Count);
                groups.Add(key, group);
            }
            group.Reports++;
            if (owned)
                group.Handles.Add(match.Groups[1].Value);
        }
        // OrderBy and ThenBy are stable, so groups sort by tier and then by the order in which
        // their reasons first appeared.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable
            .Select(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(groups.Values, g => g.Priority), g => g.Order), g => g.Format()));
    }

    private sealed class IssueGroup
    {
        public readonly string Reason;
        public readonly bool Omitted;
        public readonly int Priority;
        public readonly int Order;
        /// <summary>
        /// Case-insensitive, so "1a" and "1A" are counted as one object.
        /// </summary>
        public readonly System.Collections.Generic.HashSet<string> Handles =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        public int Reports;

        public IssueGroup(string reason, bool omitted, int priority, int order)
        { Reason = reason; Omitted = omitted; Priority = priority; Order = order; }

        public string Format()
        {
            // With no handles, the line is the reason alone for one report, or for example "3
            // reports: X" for three.
            if (Handles.Count == 0)
                return Reports == 1 ? Reason : $"{Reports:N0} reports: {Reason}";
            // At most five handles are printed, followed by an ellipsis when more exist; the
            // leading count is distinct handles, not reports.
            string list = string.Join(", ", System.Linq.Enumerable.Take(Handles, 5));
            if (Handles.Count > 5) list += ", …";
            string omitted = Omitted && Reason.StartsWith("Xref '", System.StringComparison.Ordinal)
                ? " Referenced model content is missing from this delivery."
                : "";
            return $"{Handles.Count:N0} {(Omitted ? "omitted" : "affected")} object(s): {Reason}{omitted} Handles: {list}";
        }
    }
}
