/*
 * Checks how MatchingEvaluator classifies a source object against a snapshot of objects from
 * another scope. Tags decide the match, while the snapshot's completeness and the object's class
 * decide whether any verdict can be given at all. The helpers build P&ID and Piping objects and a
 * snapshot already marked complete, so each test changes only the input it is about.
 */
using System.Collections.Generic;
using Plant3DToolkit.Matching;
using Xunit;

namespace Program.Tests.Matching;

public class MatchingEvaluatorTests
{
    /// <summary>
    /// Both helpers default the class to Pump so the two sides share a class unless a test says
    /// otherwise; only the scope string differs between them.
    /// </summary>
    private static MatchObject Pid(int id, string tag, string cls = "Pump") => new() { Scope = "PnId", RowId = id, ClassName = cls, Tag = tag };
    private static MatchObject Piping(int id, string tag, string cls = "Pump") => new() { Scope = "Piping", RowId = id, ClassName = cls, Tag = tag };
    private static MatchingSnapshot Snapshot(params MatchObject[] objects) => new() { IsComplete = true, Objects = new List<MatchObject>(objects) };

    [Fact]
    public void A_tag_with_one_counterpart_is_unique_several_are_ambiguous_none_is_reported()
    {
        var source = Pid(1, "P-101");
        // The counterpart's tag differs only in case and the status is still Unique, so tags
        // compare without regard to case; the P-102 object is a non-matching candidate that must
        // not count.
        Assert.Equal(MatchStatus.Unique, MatchingEvaluator.Evaluate(source, Snapshot(source, Piping(10, "p-101"), Piping(11, "P-102"))).Status);
        Assert.Equal(MatchStatus.Ambiguous, MatchingEvaluator.Evaluate(source, Snapshot(source, Piping(10, "P-101"), Piping(11, "P-101"))).Status);
        Assert.Equal(MatchStatus.NoCounterpart, MatchingEvaluator.Evaluate(source, Snapshot(source, Piping(11, "P-102"))).Status);
    }

    [Fact]
    public void Too_little_identity_and_an_incomplete_snapshot_stay_unproven()
    {
        // A counterpart with the very same tag exists, yet the result is InsufficientIdentity, so
        // an equal tag alone does not decide the result for a tag like this.
        Assert.Equal(MatchStatus.InsufficientIdentity, MatchingEvaluator.Evaluate(Pid(1, "P-?"), Snapshot(Piping(10, "P-?"))).Status);
        var incomplete = Snapshot(Piping(10, "P-101"));
        // Completeness is switched off after the helper has set it, and the issue text is expected
        // back word for word among the result's reasons.
        incomplete.IsComplete = false;
        incomplete.Issues.Add("Piping: project part unavailable.");
        var result = MatchingEvaluator.Evaluate(Pid(1, "P-101"), incomplete);
        Assert.Equal(MatchStatus.Unresolved, result.Status);
        Assert.Contains("Piping: project part unavailable.", result.Reasons);
    }

    [Fact]
    public void Nozzles_and_lines_are_not_matched_by_their_own_tag()
    {
        var nozzle = new MatchObject { Scope = "Piping", RowId = 5, ClassName = "Nozzle", Tag = "N1" };
        // Nozzles fall outside the classes automatic matching covers, so a P&ID object with the
        // same tag still yields Unresolved rather than Unique.
        Assert.False(AutomaticMatching.CoversClass(nozzle));
        Assert.Equal(MatchStatus.Unresolved, MatchingEvaluator.Evaluate(nozzle, Snapshot(Pid(1, "N1"))).Status);
    }
}
