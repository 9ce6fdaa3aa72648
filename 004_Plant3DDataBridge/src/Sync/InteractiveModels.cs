/*
 * Holds the data for an interactive lookup: components grouped under a display name, candidate
 * rows, the chosen row, and the tallies of an apply pass. A group reports itself ready once
 * SelectedRow is set. OrConditionState folds several observed condition results into one OR
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DDataBridge.Sync;

public sealed record InteractiveComponent(
    ObjectId ObjectId,
    string PartKey,
    int RowId,
    string ClassName,
    string Tag,
    Dictionary<string, object?> Values);

public sealed class InteractiveLookupGroup
{
    public InteractiveLookupGroup(
        string displayName,
        List<InteractiveComponent> components,
        List<IReadOnlyDictionary<string, object?>> candidates,
        Dictionary<string, string> mappingStatus)
    {
        DisplayName = displayName;
        Components = components;
        Candidates = candidates;
        MappingStatus = mappingStatus;
    }

    public string DisplayName { get; }
    public string StatusText => SelectedRow != null
        ? $"{Components.Count} component(s) - ready"
        : $"{Components.Count} component(s) - row not chosen";
    public List<InteractiveComponent> Components { get; }
    public List<IReadOnlyDictionary<string, object?>> Candidates { get; }
    public Dictionary<string, string> MappingStatus { get; }
    public IReadOnlyDictionary<string, object?>? SelectedRow { get; set; }

    public string GetCurrentValue(string property)
    {
        var values = Components
            .Select(c => SyncEngine.FormatExternalValue(c.Values.GetValueOrDefault(property)) ?? "")
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Null values format to "", so components holding "A" and "A" show "A", while "A" and a
        // missing value show "(multiple values)".
        return values.Count == 1 ? values[0] : "(multiple values)";
    }
}

public sealed class InteractiveApplyResult
{
    public int Updated { get; set; }
    public int ValuesWritten { get; set; }
    /// <summary>
    /// Case-insensitive, so "Size" and "size" are recorded once.
    /// </summary>
    public HashSet<string> SkippedProperties { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings { get; } = new();
}

public sealed class OrConditionState
{
    private bool _equalsNoMatch;

    public bool AnyLookupMissing { get; private set; }
    public bool Passed { get; private set; }
    /// <summary>
    /// True only if no lookup was missing, nothing passed, and at least one observation reported an
    /// equals no-match.
    /// </summary>
    public bool EqualsNoMatch => !AnyLookupMissing && !Passed && _equalsNoMatch;

    public void Observe(bool passed, bool lookupMissing, bool equalsNoMatch)
    {
        AnyLookupMissing |= lookupMissing;
        // A missing lookup sets AnyLookupMissing but its other flags are dropped, so Observe(true,
        // true, false) leaves Passed false.
        if (lookupMissing)
            return;

        Passed |= passed;
        _equalsNoMatch |= equalsNoMatch;
    }
}
