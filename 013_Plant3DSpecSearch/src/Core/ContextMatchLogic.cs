/*
 * Compares mapped property values between two components and collects a line's descendants in a
 * child-to-parent tree. FieldsMatch requires every mapped pair to be present, non-blank and
 * exactly equal. Descendants walks the tree breadth-first and stops at ids that belong to other
 * lines.
 */
namespace Plant3DSpecSearch.Core;

using Plant3DSpecSearch.Context;
using System;
using System.Collections.Generic;
using System.Linq;

public static class ContextMatchLogic
{
    /// <summary>
    /// An empty mapping returns false with "No field mapping."; the first failing field sets the
    /// reason and ends the check.
    /// </summary>
    public static bool FieldsMatch(IReadOnlyDictionary<string, string> source, IReadOnlyDictionary<string, string> destination, IEnumerable<ContextFieldMap> fields, out string reason)
    {
        var any = false;
        foreach (var field in fields)
        {
            any = true;
            if (!source.TryGetValue(field.SourceProperty, out var sourceValue) || string.IsNullOrWhiteSpace(sourceValue)) { reason = "Missing source property: " + field.SourceProperty; return false; }
            if (!destination.TryGetValue(field.DestinationProperty, out var destinationValue) || string.IsNullOrWhiteSpace(destinationValue)) { reason = "Missing destination property: " + field.DestinationProperty; return false; }
            // The comparison is ordinal, so "ABC" and "abc" do not match.
            if (!string.Equals(sourceValue, destinationValue, StringComparison.Ordinal)) { reason = field.SourceProperty + " does not exactly match " + field.DestinationProperty + "."; return false; }
        }
        reason = any ? "Exact property match." : "No field mapping.";
        return any;
    }

    public static HashSet<int> Descendants(int lineId, IEnumerable<KeyValuePair<int, int>> childToParent, ISet<int> otherLineIds)
    {
        // Inverts the pairs into a parent-to-children map with duplicate children removed.
        var children = childToParent.GroupBy(pair => pair.Value).ToDictionary(group => group.Key, group => group.Select(pair => pair.Key).Distinct().ToList());
        var selected = new HashSet<int> { lineId };
        var queue = new Queue<int>();
        queue.Enqueue(lineId);
        while (queue.Count > 0)
        {
            var parent = queue.Dequeue();
            if (!children.TryGetValue(parent, out var childIds))
                continue;
            foreach (var child in childIds)
            {
                // Ids in otherLineIds are skipped along with their subtrees, and a failed Add
                // prevents revisits in cycles. For example, pairs 2→1, 3→2 and 4→1 with lineId 1
                // and otherLineIds {4} yield {1, 2, 3}.
                if (otherLineIds.Contains(child) || !selected.Add(child))
                    continue;
                queue.Enqueue(child);
            }
        }
        return selected;
    }
}
