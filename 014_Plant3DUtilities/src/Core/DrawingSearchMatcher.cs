/*
 * Decides whether a drawing matches a free-text search query. The query is split into tokens, with
 * double quotes keeping spaces and pipes literal. Each token becomes an optional field:value term.
 * Terms joined by a pipe form one OR group, and every group must match. Each term is a
 * case-insensitive substring test, either against a combined text of the drawing or against the
 * values picked by its normalized field name.
 */
namespace Plant3DUtilities.Core;

public static class DrawingSearchMatcher
{
    public static bool Matches(PlainAutoCadDrawing drawing, string search)
    {
        search = search?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        var groups = ParseSearchQuery(search);
        // An empty group list means every token was dropped, as in "name:" alone, so the drawing
        // matches. For "pump | valve dwg:B2", the groups are [[pump, valve], [dwg:B2]].
        return groups.Count == 0 || groups.All(group => group.Any(term => MatchesTerm(drawing, term)));
    }

    private static bool MatchesTerm(PlainAutoCadDrawing drawing, SearchTerm term)
    {
        if (string.IsNullOrWhiteSpace(term.Field))
        {
            return Contains(SearchIndex(drawing), term.Value);
        }

        foreach (var value in FieldSearchValues(drawing, term.Field))
        {
            if (Contains(value, term.Value))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> FieldSearchValues(PlainAutoCadDrawing drawing, string field)
    {
        // An unknown field yields no values, so that term fails instead of falling back to the
        // combined text.
        var normalized = NormalizeSearchField(field);
        if (normalized is "name" or "drawing" or "drawingname" or "dwg")
        {
            yield return drawing.DisplayName;
        }

        if (normalized is "path" or "drawingpath")
        {
            yield return drawing.Path;
        }

        if (normalized is "category" or "type")
        {
            yield return CategorySearchText(drawing.Category);
        }

        if (normalized is "id" or "pnpid" or "row")
        {
            yield return drawing.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static string SearchIndex(PlainAutoCadDrawing drawing)
    {
        // Only the file name of the path is included, so folder names match only through a path:
        // term.
        return string.Join(
            " ",
            drawing.DisplayName,
            drawing.CategoryLabel,
            CategorySearchText(drawing.Category),
            Path.GetFileNameWithoutExtension(drawing.Path));
    }

    private static string CategorySearchText(PlantDrawingCategory category)
    {
        return category switch
        {
            PlantDrawingCategory.PnId => "P&ID PnID PID",
            PlantDrawingCategory.Plant3D => "Plant 3D Piping",
            PlantDrawingCategory.Ortho => "Ortho Orthographic",
            PlantDrawingCategory.External => "External Custom DWG",
            _ => "DWG"
        };
    }

    private static bool Contains(string value, string search)
    {
        return !string.IsNullOrEmpty(value) && value.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private static List<List<SearchTerm>> ParseSearchQuery(string search)
    {
        var groups = new List<List<SearchTerm>>();
        List<SearchTerm>? currentGroup = null;
        var orNext = false;

        foreach (var token in TokenizeSearchQuery(search))
        {
            if (token == "|")
            {
                orNext = true;
                continue;
            }

            var term = ParseSearchTerm(token);
            if (term is null)
            {
                continue;
            }

            // A term opens a new group unless a pipe came before it. A leading pipe still opens
            // the first group. A pipe followed by a dropped term stays pending, so in "a | name:
            // b" the term b joins a's group.
            if (currentGroup is null || !orNext)
            {
                currentGroup = [];
                groups.Add(currentGroup);
            }

            currentGroup.Add(term);
            orNext = false;
        }

        return groups;
    }

    private static SearchTerm? ParseSearchTerm(string token)
    {
        var separator = token.IndexOf(':');
        // A token that ends in a colon after a field, such as "name:", is dropped.
        if (separator > 0 && separator == token.Length - 1)
        {
            return null;
        }

        // No colon, or a colon in first place as in ":x", keeps the whole token as plain text,
        // including the colon.
        if (separator <= 0)
        {
            return new SearchTerm(null, token);
        }

        var field = token[..separator].Trim();
        var value = token[(separator + 1)..].Trim();
        // This catches a whitespace-only value that quotes kept, as in name:" ".
        if (!string.IsNullOrWhiteSpace(field) && string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A field that is blank after trimming makes the untouched token plain text.
        return string.IsNullOrWhiteSpace(field) ? new SearchTerm(null, token) : new SearchTerm(field, value);
    }

    private static IEnumerable<string> TokenizeSearchQuery(string search)
    {
        var token = new System.Text.StringBuilder();
        var inQuote = false;

        foreach (var ch in search)
        {
            // Quote marks are removed and toggle literal mode. An unclosed quote runs to the end,
            // so name:"pump a|b gives the single token name:pump a|b.
            if (ch == '"')
            {
                inQuote = !inQuote;
                continue;
            }

            if (!inQuote && char.IsWhiteSpace(ch))
            {
                // Repeated whitespace never yields empty tokens.
                if (token.Length > 0)
                {
                    yield return token.ToString();
                    token.Clear();
                }

                continue;
            }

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
        {
            yield return token.ToString();
        }
    }

    private static string NormalizeSearchField(string value)
    {
        // This keeps only letters and digits in lower case, so "Drawing Name", "drawing_name" and
        // "DRAWINGNAME" all become "drawingname".
        return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private sealed record SearchTerm(string? Field, string Value);
}
