/*
 * Parses grid search text into groups of terms, tests rows against them, and rewrites pasted lists
 * into that syntax. Tokens come from TokenizeSearchQuery and become terms through ParseSearchTerm.
 * Terms joined by "|" form a group that passes when any of its terms matches, and a row must pass
 * every group. Callers supply delegates that return a row's values, and each term is a
 * case-insensitive substring test. The paste handlers turn clipboard or pasted text into
 * pipe-joined values and insert it, leaving the default paste alone when nothing changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Plant3DToolkit.UI;

internal static class GridSearchHelper
{
    /// <summary>
    /// Each term opens a new group unless a "|" came before it, so "pump | valve area:A1" gives
    /// [[pump, valve], [area:A1]]. A leading or trailing "|" has no effect, and a dropped term
    /// leaves a pending "|" for the next term.
    /// </summary>
    public static List<List<GridSearchTerm>> ParseSearchQuery(string search)
    {
        List<List<GridSearchTerm>> groups = [];
        List<GridSearchTerm>? currentGroup = null;
        var nextTermJoinsCurrentGroup = false;

        foreach (var token in TokenizeSearchQuery(search))
        {
            if (token == "|")
            {
                nextTermJoinsCurrentGroup = true;
                continue;
            }

            var term = ParseSearchTerm(token);
            if (term is null)
                continue;

            if (currentGroup is null || !nextTermJoinsCurrentGroup)
            {
                currentGroup = [];
                groups.Add(currentGroup);
            }

            currentGroup.Add(term);
            nextTermJoinsCurrentGroup = false;
        }

        return groups;
    }

    public static bool MatchesSearchQuery<T>(
        T row,
        IReadOnlyList<List<GridSearchTerm>> groups,
        GridSearchScope searchScope,
        Func<T, GridSearchScope, IEnumerable<string>> activeValues,
        Func<T, string, GridSearchScope, IEnumerable<string>> fieldValues)
    {
        // An empty query, including one whose terms were all dropped, matches every row.
        if (groups.Count == 0)
            return true;

        return groups.All(group => group.Any(term => MatchesSearchTerm(row, term, searchScope, activeValues, fieldValues)));
    }

    public static string NormalizePastedSearchList(string? pastedText)
    {
        // Text that already uses quote or colon syntax, or has no separators, is returned as is;
        // null becomes an empty string.
        if (string.IsNullOrWhiteSpace(pastedText) || !LooksLikePastedSearchList(pastedText))
            return pastedText ?? "";

        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in SplitPastedSearchValues(pastedText))
        {
            var clean = value.Trim();
            // Duplicates are compared case-insensitively and the first spelling is kept, so "P-1",
            // "p-1", "P-2" on separate lines become "P-1|P-2".
            if (string.IsNullOrWhiteSpace(clean) || !seen.Add(clean))
                continue;

            values.Add(clean);
        }

        // A list with one distinct value collapses to the trimmed original, e.g. "P-1," becomes
        // "P-1".
        return values.Count <= 1
            ? pastedText.Trim()
            : string.Join("|", values);
    }

    public static string? GetClipboardSearchPasteText()
    {
        string? fallback = null;
        // The first format whose text looks like a list wins; otherwise the first non-blank text
        // is returned, or null if every format is blank or unreadable.
        foreach (var format in new[] { TextDataFormat.CommaSeparatedValue, TextDataFormat.UnicodeText, TextDataFormat.Text })
        {
            var text = GetClipboardText(format);
            if (string.IsNullOrWhiteSpace(text))
                continue;

            fallback ??= text;
            if (LooksLikePastedSearchList(text))
                return text;
        }

        return fallback;
    }

    public static void InsertSearchText(TextBox textBox, string text)
    {
        var selectionStart = textBox.SelectionStart;
        var currentText = textBox.Text ?? "";

        // Replaces the selection, or inserts at the caret when nothing is selected, then moves the
        // caret past the inserted text.
        textBox.Text = currentText
            .Remove(selectionStart, textBox.SelectionLength)
            .Insert(selectionStart, text);
        textBox.CaretIndex = selectionStart + text.Length;
    }

    /// <summary>
    /// Quoting names that contain whitespace keeps them as one token, e.g. Tag No becomes "Tag
    /// No":.
    /// </summary>
    public static string FieldToken(string searchField)
        => searchField.Any(char.IsWhiteSpace) ? $"\"{searchField}\":" : $"{searchField}:";

    /// <summary>
    /// Line_Number, line-number and Line Number all normalize to linenumber.
    /// </summary>
    public static string NormalizeSearchField(string field)
        => field
            .Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_", "", StringComparison.OrdinalIgnoreCase)
            .Replace("-", "", StringComparison.OrdinalIgnoreCase)
            .ToLowerInvariant();

    public static bool TryResolveSelectedSearchField(string field, GridSearchScope searchScope, out string selectedField)
    {
        var normalizedField = NormalizeSearchField(field);
        // Keys starting with $ are skipped; a key matches by its own name or its display name, and
        // the first match in VisibleColumnKeys order wins.
        foreach (var key in searchScope.VisibleColumnKeys.Where(key => !key.StartsWith("$", StringComparison.Ordinal)))
        {
            if (NormalizeSearchField(key) != normalizedField &&
                !(searchScope.FieldDisplayNames.TryGetValue(key, out var displayName) && NormalizeSearchField(displayName) == normalizedField))
            {
                continue;
            }

            selectedField = key;
            return true;
        }

        selectedField = "";
        return false;
    }

    public static bool HandlePreviewPaste(TextBox textBox, ExecutedRoutedEventArgs e)
    {
        if (!ReferenceEquals(e.Command, ApplicationCommands.Paste))
            return false;

        var clipboardText = GetClipboardSearchPasteText();
        var normalizedText = NormalizePastedSearchList(clipboardText);
        // Returning false without setting Handled lets the normal paste insert the clipboard text.
        if (string.IsNullOrEmpty(normalizedText) || normalizedText == clipboardText)
            return false;

        InsertSearchText(textBox, normalizedText);
        e.Handled = true;
        return true;
    }

    public static bool HandleDataObjectPaste(TextBox textBox, DataObjectPastingEventArgs e)
    {
        // Reads the text from the event's data object, preferring Unicode, rather than from the
        // clipboard.
        var text = e.DataObject.GetData(DataFormats.UnicodeText) as string
            ?? e.DataObject.GetData(DataFormats.Text) as string;
        var normalized = NormalizePastedSearchList(text);
        if (string.IsNullOrEmpty(normalized) || normalized == text)
            return false;

        InsertSearchText(textBox, normalized);
        // Cancelling stops the default paste so the text is not inserted twice.
        e.CancelCommand();
        return true;
    }

    public static bool Contains(string? value, string search)
        => !string.IsNullOrEmpty(value) &&
           value.Contains(search, StringComparison.OrdinalIgnoreCase);

    private static bool MatchesSearchTerm<T>(
        T row,
        GridSearchTerm term,
        GridSearchScope searchScope,
        Func<T, GridSearchScope, IEnumerable<string>> activeValues,
        Func<T, string, GridSearchScope, IEnumerable<string>> fieldValues)
    {
        // A term without a field searches the caller's active values; a field term passes the
        // field text as typed to the caller's lookup.
        var values = string.IsNullOrWhiteSpace(term.Field)
            ? activeValues(row, searchScope)
            : fieldValues(row, term.Field, searchScope);
        return values.Any(candidate => Contains(candidate, term.Value));
    }

    private static GridSearchTerm? ParseSearchTerm(string token)
    {
        var separatorIndex = token.IndexOf(':');
        // A field with nothing after the colon, such as area:, is dropped instead of matching
        // every row.
        if (separatorIndex > 0 && separatorIndex == token.Length - 1)
            return null;

        // No colon, or a leading one, makes the whole token a free-text term.
        if (separatorIndex <= 0)
            return new GridSearchTerm(null, token);

        var field = token[..separatorIndex].Trim().Trim('"');
        var value = token[(separatorIndex + 1)..].Trim();
        // Value can be blank here only when quotes kept whitespace after the colon, as in "area:
        // "; that term is dropped too.
        if (!string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(value))
            return null;

        return string.IsNullOrWhiteSpace(field)
            ? new GridSearchTerm(null, token)
            : new GridSearchTerm(field, value);
    }

    private static IEnumerable<string> TokenizeSearchQuery(string search)
    {
        var token = new System.Text.StringBuilder();
        var inQuote = false;

        foreach (var ch in search)
        {
            // Quote characters only toggle quoting and are discarded, so "Tag No":P-1 yields the
            // token Tag No:P-1; an unclosed quote runs to the end.
            if (ch == '"')
            {
                inQuote = !inQuote;
                continue;
            }

            if (!inQuote && char.IsWhiteSpace(ch))
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                continue;
            }

            // An unquoted pipe ends the current token and is emitted as its own token, so a|b
            // splits the same as a | b.
            if (!inQuote && ch == '|')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                yield return "|";
                continue;
            }

            token.Append(ch);
        }

        if (token.Length > 0)
            yield return token.ToString();
    }

    private static string? GetClipboardText(TextDataFormat format)
    {
        try
        {
            // Clipboard access can throw while another process holds the clipboard; any failure
            // counts as no text.
            return Clipboard.ContainsText(format) ? Clipboard.GetText(format) : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool LooksLikePastedSearchList(string pastedText)
    {
        if (pastedText.Contains("\"") || pastedText.Contains(":"))
            return false;

        return pastedText.Contains('\r') || pastedText.Contains('\n') || pastedText.Contains('\t')
            || pastedText.Contains(",") || pastedText.Contains("|");
    }

    private static IEnumerable<string> SplitPastedSearchValues(string pastedText)
    {
        var token = new System.Text.StringBuilder();
        foreach (var ch in pastedText)
        {
            // Consecutive separators, such as CRLF line ends or empty CSV cells, produce no empty
            // values.
            if (ch is '\t' or '\r' or '\n' or ',' or '|')
            {
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                continue;
            }

            token.Append(ch);
        }

        if (token.Length > 0)
            yield return token.ToString();
    }
}
