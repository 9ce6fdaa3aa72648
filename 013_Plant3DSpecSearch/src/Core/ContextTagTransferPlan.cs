/*
 * Builds the tag that an automatic transfer would produce from a tag format and the mapped column
 * values. Any format it cannot reproduce exactly is refused. The string overload screens out
 * directives and curly hints, then hands the tokens parsed by TagFormatReader to the token
 * overload. The token overload validates every token before rendering. Every refusal is an
 * InvalidOperationException, so a partial tag is never returned.
 */
using AssigntagExtended.Plant;
using System.Text.RegularExpressions;

namespace Plant3DSpecSearch.Core;

internal static class ContextTagTransferPlan
{
    public static string ExpectedTag(string format, Dictionary<string, string> values)
    {
        // "#(+" or a brace group containing a comma is rejected before parsing is attempted.
        if (format.Contains("#(+") || Regex.IsMatch(format, @"\{[^{}]*,"))
            throw new InvalidOperationException("Tag directives and curly-format hints require native Assign Tag.");
        return ExpectedTag(TagFormatReader.Parse(format), values);
    }

    private static string ExpectedTag(IReadOnlyList<TagFormatReader.Token> tokens, Dictionary<string, string> values)
    {
        // A format made only of literal text is refused.
        if (!tokens.Any(t => t.IsPlaceholder))
            throw new InvalidOperationException("Plant did not expose an interpretable tag format for the destination class.");
        foreach (var token in tokens)
        {
            if (!token.IsPlaceholder)
            {
                // Braces or '#' left in literal text mean syntax the parser did not turn into
                // placeholders.
                if (token.Text.IndexOfAny(['{', '}', '#']) >= 0)
                    throw new InvalidOperationException("The tag expression contains unsupported syntax.");
                continue;
            }
            // Only an empty prefix, "." or "TargetObject." (any case) refers to the tagged object
            // itself.
            if (!string.IsNullOrEmpty(token.Prefix) && token.Prefix != "." && !token.Prefix.Equals("TargetObject.", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Tag constituent '{token.ColumnName}' belongs to a related owner; use native Assign Tag.");
            if (!values.TryGetValue(token.ColumnName, out var rendered))
                throw new InvalidOperationException($"Tag constituent '{token.ColumnName}' has no explicit mapping.");
            // Accepted hints are none at all (empty hint and width 0), or only N/n with width
            // equal to hint length: "NNN" with width 3 passes, width 4 or hint "X" fails.
            if ((!string.IsNullOrEmpty(token.FormatHint) || token.WidthHint != 0) &&
                (string.IsNullOrEmpty(token.FormatHint) || token.FormatHint.Any(c => c is not ('N' or 'n')) || token.WidthHint != token.FormatHint.Length))
                throw new InvalidOperationException($"Tag constituent '{token.ColumnName}' uses unsupported format '{token.FormatHint}'; use native Assign Tag.");
            // Only all-digit values are length-checked and never truncated: under ^NNN, "1234"
            // throws, "12" passes, and non-digit values pass unchecked.
            if (!string.IsNullOrEmpty(token.FormatHint) && !string.IsNullOrEmpty(rendered) &&
                rendered.All(char.IsAsciiDigit) && rendered.Length > token.WidthHint)
                throw new InvalidOperationException($"Tag constituent '{token.ColumnName}' allows at most {token.WidthHint} digits for ^{token.FormatHint}, but its mapped value is '{rendered}'. Automatic transfer preserves source values; use native Assign Tag to resolve the format.");
        }
        var result = TagFormatReader.Render(tokens, values);
        // A rendering that is blank counts as failure.
        if (string.IsNullOrWhiteSpace(result))
            throw new InvalidOperationException("The expected tag is empty.");
        return result;
    }
}
