/*
 * Stages one cell edit in both a shared pending-change map and the row's own pending bookkeeping,
 * keyed by part, class, row id and field. The first staged old value stays as the baseline across
 * later edits, so editing a cell back to that value removes the pending entry instead of recording
 * a change.
 */
using System.Collections.Generic;
using Plant3DDataManager.Models;

namespace Plant3DDataManager.Core;

internal static class DataManagerPendingChangeService
{
    public static void Stage(
        Dictionary<string, DataManagerCellChange> pending,
        DataManagerRow row,
        string field,
        string? oldValue,
        string? newValue,
        string? source = null)
    {
        string key = Key(row, field);
        // For example, with baseline "A", an edit to "B" is staged, and a later edit back to "A"
        // drops it.
        string baseline = pending.TryGetValue(key, out DataManagerCellChange? existing)
            ? existing.OldValue
            : oldValue;
        // The source comes from the argument first, then from the earlier staged change, then from
        // "Manual edit".
        string stagedSource = source ?? existing?.Source ?? "Manual edit";

        row[field] = newValue ?? "";
        // The ordinal comparison treats a null newValue as equal only to a null baseline, even
        // though the row stores "" in that case.
        if (string.Equals(baseline, newValue, StringComparison.Ordinal))
        {
            row.PendingFields.Remove(field);
            row.PendingOriginalValues.Remove(field);
            row.PendingSources.Remove(field);
            pending.Remove(key);
        }
        else
        {
            row.PendingFields.Add(field);
            row.PendingOriginalValues[field] = baseline;
            row.PendingSources[field] = stagedSource;
            pending[key] = new DataManagerCellChange(row, field, baseline, newValue ?? "", stagedSource);
        }

        row.NotifyFieldChanged(field);
    }

    public static string Key(DataManagerRow row, string field)
    {
        return $"{row.Context.PartKey}:{row.ClassName}:{row.RowId}:{field}";
    }
}
