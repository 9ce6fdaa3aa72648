using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ExcelDataReader;

namespace Plant3DReports.Core;

public sealed class ReportCellChange
{
    public string Key { get; set; } = "";
    public string Column { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
}

/// <summary>What changed between a baseline report and a later one.</summary>
public sealed class ReportComparisonResult
{
    public string Baseline { get; set; } = "";
    public string Current { get; set; } = "";
    public string Sheet { get; set; } = "";
    public string[] Keys { get; set; } = Array.Empty<string>();
    public List<string> Added { get; set; } = new();
    public List<string> Removed { get; set; } = new();
    public List<ReportCellChange> Changes { get; set; } = new();
    public int Unchanged { get; set; }

    public override string ToString()
    {
        var text = new StringBuilder();
        text.AppendLine($"{Added.Count} added, {Removed.Count} removed, {Changes.Select(c => c.Key).Distinct().Count()} changed, {Unchanged} unchanged rows.");
        foreach (var key in Added) text.AppendLine("+ " + key);
        foreach (var key in Removed) text.AppendLine("- " + key);
        foreach (var change in Changes) text.AppendLine($"~ {change.Key}: {change.Column}: {change.Before} → {change.After}");
        return text.ToString();
    }
}

/// <summary>Compares two runs' Excel reports row by row, matched on the comparison settings' key columns.</summary>
public static class ReportComparison
{
    /// <summary>
    /// Compares a run with the previous run of the same signature and records the comparison in the
    /// run's folder; null when the history holds no earlier run to compare with.
    /// </summary>
    public static ReportComparisonResult? CompareWithPrevious(ReportHistory history, ReportRun run, ComparisonSettings settings, string notes)
    {
        var previous = history.Previous(run);
        if (previous is null) return null;
        history.SaveSettings(run.TemplatePath, settings);
        var result = Compare(previous.ReportFile, run.ReportFile, settings);
        history.WriteComparison(run, JsonSerializer.SerializeToElement(result, ReportHistory.JsonOptions),
            JsonSerializer.SerializeToElement(settings, ReportHistory.JsonOptions), JsonSerializer.SerializeToElement(notes ?? ""));
        return result;
    }

    public static ReportComparisonResult Compare(string baselineFile, string currentFile, ComparisonSettings settings)
    {
        var (sheet, before) = ReadSheet(baselineFile, settings);
        var (_, after) = ReadSheet(currentFile, settings);
        var columns = before.Columns.Union(after.Columns, StringComparer.OrdinalIgnoreCase).ToList();
        var keys = settings.Keys.Where(k => !string.IsNullOrWhiteSpace(k)).ToArray();
        foreach (var key in keys)
            if (!columns.Contains(key, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Key column not found in the report: " + key);
        // Without key columns a row is matched on all its compared values, so a change shows as a
        // removed and an added row.
        var compared = columns.Where(c => !settings.Ignored.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        var keyColumns = keys.Length > 0 ? keys : compared.ToArray();
        var oldRows = Index(before, keyColumns);
        var newRows = Index(after, keyColumns);
        var result = new ReportComparisonResult { Baseline = baselineFile, Current = currentFile, Sheet = sheet, Keys = keys };
        foreach (var pair in newRows)
        {
            if (!oldRows.TryGetValue(pair.Key, out var old)) { result.Added.Add(pair.Key); continue; }
            var changes = compared.Where(c => !keys.Contains(c, StringComparer.OrdinalIgnoreCase) && Value(old, c) != Value(pair.Value, c))
                .Select(c => new ReportCellChange { Key = pair.Key, Column = c, Before = Value(old, c), After = Value(pair.Value, c) }).ToList();
            if (changes.Count == 0) result.Unchanged++;
            result.Changes.AddRange(changes);
        }
        result.Removed.AddRange(oldRows.Keys.Where(k => !newRows.ContainsKey(k)));
        return result;
    }

    private sealed class Table
    {
        public List<string> Columns { get; } = new();
        public List<Dictionary<string, string>> Rows { get; } = new();
    }

    private static string Value(Dictionary<string, string> row, string column) => row.TryGetValue(column, out var v) ? v : "";

    /// <summary>Rows by key; a key met again gets " #2", " #3" ... so repeated rows still pair in order.</summary>
    private static Dictionary<string, Dictionary<string, string>> Index(Table table, string[] keyColumns)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var row in table.Rows)
        {
            var key = string.Join(" | ", keyColumns.Select(c => Value(row, c)));
            var unique = key;
            for (var n = 2; result.ContainsKey(unique); n++) unique = key + " #" + n;
            result[unique] = row;
        }
        return result;
    }

    private static (string Sheet, Table Table) ReadSheet(string path, ComparisonSettings settings)
    {
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        do
        {
            if (settings.Sheet.Length > 0 && !string.Equals(reader.Name, settings.Sheet, StringComparison.OrdinalIgnoreCase)) continue;
            var table = new Table();
            for (var rowNumber = 1; reader.Read(); rowNumber++)
            {
                if (rowNumber < settings.HeaderRow) continue;
                var values = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray();
                if (rowNumber == settings.HeaderRow)
                {
                    for (var i = 0; i < values.Length; i++)
                        table.Columns.Add(values[i].Length > 0 && !table.Columns.Contains(values[i], StringComparer.OrdinalIgnoreCase) ? values[i] : "Column " + (i + 1));
                    continue;
                }
                if (values.All(v => v.Length == 0)) continue;
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < values.Length && i < table.Columns.Count; i++) row[table.Columns[i]] = values[i];
                table.Rows.Add(row);
            }
            return (reader.Name, table);
        } while (reader.NextResult());
        throw new InvalidDataException("Sheet not found in the report: " + settings.Sheet);
    }
}
