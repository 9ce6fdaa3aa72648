using System;
using System.Collections.Generic;
using System.Linq;
using AssigntagExtended.Plant;

namespace AssigntagExtended.Config;

/// <summary>
/// The contents of <c>AssigntagExtended.json</c> (shared) and <c>AssigntagExtended.user.json</c>
/// (user overlay): per-class extra fields for the Assign Tag dialog and the tag audit, the
/// takeover switch, and the hidden audit sources and classes.
/// </summary>
public class ExtendedConfig
{
    public int Version { get; set; } = 1;

    /// <summary>Off by default: the host's own tag commands stay in place.</summary>
    public bool TakeoverAssignTag { get; set; }

    public bool SelectionQuickEditEnabled { get; set; }

    public Dictionary<string, ClassEntry> PnIdClasses { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ClassEntry> Plant3DClasses { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Audit source categories (or class names) left out of the tag audits.</summary>
    public List<string> HiddenAuditSources { get; set; } = new();

    /// <summary>Class names left out of the tag audits.</summary>
    public List<string> HiddenAuditClassFilters { get; set; } = new();

    public Dictionary<string, ClassEntry> For(AssignTagClassScope scope) =>
        scope == AssignTagClassScope.Plant3D ? Plant3DClasses : PnIdClasses;

    /// <summary>
    /// Makes the maps case-insensitive (the JSON reader builds them with the default comparer),
    /// drops blank and null entries and repeats, and trims names. Safe to call more than once.
    /// </summary>
    public void Normalize()
    {
        PnIdClasses = NormalizeMap(PnIdClasses);
        Plant3DClasses = NormalizeMap(Plant3DClasses);
        HiddenAuditSources = NormalizeList(HiddenAuditSources);
        HiddenAuditClassFilters = NormalizeList(HiddenAuditClassFilters);
    }

    public HashSet<string> HiddenAuditSourceSet() =>
        new(HiddenAuditSources ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

    public HashSet<string> HiddenAuditClassSet() =>
        new(HiddenAuditClassFilters ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The extra columns configured for a class chain (the class first, then its bases). Columns
    /// come root first, so inherited extras stand above the class's own; a column configured on
    /// several classes of the chain is listed once, owned by the class nearest the leaf.
    /// </summary>
    public IReadOnlyList<ResolvedExtra> ResolveExtras(AssignTagClassScope scope, IReadOnlyList<string> classChain)
    {
        var map = For(scope);
        var order = new List<string>();
        var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string className in classChain.Reverse())
        {
            if (!map.TryGetValue(className, out ClassEntry? entry) || entry is null) continue;
            foreach (string column in entry.ExtraColumns)
            {
                if (string.IsNullOrWhiteSpace(column)) continue;
                if (!owners.ContainsKey(column)) order.Add(column);
                owners[column] = className;
            }
        }

        return order.Select(c => new ResolvedExtra(c, owners[c])).ToList();
    }

    /// <summary>
    /// The label configured for a column by the class nearest the leaf of the chain; the column
    /// name when no class of the chain names it.
    /// </summary>
    public string ResolveDisplayName(AssignTagClassScope scope, string columnName, IReadOnlyList<string> classChain)
    {
        var map = For(scope);
        foreach (string className in classChain)
        {
            if (map.TryGetValue(className, out ClassEntry? entry) && entry is not null &&
                entry.DisplayNames.TryGetValue(columnName, out string? label) &&
                !string.IsNullOrWhiteSpace(label))
                return label;
        }

        return columnName;
    }

    private static Dictionary<string, ClassEntry> NormalizeMap(Dictionary<string, ClassEntry>? source)
    {
        var result = new Dictionary<string, ClassEntry>(StringComparer.OrdinalIgnoreCase);
        if (source is null) return result;
        foreach (var (className, entry) in source)
        {
            if (string.IsNullOrWhiteSpace(className) || entry is null) continue;
            entry.Normalize();
            string key = className.Trim();
            if (result.TryGetValue(key, out ClassEntry? existing))
            {
                // Keys differing only in case are folded into one entry.
                existing.ExtraColumns = NormalizeList(existing.ExtraColumns.Concat(entry.ExtraColumns).ToList());
                existing.QuickEditColumns = NormalizeList(existing.QuickEditColumns.Concat(entry.QuickEditColumns).ToList());
                foreach (var (column, label) in entry.DisplayNames) existing.DisplayNames[column] = label;
            }
            else
            {
                result[key] = entry;
            }
        }

        return result;
    }

    internal static List<string> NormalizeList(List<string>? source) =>
        (source ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}

/// <summary>The settings of one class: its extra columns, quick-edit columns and labels.</summary>
public class ClassEntry
{
    public List<string> ExtraColumns { get; set; } = new();
    public List<string> QuickEditColumns { get; set; } = new();
    public Dictionary<string, string> DisplayNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public void Normalize()
    {
        ExtraColumns = ExtendedConfig.NormalizeList(ExtraColumns);
        QuickEditColumns = ExtendedConfig.NormalizeList(QuickEditColumns);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, label) in DisplayNames ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(column) || string.IsNullOrWhiteSpace(label)) continue;
            names[column.Trim()] = label.Trim();
        }
        DisplayNames = names;
    }
}

/// <summary>An extra column of a class chain and the class of the chain that configured it.</summary>
public sealed record ResolvedExtra(string ColumnName, string OwnerClass);
