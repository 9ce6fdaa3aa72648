/*
 * Converts between revision codes and zero-based sequence numbers. The decimal code "1" and the
 * alphabetic code "A" are both sequence 0, and "AA" is sequence 26. Parse and Format are inverse
 * for valid codes, with Format adding one before writing. Normalize repairs a list of records in
 * place: it gives each record a scheme taken from its own code or from the nearest coded record
 * after it, then fills in negative sequences and blank codes from that scheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plant3DRevisionManager.Core
{
    public static class RevisionNumbering
    {
        /// <summary>
        /// Parses a revision label using an explicitly supplied convention.
        /// The caller is responsible for supplying the drawing/title-block scheme.
        /// </summary>
        public static int Parse(string? token, RevisionNumberingScheme scheme)
        {
            token = (token ?? "").Trim();
            if (token.Length == 0) return 0;

            // For decimal input, blank text, non-numbers, "0" and negative numbers all give 0,
            // just as "1" does; "3" gives 2.
            return scheme == RevisionNumberingScheme.Decimal
                ? int.TryParse(token, out var value) && value > 0 ? value - 1 : 0
                : ParseAlpha(token);
        }

        public static string Format(int sequence, RevisionNumberingScheme scheme)
        {
            // Decimal output is the sequence plus one (0 gives "1"). Alphabetic output goes 0 →
            // "A", 25 → "Z", 26 → "AA".
            return scheme == RevisionNumberingScheme.Decimal
                ? (sequence + 1).ToString()
                : FormatAlpha(sequence);
        }

        public static int GetNextSequence(IEnumerable<RevisionRecord>? revisions)
        {
            revisions ??= Enumerable.Empty<RevisionRecord>();

            // Negative sequences are ignored. Sequences 0 and 2 give 3, and an empty or
            // all-negative list gives 0.
            var numericMax = revisions
                .Where(r => r.Sequence >= 0)
                .Select(r => r.Sequence + 1)
                .DefaultIfEmpty(0)
                .Max();

            return Math.Max(0, numericMax);
        }

        /// <summary>
        /// Normalizes mixed historical records. Rows with a blank code
        /// inherit the numbering scheme from the nearest explicit code that follows them.
        /// </summary>
        public static List<RevisionRecord> Normalize(IEnumerable<RevisionRecord>? revisions)
        {
            var ordered = (revisions ?? Enumerable.Empty<RevisionRecord>()).ToList();
            var inheritedSchemes = new RevisionNumberingScheme?[ordered.Count];
            const int unknown = -1, alphabetic = 0, decimalInteger = 1;
            int state = unknown;

            // Walks backwards so a blank code picks up the scheme of the next coded record after
            // it. A code counts as alphabetic only if every character is a letter, so "A1" counts
            // as decimal. Codes ["", "B", "", "3"] give Alphabetic, Alphabetic, Decimal, Decimal.
            // Blank records after the last code stay null.
            for (var i = ordered.Count - 1; i >= 0; --i)
            {
                var token = (ordered[i].RevisionCode ?? "").Trim();

                if (token.Length > 0)
                    state = token.All(char.IsLetter) ? alphabetic : decimalInteger;

                inheritedSchemes[i] = state == alphabetic
                    ? RevisionNumberingScheme.Alphabetic
                    : state == decimalInteger ? RevisionNumberingScheme.Decimal : (RevisionNumberingScheme?)null;
            }

            for (var i = 0; i < ordered.Count; ++i)
            {
                var scheme = inheritedSchemes[i];
                // Records with no scheme, meaning no code at or after them, keep their sequence
                // untouched.
                if (!scheme.HasValue) continue;

                var sequence = ordered[i].Sequence;
                // A negative sequence is first taken from a numeric code whatever the scheme, so
                // "3" gives 2. Otherwise it is parsed under the inherited scheme: code "C" with
                // sequence -1 gives 2.
                if (sequence < 0 && int.TryParse((ordered[i].RevisionCode ?? "").Trim(), out var parsed))
                    sequence = parsed - 1;

                if (sequence < 0)
                    sequence = Math.Max(0, Parse(ordered[i].RevisionCode, scheme.Value));

                // Sequences are only clamped below at 0, so a record coded "AA" ends with sequence 26.
                ordered[i].Sequence = Math.Max(0, sequence);
            }

            for (var i = 0; i < ordered.Count; ++i)
            {
                if (!string.IsNullOrWhiteSpace(ordered[i].RevisionCode))
                    continue;

                var inherited = inheritedSchemes[i];
                if (!inherited.HasValue) continue;

                // Only blank codes are generated. For example, a blank record followed by "B" with
                // sequence 4 becomes "E".
                ordered[i].RevisionCode = Format(ordered[i].Sequence, inherited.Value);
            }

            return ordered;
        }

        private static int ParseAlpha(string token)
        {
            // Reads base 26 with A = 1 and no zero digit, so "AB" gives 1 × 26 + 2 = 28, returned
            // as 27. Any non-letter makes the whole result 0.
            var result = 0;

            foreach (var ch in token)
            {
                if (!char.IsLetter(ch))
                    return 0;

                result = result * 26 + char.ToUpperInvariant(ch) - 'A' + 1;
            }

            return Math.Max(0, result - 1);
        }

        private static string FormatAlpha(int sequence)
        {
            // Works in bijective base 26: one is subtracted before each digit because there is no
            // zero letter. For 27: value 28 → 27 gives 'B', then 1 → 0 gives 'A', so the result is
            // "AB".
            var value = Math.Max(0, sequence) + 1;
            var chars = new List<char>();

            while (value > 0)
            {
                value--;
                chars.Insert(0, (char)('A' + (value % 26)));
                value /= 26;
            }

            return string.Concat(chars);
        }
    }
}
