/*
 * Scans the project's registered drawings, collecting every file name and, from drawings in the
 * counter scope, the counter values parsed out of names the pattern's counter regex matches. From
 * those counters it picks the next number past the highest one, skipping any whose rendered name
 * is already taken, then offers unused gaps in the sequence after it. NormalizeDrawingName cleans
 * up a typed name, and EnsureAvailable checks a name against the name set of a snapshot produced
 * by Scan.
 */
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Runtime;
using Plant3DDrawingRegister.Config;

namespace Plant3DDrawingRegister.Core;

public sealed record DrawingNumberSuggestion(long Counter, string DrawingName, bool IsNext)
{
    /// <summary>
    /// The gap label is padded with spaces so that both kinds of entry line up in a fixed-width
    /// list.
    /// </summary>
    public string DisplayText =>
        IsNext ? "Next in sequence: " + DrawingName : "Available gap:     " + DrawingName;
}

public sealed record DrawingNumberSnapshot(
    IReadOnlyList<DrawingNumberSuggestion> Suggestions,
    IReadOnlySet<string> ExistingFileNames);

public static class DrawingNumberCatalog
{
    /// <summary>
    /// The limit applies to the whole list, so at most this many gaps follow the single next-slot
    /// entry.
    /// </summary>
    private const int MaximumGapSuggestions = 20;

    public static DrawingNumberSnapshot Scan(
        DrawingTypeConfig config,
        PlantProjectContext context,
        ProjectFolderInfo targetFolder,
        DrawingNamePattern pattern,
        DateTime date,
        IReadOnlyDictionary<string, string>? inputs = null)
    {
        // Existing file names are collected for every scope because a file name
        // may not be reused anywhere in the project tree.
        var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var observedCounters = new HashSet<long>();
        foreach (var drawing in context.ProjectPart.GetPnPDrawingFiles())
        {
            var resolvedPath = drawing.ResolvedFilePath;
            if (string.IsNullOrWhiteSpace(resolvedPath))
                continue;

            var fileName = Path.GetFileName(resolvedPath);
            if (!string.IsNullOrWhiteSpace(fileName))
                existingNames.Add(fileName);

            // Plant remains the authority for which folder a drawing belongs to.
            ProjectFolderInfo drawingFolder;
            try
            {
                drawingFolder = context.ResolveFolderForPath(resolvedPath);
            }
            catch
            {
                continue;
            }

            // With folder scope, only drawings whose folder GUID matches the target folder add
            // counters. Their file names were already recorded above.
            var isInCounterScope = config.Scope == DrawingNumberScope.Project ||
                                   drawingFolder.Guid.Equals(targetFolder.Guid, StringComparison.OrdinalIgnoreCase);
            if (!isInCounterScope || !pattern.HasCounter)
                continue;

            Regex matcher;
            try
            {
                // The regex is built from the drawing's own folder path, so in project scope the
                // counter is read correctly from names rendered for other folders.
                matcher = pattern.CreateCounterRegex(drawingFolder.RelativePath, date, context);
            }
            catch
            {
                continue;
            }

            var match = matcher.Match(fileName);
            // A counter too large for long fails TryParse and is ignored.
            if (match.Success &&
                long.TryParse(match.Groups["counter"].Value, out var value))
            {
                observedCounters.Add(value);
            }
        }

        if (!pattern.HasCounter)
            return new DrawingNumberSnapshot(Array.Empty<DrawingNumberSuggestion>(), existingNames.AsReadOnlySet());

        // Example: with start 1, step 2 and observed {1, 4}, the highest value 4 gives next 6.
        var nextCounter = observedCounters.Count == 0
            ? config.CounterStart
            : checked(observedCounters.Max() + config.CounterStep);
        var nextName = pattern.Render(nextCounter, targetFolder.RelativePath, date, inputs, context);
        // Any existing name, including one in another folder, pushes the counter on by one more
        // step.
        while (existingNames.Contains(nextName))
        {
            // Another folder may already use the natural next number.
            nextCounter = checked(nextCounter + config.CounterStep);
            nextName = pattern.Render(nextCounter, targetFolder.RelativePath, date, inputs, context);
        }

        var suggestions = new List<DrawingNumberSuggestion>
        {
            // The natural next slot is first.
            new(nextCounter, nextName, IsNext: true)
        };

        // Missing sequence slots are useful when an old drawing was deleted.
        // They are offered after the natural next slot, not ahead of it.
        var expected = config.CounterStart;
        // Only counters on the start/step grid can leave gaps. With start 1 and step 2, observed 4
        // is skipped while 1 advances expected to 3.
        foreach (var observed in observedCounters.Where(value =>
                     value >= config.CounterStart &&
                     (value - config.CounterStart) % config.CounterStep == 0).OrderBy(value => value))
        {
            while (expected < observed && suggestions.Count <= MaximumGapSuggestions)
            {
                AddGap(expected);
                expected = checked(expected + config.CounterStep);
            }

            // Once the limit is reached, the remaining observed values are not checked.
            if (suggestions.Count > MaximumGapSuggestions)
                break;
            if (expected == observed)
                expected = checked(expected + config.CounterStep);
        }

        // This fills the gaps after the last aligned counter. In the example it adds 3 and 5
        // before next 6.
        while (expected < nextCounter && suggestions.Count <= MaximumGapSuggestions)
        {
            AddGap(expected);
            expected = checked(expected + config.CounterStep);
        }

        return new DrawingNumberSnapshot(suggestions, existingNames.AsReadOnlySet());

        void AddGap(long value)
        {
            // A gap whose rendered name already exists is dropped without being listed.
            var name = pattern.Render(value, targetFolder.RelativePath, date, inputs, context);
            if (!existingNames.Contains(name))
                suggestions.Add(new DrawingNumberSuggestion(value, name, false));
        }
    }

    public static string NormalizeDrawingName(string value)
    {
        // For example, "  P-100.DWG " becomes "P-100.dwg" and "P-100" becomes "P-100.dwg", because
        // the extension is always rewritten in lower case.
        var name = Path.GetFileName(value.Trim());
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Enter a drawing file name.");

        // GetFileName removes any directory part, so input such as "a\b.dwg" no longer equals the
        // trimmed text and is rejected.
        if (!string.Equals(name, value.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Enter a file name only, without a folder path.");

        if (!name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            name += ".dwg";

        var stem = Path.GetFileNameWithoutExtension(name);
        if (string.IsNullOrWhiteSpace(stem) || stem.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("The drawing file name contains invalid characters.");

        if (stem.EndsWith(".", StringComparison.Ordinal) || stem.Length > 240)
            throw new InvalidOperationException("The drawing file name ends with a period or is longer than 240 characters.");

        // Trailing spaces and dots are trimmed before the check, so "CON " is rejected as well.
        if (Regex.IsMatch(stem.TrimEnd(' ', '.'), @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase))
            throw new InvalidOperationException("'" + stem + "' is a reserved Windows file name.");

        return stem + ".dwg";
    }

    public static void EnsureAvailable(
        DrawingNumberSnapshot snapshot,
        string drawingName,
        DrawingKind kind)
    {
        // This only checks the snapshot, so a file added after Scan ran is not detected here.
        if (snapshot.ExistingFileNames.Contains(drawingName))
            throw new InvalidOperationException(
                "A " + kind.DisplayName() + " drawing named '" + drawingName +
                "' already exists in the project. Choose another drawing number.");
    }
}
