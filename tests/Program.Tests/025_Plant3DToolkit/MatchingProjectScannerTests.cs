/*
 * Builds a temporary Plant project with a TestProject, opens it, and checks that
 * MatchingProjectScanner.Scan reads objects from both the PnId and Piping parts into a snapshot.
 * The snapshot reports class ancestry, tag formats and drawing links, and marks itself incomplete
 * with issues when a part or the project is missing.
 */
using System.Linq;
using Plant3DToolkit.Matching;
using Plant3DToolkit.Matching.Plant;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.Matching;

public class MatchingProjectScannerTests
{
    [Fact]
    public void Scan_reads_both_parts_with_tags_and_drawing_links_and_the_snapshot_matches_them()
    {
        using var project = new TestProject();
        // Pump derives from Equipment, so the Pump object's ancestor list is just Equipment.
        project.AddClass("PnId", "Equipment", null, "Tag");
        project.AddClass("PnId", "Pump", "Equipment", "Capacity");
        // The tag format is attached to Equipment, and the Pump object still reports it.
        project.Sql("PnId", "INSERT INTO PnPTableAttributes VALUES ('Equipment','TagFormatName','EquipmentTag')");
        project.Sql("PnId", "INSERT INTO PnPTagFormats VALUES ('EquipmentTag','#(Equipment.Tag)','Equipment tag')");
        var pump = project.AddRow("PnId", "Pump", ("Tag", "P-101"), ("Capacity", "10"));
        project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (1, 'PID-001.dwg', 'PID-001.dwg', 'PID-001.dwg')");
        // @p0 is bound to the pump row, which links it to drawing 1 and so to PID-001.dwg.
        project.Sql("PnId", "INSERT INTO PnPDataLinks VALUES (@p0, 1, 1, 0)", pump);
        project.AddClass("Piping", "Pump", null, "Tag");
        project.AddRow("Piping", "Pump", ("Tag", "P-101"));
        project.Open();

        var snapshot = MatchingProjectScanner.Scan();

        Assert.True(snapshot.Data.IsComplete, string.Join("; ", snapshot.Data.Issues));
        Assert.Equal(project.Folder, snapshot.Data.ProjectIdentity);
        var pid = Assert.Single(snapshot.Data.Objects, o => o.Scope == "PnId");
        Assert.Equal(("Pump", "P-101"), (pid.ClassName, pid.Tag));
        Assert.Equal(new[] { "Equipment" }, pid.AncestorClasses);
        Assert.Equal("#(Equipment.Tag)", pid.TagFormat);
        Assert.EndsWith("PID-001.dwg", pid.DrawingPath);
        Assert.Single(snapshot.Data.Objects, o => o.Scope == "Piping" && o.Tag == "P-101");
        // The one PnId pump matches the one Piping object with the same tag, so the result is
        // Unique.
        Assert.Equal(MatchStatus.Unique, MatchingEvaluator.Evaluate(pid, snapshot.Data).Status);
    }

    [Fact]
    public void A_missing_part_makes_the_snapshot_incomplete_and_no_project_is_an_issue()
    {
        // Only the PnId part is created, so the missing Piping part makes the scan incomplete.
        using (var project = new TestProject("PnId"))
        {
            project.AddClass("PnId", "Pump", null, "Tag");
            project.Open();
            var snapshot = MatchingProjectScanner.Scan();
            Assert.False(snapshot.Data.IsComplete);
            Assert.Contains("Piping: project part unavailable.", snapshot.Data.Issues);
        }
        // Once the project is disposed, no project is active and the scan reports that as an
        // issue.
        Assert.Contains("No active Plant project.", MatchingProjectScanner.Scan().Data.Issues);
    }
}
