/*
 * Maps block attribute tags to numbered revision-table rows. Each tag is normalized, a trailing
 * slot number is split off, and the remaining prefix is matched against the known prefixes of each
 * schema field. Tags that yield no slot or no matching field are dropped. Only slots that received
 * a revision-code tag are returned, ordered by slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Plant3DRevisionManager.Core;
/// <summary>Detects defensible source-attribute naming patterns. No guessing when ambiguous.</summary>
public static class RevisionAttributePatternDetector
{
    public static IReadOnlyList<RevisionRowMapping> Detect(IEnumerable<string> attributeTags, IEnumerable<RevisionFieldDefinition> fields)
    {
        var tags = attributeTags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var schemaFields = fields.ToList();
        var rows = new Dictionary<int, RevisionRowMapping>();

        foreach (var tag in tags)
        {
            // For example, "Rev_Date 3" normalizes to "REVDATE3", which gives prefix "REVDATE" and
            // slot 3.
            if (!TrySplitSlot(Normalize(tag), out var prefix, out int slot)) continue;
            // When the prefixes of several fields match, the first field in schema order wins.
            var field = schemaFields.FirstOrDefault(candidate => Prefixes(candidate).Any(known => string.Equals(prefix, known, StringComparison.OrdinalIgnoreCase)));
            if (field == null) continue;
            if (!rows.TryGetValue(slot, out var row)) rows[slot] = row = new RevisionRowMapping { Slot = slot };
            // A later tag for the same field and slot replaces an earlier one, so "REV1" after
            // "REVISION1" keeps "REV1".
            row.AttributeTags[field.Id] = tag;
        }
        return rows.Values.Where(row => !string.IsNullOrWhiteSpace(row.TagFor("revision-code"))).OrderBy(row => row.Slot).ToList();
    }

    private static IEnumerable<string> Prefixes(RevisionFieldDefinition field)
    {
        if (field.IsSystem) return new[] { "REVISION", "REV" };
        if (string.Equals(field.Id, "date", StringComparison.OrdinalIgnoreCase)) return new[] { "REVISIONDATE", "REVDATE", "DATE" };
        if (string.Equals(field.Id, "description", StringComparison.OrdinalIgnoreCase)) return new[] { "REVISIONDESCRIPTION", "REVDESCRIPTION", "REVDESC", "DESCRIPTION", "DESC" };
        return new[] { Normalize(field.Label) };
    }
    private static bool TrySplitSlot(string value, out string prefix, out int slot)
    {
        slot = 0;
        int split = value.Length;
        while (split > 0 && char.IsDigit(value[split - 1])) split--;
        prefix = value.Substring(0, split);
        // Fails when there are no trailing digits, only digits, slot zero, or a number too large
        // for int, so "REV", "12" and "REV0" are all rejected.
        return split > 0 && split < value.Length && int.TryParse(value.Substring(split), NumberStyles.None, CultureInfo.InvariantCulture, out slot) && slot > 0;
    }
    private static string Normalize(string value) => new string(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
