/*
 * Looks up the tag format that applies to a Plant table and splits it into literal text and
 * placeholder tokens. The format name is read from the TagFormatName attribute of the nearest
 * table up the BaseTable chain that sets one, and the format string is then fetched from the
 * project under that name. Parse turns the string into an ordered token list. The query helpers
 * read width, format and prefix hints from that list, and Render joins it back together with
 * supplied values. Lookups against the project or table catch exceptions and return null or an
 * empty result instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Plant;

namespace AssigntagExtended.Plant
{
    /// <summary>
    /// Reads the project's tag-format string and tokenises it.
    /// Two placeholder syntaxes are recognised:
    ///
    ///   #(NPD), #(+CLASS.NPD^NNN) — hash form, with an optional class prefix
    ///                               and an optional format hint after '^'
    ///   {NPD}, {NPD,FMT,WIDTH}    — curly form, with optional format and
    ///                               width hints
    ///
    /// Width hints are all 'N', all '0' or a positive number.
    ///
    /// This parser does not resolve references against equipment tables,
    /// do numeric down-sizing, or validate property names against schema.
    /// </summary>
    internal static class TagFormatReader
    {
        // Two alternatives matched simultaneously:
        //
        //   1) Curly form:          {NAME}, {NAME,FMT}, or {NAME,FMT,WIDTH}
        //      NAME may be any text without commas or braces (e.g. CLASSNAME, NPD).
        //      FMT may be numeric ("05", "3") or a free value hint.
        //      WIDTH is optional.
        //
        //   2) Hash form (with optional leading '+' and optional "CLASS."
        //      prefix): #(PROP) or #(PROP^FMT).
        private static readonly Regex PlaceholderRegex = new(
            @"\{(?<curly>[^,{}]+)(?:,(?<curlyFormat>[^,{}]*))?(?:,(?<curlyWidth>[^{}]*))?\}" +
            @"|#\(\+?(?<prefix>(?:[A-Za-z_][A-Za-z0-9_]*)?\.)?(?<hash>[A-Za-z_][A-Za-z0-9_]*)(?:\^(?<hashFormat>[^)]*))?\)",
            RegexOptions.Compiled);

        /// <summary>
        /// Placeholders and literal runs share this record. For a literal, Text is the raw text and
        /// the hints keep their defaults. For a placeholder, Text is the trimmed property name,
        /// Prefix keeps its trailing dot, and WidthHint is 0 when no usable width was given.
        /// </summary>
        public sealed record Token(
            bool IsPlaceholder,
            string Text,
            string? Prefix = null,
            string? FormatHint = null,
            int WidthHint = 0)
        {
            /// <summary>
            /// ColumnName is just Text, so the class prefix plays no part in column lookups:
            /// #(A.NPD) and {NPD} both answer to NPD.
            /// </summary>
            public string ColumnName => Text;
        }

        /// <summary>
        /// Returns an empty list rather than null when no format string can be found, so callers
        /// can iterate the result directly.
        /// </summary>
        public static IReadOnlyList<Token> GetFormatTokens(Project project, PnPTable table)
        {
            var formatString = ResolveFormatString(project, table);
            if (string.IsNullOrEmpty(formatString))
                return Array.Empty<Token>();
            return Parse(formatString);
        }

        public static string? GetFormatString(Project project, PnPTable table) =>
            ResolveFormatString(project, table);

        public static string? GetFormatName(PnPTable table) =>
            ResolveFormatName(table);

        /// <summary>
        /// Walks the regex matches left to right, with a cursor marking the end of the previous
        /// match. Any gap before a match becomes a literal token, and text after the last match
        /// becomes a final one. Example: "P-{NPD,05}-#(SEQ^NNN)" yields literal "P-", NPD with
        /// format "05" and width 0, literal "-", and SEQ with format "NNN" and width 3. Text that
        /// does not fit either pattern stays literal.
        /// </summary>
        public static IReadOnlyList<Token> Parse(string format)
        {
            var result = new List<Token>();
            var cursor = 0;
            foreach (Match m in PlaceholderRegex.Matches(format))
            {
                if (m.Index > cursor)
                    result.Add(new Token(false, format.Substring(cursor, m.Index - cursor)));

                var isCurly = m.Groups["curly"].Success && m.Groups["curly"].Length > 0;
                var name = isCurly
                    ? m.Groups["curly"].Value.Trim()
                    : m.Groups["hash"].Value.Trim();

                string? prefix = null;
                if (!isCurly && m.Groups["prefix"].Success && m.Groups["prefix"].Length > 0)
                {
                    // includes trailing dot, e.g. "TARGETOBJECT."
                    prefix = m.Groups["prefix"].Value;
                }

                string? formatHint = null;
                var widthHint = 0;
                // In curly form the width comes only from the third field; the second field is
                // kept as the format hint without being read as a width, so {NPD,05} has width 0.
                if (isCurly)
                {
                    if (m.Groups["curlyFormat"].Success && m.Groups["curlyFormat"].Length > 0)
                        formatHint = m.Groups["curlyFormat"].Value.Trim();
                    if (m.Groups["curlyWidth"].Success && m.Groups["curlyWidth"].Length > 0)
                        widthHint = ParseWidthHint(m.Groups["curlyWidth"].Value.Trim());
                }
                else if (m.Groups["hashFormat"].Success)
                {
                    // Hash form has a single hint that serves as both format and width; #(A^)
                    // stores an empty string here rather than null, with width 0.
                    formatHint = m.Groups["hashFormat"].Value.Trim();
                    widthHint = ParseWidthHint(formatHint);
                }

                result.Add(new Token(true, name, prefix, formatHint, widthHint));
                cursor = m.Index + m.Length;
            }
            if (cursor < format.Length)
                result.Add(new Token(false, format.Substring(cursor)));
            return result;
        }

        /// <summary>
        /// Returns the width of the first placeholder with this name (ignoring case) that has a
        /// positive width, skipping earlier same-name placeholders with width 0.
        /// </summary>
        public static int GetWidthHintForColumn(IEnumerable<Token> tokens, string columnName)
        {
            foreach (var t in tokens)
                if (t.IsPlaceholder &&
                    string.Equals(t.ColumnName, columnName, StringComparison.OrdinalIgnoreCase) &&
                    t.WidthHint > 0)
                    return t.WidthHint;
            return 0;
        }

        /// <summary>
        /// Unlike GetWidthHintForColumn, this stops at the first placeholder with the name and
        /// returns its width only if its format hint is also numeric. {SEQ,05,5} gives 5 and
        /// {SEQ,X,5} gives 0, while a hash placeholder with a positive width always passes because
        /// both values come from one hint.
        /// </summary>
        public static int GetNumericFixedLengthForColumn(IEnumerable<Token> tokens, string columnName)
        {
            foreach (var t in tokens)
            {
                if (t.IsPlaceholder &&
                    string.Equals(t.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    if (t.WidthHint <= 0)
                        return 0;

                    return IsNumericWidthHint(t.FormatHint)
                        ? t.WidthHint
                        : 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// All N letters (any case) or all zeros give the hint's length, and a positive integer
        /// gives its value. So "nnn" gives 3, "0" gives 1, "005" gives 5, and "-2" or "X3" give 0.
        /// </summary>
        private static int ParseWidthHint(string? hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
                return 0;

            hint = hint.Trim();

            var isAllN = true;
            for (var i = 0; i < hint.Length; i++)
            {
                if (char.ToUpperInvariant(hint[i]) != 'N')
                {
                    isAllN = false;
                    break;
                }
            }

            if (isAllN)
                return hint.Length;

            var isAllZero = true;
            for (var i = 0; i < hint.Length; i++)
            {
                if (hint[i] != '0')
                {
                    isAllZero = false;
                    break;
                }
            }

            if (isAllZero)
                return hint.Length;

            if (int.TryParse(hint, out var n) && n > 0)
                return n;

            return 0;
        }

        /// <summary>
        /// Accepts exactly the hints for which ParseWidthHint returns a positive width, using the
        /// same three checks.
        /// </summary>
        private static bool IsNumericWidthHint(string? hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
                return false;

            hint = hint.Trim();

            var isAllN = true;
            for (var i = 0; i < hint.Length; i++)
            {
                if (char.ToUpperInvariant(hint[i]) != 'N')
                {
                    isAllN = false;
                    break;
                }
            }

            if (isAllN)
                return true;

            var isAllZero = true;
            for (var i = 0; i < hint.Length; i++)
            {
                if (hint[i] != '0')
                {
                    isAllZero = false;
                    break;
                }
            }

            if (isAllZero)
                return true;

            return int.TryParse(hint, out var n) && n > 0;
        }

        /// <summary>
        /// If every placeholder in the format carries the same class prefix
        /// (e.g. #(CLASS.NPD)), returns that common prefix without the
        /// trailing dot — else null.
        /// </summary>
        public static string? GetCommonClassPrefix(IEnumerable<Token> tokens)
        {
            // Literal tokens are skipped. A format with no placeholders leaves this null and so
            // returns null. Prefixes are compared ignoring case, and the casing of the first one
            // seen is returned.
            string? common = null;
            foreach (var tk in tokens)
            {
                if (!tk.IsPlaceholder) continue;

                if (string.IsNullOrEmpty(tk.Prefix))
                    return null;

                // A hash prefix can be a bare dot, as in #(.NPD); it trims to empty and rejects
                // the whole format.
                var pref = tk.Prefix!.TrimEnd('.');
                if (string.IsNullOrEmpty(pref))
                    return null;

                // A TargetObject prefix disqualifies the format even when every placeholder shares
                // it.
                if (string.Equals(pref, "TargetObject", StringComparison.OrdinalIgnoreCase))
                    return null;

                if (common is null)
                    common = pref;
                else if (!string.Equals(common, pref, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return common;
        }

        /// <summary>
        /// Hints are ignored here. Each placeholder is looked up under its ColumnName, with case
        /// matching left to the dictionary's comparer. A missing or empty value just drops the
        /// placeholder, so "P-{NPD}-{SEQ}" with only SEQ = "7" renders "P--7".
        /// </summary>
        public static string Render(IEnumerable<Token> tokens, IDictionary<string, string> values)
        {
            var sb = new StringBuilder();
            foreach (var t in tokens)
            {
                if (!t.IsPlaceholder)
                {
                    sb.Append(t.Text);
                    continue;
                }
                if (values.TryGetValue(t.ColumnName, out var v) && !string.IsNullOrEmpty(v))
                    sb.Append(v);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keeps first-appearance order and treats names that differ only in case as one, keeping
        /// the first casing.
        /// </summary>
        public static IReadOnlyList<string> GetPlaceholderColumns(IEnumerable<Token> tokens)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var t in tokens)
                if (t.IsPlaceholder && seen.Add(t.ColumnName))
                    result.Add(t.ColumnName);
            return result;
        }

        /// <summary>
        /// Null when no table in the chain sets a format name, when the project returns an empty
        /// string, or when GetTagFormat throws.
        /// </summary>
        private static string? ResolveFormatString(Project project, PnPTable table)
        {
            var formatName = ResolveFormatName(table);
            if (string.IsNullOrEmpty(formatName))
                return null;

            try
            {
                project.GetTagFormat(formatName, out var formatString, out _);
                return string.IsNullOrEmpty(formatString) ? null : formatString;
            }
            catch { return null; }
        }

        private static string? ResolveFormatName(PnPTable table)
        {
            var owner = GetFormatOwnerTable(table);
            if (owner is null)
                return null;

            return SafeGetTableAttribute(owner, "TagFormatName");
        }

        /// <summary>
        /// Starts at the given table itself. A null input, a chain with no TagFormatName, or an
        /// exception while walking all give null.
        /// </summary>
        public static PnPTable? GetFormatOwnerTable(PnPTable table)
        {
            try
            {
                for (var candidate = table; candidate is not null; candidate = candidate.BaseTable)
                    if (!string.IsNullOrEmpty(SafeGetTableAttribute(candidate, "TagFormatName")))
                        return candidate;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Falls back to the owner table's Name when its DisplayName attribute is missing or empty.
        /// </summary>
        public static string? GetFormatOwnerDisplayName(PnPTable table)
        {
            var owner = GetFormatOwnerTable(table);
            if (owner is null)
                return null;

            try
            {
                var display = SafeGetTableAttribute(owner, "DisplayName");
                if (!string.IsNullOrEmpty(display))
                    return display;
            }
            catch
            {
            }

            return owner.Name;
        }

        /// <summary>
        /// Falls back to the raw format name when the project has no display name or GetTagFormat
        /// throws; returns null only when no format name is set.
        /// </summary>
        public static string? GetFormatDisplayName(Project project, PnPTable table)
        {
            var formatName = ResolveFormatName(table);
            if (string.IsNullOrEmpty(formatName))
                return null;

            try
            {
                project.GetTagFormat(formatName, out _, out var displayName);
                return !string.IsNullOrEmpty(displayName) ? displayName : formatName;
            }
            catch { return formatName; }
        }

        /// <summary>
        /// Every table attribute read in this class goes through here, so a failing read looks the
        /// same as a missing attribute to the IsNullOrEmpty checks above.
        /// </summary>
        private static string? SafeGetTableAttribute(PnPTable table, string attr)
        {
            try { return table.GetTableAttributeValue(attr); }
            catch { return null; }
        }
    }
}
