/*
 * Compares a standard and a project snapshot area by area. It yields one difference per definition
 * identity, plus one Unresolved difference for each area that is not supported in both inputs.
 * Entries are keyed by SnapshotStore.Identity, and difference ids are hashes of that key, which
 * exception matching relies on.
 */
using System;
using System.Linq;
namespace Plant3DProjectSetup.Core;
/// <summary>Comparison module.</summary>
public static class ProjectSetupComparer
{
    public static ProjectSetupComparison Compare(ProjectStandardSnapshot standard, ProjectStandardSnapshot project)
    {
        SnapshotStore.Validate(standard); SnapshotStore.Validate(project);
        var result = new ProjectSetupComparison();
        result.Warnings.AddRange(standard.Warnings.Select(w => $"Standard: {w}"));
        result.Warnings.AddRange(project.Warnings.Select(w => $"Project: {w}"));
        // ToDictionary throws if a snapshot holds two entries with the same identity.
        var left = standard.Entries.ToDictionary(SnapshotStore.Identity, StringComparer.Ordinal); var right = project.Entries.ToDictionary(SnapshotStore.Identity, StringComparer.Ordinal);
        // Ordinal ordering of areas, and of keys below, keeps the output order stable between
        // runs.
        var areas = standard.Coverage.Select(c => c.Area).Union(project.Coverage.Select(c => c.Area), StringComparer.Ordinal).OrderBy(a => a, StringComparer.Ordinal);
        foreach (var area in areas)
        {
            // SingleOrDefault throws if one snapshot declares the same area twice.
            var c1 = standard.Coverage.SingleOrDefault(c => c.Area == area); var c2 = project.Coverage.SingleOrDefault(c => c.Area == area);
            // If an area is missing or unsupported on either side, it yields only this coverage
            // row, and its entries are skipped, so no conformance is claimed.
            if (c1 == null || c2 == null || !c1.Supported || !c2.Supported) { result.Differences.Add(new SetupDifference { Id = SnapshotStore.Hash($"coverage:{area}"), Area = area, Field = "Coverage", Status = SetupDifferenceStatus.Unresolved, StandardValue = c1?.Detail ?? "Not covered", ProjectValue = c2?.Detail ?? "Not covered", Reason = "This area is not fully readable in both inputs; no conformance conclusion is possible." }); continue; }
            // A key's area is taken from the standard's entry when present, otherwise from the
            // project's.
            foreach (var k in left.Keys.Union(right.Keys, StringComparer.Ordinal).Where(k => (left.ContainsKey(k) ? left[k] : right[k]).Area == area).OrderBy(k => k, StringComparer.Ordinal))
            {
                left.TryGetValue(k, out var x); right.TryGetValue(k, out var y); var e = x ?? y!;
                // Unknown on either side takes precedence over comparing values. Equal requires
                // matching state, ordinal value, inheritance and origin class. For example, both
                // Set to "A" with only one inherited gives Different.
                var status = x == null ? SetupDifferenceStatus.OnlyInProject : y == null ? SetupDifferenceStatus.OnlyInStandard :
                    x.ValueState == SetupValueState.Unknown || y.ValueState == SetupValueState.Unknown ? SetupDifferenceStatus.Unresolved :
                    x.ValueState == y.ValueState && string.Equals(x.Value, y.Value, StringComparison.Ordinal) && x.IsInherited == y.IsInherited && x.OriginClass == y.OriginClass ? SetupDifferenceStatus.Equal : SetupDifferenceStatus.Different;
                result.Differences.Add(new SetupDifference { Id = SnapshotStore.Hash(k), Area = e.Area, ClassName = e.ClassName, ItemName = e.ItemName, Field = e.Field, StandardValue = Display(x), ProjectValue = Display(y), StandardOrigin = Origin(x), ProjectOrigin = Origin(y), Status = status, Reason = status == SetupDifferenceStatus.Unresolved ? "Value meaning is unknown." : status == SetupDifferenceStatus.Different ? "Value, state or definition origin differs." : status == SetupDifferenceStatus.Equal ? "Stored definition matches." : "Definition occurs in only one input; local additions may be intentional." });
            }
        }
        // areas is a deferred query, so Any evaluates the union again here.
        if (!areas.Any()) result.Warnings.Add("Neither input declares readable coverage; no conformance conclusion is possible.");
        return result;
    }
    static string Display(SetupEntry? entry) => entry == null ? "[Absent definition]" : entry.ValueState == SetupValueState.Set ? entry.Value! : $"[{entry.ValueState}]";
    static string Origin(SetupEntry? entry) => entry == null ? "" : (entry.IsInherited ? "Inherited: " : "Local: ") + entry.OriginClass;
}
