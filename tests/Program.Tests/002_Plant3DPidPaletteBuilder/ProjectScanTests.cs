/*
 * Scans the active test project and checks the symbols it reports: each style with its class,
 * block presence, tagging state and fingerprint. It also checks that a scan needs an open project,
 * and that Compare sorts palette items against a later scan into new, changed, unchanged and
 * missing by fingerprint.
 */
using System;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;
using Xunit;

namespace Program.Tests.PidPaletteBuilder;

public class ProjectScanTests
{
    [Fact]
    public void A_scan_through_the_stand_in_yields_the_project_styles_with_classes_blocks_and_tagging()
    {
        using var world = new PidPaletteWorld();

        var scan = PidProjectScanner.Scan();

        Assert.Equal(world.Project.Folder, scan.ProjectPath);
        Assert.Equal(world.StyleDwg, scan.SymbolDwgPath);
        // The order is part of the assertion, and the checks below rely on it when they read
        // symbols by index 0, 1 and 2.
        Assert.Equal(new[] { "Centrifugal Pump Style", "Gate Valve Style", "Primary Line" }, scan.Symbols.Select(s => s.StyleName));
        var pump = scan.Symbols[0];
        // A symbol key joins the class name and the style name with the U+001F unit separator
        // character.
        Assert.Equal("CentrifugalPump\u001FCentrifugal Pump Style", pump.Key);
        Assert.Equal("Centrifugal Pump", pump.ClassDisplayName);
        Assert.Equal("Equipment / Pump / Centrifugal Pump", pump.ClassPath);
        Assert.Equal(("Asset", true, "Ready"), (pump.Kind, pump.BlockExists, pump.Status));
        // The tag format is inherited from Equipment, which has a format string.
        Assert.Equal((PidTaggingStatus.Ready, "EQ"), (pump.TaggingStatus, pump.TagFormatName));
        // The fingerprint must be a 64-character lowercase hexadecimal string.
        Assert.Matches("^[0-9a-f]{64}$", pump.Fingerprint);
        var valve = scan.Symbols[1];
        // A missing block gives the status text "Missing block", and this valve's class needs no
        // tag format.
        Assert.Equal((false, "Missing block", PidTaggingStatus.NotRequired), (valve.BlockExists, valve.Status, valve.TaggingStatus));
        var line = scan.Symbols[2];
        // A line style never misses a block; its tagged class without a format is flagged.
        Assert.Equal(("Line", true), (line.Kind, line.BlockExists));
        Assert.True(line.MissingTagFormat);
        Assert.Contains(scan.Classes, c => c.Name == "Pump" && c.ParentName == "Equipment");
        // Classes whose names begin with PnP, compared case-sensitively, are left out of the class
        // list.
        Assert.DoesNotContain(scan.Classes, c => c.Name.StartsWith("PnP", StringComparison.Ordinal));
    }

    [Fact]
    public void The_scan_refuses_without_a_project_and_skips_fingerprints_when_asked()
    {
        using (var world = new PidPaletteWorld())
            Assert.All(PidProjectScanner.Scan(includeFingerprints: false).Symbols, s => Assert.Equal("", s.Fingerprint));
        // Clearing the current project after the world is disposed makes Scan throw instead of
        // returning a result.
        PlantApplication.OpenProject(null);
        Assert.Contains("No active Plant 3D project", Assert.Throws<InvalidOperationException>(() => PidProjectScanner.Scan()).Message);
    }

    [Fact]
    public void Compare_reports_new_changed_unchanged_and_missing_styles_by_fingerprint()
    {
        using var world = new PidPaletteWorld();
        var before = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        var config = new BuilderConfig { PaletteGroup = "P&ID", PaletteVersion = "1" };
        config.Palettes.Add(new PaletteConfig { Name = "Common" });
        // The pump and valve items keep the fingerprints of the first scan, and Compare later
        // checks them against the second scan.
        foreach (var symbol in new[] { before["CentrifugalPump\u001FCentrifugal Pump Style"], before["GateValve\u001FGate Valve Style"] })
            config.Palettes[0].Items.Add(new PaletteItemConfig { ClassName = symbol.ClassName, GraphicalStyle = symbol.StyleName, Fingerprint = symbol.Fingerprint });
        // Old Tank exists in no scan, so it must come back Missing; Primary Line is scanned but
        // has no item, so it comes back New.
        config.Palettes[0].Items.Add(new PaletteItemConfig { ClassName = "Tank", GraphicalStyle = "Old Tank" });

        // Only the pump block's geometry changes; the new scan reads the rewritten drawing.
        world.WriteStyles(pumpRadius: 2.5);
        // The project is reopened so that the next scan reads the rewritten drawing.
        world.Project.Open();
        var after = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

        // ToDictionary throws on a repeated style name, so the test also requires each style to
        // appear only once in the comparison.
        var states = PaletteValidator.Compare(config, after).ToDictionary(c => c.StyleName, c => c.State);
        Assert.Equal(ComparisonState.Changed, states["Centrifugal Pump Style"]);
        Assert.Equal(ComparisonState.Unchanged, states["Gate Valve Style"]);
        Assert.Equal(ComparisonState.New, states["Primary Line"]);
        Assert.Equal(ComparisonState.Missing, states["Old Tank"]);
    }
}
