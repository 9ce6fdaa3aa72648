/*
 * Decides, for one object from the P&ID ("PnId") or "Piping" side of a snapshot, which objects on
 * the other side share its tag, and returns a MatchResult with a status and readable reasons.
 * Evaluate handles a single source, Prepare returns a session that deduplicates the targets once
 * and keeps one index cache, and Test evaluates every covered object with one shared cache. Every
 * path first drops repeated Scope/RowId rows; EvaluateCore then checks scope, class coverage and
 * identity, collects candidates from an index of the other side, narrows ties by class mapping and
 * sets a final status only for a complete snapshot. Cached indexes are found by list reference, so
 * reuse needs the same list instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Plant3DToolkit.Matching;

public static class MatchingEvaluator
{
    /// <summary>
    /// Builds a new target list and a new index cache on every call, so the index is rebuilt each
    /// time; Prepare avoids that when many sources are checked.
    /// </summary>
    public static MatchResult Evaluate(
        MatchObject source,
        MatchingSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        return EvaluateCore(source, snapshot, UniqueObjects(snapshot.Objects, cancellationToken).ToList(), cancellationToken, null);
    }

    /// <summary>
    /// The token given here is captured and used for every later Evaluate on the session.
    /// </summary>
    public static EvaluationSession Prepare(MatchingSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        return new EvaluationSession(snapshot, cancellationToken);
    }

    /// <summary>
    /// The covered objects serve as both sources and targets, and the same list instance is passed
    /// on each iteration, so the cache builds at most one index per source side. Progress is
    /// reported as (done, total), starting with (0, total) before the first evaluation.
    /// </summary>
    public static List<MatchResult> Test(
        MatchingSnapshot snapshot,
        CancellationToken cancellationToken = default,
        Action<int, int> progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sources = UniqueObjects(snapshot.Objects, cancellationToken)
            .Where(AutomaticMatching.CoversClass).ToList();
        var indexes = new AutomaticIndexCache();
        var results = new List<MatchResult>(sources.Count);
        if (progress != null) { progress(0, sources.Count); }

        foreach (var source in sources)
        {
            results.Add(EvaluateCore(source, snapshot, sources, cancellationToken, indexes));
            if (progress != null) { progress(results.Count, sources.Count); }
        }
        return results;
    }

    private static MatchResult EvaluateCore(
        MatchObject source,
        MatchingSnapshot snapshot,
        List<MatchObject> targets,
        CancellationToken cancellationToken,
        AutomaticIndexCache indexes)
    {
        // Formats each object as its class name followed by its quoted tag, separated by commas,
        // for the narrowing reason.
        string Describe(IEnumerable<MatchObject> items)
        {
            return string.Join(", ", items.Select(item => item.ClassName + " '" + AutomaticMatching.TagOf(item) + "'"));
        }

        // AutomaticMatching takes the P&ID object first, so the arguments are swapped when the
        // source is on the piping side.
        bool ClassAgrees(MatchObject target)
        {
            return IsPid(source)
                ? AutomaticMatching.ClassAgrees(source, target)
                : AutomaticMatching.ClassAgrees(target, source);
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = new MatchResult { Source = source, Status = MatchStatus.Unresolved };
        // A scope other than PnId or Piping stops here with the status still Unresolved.
        if (!IsPid(source) && !IsPiping(source))
        {
            result.Reasons.Add("Unknown source project scope.");
            return result;
        }
        if (!AutomaticMatching.CoversClass(source))
        {
            result.Reasons.Add("Line segments, nozzles and 3D supports are not matched by their own tag.");
            return result;
        }
        string identityReason;
        // Failed identity gets its own status, InsufficientIdentity, together with the reason
        // AutomaticMatching reports.
        if (!AutomaticMatching.HasIdentity(source, out identityReason))
        {
            result.Status = MatchStatus.InsufficientIdentity;
            result.Reasons.Add(identityReason);
            return result;
        }

        // With no cache passed in, a throwaway cache is created, so the index lives only for this
        // call.
        var index = (indexes ?? new AutomaticIndexCache()).Get(targets, IsPid(source), cancellationToken);
        var reasonByCandidate = new Dictionary<MatchObject, string>();
        // Only the last reason of each matching comparison is kept; it is reported only when
        // exactly one candidate remains.
        foreach (var target in index.Candidates(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var evaluation = IsPid(source)
                ? AutomaticMatching.Compare(source, target)
                : AutomaticMatching.Compare(target, source);
            if (!evaluation.IsMatch) { continue; }
            result.Candidates.Add(target);
            reasonByCandidate[target] = evaluation.Reasons.LastOrDefault() ?? "";
        }

        // An ambiguous set is narrowed to the candidates whose class Plant's P&ID object mapping
        // pairs with the source, as long as at least one candidate is set aside.
        var narrowedTo = "";
        // Example: three candidates, one whose class agrees, leaves that one and a Unique status;
        // if none or all three agree, the set is left unchanged.
        if (result.Candidates.Count > 1)
        {
            var classMatches = result.Candidates.Where(ClassAgrees).ToList();
            if (classMatches.Count > 0 && classMatches.Count < result.Candidates.Count)
            {
                narrowedTo = "Several objects matched the tag; kept " + Describe(classMatches)
                    + " because Plant's P&ID object mapping pairs its class. Set aside: "
                    + Describe(result.Candidates.Except(classMatches)) + ".";
                result.Candidates = classMatches;
            }
        }

        // Runs after narrowing, so the candidates are kept, but the status stays Unresolved and
        // the snapshot's issues are appended.
        if (!snapshot.IsComplete)
        {
            result.Reasons.Add("Snapshot is incomplete; uniqueness and absence cannot be established.");
            result.Reasons.AddRange(snapshot.Issues);
            return result;
        }

        // Zero candidates gives NoCounterpart, one gives Unique and more than one gives Ambiguous.
        result.Status = result.Candidates.Count == 0
            ? MatchStatus.NoCounterpart
            : result.Candidates.Count == 1 ? MatchStatus.Unique : MatchStatus.Ambiguous;
        if (result.Status == MatchStatus.Unique)
        {
            result.Reasons.Add(reasonByCandidate[result.Candidates[0]]);
            // The P&ID and piping objects are reordered for the note, whichever side the source
            // came from.
            var pid = IsPid(source) ? source : result.Candidates[0];
            var piping = IsPid(source) ? result.Candidates[0] : source;
            // A class disagreement does not change the Unique status; it only adds a note. A
            // candidate kept by narrowing always agrees, so the note never follows narrowing.
            if (!ClassAgrees(result.Candidates[0]))
            {
                result.Reasons.Add("Note: Plant's P&ID object mapping pairs " + pid.ClassName + " with "
                    + string.Join("/", pid.MappedPipingClasses) + ", not " + piping.ClassName + "; matched by tag.");
            }
        }
        else if (result.Status == MatchStatus.NoCounterpart)
        {
            result.Reasons.Add("No object on the other side has this tag or a tag built from the same values.");
        }
        else
        {
            result.Reasons.Add("Several objects on the other side have this tag. Correct the duplicate tags.");
        }

        // The narrowing explanation follows the status reason, and the candidate count is always
        // the last reason.
        if (narrowedTo.Length > 0) { result.Reasons.Add(narrowedTo); }
        result.Reasons.Add(result.Candidates.Count + " distinct counterpart object(s).");
        return result;
    }

    /// <summary>
    /// Keeps the first object for each Scope and RowId pair, with the scope compared
    /// case-insensitively. The sequence is lazy, so cancellation is checked while a caller such as
    /// ToList enumerates it.
    /// </summary>
    private static IEnumerable<MatchObject> UniqueObjects(
        IEnumerable<MatchObject> objects,
        CancellationToken cancellationToken = default)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in objects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The unit separator keeps the scope and row id from running together in the key.
            if (seen.Add(item.Scope + "\u001f" + item.RowId)) { yield return item; }
        }
    }

    private static bool IsPid(MatchObject item) => string.Equals(item.Scope, "PnId", StringComparison.OrdinalIgnoreCase);
    private static bool IsPiping(MatchObject item) => string.Equals(item.Scope, "Piping", StringComparison.OrdinalIgnoreCase);

    public sealed class EvaluationSession
    {
        private readonly MatchingSnapshot _snapshot;
        private readonly List<MatchObject> _targets;
        private readonly CancellationToken _cancellationToken;
        private readonly AutomaticIndexCache _indexes = new AutomaticIndexCache();

        /// <summary>
        /// The targets are copied into a list once here, so objects added to snapshot.Objects later
        /// are not evaluated against.
        /// </summary>
        internal EvaluationSession(MatchingSnapshot snapshot, CancellationToken cancellationToken)
        {
            _snapshot = snapshot;
            _cancellationToken = cancellationToken;
            cancellationToken.ThrowIfCancellationRequested();
            _targets = UniqueObjects(snapshot.Objects, cancellationToken).ToList();
        }

        /// <summary>
        /// Passing the same _targets instance each time lets the cache return the index built on
        /// the first call for each side.
        /// </summary>
        public MatchResult Evaluate(MatchObject source)
        {
            return MatchingEvaluator.EvaluateCore(source, _snapshot, _targets, _cancellationToken, _indexes);
        }
    }

    /// <summary>
    /// Caches the automatic index per target list and source side, so repeated evaluations
    /// against the same targets build it only once.
    /// </summary>
    private sealed class AutomaticIndexCache
    {
        /// <summary>
        /// Searched linearly; an entry is reused only for the same list instance and source side.
        /// </summary>
        private readonly List<(object Targets, bool SourcePid, AutomaticMatching.Index Index)> _entries =
            new List<(object Targets, bool SourcePid, AutomaticMatching.Index Index)>();

        public AutomaticMatching.Index Get(
            IEnumerable<MatchObject> targets, bool sourcePid, CancellationToken cancellationToken)
        {
            foreach (var entry in _entries)
            {
                // Matches by reference, so a different list with equal contents misses and gets a
                // new index.
                if (ReferenceEquals(entry.Targets, targets) && entry.SourcePid == sourcePid)
                {
                    return entry.Index;
                }
            }

            var mappable = new List<MatchObject>();
            foreach (var target in targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For a P&ID source, every non-PnId target is kept; for a piping source, only PnId
                // targets are kept. In both cases the target also needs a covered class and a
                // valid identity.
                if (IsPid(target) == sourcePid || !AutomaticMatching.CoversClass(target)) { continue; }
                if (AutomaticMatching.HasIdentity(target, out _)) { mappable.Add(target); }
            }
            var index = new AutomaticMatching.Index(mappable);
            _entries.Add((targets, sourcePid, index));
            return index;
        }
    }
}
