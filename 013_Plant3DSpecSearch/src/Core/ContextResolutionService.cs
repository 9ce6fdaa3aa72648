/*
 * Finds, for a component picked in the 3D piping model, the P&ID lines that the matching engine
 * pairs with its 3D line rows, and the valve and instrument rows that belong to each of those
 * lines, then reports where each such row stands in the 3D model. Resolve drives the work: it
 * validates the search profile, takes project rows from the cached ProjectData loader, reads
 * relationship tables for each line rule, and builds line candidates with their tag candidates.
 * Progress, problems and timing go into the result's diagnostics. ProjectData keeps one static
 * load between calls and patches it from Plant change stamps and from rows noted through
 * NoteChanged, reading in full when patching fails; Invalidate drops that load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.DataObjects;
using Plant3DSpecSearch.Context;
using Plant3DToolkit.Matching;
using Plant3DToolkit.Matching.Plant;

namespace Plant3DSpecSearch.Core;

/// <summary>
/// Stateless entry point; all state shared between calls lives in the static cache of the nested
/// ProjectData class.
/// </summary>
public static class ContextResolutionService
{
    /// <summary>
    /// Builds one ContextResolution for the picked component; problems are reported as diagnostics
    /// rather than thrown, except a change of project.
    /// </summary>
    public static ContextResolution Resolve(ContextComponent component, ContextSearchProfile profile)
    {
        var result = new ContextResolution();
        PlantProject? project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
        // The picked component carries the folder of the project it came from; a case-insensitive
        // mismatch with the open project means its row ids belong to another database.
        if (!string.Equals(project?.ProjectFolderPath, component.ProjectPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The project changed. Pick the component again.");
        }

        // Cleared before any early return, so a failed validation leaves the component with no
        // line group rows instead of those from an earlier search.
        component.LineGroupRowIds.Clear();
        // Any validation message stops the search: the result then holds only those messages and
        // no lines.
        var validation = ContextProfileValidator.Validate(profile, ContextProjectSchema.Read());
        if (validation.Count > 0)
        {
            result.Diagnostics.AddRange(validation);
            return result;
        }

        PlantSpecClassMapping specClasses = PlantSpecClassMapping.Read(
            project!.ProjectFolderPath, result.Diagnostics);

        // Timing starts after the spec class mapping is read, so the project data figure covers
        // only the database lookups and the ProjectData load.
        var timer = Stopwatch.StartNew();
        long relationshipTicks = 0;

        PnPDatabase pipingDatabase = project.ProjectParts["Piping"].DataLinksManager.GetPnPDatabase();
        PnPDatabase pnIdDatabase = project.ProjectParts["PnId"].DataLinksManager.GetPnPDatabase();

        // Every class the profile names on the piping side, from line and component rules alike;
        // the list is part of the cache key, so a profile that asks for other classes forces a
        // fresh load.
        var pipingRequested = profile.LineRules
            .Select(r => (r.PipingClass, r.IncludeDerivedClasses))
            .Concat(profile.ComponentRules.Select(r => (r.PipingClass, r.IncludeDerivedClasses)))
            .ToList();

        // Same as the piping list, but from the P&ID class of each rule.
        var pnIdRequested = profile.LineRules
            .Select(r => (r.PnIdClass, r.IncludeDerivedClasses))
            .Concat(profile.ComponentRules.Select(r => (r.PnIdClass, r.IncludeDerivedClasses)))
            .ToList();

        ProjectData data = ProjectData.Get(project.ProjectFolderPath, pipingDatabase, pnIdDatabase,
            pipingRequested, pnIdRequested);
        result.Diagnostics.AddRange(data.LoadDiagnostics);
        MatchingSnapshot snapshot = data.Snapshot;
        MatchingEvaluator.EvaluationSession matching = MatchingEvaluator.Prepare(snapshot);
        // An incomplete scan does not stop the search; the warning keeps placement results from
        // being read as final.
        if (!snapshot.IsComplete) result.Diagnostics.Add("Project scan is incomplete; placement results remain unresolved. " +
            string.Join("; ", snapshot.Issues));
        Dictionary<int, RowSnapshot> pnIdRows = data.PnIdRows;
        if (!data.PnIdComplete) result.Diagnostics.Add("P&ID scan was incomplete. The list can omit inaccessible records.");
        // Everything measured after this point is split between relationship reads and matching in
        // the timing line at the end.
        long databaseMilliseconds = timer.ElapsedMilliseconds;

        foreach (ContextLineRule lineRule in profile.LineRules)
        {
            // ReadRelations reports failure only by adding diagnostics, so a growth in the count
            // from here marks this rule as failed and it is skipped.
            int before = result.Diagnostics.Count;
            long relationshipStart = timer.ElapsedTicks;
            List<KeyValuePair<int, int>> lineRelations = ReadRelations(pipingDatabase, lineRule.PipingRelationship,
                lineRule.PipingComponentRole, lineRule.PipingLineRole, result.Diagnostics);
            relationshipTicks += timer.ElapsedTicks - relationshipStart;
            if (result.Diagnostics.Count != before) continue;
            // Pairs are (component, line); the lines related to the picked component become the
            // possible 3D line rows.
            HashSet<int> sourceIds = new HashSet<int>(lineRelations.Where(p => p.Key == component.RowId)
                .Select(p => p.Value));
            // The picked row itself is also a source, so picking a line row directly still finds
            // that line when it matches the rule's class.
            sourceIds.Add(component.RowId);
            // Keeps only piping snapshot objects among the sources whose class, or with derived
            // classes allowed an ancestor, equals the rule's piping class.
            List<MatchObject> pipingLines = snapshot.Objects.Where(o => o.Scope == "Piping"
                && sourceIds.Contains(o.RowId)
                && RowSnapshot.FromMatchObject(o).Matches(lineRule.PipingClass, lineRule.IncludeDerivedClasses)).ToList();
            // Row ids accumulate across all line rules, so the component ends with every 3D line
            // row any rule found.
            foreach (MatchObject source in pipingLines) component.LineGroupRowIds.Add(source.RowId);
            if (pipingLines.Count == 0)
            {
                result.Diagnostics.Add($"{lineRule.Name}: no linked 3D line row for the picked component.");
                continue;
            }

            // Every P&ID snapshot object of the rule's line class; these are the only P&ID rows
            // that can become line candidates.
            List<RowSnapshot> pnIdLines = snapshot.Objects
                .Where(o => o.Scope == "PnId")
                .Select(RowSnapshot.FromMatchObject)
                .Where(row => row.Matches(lineRule.PnIdClass, lineRule.IncludeDerivedClasses))
                .ToList();

            // Relations from every P&ID relationship the rule lists are pooled into one list
            // before membership is walked.
            var pnIdLineRelations = new List<KeyValuePair<int, int>>();
            before = result.Diagnostics.Count;
            relationshipStart = timer.ElapsedTicks;
            foreach (var rel in lineRule.PnIdRelationships)
                pnIdLineRelations.AddRange(ReadRelations(pnIdDatabase, rel.Table, rel.ComponentRole,
                    rel.LineRole, result.Diagnostics));
            relationshipTicks += timer.ElapsedTicks - relationshipStart;
            // As with the 3D relationship, any new diagnostic from these reads skips the whole
            // rule.
            if (result.Diagnostics.Count != before)
                continue;

            // Each 3D line row is matched on its own, and the union of their counterpart row ids
            // decides which P&ID lines are kept; the status and reasons of each match are logged.
            var lineCandidateIds = new HashSet<int>();
            foreach (MatchObject pipingLine in pipingLines)
            {
                MatchResult lineMatch = matching.Evaluate(pipingLine);
                result.Diagnostics.Add($"{lineRule.Name}: 3D #{pipingLine.RowId} {lineMatch.Status} — {string.Join("; ", lineMatch.Reasons)}");
                foreach (MatchObject line in lineMatch.Candidates) lineCandidateIds.Add(line.RowId);
            }

            foreach (RowSnapshot line in pnIdLines)
            {
                // A P&ID line of the right class that no 3D line row was matched to is not a
                // candidate.
                if (!lineCandidateIds.Contains(line.RowId))
                    continue;
                var candidate = new ContextLineCandidate
                {
                    RowId = line.RowId,
                    Display = $"{lineRule.Name} — {Read(line.Values, "Tag")} [P&ID #{line.RowId}]"
                };
                // Every other P&ID line row of this rule is handed to Descendants together with
                // the pooled relation pairs and the line's own id.
                var relatedIds = new HashSet<int>(pnIdLines.Where(row => row.RowId != line.RowId)
                    .Select(row => row.RowId));
                HashSet<int> membership = ContextMatchLogic.Descendants(line.RowId, pnIdLineRelations, relatedIds);
                // Members are taken from the full P&ID row read, not from the snapshot, so their
                // property values and drawing name are available.
                foreach (RowSnapshot member in pnIdRows.Values.Where(row => membership.Contains(row.RowId)))
                {
                    List<ContextComponentRule> componentRules = profile.ComponentRules
                        .Where(rule => member.Matches(rule.PnIdClass, rule.IncludeDerivedClasses)).ToList();
                    // A member that fits two rules has no single rule to place it with, so it is
                    // logged and left out rather than assigned to either.
                    if (componentRules.Count > 1)
                    {
                        result.Diagnostics.Add($"P&ID #{member.RowId} matches multiple component rules " +
                            $"({string.Join(", ", componentRules.Select(r => r.Name))}); it is skipped.");
                        continue;
                    }
                    if (componentRules.Count == 0) continue;
                    ContextComponentRule rule = componentRules[0];
                    string displayTag = Read(member.Values, rule.DisplayTagProperty);
                    // Falls back to class name and row id, for example "ClassName #42", when the
                    // rule's tag property is missing or blank.
                    if (string.IsNullOrWhiteSpace(displayTag)) displayTag = $"{member.ClassName} #{member.RowId}";
                    var valve = new ContextTagCandidate
                    {
                        RowId = member.RowId,
                        ClassName = member.ClassName,
                        DisplayTag = displayTag,
                        Rule = rule,
                        Properties = member.Values,
                        Drawing = Read(member.Values, "GarmeViaDrawing"),
                        SpecValveTypes = specClasses.For(member.Ancestry)
                    };
                    SetPlacement(valve, snapshot, matching);
                    candidate.Tags.Add(valve);
                }
                // Alphabetical order by display tag, ignoring case, under the current culture; the
                // note added after the loop says this is not process order.
                candidate.Tags.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayTag, b.DisplayTag));
                result.Lines.Add(candidate);
                result.Diagnostics.Add($"{candidate.Display}: {candidate.Tags.Count} valve/instrument candidates.");
            }
        }

        // Also reached when every line rule was skipped for failed relationship reads or missing
        // 3D lines.
        if (result.Lines.Count == 0)
            result.Diagnostics.Add("No P&ID line has the same line tag as the picked component's 3D line.");
        result.Diagnostics.Add("Tags are sorted alphabetically; process order is unavailable. Relation " +
            "membership does not establish flow direction across branches or drawings.");
        // Stopwatch ticks are converted with Stopwatch.Frequency; for example 25,000,000 ticks at
        // a frequency of 10,000,000 give 2,500 ms.
        long relationshipMilliseconds = relationshipTicks * 1000 / Stopwatch.Frequency;
        result.Diagnostics.Add($"Timing: project data {databaseMilliseconds:n0} ms ({data.Describe()}) · " +
            $"relationships {relationshipMilliseconds:n0} ms · matching and candidates " +
            $"{timer.ElapsedMilliseconds - databaseMilliseconds - relationshipMilliseconds:n0} ms.");
        // On a reused load this is the time of the full read the cache was built from, not of this
        // search.
        result.DataLoadedAt = data.LoadedAt;

        return result;
    }

    /// <summary>
    /// Drops the cached load and all noted changes, so the next Resolve reads every requested class
    /// again.
    /// </summary>
    public static void Invalidate() => ProjectData.Invalidate();

    /// <summary>Remembers a specification edit so a later search can re-read only that component.
    /// 3D edits are recognized independently, by their change stamps.</summary>
    public static void NoteChanged(string scope, int rowId) => ProjectData.NoteChanged(scope, rowId);

    /// <summary>
    /// Sets the placement status and detail of one tag candidate by matching its P&amp;ID row
    /// against the 3D side of the snapshot.
    /// </summary>
    private static void SetPlacement(ContextTagCandidate candidate, MatchingSnapshot snapshot,
        MatchingEvaluator.EvaluationSession matching)
    {
        // The member came from the full P&ID read, which can hold rows the matching snapshot
        // lacks; such rows cannot be matched.
        MatchObject? sourcePnId = snapshot.Objects.FirstOrDefault(o => o.Scope == "PnId" && o.RowId == candidate.RowId);
        if (sourcePnId is null)
        {
            candidate.PlacementStatus = ContextPlacementStatus.Unresolved;
            candidate.PlacementDetail = "The P&ID source is missing from the project snapshot.";
            return;
        }

        MatchResult result = matching.Evaluate(sourcePnId);
        // Statuses other than the three named ones, such as those from an incomplete scan, all end
        // up as Unresolved.
        candidate.PlacementStatus = result.Status switch
        {
            MatchStatus.Unique => ContextPlacementStatus.Placed,
            MatchStatus.NoCounterpart => ContextPlacementStatus.NotFound,
            MatchStatus.Ambiguous => ContextPlacementStatus.Ambiguous,
            _ => ContextPlacementStatus.Unresolved
        };
        candidate.PlacementDetail = string.Join("; ", result.Reasons);
        if (result.Status == MatchStatus.Unique)
        {
            // Unique means a single target, and it is the first candidate.
            MatchObject target = result.Candidates[0];
            candidate.PlacementDetail += $" 3D {target.ClassName} #{target.RowId} — {target.DrawingPath}";
        }

        // Runs for every candidate that has a P&ID source in the snapshot, whatever its placement
        // status.
        UseTagTransferFields(candidate, sourcePnId, snapshot);
    }

    /// <summary>
    /// Works out which P&amp;ID values are copied into which 3D tag fields when the candidate is
    /// placed, and records them on the candidate.
    /// </summary>
    private static void UseTagTransferFields(ContextTagCandidate candidate, MatchObject source,
        MatchingSnapshot snapshot)
    {
        ContextComponentRule rule = candidate.Rule;
        // Any piping object of exactly the rule's piping class that has a tag format will do; the
        // first found supplies the format and ancestor classes.
        var descriptor = snapshot.Objects
            .Where(o => o.Scope == "Piping" && o.TagFormat.Length > 0 &&
                string.Equals(o.ClassName, rule.PipingClass, StringComparison.OrdinalIgnoreCase))
            .Select(o => new { o.TagFormat, o.AncestorClasses })
            .FirstOrDefault();
        if (descriptor is null)
        {
            candidate.PlacementDetail += $" No 3D tag format for {rule.PipingClass}; tag values are not transferred.";
            return;
        }

        var fields = AutomaticMatching.TransferFields(source, descriptor.TagFormat, rule.PipingClass,
            descriptor.AncestorClasses);
        // A new rule object is built instead of setting IdentityFields on the existing one,
        // because the profile's rule instance is shared by every candidate that matched it.
        candidate.Rule = new ContextComponentRule
        {
            Name = rule.Name,
            Category = rule.Category,
            PnIdClass = rule.PnIdClass,
            PipingClass = rule.PipingClass,
            IncludeDerivedClasses = rule.IncludeDerivedClasses,
            DisplayTagProperty = rule.DisplayTagProperty,
            SpecPartTypes = rule.SpecPartTypes.ToList(),
            SpecSizeProperty = rule.SpecSizeProperty,
            SpecSizeUnitProperty = rule.SpecSizeUnitProperty,
            SpecMatches = rule.SpecMatches.ToList(),
            IdentityFields = fields.Select(field => new ContextFieldMap
            {
                SourceProperty = field.Key,
                DestinationProperty = field.Value
            }).ToList()
        };
        // Lists the transfers as "source → destination" pairs, or "none" when no field maps.
        candidate.PlacementDetail += " Tag values transferred on placement: " +
            (fields.Count == 0 ? "none" : string.Join(", ", fields.Select(field => $"{field.Key} → {field.Value}"))) + ".";
        // A null warning becomes an empty string, so an empty TagWarning means no warning.
        candidate.TagWarning = AutomaticMatching.TagTransferWarning(source, descriptor.TagFormat, rule.PipingClass,
            descriptor.AncestorClasses) ?? "";
        // The warning is moved to the front of the detail so it is read first.
        if (candidate.TagWarning.Length > 0) candidate.PlacementDetail = "Tag warning: " + candidate.TagWarning +
            " " + candidate.PlacementDetail;
    }

    /// <summary>
    /// One load of project rows for a given project and pair of class lists, held in a static cache
    /// and patched in place when only a few rows changed.
    /// </summary>
    private sealed class ProjectData
    {
        /// <summary>
        /// Project path and both class lists joined into one string; a cached load is reused only
        /// for an identical key.
        /// </summary>
        private string _key = "";

        // Keeps the last load so the next search reads only what changed.
        private static ProjectData? _cached;
        /// <summary>
        /// Class rules as (class name, include derived classes) pairs; an empty name or "*" asks
        /// for every class.
        /// </summary>
        private List<(string value, bool derived)> _pipingClasses = new();
        private List<(string value, bool derived)> _pnidClasses = new();

        // Per-database change stamps of the last load; bad stamps mean reuse is not attempted.
        private bool _canReuse;
        private long _pipingStamp;
        private long _pnidStamp;
        /// <summary>
        /// True once a refresh has patched this load; only read by Describe.
        /// </summary>
        private bool _reused;

        // Above this many changed rows the repair re-reads in full.
        private const int MaxPatchedRows = 2000;
        // Rows noted as changed since the last load, keyed by scope and row id.
        private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of rows re-read by the last successful refresh, as shown by Describe.
        /// </summary>
        private int _patched;
        public MatchingSnapshot Snapshot { get; private set; } = new();
        public Dictionary<int, RowSnapshot> PnIdRows { get; private set; } = new();
        public List<string> LoadDiagnostics { get; } = new();
        public bool PnIdComplete { get; private set; }
        public DateTime LoadedAt { get; private set; }

        public static void Invalidate()
        {
            _cached = null;
            Pending.Clear();
        }

        /// <summary>Remembers that a specification edit may have changed a row, so the next search can
        /// re-read only that row and look again.</summary>
        public static void NoteChanged(string scope, int rowId)
        {
            // Row ids of zero or below are ignored; entries have the form "scope:rowId", for
            // example "PnId:42", which Relevant parses back.
            if (rowId > 0) Pending.Add($"{scope}:{rowId}");
        }

        public string Describe()
        {
            // Without usable change stamps the load was never cached, so it is always a fresh
            // read.
            if (_canReuse)
            {
                return _reused ? $"reused from {LoadedAt:HH:mm:ss}, {_patched} changed row(s) re-read"
                               : "read afresh";
            }
            return "read afresh; Plant change stamps unavailable, so nothing is reused";
        }

        /// <summary>Returns a load for these classes, repairing the last one when only a few rows changed.</summary>
        public static ProjectData Get(string project, PnPDatabase piping, PnPDatabase pnid,
            List<(string value, bool derived)> pipingClasses, List<(string value, bool derived)> pnidClasses)
        {
            // String.Join on the tuples writes each rule with its value and flag, so changing a
            // class or its derived flag alters the key.
            string key = project + "\u001F" + string.Join(",", pipingClasses) + "\u001F" + string.Join(",", pnidClasses);
            // A matching cached load is returned only when TryRefresh managed to patch it;
            // otherwise a full load follows.
            if (_cached is not null && _cached._key == key && _cached.TryRefresh(piping, pnid)) return _cached;
            var load = new ProjectData { _key = key, _pipingClasses = pipingClasses, _pnidClasses = pnidClasses, LoadedAt = DateTime.Now };
            // The extra window absorbs clock differences between this computer and the server.
            long since = DateTime.UtcNow.AddDays(-2).Ticks;
            // Reuse needs stamps from both databases; if either call fails, this load is returned
            // but never cached.
            load._canReuse = MatchingProjectScanner.TryChangedRows("Piping", since, out _, out load._pipingStamp) &&
                MatchingProjectScanner.TryChangedRows("PnId", since, out _, out load._pnidStamp);
            // Each scanned item is filtered with the class list of its own scope.
            load.Snapshot = MatchingProjectScanner.ScanClasses(item => Requested(item.Scope == "PnId" ? pnidClasses : pipingClasses,
                item.ClassName, item.AncestorClasses)).Data;
            load.PnIdRows = ReadRows(pnid, pnidClasses, load.LoadDiagnostics, "P&ID", out bool complete);
            load.PnIdComplete = complete;
            // Only a complete load is cached, so a partial read is never patched and reused by
            // later searches.
            bool usable = complete && load.Snapshot.IsComplete;
            _cached = load._canReuse && usable ? load : null;
            // A full read covers every noted change, so the notes are dropped.
            Pending.Clear();
            return load;
        }

        /// <summary>Reads only rows that changed since the last load, provided the change stamps were usable
        /// at load and not too many rows changed. Otherwise the caller reads in full.</summary>
        private bool TryRefresh(PnPDatabase piping, PnPDatabase pnid)
        {
            // A load cached in Get always has usable stamps; this guards loads that were not.
            if (!_canReuse) return false;
            // Asks for rows changed since each stored stamp; failure of either call means a full
            // read.
            if (!MatchingProjectScanner.TryChangedRows("Piping", _pipingStamp, out Dictionary<int, string> pipingDirty, out long pipingStamp) ||
                !MatchingProjectScanner.TryChangedRows("PnId", _pnidStamp, out Dictionary<int, string> pnidDirty, out long pnidStamp))
            {
                return false;
            }

            // Only the searched object classes are in the snapshot; readable rows of every other class are skipped.
            var pipingIds = Relevant(piping, pipingDirty, "Piping", _pipingClasses);
            var pnidIds = Relevant(pnid, pnidDirty, "PnId", _pnidClasses);
            // For example 1,500 piping plus 600 P&ID changed rows is 2,100, over the 2,000 limit,
            // so the load is read in full.
            if (pipingIds.Count + pnidIds.Count > MaxPatchedRows) return false;
            // Both scopes must patch; if the piping patch succeeds and the P&ID patch fails, Get
            // discards this half-patched load with a fresh read.
            if (!Patch(piping, "Piping", pipingIds, null, _pipingClasses) ||
                !Patch(pnid, "PnId", pnidIds, PnIdRows, _pnidClasses)) return false;
            // Stamps advance only after both patches succeed, so a failed refresh never skips
            // changes.
            _pipingStamp = pipingStamp;
            _pnidStamp = pnidStamp;
            _patched = pipingIds.Count + pnidIds.Count;
            _reused = true;
            Pending.Clear();
            return true;
        }

        /// <summary>Rows that are of a searched class now, or were of one just before the change, so a value
        /// that just stopped matching takes it out of the snapshot.</summary>
        private static List<int> Relevant(PnPDatabase db, Dictionary<int, string> changed, string scope,
            List<(string value, bool derived)> classes)
        {
            // A noted specification edit and a changed row both mean the row must be looked at again.
            var ids = new HashSet<int>(Pending.Where(p => p.StartsWith(scope + ":", StringComparison.OrdinalIgnoreCase))
                .Select(p => int.Parse(p[(scope.Length + 1)..], CultureInfo.InvariantCulture)));
            foreach (KeyValuePair<int, string> item in changed)
            {
                // The changed-row map gives each row's class name, which is checked with its
                // ancestry against the searched classes.
                if (Requested(classes, item.Value, Ancestry(db, item.Value))) ids.Add(item.Key);
            }
            return ids.ToList();
        }

        /// <summary>Re-reads the given rows with the class-specific readers, then swaps them in.</summary>
        private bool Patch(PnPDatabase db, string scope, List<int> ids, Dictionary<int, RowSnapshot>? rows,
            List<(string value, bool derived)> classes)
        {
            // Nothing changed in this scope, so the existing rows and snapshot stand.
            if (ids.Count == 0) return true;
            try
            {
                // Only the P&ID scope keeps a separate row map; the piping side lives in the
                // snapshot alone.
                if (rows is not null)
                {
                    foreach (int id in ids)
                    {
                        // The old entry is removed first, so a row that was deleted or left the
                        // searched classes drops out when ReadRow returns null.
                        rows.Remove(id);
                        RowSnapshot? row = ReadRow(db, id, classes);
                        if (row is not null) rows[id] = row;
                    }
                }
                // The same ids are read again for the matching snapshot; the scanner's result
                // holds a key for each id it reports on, with a null value where no object was
                // returned.
                Dictionary<int, MatchObject?> fresh = MatchingProjectScanner.ReadObjects(scope, ids);
                // Takes out the stale record first, so a row whose values changed so that it no longer
                // matches does not keep its old values in the snapshot.
                Snapshot.Objects.RemoveAll(o => o.Scope == scope && fresh.ContainsKey(o.RowId));
                foreach (MatchObject? item in fresh.Values)
                {
                    // A re-read object is kept only if it is still of a searched class.
                    if (item is not null && Requested(classes, item.ClassName, item.AncestorClasses))
                        Snapshot.Objects.Add(item);
                }
                return true;
            }
            catch
            {
                // Any failure during patching makes the caller read in full instead of trusting a
                // partly patched load.
                return false;
            }
        }

        /// <summary>
        /// Reads one row again with the class-specific properties a full scan uses, or returns null when the
        /// row is gone or is of no searched class. Also reports the row's links and drawing, both of which the
        /// search uses, so an edit that joins or separates a row is picked up.
        /// </summary>
        private static RowSnapshot? ReadRow(PnPDatabase db, int id, List<(string value, bool derived)> classes)
        {
            // PnPBase holds every row, so it yields the row's actual class name before its class
            // table is read.
            PnPRow? baseRow = db.Tables["PnPBase"].Select("PnPID=" + id.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
            if (baseRow is null) return null;
            string className = Convert.ToString(baseRow["PnPClassName"], CultureInfo.InvariantCulture) ?? "";
            // The ancestry list starts with the class itself, followed by its base tables.
            var ancestry = new List<string> { className }.Concat(Ancestry(db, className)).ToList();
            // A row that is not of any searched class is removed from the snapshot.
            if (!Requested(classes, className, ancestry.Skip(1))) return null;
            PnPTable table = db.Tables[className];
            PnPRow? row = table.Select("PnPID=" + id.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
            if (row is null) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every column of the class table is stored as invariant-culture text, with nulls
            // turned into empty strings.
            foreach (var column in table.AllColumns) values[column.Name] = Convert.ToString(row[column.Name], CultureInfo.InvariantCulture) ?? "";
            var snapshot = new RowSnapshot { RowId = id, ClassName = className, Ancestry = ancestry, Values = values };
            foreach (PnPRow link in db.Tables["PnPDataLinks"].Select("RowId=" + id.ToString(CultureInfo.InvariantCulture)))
            {
                int dwgId = Convert.ToInt32(link["DwgId"], CultureInfo.InvariantCulture);
                // A row counts as linked if any of its data links names a drawing id above zero.
                snapshot.IsLinked |= dwgId > 0;
                PnPRow? drawing = db.Tables["PnPDrawings"].Select("PnPID=" + dwgId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
                if (drawing is not null)
                    snapshot.Values["GarmeViaDrawing"] = Convert.ToString(drawing["Dwg Name"], CultureInfo.InvariantCulture) ?? "";
            }
            return snapshot;
        }

        /// <summary>
        /// Returns the base tables above a class, nearest first, without the class itself; for a
        /// class C whose base is B and whose base is A, the result is [B, A].
        /// </summary>
        private static List<string> Ancestry(PnPDatabase db, string className)
        {
            var names = new List<string>();
            try
            {
                // The loop stops at a table name already seen, so a cycle in the base chain cannot
                // loop forever.
                for (PnPTable? table = db.Tables[className]?.BaseTable;
                    table is not null && !names.Contains(table.Name, StringComparer.OrdinalIgnoreCase); table = table.BaseTable)
                    names.Add(table.Name);
            }
            catch { }
            return names;
        }

        /// <summary>
        /// A rule asks for a class when its name is blank or "*", equals the class name, or, with
        /// derived classes on, names one of the ancestors.
        /// </summary>
        private static bool Requested(List<(string value, bool derived)> classes, string className, IEnumerable<string> ancestors) =>
            classes.Any(rule => string.IsNullOrWhiteSpace(rule.value) || rule.value == "*" ||
                string.Equals(rule.value, className, StringComparison.OrdinalIgnoreCase) ||
                (rule.derived && ancestors.Contains(rule.value, StringComparer.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Reads every row of each requested class table in one database, keyed by row id, then adds
    /// link state and drawing names; complete turns false if any read fails.
    /// </summary>
    private static Dictionary<int, RowSnapshot> ReadRows(PnPDatabase db, List<(string value, bool derived)> requested,
        List<string> diagnostics, string scope, out bool complete)
    {
        complete = true;
        var result = new Dictionary<int, RowSnapshot>();
        foreach (PnPTable table in db.Tables)
        {
            // Here the ancestry includes the table itself, so the class check below uses the same
            // rule as Requested.
            var ancestry = new List<string>();
            for (PnPTable? current = table; current is not null && !ancestry.Contains(current.Name,
                StringComparer.OrdinalIgnoreCase); current = current.BaseTable) ancestry.Add(current.Name);
            if (!requested.Any(rule => string.IsNullOrWhiteSpace(rule.value) || rule.value == "*" ||
                string.Equals(rule.value, table.Name, StringComparison.OrdinalIgnoreCase) ||
                (rule.derived && ancestry.Contains(rule.value, StringComparer.OrdinalIgnoreCase)))) continue;
            try
            {
                // An empty filter selects all rows of the table.
                foreach (PnPRow row in table.Select(""))
                {
                    int id = Convert.ToInt32(row["PnPID"], CultureInfo.InvariantCulture);
                    // Rows with an id of zero or below are not recorded.
                    if (id <= 0) continue;
                    // A row appears in its own class table and in base tables; the entry from the
                    // table with the longer ancestry, the most derived class, wins whatever the
                    // table order.
                    if (!result.TryGetValue(id, out RowSnapshot? existing) || existing.Ancestry.Count < ancestry.Count)
                    {
                        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (PnPColumn column in table.AllColumns) values[column.Name] = Convert.ToString(row[column.Name], CultureInfo.InvariantCulture) ?? "";
                        result[id] = new RowSnapshot { RowId = id, ClassName = table.Name, Ancestry = ancestry, Values = values };
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed table is reported and skipped, and the remaining tables are still read.
                complete = false;
                diagnostics.Add($"{scope} {table.Name} incomplete: {ex.Message}");
            }
        }
        // Drawing names come from PnPDrawings, joined to the rows through PnPDataLinks.
        try
        {
            // Drawing names are collected first so each link can be resolved by its drawing id.
            var drawingNames = new Dictionary<int, string>();
            foreach (PnPRow drawing in db.Tables["PnPDrawings"].Select(""))
            {
                int drawingId = Convert.ToInt32(drawing["PnPID"], CultureInfo.InvariantCulture);
                drawingNames[drawingId] = Convert.ToString(drawing["Dwg Name"], CultureInfo.InvariantCulture) ?? "";
            }
            foreach (PnPRow link in db.Tables["PnPDataLinks"].Select(""))
            {
                int objectId = Convert.ToInt32(link["RowId"], CultureInfo.InvariantCulture);
                int drawingId = Convert.ToInt32(link["DwgId"], CultureInfo.InvariantCulture);
                // Links to rows not read above are ignored.
                if (result.TryGetValue(objectId, out RowSnapshot? row))
                {
                    // Set from each link in turn, so with several links the last one decides.
                    row.IsLinked = drawingId > 0;
                    if (drawingNames.TryGetValue(drawingId, out string? name))
                        row.Values["GarmeViaDrawing"] = name;
                }
            }
        }
        catch (Exception ex) { complete = false; diagnostics.Add($"{scope} drawing/link coverage incomplete: {ex.Message}"); }
        return result;
    }

    private static List<KeyValuePair<int, int>> ReadRelations(PnPDatabase db, string table,
        string child, string parent, List<string> diagnostics) =>
        ContextRelationshipReader.Read(db, table, child, parent, diagnostics);

    /// <summary>
    /// A row's class, ancestry, values and link state, built from a database read or from a
    /// matching snapshot object.
    /// </summary>
    private sealed class RowSnapshot
    {
        public int RowId { get; set; }
        public bool IsLinked { get; set; }
        public string ClassName { get; set; } = "";
        /// <summary>
        /// Starts with the row's own class, followed by its base classes.
        /// </summary>
        public List<string> Ancestry { get; set; } = new();
        public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Values is the MatchObject's own dictionary, not a copy, so changes through either reach
        /// both.
        /// </summary>
        public static RowSnapshot FromMatchObject(MatchObject item) => new()
        {
            RowId = item.RowId,
            ClassName = item.ClassName,
            Values = item.Values,
            Ancestry = new List<string> { item.ClassName }.Concat(item.AncestorClasses).ToList(),
            IsLinked = !string.IsNullOrWhiteSpace(item.DrawingPath)
        };

        /// <summary>
        /// A blank name or "*" matches any class; otherwise the class must match, or with derived
        /// classes on any entry in Ancestry, which includes the class itself.
        /// </summary>
        public bool Matches(string name, bool derived) =>
            string.IsNullOrWhiteSpace(name) || name == "*" || string.Equals(ClassName, name, StringComparison.OrdinalIgnoreCase) ||
            (derived && Ancestry.Contains(name, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing property reads as an empty string, so callers test for blank rather than for
    /// absence.
    /// </summary>
    private static string Read(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out string? value) ? value : "";
}
