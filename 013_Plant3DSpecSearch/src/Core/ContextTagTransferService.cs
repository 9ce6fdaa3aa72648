/*
 * Builds the callback that runs after a piping component is inserted: it copies identity values
 * taken from a P&ID row onto the new Plant 3D row and checks the tag Plant generates. The
 * candidate overload snapshots the P&ID row and wraps a staleness check around the general
 * overload. The general overload checks that the document, project and class still match. It then
 * builds a plan with Prepare, checks tag-registry uniqueness, and writes inside a transaction that
 * is committed only after the values are read back. Preview runs the same Prepare without a row,
 * to describe the expected tag before insertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plant3DSpecSearch.Context;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance; using Plant = Autodesk.ProcessPower.PlantInstance.PlantApplication; using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects; using Autodesk.ProcessPower.ProjectManager;
using AssigntagExtended.Plant;
namespace Plant3DSpecSearch.Core;
internal static class ContextTagTransferService
{
    /// <summary>
    /// The row id, class name and property values are captured here, once. The returned context
    /// check fails if the P&amp;ID row's class has changed, if any identity or spec-match field now
    /// differs from this snapshot, or if reading throws.
    /// </summary>
    public static Func<ObjectId, SpecTagTransferResult> CreateTransfer(ContextTagCandidate candidate, Func<bool> contextIsCurrent)
    {
        int sourceId = candidate.RowId; string sourceClass = candidate.ClassName;
        // Lookups ignore case. ToDictionary throws if two incoming keys differ only by case.
        var expected = candidate.Properties.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        // The union of identity and spec-match source fields, each taken once regardless of case;
        // all of them must be unchanged for the context to count as current.
        var fields = candidate.Rule.IdentityFields.Concat(candidate.Rule.SpecMatches).Select(m => m.SourceProperty).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return CreateTransfer(candidate.Rule, expected, () =>
        {
            if (!contextIsCurrent()) return false;
            try
            {
                var dlm = Plant.CurrentProject.ProjectParts["PnId"].DataLinksManager;
                if (!string.Equals(dlm.GetObjectClassname(sourceId), sourceClass, StringComparison.OrdinalIgnoreCase)) return false;
                var current = ReadValues(dlm, sourceId);
                // A field missing from either the snapshot or the current read counts as changed.
                // Values are compared ordinally, so a Size that was "2in" and is now "2IN" makes
                // the context stale.
                return fields.All(field => expected.TryGetValue(field, out var before) && current.TryGetValue(field, out var after) && string.Equals(before, after, StringComparison.Ordinal));
            }
            catch { return false; }
        });
    }

    public static Func<ObjectId, SpecTagTransferResult> CreateTransfer(
        ContextComponentRule rule, IReadOnlyDictionary<string, string> sourceProperties, Func<bool> contextIsCurrent)
    {
        // The document and project are captured when the callback is created, and the callback
        // refuses to act once either is no longer the active one.
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        var plantProject = Plant.CurrentProject; string targetClass = rule.PipingClass; bool derived = rule.IncludeDerivedClasses;
        var mappings = rule.IdentityFields.Select(m => (m.SourceProperty, m.DestinationProperty)).ToArray();
        var source = sourceProperties.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        return objectId =>
        {
            bool changed = false;
            // Every check in this guard runs before any Plant data is touched, so a stale context
            // or an object from another drawing is only skipped.
            if (document == null || plantProject == null || document != AcadApp.DocumentManager.MdiActiveDocument ||
                plantProject != Plant.CurrentProject || !contextIsCurrent() || objectId.IsNull || objectId.IsErased ||
                objectId.Database != document.Database) return Skip("The source context or inserted drawing is no longer current.");
            try
            {
                var project = plantProject.ProjectParts["Piping"]; var dlm = project.DataLinksManager;
                // A row id of zero or less is treated as the inserted object having no Plant row.
                int id = dlm.FindAcPpRowId(objectId);
                if (id <= 0) return Skip("The inserted component has no Plant row.");
                string cls = dlm.GetObjectClassname(id); var tbl = dlm.GetPnPDatabase().Tables[cls];
                // A different class is accepted only when the rule allows derived classes and the
                // inserted table descends from the target. For example, with target "Valve",
                // inserted "GateValve" and derived true, the transfer proceeds.
                bool derivedMatch = !cls.Equals(targetClass, StringComparison.OrdinalIgnoreCase) && derived && tbl.IsKindOf(targetClass);
                if (!cls.Equals(targetClass, StringComparison.OrdinalIgnoreCase) && !derivedMatch)
                    return Skip($"Inserted class '{cls}' is outside mapped class '{targetClass}'.");
                // The original values are read before anything is written. They serve both for the
                // inherited-value checks in Prepare and as the reference for verifying rollback.
                var original = ReadValues(dlm, id); var plan = Prepare(project, tbl, mappings, source, id, original);
                // Each mapped destination must already be a readable property of the row;
                // otherwise the transfer is skipped without writing.
                foreach (var key in plan.Values.Keys) if (!original.ContainsKey(key)) return Skip($"Destination field '{key}' could not be read.");
                if (!original.ContainsKey("Tag")) return Skip("The generated Tag cannot be read for verification.");
                // Uniqueness is checked against the tag the plan predicts, before any write.
                string? validationFailure = CheckRegistry(dlm, tbl, id, plan.ExpectedTag);
                // The context is checked again after the registry scan, so a change made in
                // between still leads to a skip rather than a write.
                if (validationFailure != null) return Skip(validationFailure); if (!contextIsCurrent()) return Skip("The context changed during tag validation.");
                string? writeFailure = null;
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // changed is set before the write, so that any exception reaching the
                        // outer catch from here on is reported as Failed with a request to inspect
                        // the component, not as a skip.
                        changed = true; var result = TagAssigner.ApplyChanges(dlm, objectId, id, plan.Writes, original);
                        if (!result.Success) throw new InvalidOperationException(result.ErrorMessage);
                        // The values are read back inside the still-open transaction, and any
                        // mismatch throws into the catch below, which aborts.
                        var written = ReadValues(dlm, id);
                        foreach (var value in plan.Values)
                            if (!written.TryGetValue(value.Key, out string? actual) || !string.Equals(actual, value.Value, StringComparison.Ordinal))
                                throw new InvalidOperationException($"Plant did not preserve mapped value '{value.Key}'.");
                        if (!written.TryGetValue("Tag", out var actualTag) || !string.Equals(actualTag, plan.ExpectedTag, StringComparison.Ordinal))
                            throw new InvalidOperationException("Plant's generated tag differs from the reviewed tag format.");
                        transaction.Commit();
                        return new SpecTagTransferResult(SpecTagTransferStatus.Applied, $"Tag transferred and read back: {actualTag}.");
                    }
                    catch (Exception exception) { writeFailure = exception.Message; transaction.Abort(); }
                }
                // After the abort, the row is read again. Rollback counts as verified only if
                // every mapped destination and Tag equal their original values; a key missing from
                // either read makes it unverified.
                var afterAbort = ReadValues(dlm, id);
                bool rollbackVerified = plan.Values.Keys.Concat(new[] { "Tag" }).All(key =>
                    afterAbort.TryGetValue(key, out string? previous) && original.TryGetValue(key, out string? expectedValue) && string.Equals(previous, expectedValue, StringComparison.Ordinal));
                return new SpecTagTransferResult(SpecTagTransferStatus.Failed, "The component is inserted, but tag transfer failed: " + writeFailure +
                    (rollbackVerified ? " The previous values were verified after transaction abort." : " Rollback could not be verified; inspect the inserted component before continuing."));
            }
            catch (Exception exception) { return changed ? new SpecTagTransferResult(SpecTagTransferStatus.Failed, "The component is inserted, but tag transfer or rollback could not be verified: " + exception.Message + " Inspect the inserted component before continuing.") : Skip(exception.Message); }
        };
    }

    /// <summary>
    /// Prepare is called without a row id, so inherited columns are only listed and not compared.
    /// Any exception, including a missing table, becomes the "will be skipped" message.
    /// </summary>
    public static string Preview(ContextComponentRule rule, IReadOnlyDictionary<string, string> sourceProperties)
    {
        try
        {
            var project = Plant.CurrentProject?.ProjectParts["Piping"]; if (project == null) return "Tag preview unavailable: no Piping project.";
            var plan = Prepare(project, project.DataLinksManager.GetPnPDatabase().Tables[rule.PipingClass],
                rule.IdentityFields.Select(m => (m.SourceProperty, m.DestinationProperty)).ToArray(), sourceProperties);
            return "Expected 3D tag: " + plan.ExpectedTag + ". " +
                string.Join("; ", plan.Values.Select(p => p.Key + " = '" + p.Value + "'")) +
                (plan.Inherited.Count == 0 ? "" : ". Inherited fields must already match after placement: " + string.Join(", ", plan.Inherited)) +
                ". Ownership and uniqueness are checked again on the actual inserted component.";
        }
        catch (Exception exception) { return "Tag transfer will be skipped: " + exception.Message; }
    }

    /// <summary>
    /// Values holds every mapped destination. Writes is the subset that is actually written.
    /// Inherited names the destinations that must already hold the value. ExpectedTag is the tag
    /// computed from Values.
    /// </summary>
    private sealed record TransferPlan(Dictionary<string, string> Values, Dictionary<string, string> Writes, List<string> Inherited, string ExpectedTag);
    private static TransferPlan Prepare(
        Project project, PnPTable table, (string Source, string Destination)[] mappings, IReadOnlyDictionary<string, string> source, int? rowId = null,
        IReadOnlyDictionary<string, string>? original = null)
    {
        // An empty mapping list is rejected, because without it no identity is copied and no tag
        // can be predicted.
        if (mappings.Length == 0) throw new InvalidOperationException("No component identity mapping is configured.");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var writes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var inherited = new List<string>();
        foreach (var mapping in mappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.Source) || string.IsNullOrWhiteSpace(mapping.Destination)) throw new InvalidOperationException("A source or destination mapping is blank.");
            if (!source.TryGetValue(mapping.Source, out string? value)) throw new InvalidOperationException($"P&ID field '{mapping.Source}' is unavailable.");
            // Duplicate destinations are detected regardless of case, because values uses a
            // case-insensitive comparer.
            if (values.ContainsKey(mapping.Destination)) throw new InvalidOperationException($"Destination '{mapping.Destination}' is mapped more than once.");
            // Inherited columns are never written. When a row is given, the source value must
            // equal the row's current value; preserved stays null if original is null or lacks the
            // column.
            if (ContextTagColumnPolicy.RequiresInheritedValue(project, table, mapping.Destination, rowId)) {
                inherited.Add(mapping.Destination);
                if (rowId.HasValue) {
                    string? preserved = null;
                    original?.TryGetValue(mapping.Destination, out preserved);
                    ContextTagColumnPolicy.EnsureInheritedValueMatches(mapping.Destination, value, preserved);
                }
            } else writes.Add(mapping.Destination, value);
            values.Add(mapping.Destination, value);
        }
        string? format = TagFormatReader.GetFormatString(project, table);
        // A missing format string is passed on as empty.
        string expectedTag = ContextTagTransferPlan.ExpectedTag(format ?? "", values);
        return new TransferPlan(values, writes, inherited, expectedTag);
    }
    /// <summary>
    /// Reads every property of the row into a case-insensitive dictionary; two property names that
    /// differ only by case would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> ReadValues(DataLinksManager dlm, int rowId) => dlm.GetAllProperties(rowId, true).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns null when the expected tag is unique in every registry that covers the target table;
    /// otherwise it returns the reason for skipping.
    /// </summary>
    private static string? CheckRegistry(DataLinksManager dlm, PnPTable target, int rowId, string expectedTag)
    {
        bool enlisted = false; var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string registry in dlm.TagRegistryNames)
        {
            if (string.IsNullOrWhiteSpace(registry)) return "A tag registry name is unavailable; uniqueness cannot be verified.";
            var assignments = dlm.GetTagEnlistedColumns(registry);
            // A registry applies only if one of its enlisted tables is the target table or an
            // ancestor of it.
            if (!assignments.Any(p => target.Name.Equals(p.Key, StringComparison.OrdinalIgnoreCase) || target.IsKindOf(p.Key))) continue;
            enlisted = true;
            foreach (var assignment in assignments)
            {
                // Once a registry applies, every one of its enlisted columns must be Tag; any
                // other identity column rejects the transfer.
                if (!assignment.Value.Equals("Tag", StringComparison.OrdinalIgnoreCase)) return "The tag registry uses an unsupported identity column; use native Assign Tag.";
                // The columns set stops the same table from being scanned twice when several
                // registries enlist it.
                if (!columns.Add(assignment.Key)) continue;
                // Every row of the table is scanned, skipping the inserted row itself, and the
                // comparison ignores case. For example, an existing "p-101" conflicts with an
                // expected "P-101".
                foreach (PnPRow row in dlm.GetPnPDatabase().Tables[assignment.Key].Select("")) if (row.RowId != rowId && string.Equals(row[assignment.Value]?.ToString(), expectedTag, StringComparison.OrdinalIgnoreCase)) return $"Tag '{expectedTag}' already exists in the Plant tag registry (row {row.RowId}); no tag values were changed.";
            }
        }
        // If no registry covers the target, uniqueness cannot be shown and the transfer is
        // skipped.
        return enlisted ? null : "No supported tag-registry enlistment was found; uniqueness cannot be verified.";
    }
    private static SpecTagTransferResult Skip(string reason) => new(SpecTagTransferStatus.Skipped, "Component inserted; tag transfer skipped: " + reason);
}
