/*
 * Finds the next free numeric counter for a partial tag by reading a table's rows directly.
 * FindNextNumber collects column values made of the partial tag followed only by digits. It builds
 * a set of taken counters, leaving out the row given by currentRowIdToIgnore, or a unique current
 * tag whose counter matches the caller's value. It then picks the smallest positive integer not
 * taken and zero-pads it to the most common observed suffix width, at least 2. A null result means
 * the table could not be found or read.
 */
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace AssigntagExtended.Plant;

/// <summary>
/// Fallback identifier discovery when classic datalinks enlistment gives no answer.
/// Scans every row in the class's table for column values that extend a partial tag with a
/// digit suffix, takes the smallest unused suffix, and zero-pads to match.
/// </summary>
public static class TagCandidateScanner
{
    public static ScanResult? FindNextNumber(
        DataLinksManager dlm,
        string tableName,
        string columnName,
        string partialTag,
        int currentValueWidthHint,
        string? currentTagToKeepIfUnique = null,
        int currentRowIdToIgnore = -1,
        string? currentCounterValueToKeepIfUnique = null)
    {
        // A null partial tag becomes empty, so every all-digit value in the column counts as a
        // match.
        partialTag ??= string.Empty;

        PnPTable? table;
        try
        {
            // Any failure to reach the database or table yields null rather than an exception.
            table = dlm.GetPnPDatabase()?.Tables[tableName];
        }
        catch
        {
            return null;
        }

        if (table is null)
        {
            return null;
        }

        var matches = new List<(string Tag, int IntValue, int ValueLength, int RowId)>();
        var observedWidths = new List<int>();
        var scannedRows = 0;

        try
        {
            // Rows whose column cannot be read are skipped individually, but a failure of the
            // enumeration itself abandons the whole scan with null.
            foreach (PnPRow row in table.Select(""))
            {
                scannedRows++;
                object? colValue;
                try
                {
                    colValue = row[columnName];
                }
                catch
                {
                    continue;
                }

                if (colValue is null || colValue == DBNull.Value)
                {
                    continue;
                }

                var tagValue = colValue.ToString() ?? string.Empty;
                // Requiring a longer value guarantees a non-empty remainder; for example, partial
                // "P-" and value "P-012" leave "012".
                if (tagValue.Length <= partialTag.Length || !tagValue.StartsWith(partialTag, StringComparison.Ordinal))
                {
                    continue;
                }

                var remainder = tagValue.Substring(partialTag.Length);
                if (!IsAllDigits(remainder))
                {
                    continue;
                }

                if (!int.TryParse(remainder, out var intValue))
                {
                    // Value too large for int32 — skip it for numeric-increment purposes rather than crash.
                    continue;
                }

                matches.Add((tagValue, intValue, remainder.Length, ReadRowId(row)));
                observedWidths.Add(remainder.Length);
            }
        }
        catch
        {
            return null;
        }

        // Exclusion by row id takes precedence: when the ignored row is present, the
        // keep-if-unique rule below is switched off.
        var ignoringCurrentSameRow = currentRowIdToIgnore >= 0 &&
                                     matches.Any(m => m.RowId == currentRowIdToIgnore);
        var currentTagMatchCount = string.IsNullOrWhiteSpace(currentTagToKeepIfUnique)
            ? 0
            : matches.Count(m => string.Equals(m.Tag, currentTagToKeepIfUnique, StringComparison.OrdinalIgnoreCase));

        var used = new HashSet<int>();
        foreach (var m in matches)
        {
            if (currentRowIdToIgnore >= 0 && m.RowId == currentRowIdToIgnore)
            {
                // Exclude the row being validated so we don't consider its current tag taken by itself.
                continue;
            }

            // The counter is rebuilt at its stored width before comparing, so a value of 7 with
            // width 3 becomes "007" and must equal the caller's string exactly.
            if (!ignoringCurrentSameRow && currentTagMatchCount == 1 &&
                !string.IsNullOrWhiteSpace(currentCounterValueToKeepIfUnique) &&
                string.Equals(m.Tag, currentTagToKeepIfUnique, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.IntValue.ToString().PadLeft(m.ValueLength, '0'), currentCounterValueToKeepIfUnique, StringComparison.Ordinal))
            {
                // The current tag is unique in the table: keep its known counter value available
                // instead of treating it as taken.
                continue;
            }

            used.Add(m.IntValue);
        }

        // Gaps are reused: taken counters {1, 2, 4} give 3, and an empty set gives 1.
        var nextInt = 1;
        while (used.Contains(nextInt))
        {
            nextInt++;
        }

        // Widths include the ignored or kept rows too; for widths [3, 3, 2], the result is 3, and
        // the counter 3 becomes "003".
        var padWidth = observedWidths.Count > 0
            ? Math.Max(2, MostCommon(observedWidths))
            : Math.Max(2, currentValueWidthHint);

        var columnValue = nextInt.ToString().PadLeft(padWidth, '0');
        // MatchingRows here is the number of distinct taken counters, not the raw match count.
        return new ScanResult(columnValue, scannedRows, used.Count, padWidth);
    }

    private static bool IsAllDigits(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        foreach (var c in s)
        {
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private static int MostCommon(List<int> values)
    {
        // GroupBy keeps first-seen order and OrderByDescending is stable, so a tie goes to the
        // width that appeared first.
        return values.GroupBy(v => v)
                     .OrderByDescending(g => g.Count())
                     .First().Key;
    }

    /// <summary>
    /// Returns -1 when PnPID is missing, null, unreadable or outside the int range. Such rows never
    /// equal a non-negative row id to ignore.
    /// </summary>
    private static int ReadRowId(PnPRow row)
    {
        try
        {
            var raw = row["PnPID"];
            if (raw is null || raw == DBNull.Value)
            {
                return -1;
            }

            if (raw is int i)
            {
                return i;
            }

            if (raw is long l && l <= int.MaxValue && l >= int.MinValue)
            {
                return (int)l;
            }

            // This is the last resort for other value types: their text form is parsed, and -1 is
            // used if parsing fails.
            return int.TryParse(raw.ToString(), out var parsed) ? parsed : -1;
        }
        catch
        {
            return -1;
        }
    }
}
