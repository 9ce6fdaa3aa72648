/*
 * Builds a filtered copy of a validation data set. The fields, families, classes, class families
 * and display names are copied whole, while the rows are narrowed by class and then by an exclude
 * pattern on the key field. An empty class selection keeps rows of every class. A blank key field,
 * a blank pattern, or a pattern that fails to compile skips the exclude step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core;

/// <summary>
/// The rows a validation runs on: the selected classes of a data set less the rows whose key
/// matches the side's exclude pattern (moved out of DataValidatorWindow, which calls it).
/// </summary>
internal static class ValidationRowFilter
{
    internal static Regex CreateExcludeRegex(string pattern)
    {
        // The one-second timeout bounds each match. A match that runs longer throws at match time,
        // which happens inside FilterDataSet when the rows are finally enumerated.
        return new Regex(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    }

    internal static ValidationDataSet FilterDataSet(
        ValidationDataSet source,
        IReadOnlyCollection<string> selectedClasses,
        string keyField,
        string excludeRegexPattern)
    {
        HashSet<string> classes = selectedClasses.ToHashSet(StringComparer.OrdinalIgnoreCase);
        ValidationDataSet filtered = new ValidationDataSet { Source = source.Source };
        filtered.Fields.AddRange(source.Fields);
        filtered.Families.AddRange(source.Families);
        filtered.Classes.AddRange(source.Classes);
        foreach (KeyValuePair<string, string> item in source.ClassFamilies)
        {
            filtered.ClassFamilies[item.Key] = item.Value;
        }

        foreach (KeyValuePair<string, string> item in source.FieldDisplayNames)
        {
            filtered.FieldDisplayNames[item.Key] = item.Value;
        }

        Regex excludeRegex = null;
        keyField = keyField?.Trim() ?? "";
        excludeRegexPattern = excludeRegexPattern?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(keyField) && !string.IsNullOrWhiteSpace(excludeRegexPattern))
        {
            try
            {
                excludeRegex = CreateExcludeRegex(excludeRegexPattern);
            }
            catch
            {
                // Validation reports invalid regex. Keep defensive preview filtering non-blocking.
            }
        }

        IEnumerable<ValidationRow> rows = source.Rows;
        if (classes.Count > 0)
        {
            // Both Where filters are lazy, so neither runs until the AddRange below.
            rows = rows.Where(r => classes.Contains(ClassKey(r)));
        }

        if (excludeRegex != null)
        {
            // The key is read from the row's text for that field.
            rows = rows.Where(r => !excludeRegex.IsMatch(r.Text(keyField)));
        }

        filtered.Rows.AddRange(rows);
        return filtered;
    }

    internal static string ClassKey(ValidationRow row)
    {
        // A row with a blank class name is keyed by its source name, so "" with source "Pipe"
        // gives "Pipe".
        return String.IsNullOrWhiteSpace(row.ClassName) ? row.SourceName : row.ClassName;
    }
}
