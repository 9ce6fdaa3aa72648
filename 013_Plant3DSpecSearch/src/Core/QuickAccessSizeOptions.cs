/*
 * Builds the list of size choices offered for a set of spec rows. Parsed primary sizes are grouped
 * into equivalence classes using QuickAccessSizeMatching. Each class becomes one option, labelled
 * with all its spellings and sorted by value in the most common unit. Rows whose size text cannot
 * be parsed are appended afterwards as raw-text options.
 */
using System.Globalization;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.Core;

/// <summary>
/// RawSize is empty for parsed options and holds the label for unparsed ones, whose NominalSize is
/// null.
/// </summary>
internal sealed record QuickAccessSizeOption(string Label, string RawSize, QuickAccessNominalSize? NominalSize);

internal static class QuickAccessSizeOptions
{
    public static IReadOnlyList<QuickAccessSizeOption> Build(
        IReadOnlyList<SpecSearchRow> rows,
        Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals)
    {
        var metadataRows = rows
            .Select(row => (row, size: QuickAccessSizeMatching.PrimarySize(row)))
            .ToList();
        var pipeRows = metadataRows
            .Where(item => item.size != null
                && QuickAccessCatalog.Classify(item.row) == QuickAccessCategory.Pipe)
            .ToList();
        // The preferred unit is the one most pipe rows use, or most rows overall when no pipe row
        // has a parsed size. Ties go to "mm", and "mm" is also the default when nothing parses.
        string preferred = (pipeRows.Count > 0 ? pipeRows : metadataRows)
            .Where(item => item.size != null)
            .GroupBy(item => item.size!.Unit)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key == "mm" ? 0 : 1)
            .Select(group => group.Key)
            .FirstOrDefault() ?? "mm";

        var known = new List<List<QuickAccessNominalSize>>();
        foreach (var size in metadataRows
            .Where(item => item.size != null)
            .Select(item => item.size!)
            .Distinct())
        {
            // Each size is compared only with the first member of each existing group, so which
            // group a size joins depends on those first members alone.
            var group = known.FirstOrDefault(items => QuickAccessSizeMatching.AreEquivalent(items[0], size, nominalEquals));
            if (group == null)
                known.Add([size]);
            else
                group.Add(size);
        }

        var options = known
            .Select(group =>
            {
                var members = group
                    .OrderBy(size => size.Unit != preferred ? 1 : 0)
                    .ThenBy(size => size.Value)
                    .ToList();
                string label = string.Join(" / ", members.Select(Format));
                // Members are ordered preferred unit first, so the option's size is in the
                // preferred unit whenever the group has one; with mm preferred, 50 mm and 2 in
                // give "50 / 2\"".
                return new QuickAccessSizeOption(label, "", members[0]);
            })
            .OrderBy(option => SortValue(option.NominalSize!, preferred))
            .ThenBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
        options.AddRange(metadataRows
            .Where(item => item.size == null)
            .Select(item => QuickAccessCatalog.SizeLabel(item.row))
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .Select(label => new QuickAccessSizeOption(label, label, null)));
        return options;
    }

    private static double SortValue(QuickAccessNominalSize size, string preferred)
        => size.Unit == preferred ? size.Value : double.MaxValue;

    public static string Format(QuickAccessNominalSize size)
    {
        if (size.Unit != "in")
            return size.Value.ToString("0.########", CultureInfo.InvariantCulture);

        // Inch values are snapped to eighths: 1.5 gives 4 eighths, reduced to 1/2 for "1 1/2\"",
        // and 0.75 gives "3/4\"". Values more than 1e-8 off an eighth, such as 0.3, print as
        // decimals.
        int eighths = (int)Math.Round((size.Value % 1) * 8);
        double whole = Math.Floor(size.Value);
        if (Math.Abs(size.Value - (whole + eighths / 8.0)) > 1e-8)
            return size.Value.ToString("0.########", CultureInfo.InvariantCulture) + "\"";
        if (eighths == 0)
            return whole.ToString(CultureInfo.InvariantCulture) + "\"";

        int denominator = 8;
        while (eighths % 2 == 0)
        {
            eighths /= 2;
            denominator /= 2;
        }
        return (whole > 0 ? whole.ToString(CultureInfo.InvariantCulture) + " " : "")
            + eighths + "/" + denominator + "\"";
    }
}
