/*
 * Finds the Project Manager autogen property that best fits a tag column and returns the next free
 * number from it. The caller can then write that number back as the property's last used value.
 * GetCandidateResult works in a fixed order: it filters on the column name, then picks a property
 * with FindBestProjectAutogen, which scores words from the property against words from the class,
 * table and tag format context. It then prefers the live last-used value and increment, and steps
 * through candidates with FindNextAvailableValue, which checks each full tag against the set read
 * by ReadExactTags. Nothing is stored until Commit is called with the chosen candidate.
 */
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AssigntagExtended.Plant
{
    /// <summary>
    /// Holds exactly one outcome: Found sets a candidate and leaves the reason null, while
    /// Unavailable leaves the candidate null and may carry a reason, which may itself be null.
    /// </summary>
    public sealed record ProjectAutogenNumberResult(
        ProjectAutogenNumberCandidate? Candidate,
        string? UnavailableReason)
    {
        public static ProjectAutogenNumberResult Found(ProjectAutogenNumberCandidate candidate)
            => new(candidate, null);

        public static ProjectAutogenNumberResult Unavailable(string? reason = null)
            => new(null, reason);
    }

    public static class ProjectAutogenNumberResolver
    {
        /// <summary>
        /// Returns the next Project Manager autogen number for the tag, or null when none applies.
        /// </summary>
        public static ProjectAutogenNumberCandidate? GetCandidate(
            Project project,
            PnPTable table,
            string className,
            string counterColumn,
            int widthHint,
            int fixedLength = 0,
            DataLinksManager? dataLinksManager = null,
            string? partialTag = null,
            int currentRowIdToIgnore = -1,
            string? currentTagToKeepIfUnique = null)
            => GetCandidateResult(
                    project,
                    table,
                    className,
                    counterColumn,
                    widthHint,
                    fixedLength,
                    dataLinksManager,
                    partialTag,
                    currentRowIdToIgnore,
                    currentTagToKeepIfUnique)
                .Candidate;

        public static ProjectAutogenNumberResult GetCandidateResult(
            Project project,
            PnPTable table,
            string className,
            string counterColumn,
            int widthHint,
            int fixedLength = 0,
            DataLinksManager? dataLinksManager = null,
            string? partialTag = null,
            int currentRowIdToIgnore = -1,
            string? currentTagToKeepIfUnique = null)
        {
            // Only column names containing "Number" or "Loop", in any case, get an autogen number.
            // For example, "LineNumber" passes, while "Service" returns Unavailable with no
            // reason.
            if (!IsNumberColumn(counterColumn))
                return ProjectAutogenNumberResult.Unavailable();

            var property = FindBestProjectAutogen(project, table, className, counterColumn);
            // A blank key counts as no match, since Commit later looks the property up again by
            // this key.
            if (property == null || string.IsNullOrWhiteSpace(property.Key))
                return ProjectAutogenNumberResult.Unavailable();

            int lastUsed = property.LastUsed;
            // A zero increment becomes 1 so the next value always moves on from lastUsed. A
            // negative increment is kept as it is.
            int increment = property.Increment == 0 ? 1 : property.Increment;

            // Prefer the live project value over the property snapshot when available.
            try
            {
                // The live last-used value always replaces the snapshot, but the live increment is
                // taken only when it is nonzero. If the call throws, the snapshot values stand.
                if (project.GetProjectAutogenPropertyValue(property.Key, out int liveLastUsed, out int liveIncrement))
                {
                    lastUsed = liveLastUsed;
                    if (liveIncrement != 0) increment = liveIncrement;
                }
            }
            catch { }

            // A fixed length wins over the hint. Otherwise the width is the hint with a floor of
            // 1: a widthHint of 3 gives 3, and a widthHint of 0 gives 1.
            int padWidth = fixedLength > 0 ? fixedLength : Math.Max(1, widthHint);
            int nextValue = FindNextAvailableValue(
                dataLinksManager,
                table.Name,
                lastUsed,
                increment,
                padWidth,
                fixedLength,
                partialTag,
                currentRowIdToIgnore,
                currentTagToKeepIfUnique);

            // FindNextAvailableValue returns a negative value only when fixedLength is set and the
            // digits outgrow it. The message then shows the largest fitting number, for example
            // "999" for a fixed length of 3.
            if (nextValue < 0)
            {
                string max = fixedLength > 0 ? new string('9', fixedLength) : "(unknown)";
                return ProjectAutogenNumberResult.Unavailable(
                    $"{counterColumn} uses fixed numeric length {fixedLength}; project autogen '{property.Key}' cannot advance past {max}.");
            }

            // PadLeft only adds zeros: a nextValue of 7 with width 3 gives "007", while 1234 with
            // width 3 stays "1234".
            string numericPart = nextValue.ToString().PadLeft(padWidth, '0');
            return ProjectAutogenNumberResult.Found(new ProjectAutogenNumberCandidate(
                property.Key,
                numericPart,
                nextValue,
                lastUsed,
                increment));
        }

        /// <summary>
        /// Starts at lastUsed plus the step. With no DataLinksManager, no partial tag, no
        /// enlistment or an unreadable tag set, that first value is returned unchecked. Otherwise
        /// each value is padded, appended to partialTag and skipped while the resulting tag exists.
        /// For example, with lastUsed 5, step 1, partialTag "P-" and width 3, where "P-006" is
        /// taken: "P-006" is tried and skipped, then "P-007" is free, so the result is 7.
        /// </summary>
        private static int FindNextAvailableValue(
            DataLinksManager? dataLinksManager,
            string tableName,
            int lastUsed,
            int increment,
            int padWidth,
            int fixedLength,
            string? partialTag,
            int currentRowIdToIgnore,
            string? currentTagToKeepIfUnique)
        {
            int step = increment == 0 ? 1 : increment;
            int candidate = lastUsed + step;

            if (dataLinksManager == null || string.IsNullOrEmpty(partialTag))
                return candidate;

            // Skip numbers that would produce a tag already used by another row.
            var chain = PlantClassProvider.GetClassChain(tableName);
            // With no class chain, the table's own name is used to search for the enlistment.
            if (chain.Count == 0) chain = new[] { tableName };

            var enlistment = TagCandidateResolver.FindEnlistment(dataLinksManager, chain);
            if (enlistment == null) return candidate;

            var existing = ReadExactTags(dataLinksManager, enlistment, currentRowIdToIgnore, currentTagToKeepIfUnique);
            if (existing == null) return candidate;

            // At most 10000 values are checked. After that, the value reached by the last step is
            // returned without being checked.
            for (int guard = 0; guard < 10000; guard++)
            {
                string numericPart = candidate.ToString();
                // The length test uses the unpadded digits. With fixedLength 3, a candidate of
                // 1000 has four digits and gives -1.
                if (fixedLength > 0 && numericPart.Length > fixedLength)
                    return -1;

                string padded   = numericPart.PadLeft(padWidth, '0');
                string tagToTry = partialTag + padded;

                if (!existing.Contains(tagToTry))
                    return candidate;

                candidate += step;
            }

            return candidate;
        }

        /// <summary>Reads the set of existing tags in the enlisted table column.</summary>
        private static HashSet<string>? ReadExactTags(
            DataLinksManager dataLinksManager,
            EnlistmentMatch enlistment,
            int currentRowIdToIgnore,
            string? currentTagToKeepIfUnique)
        {
            PnPTable? table;
            // A failed or missing table lookup returns null, which FindNextAvailableValue treats
            // as "do not check for collisions".
            try { table = dataLinksManager.GetPnPDatabase()?.Tables[enlistment.Table]; }
            catch { return null; }
            if (table == null) return null;

            // Tags are compared ignoring case, so "p-007" blocks "P-007".
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (PnPRow existingRow in table.Select(""))
                {
                    int existingId = ReadRowId(existingRow);

                    // Only a nonnegative row id excludes a row. Rows whose id cannot be read come
                    // back as -1 and therefore never match.
                    if (currentRowIdToIgnore >= 0 && existingId == currentRowIdToIgnore)
                        continue;

                    object? val;
                    try { val = existingRow[enlistment.Column]; } catch { continue; }
                    if (val == null || val == DBNull.Value) continue;

                    string existingTag = val.ToString() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(existingTag)) continue;

                    // Re-saving the current tag must not count as a collision with itself.
                    if (currentRowIdToIgnore < 0
                        && !string.IsNullOrWhiteSpace(currentTagToKeepIfUnique)
                        && string.Equals(existingTag, currentTagToKeepIfUnique, StringComparison.OrdinalIgnoreCase))
                        continue;

                    set.Add(existingTag);
                }
            }
            catch { return null; }

            return set;
        }

        // PnPID may come back as int, long or text.
        private static int ReadRowId(PnPRow row)
        {
            try
            {
                object? raw = row["PnPID"];
                if (raw == null || raw == DBNull.Value) return -1;
                if (raw is int i) return i;
                // A long outside the int range falls through to int.TryParse, which also fails, so
                // the result is -1.
                if (raw is long l && l <= int.MaxValue && l >= int.MinValue) return (int)l;
                return int.TryParse(raw.ToString(), out int id) ? id : -1;
            }
            catch { return -1; }
        }

        /// <summary>Commit a successfully assigned Project Manager AutogenProperty.</summary>
        public static bool Commit(Project project, ProjectAutogenNumberCandidate candidate)
        {
            try
            {
                AutogenProperty? property = project.GetProjectAutogenProperty(candidate.Key);
                if (property == null)
                    return false;

                property.LastUsed = candidate.NumericValue;
                if (candidate.Increment != 0)
                    property.Increment = candidate.Increment;

                return project.SetProjectAutogenProperty(property);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Find the Project Manager AutogenProperty responsible for this tag column by scoring its words
        /// against the class, table, column and tag format context. Ties yield no result.
        /// </summary>
        private static AutogenProperty? FindBestProjectAutogen(
            Project project,
            PnPTable table,
            string className,
            string counterColumn)
        {
            AutogenProperty[] properties;
            try { properties = project.GetProjectAutogenProperties(); }
            catch { return null; }
            if (properties == null || properties.Length == 0)
                return null;

            string context = BuildContext(project, table, className, counterColumn);
            var contextWords = SignificantWords(context);

            // Only positive scores compete. They are ordered by score, then by key ignoring case,
            // so the list order does not depend on the property order.
            var scored = properties
                .Select(p => new { Property = p, Score = Score(p, context, contextWords, counterColumn) })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Property.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (scored.Count == 0)
                return null;
            // A tie at the top gives no property at all. Scores of 16, 16 and 4 return null, while
            // 16 and 12 return the first property.
            if (scored.Count > 1 && scored[0].Score == scored[1].Score)
                return null;
            return scored[0].Property;
        }

        /// <summary>
        /// Scoring works as follows. Each shared significant word adds 4 if it has five or more
        /// letters, otherwise 2. The counter column adds 2 when it equals one significant word of
        /// the property text. "valve" or "pump" appearing as a substring on both sides adds 12
        /// each. A key or display name starting with "Last" adds 1 once the score is positive. For
        /// example, key "LastValveNumber" in a valve context gives the words {valve}: 4 + 12 + 1 =
        /// 17.
        /// </summary>
        private static int Score(
            AutogenProperty property,
            string context,
            HashSet<string> contextWords,
            string counterColumn)
        {
            string key = property.Key ?? string.Empty;
            string display = property.DisplayName ?? string.Empty;
            string description = property.Description ?? string.Empty;
            string combined = $"{key} {display} {description}";
            var propertyWords = SignificantWords(combined);

            int score = 0;
            foreach (string word in propertyWords)
            {
                if (contextWords.Contains(word))
                    score += word.Length >= 5 ? 4 : 2;
            }

            // Column names such as "Number" are dropped as stop words, and multi-word names like
            // "LineNumber" are split, so only single significant words like "Loop" can earn this
            // bonus.
            if (ContainsWord(combined, counterColumn)) score += 2;

            // Strongly favour counters of the same valve/pump family.
            if (context.Contains("valve", StringComparison.OrdinalIgnoreCase) &&
                combined.Contains("valve", StringComparison.OrdinalIgnoreCase))
                score += 12;
            if (context.Contains("pump", StringComparison.OrdinalIgnoreCase) &&
                combined.Contains("pump", StringComparison.OrdinalIgnoreCase))
                score += 12;

            // "Last used" properties get a small bonus among matching candidates.
            if (score > 0 && (
                key.StartsWith("Last", StringComparison.OrdinalIgnoreCase) ||
                display.StartsWith("Last", StringComparison.OrdinalIgnoreCase)))
                score += 1;

            return score;
        }

        private static string BuildContext(Project project, PnPTable table, string className, string counterColumn)
        {
            // Missing format names become empty strings, which add no words.
            var values = new List<string>
            {
                className,
                table.Name,
                counterColumn,
                TagFormatReader.GetFormatOwnerTable(table)?.Name ?? string.Empty,
                TagFormatReader.GetFormatName(table) ?? string.Empty,
                TagFormatReader.GetFormatDisplayName(project, table) ?? string.Empty,
                TagFormatReader.GetFormatString(project, table) ?? string.Empty
            };

            // The class chain is optional context, so a failure here leaves the other values in
            // place.
            try { values.AddRange(PlantClassProvider.GetClassChain(table.Name)); } catch { }

            return string.Join(" ", values);
        }

        /// <summary>
        /// Lowercases each piece, drops pieces shorter than three characters, and drops the generic
        /// words below. For example, "Last Used Pump Number" gives {pump}.
        /// </summary>
        private static HashSet<string> SignificantWords(string text)
        {
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in SplitWords(text))
            {
                string word = raw.Trim().ToLowerInvariant();
                if (word.Length < 3) continue;
                switch (word)
                {
                    case "last": case "used": case "value": case "number": case "target":
                    case "object": case "counter":
                        continue;
                }
                words.Add(word);
            }
            return words;
        }

        /// <summary>
        /// Splits on every non-letter, non-digit character and where an uppercase letter follows a
        /// lowercase one. Digits stay attached and runs of capitals are not split, so
        /// "P3DLineGroup" gives "P3DLine" and "Group".
        /// </summary>
        private static IEnumerable<string> SplitWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;

            var current = new StringBuilder();
            char previous = '\0';
            foreach (char ch in text)
            {
                if (!char.IsLetterOrDigit(ch) ||
                    (current.Length > 0 && char.IsUpper(ch) && char.IsLower(previous)))
                {
                    if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                    // A separator becomes the previous character, so the letter after it is never
                    // treated as a camel-case boundary.
                    if (!char.IsLetterOrDigit(ch)) { previous = ch; continue; }
                }

                current.Append(ch);
                previous = ch;
            }
            if (current.Length > 0) yield return current.ToString();
        }

        /// <summary>
        /// The whole word is looked up in the split set, so text containing spaces or camel case
        /// never matches.
        /// </summary>
        private static bool ContainsWord(string text, string word) =>
            SignificantWords(text).Contains(word);

        private static bool IsNumberColumn(string columnName) =>
            columnName.Contains("Number", StringComparison.OrdinalIgnoreCase) ||
            columnName.Contains("Loop", StringComparison.OrdinalIgnoreCase);
    }
}
