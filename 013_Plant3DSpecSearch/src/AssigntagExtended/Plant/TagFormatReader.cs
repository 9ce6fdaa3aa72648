/*
 * Reads a Plant table's tag number format and splits it into literal and placeholder tokens that
 * callers can inspect or render. The format name comes from the TagFormatName attribute of the
 * table, or of its nearest base table that has one. The project turns that name into the format
 * string and its description. Parse splits the string with one regex that accepts both
 * {Column,Format,Width} and #(Prefix.Column^Format) forms. The helpers then derive width hints, a
 * shared class prefix or the distinct columns, or substitute values. Lookup failures yield null or
 * empty results rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataObjects;

namespace AssigntagExtended.Plant
{
    public static class TagFormatReader
    {
        /// <summary>
        /// One piece of a parsed format: literal text when IsPlaceholder is false, otherwise a
        /// column reference whose name is held in Text. Prefix keeps its trailing dot, and
        /// WidthHint is 0 when no width could be derived.
        /// </summary>
        public sealed record Token(
            bool IsPlaceholder,
            string Text,
            string Prefix = null,
            string FormatHint = null,
            int WidthHint = 0)
        {
            public string ColumnName => Text;
        }

        /// <summary>
        /// The regex has two alternatives. The curly form splits column, format and width with
        /// commas. The hash form takes an optional '+', an optional identifier prefix ending in
        /// '.', an identifier column and an optional '^' format. For example, '#(Line.Number^NNN)'
        /// gives prefix 'Line.', column 'Number' and format 'NNN'. The prefix identifier is
        /// optional, so a bare '.' prefix also matches.
        /// </summary>
        private static readonly Regex PlaceholderRegex = new Regex(
            @"\{(?<curly>[^,{}]+)(?:,(?<curlyFormat>[^,{}]*))?(?:,(?<curlyWidth>[^{}]*))?\}|#\(\+?(?<prefix>(?:[A-Za-z_][A-Za-z0-9_]*)?\.)?(?<hash>[A-Za-z_][A-Za-z0-9_]*)(?:\^(?<hashFormat>[^)]*))?\)",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns an empty list when the table chain names no format or the project cannot supply
        /// one.
        /// </summary>
        public static IReadOnlyList<Token> GetFormatTokens(Project project, PnPTable table)
        {
            string format = ResolveFormatString(project, table);
            if (string.IsNullOrEmpty(format))
                return Array.Empty<Token>();
            return Parse(format);
        }

        public static string GetFormatString(Project project, PnPTable table)
            => ResolveFormatString(project, table);

        public static string GetFormatName(PnPTable table)
            => ResolveFormatName(table);

        /// <summary>
        /// Walks the matches left to right and emits the text before each match, and after the last
        /// one, as literal tokens. Text that resembles a placeholder but fails the regex, such as
        /// '{}' or '#(1A)', stays inside a literal.
        /// </summary>
        public static IReadOnlyList<Token> Parse(string format)
        {
            var tokens = new List<Token>();
            int position = 0;

            foreach (Match match in PlaceholderRegex.Matches(format))
            {
                if (match.Index > position)
                {
                    string literal = format.Substring(position, match.Index - position);
                    tokens.Add(new Token(false, literal));
                }

                // The curly group counts only when it captured text. Otherwise the match must be
                // the hash form.
                bool curly = match.Groups["curly"].Success && match.Groups["curly"].Length > 0;
                string columnName;
                string prefix = null;
                string formatHint = null;
                int widthHint = 0;

                if (curly)
                {
                    columnName = match.Groups["curly"].Value.Trim();
                    // AutoCAD {} is {Column,Format,Width}.
                    if (match.Groups["curlyFormat"].Success && match.Groups["curlyFormat"].Length > 0)
                        formatHint = match.Groups["curlyFormat"].Value.Trim();
                    // '{Number,,4}' yields no format hint and width 4. '{Number,NNN}' yields
                    // format 'NNN' but width 0, because the curly form takes its width only from
                    // the third part.
                    if (match.Groups["curlyWidth"].Success && match.Groups["curlyWidth"].Length > 0)
                        widthHint = ParseWidthHint(match.Groups["curlyWidth"].Value.Trim());
                }
                else
                {
                    columnName = match.Groups["hash"].Value.Trim();
                    if (match.Groups["prefix"].Success && match.Groups["prefix"].Length > 0)
                        prefix = match.Groups["prefix"].Value;
                    // In the hash form the format hint is also the width source, so '^000' gives
                    // width 3 and '^ABC' gives width 0. An empty '^' still sets FormatHint to an
                    // empty string.
                    if (match.Groups["hashFormat"].Success)
                    {
                        formatHint = match.Groups["hashFormat"].Value.Trim();
                        widthHint = ParseWidthHint(formatHint);
                    }
                }

                tokens.Add(new Token(true, columnName, prefix, formatHint, widthHint));
                // Moves past the match so the next literal starts right after it.
                position = match.Index + match.Length;
            }

            if (position < format.Length)
            {
                string trailing = format.Substring(position);
                tokens.Add(new Token(false, trailing));
            }

            return tokens;
        }

        /// <summary>
        /// Returns the width hint for the specified column, if present in the
        /// format string via an explicit {Column,,Width} specification.
        /// </summary>
        public static int GetWidthHintForColumn(IEnumerable<Token> tokens, string columnName)
        {
            foreach (var token in tokens)
            {
                // Placeholders for the column with width 0 are skipped and the first positive
                // width wins. Hash-form widths derived from '^' formats count as well as curly
                // widths.
                if (token.IsPlaceholder &&
                    string.Equals(token.ColumnName, columnName, StringComparison.OrdinalIgnoreCase) &&
                    token.WidthHint > 0)
                {
                    return token.WidthHint;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the width hint of the first placeholder for the column only
        /// when its format hint is numeric (all-N, all-zero or a positive
        /// integer); otherwise 0.
        /// </summary>
        public static int GetNumericFixedLengthForColumn(IEnumerable<Token> tokens, string columnName)
        {
            foreach (var token in tokens)
            {
                if (!token.IsPlaceholder ||
                    !string.Equals(token.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Unlike GetWidthHintForColumn, only the first placeholder for the column is
                // considered. '{Number,ABC,5}' gives 0 because 'ABC' is not numeric, and
                // '{Number,NNN}' gives 0 because its width is 0.
                return token.WidthHint > 0 && IsNumericWidthHint(token.FormatHint)
                    ? token.WidthHint
                    : 0;
            }

            return 0;
        }

        /// <summary>
        /// Accepts a run of N in any case, a run of zeros, or a positive integer. 'nnnn' and '0000'
        /// give 4, '12' gives 12, and '-3' or 'N0' give 0.
        /// </summary>
        private static int ParseWidthHint(string hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
                return 0;
            hint = hint.Trim();

            bool allN = true;
            for (int i = 0; i < hint.Length; i++)
            {
                if (char.ToUpperInvariant(hint[i]) != 'N')
                {
                    allN = false;
                    break;
                }
            }

            if (allN)
                return hint.Length;

            bool allZero = true;
            for (int i = 0; i < hint.Length; i++)
            {
                if (hint[i] != '0')
                {
                    allZero = false;
                    break;
                }
            }

            if (allZero)
                return hint.Length;

            if (int.TryParse(hint, out int width) && width > 0)
                return width;

            return 0;
        }

        /// <summary>
        /// Applies the same acceptance rules as ParseWidthHint but reports only whether a width
        /// would be derived, not its value.
        /// </summary>
        private static bool IsNumericWidthHint(string hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
                return false;

            hint = hint.Trim();

            bool allN = true;
            for (int i = 0; i < hint.Length; i++)
            {
                if (char.ToUpperInvariant(hint[i]) != 'N')
                {
                    allN = false;
                    break;
                }
            }

            if (allN)
                return true;

            bool allZero = true;
            for (int i = 0; i < hint.Length; i++)
            {
                if (hint[i] != '0')
                {
                    allZero = false;
                    break;
                }
            }

            if (allZero)
                return true;

            return int.TryParse(hint, out int width) && width > 0;
        }

        /// <summary>
        /// Returns the dotted class prefix shared by EVERY <c>#(Class.Column)</c>
        /// token in <paramref name="tokens"/>, or null if:
        ///  - any token is a non-prefixed <c>#(Column)</c>,
        ///  - any token is a <c>#(TargetObject.X)</c> reference (TargetObject is
        ///    runtime-bound and is NOT a class),
        ///  - tokens reference different class prefixes (mixed).
        /// </summary>
        public static string GetCommonClassPrefix(IEnumerable<Token> tokens)
        {
            string common = null;
            foreach (var token in tokens)
            {
                if (!token.IsPlaceholder) continue;

                if (string.IsNullOrEmpty(token.Prefix))
                    return null; // non-prefixed column → ambiguous

                // The stored prefix keeps its dot, so 'Line.' becomes 'Line'. A bare '.'
                // normalizes to empty and makes the result null.
                string normalized = token.Prefix.TrimEnd('.');
                if (string.IsNullOrEmpty(normalized))
                    return null;

                // TargetObject is the deferred-resolution reference, never a
                // real class.
                if (string.Equals(normalized, "TargetObject", StringComparison.OrdinalIgnoreCase))
                    return null;

                // Prefixes are compared ignoring case, so 'Line.' and 'line.' agree and the first
                // spelling seen is returned.
                if (common == null)
                    common = normalized;
                else if (!string.Equals(common, normalized, StringComparison.OrdinalIgnoreCase))
                    return null; // mixed prefixes
            }
            return common; // null if zero prefixed tokens (don't override anything)
        }

        /// <summary>
        /// Renders the format string by substituting placeholders with
        /// supplied values. Literal text passes through unchanged.
        /// </summary>
        public static string Render(IEnumerable<Token> tokens, IDictionary<string, string> values)
        {
            // A placeholder whose column is missing or empty renders as nothing, while the
            // literals around it remain. For example, 'P-{Area}-{Num}' with only Num=7 gives
            // 'P--7'. Column lookup follows the dictionary's own comparer.
            var sb = new StringBuilder();
            foreach (var token in tokens)
            {
                if (!token.IsPlaceholder)
                {
                    sb.Append(token.Text);
                    continue;
                }
                if (values.TryGetValue(token.ColumnName, out string value) &&
                    !string.IsNullOrEmpty(value))
                {
                    sb.Append(value);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets the distinct column names used in the placeholders, in format order.
        /// </summary>
        public static IReadOnlyList<string> GetPlaceholderColumns(IEnumerable<Token> tokens)
        {
            // The comparison ignores case, so '{Tag}' and '#(tag)' count once and the first
            // spelling is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var token in tokens)
            {
                if (!token.IsPlaceholder) continue;
                if (seen.Add(token.ColumnName))
                    result.Add(token.ColumnName);
            }
            return result;
        }

        /// <summary>
        /// Returns null when no table in the chain names a format, when the project lookup throws,
        /// or when the format it returns is empty.
        /// </summary>
        private static string ResolveFormatString(Project project, PnPTable table)
        {
            string formatName = ResolveFormatName(table);
            if (string.IsNullOrEmpty(formatName))
                return null;

            try
            {
                string value = null, desc = null;
                // GetTagFormat fills value with the format string and desc with its description
                // through the ref parameters.
                project.GetTagFormat(formatName, ref value, ref desc);
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Reads the <c>TagFormatName</c> attribute of the first table in the hierarchy that defines one (null when none does).</summary>
        private static string ResolveFormatName(PnPTable table)
        {
            PnPTable ownerTable = GetFormatOwnerTable(table);
            return ownerTable == null ? null : SafeGetTableAttribute(ownerTable, "TagFormatName");
        }

        /// <summary>
        /// Walks from the table up through BaseTable and returns the first table with a non-empty
        /// TagFormatName, so a derived table's format takes precedence over its base's. Returns
        /// null when no table has one or the walk throws.
        /// </summary>
        public static PnPTable GetFormatOwnerTable(PnPTable table)
        {
            try
            {
                for (var owner = table; owner != null; owner = owner.BaseTable)
                    if (!string.IsNullOrEmpty(SafeGetTableAttribute(owner, "TagFormatName")))
                        return owner;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Prefers the owner table's DisplayName attribute and falls back to its Name. Returns null
        /// when no table in the chain defines a format.
        /// </summary>
        public static string GetFormatOwnerDisplayName(PnPTable table)
        {
            PnPTable ownerTable = GetFormatOwnerTable(table);
            if (ownerTable == null)
                return null;
            try
            {
                string displayName = SafeGetTableAttribute(ownerTable, "DisplayName");
                if (!string.IsNullOrEmpty(displayName))
                    return displayName;
            }
            catch
            {
            }
            return ownerTable.Name;
        }

        /// <summary>
        /// Gets the user-friendly display name of the tag number format used by the table:
        /// the format's description, falling back to the format name.
        /// </summary>
        public static string GetFormatDisplayName(Project project, PnPTable table)
        {
            string formatName = ResolveFormatName(table);
            if (string.IsNullOrEmpty(formatName))
                return null;

            try
            {
                string value = null, desc = null;
                project.GetTagFormat(formatName, ref value, ref desc);
                // A format with no description falls back to its name, and so does a failed
                // lookup.
                return string.IsNullOrEmpty(desc) ? formatName : desc;
            }
            catch
            {
                return formatName;
            }
        }

        /// <summary>
        /// Any exception from reading an attribute becomes null, which every caller treats the same
        /// as an absent attribute.
        /// </summary>
        private static string SafeGetTableAttribute(PnPTable table, string attr)
        {
            try { return table.GetTableAttributeValue(attr); }
            catch { return null; }
        }
    }
}
