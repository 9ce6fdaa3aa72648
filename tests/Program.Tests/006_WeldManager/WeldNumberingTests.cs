using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using WeldManager.Core;
using WeldManager.UI;
using Xunit;

namespace Program.Tests.Welds;

public class WeldNumberingTests
{
    [Fact]
    public void Lock_numbers_blank_welds_in_path_order_from_a_pipeline_end_and_writes_them_through_the_data_links()
    {
        using var line = new WeldPipeline();

        var result = WeldNumberLocker.Lock(line.Id(line.Pipe1Row));

        Assert.True(result.Success, result.Message);
        Assert.Contains("No ISO start point was found; used one pipeline end.", result.Message);
        Assert.Equal(new[] { "1", "2", "3" }, new[] { line.Number(line.Weld10), line.Number(line.Weld20), line.Number(line.Weld30) });
        Assert.Equal(new[] { line.Weld10, line.Weld20, line.Weld30 }, line.Previews.Single().Select(c => c.RowId));
        Assert.Equal("", line.Number(line.Weld200)); // another pipeline
    }

    [Fact]
    public void Lock_starts_at_the_iso_start_point_and_keeps_existing_numbers()
    {
        using var line = new WeldPipeline(isoStartPointAt40: true);
        line.SetNumber(line.Weld20, "7");

        var result = WeldNumberLocker.Lock(line.Id(line.Weld20));

        Assert.True(result.Success, result.Message);
        Assert.Contains("Used the ISO start point.", result.Message);
        Assert.Equal(new[] { "9", "7", "8" }, new[] { line.Number(line.Weld10), line.Number(line.Weld20), line.Number(line.Weld30) });
    }

    [Fact]
    public void LockFromPoint_renumbers_from_the_picked_point()
    {
        using var line = new WeldPipeline();
        line.SetNumber(line.Weld10, "1");
        line.SetNumber(line.Weld20, "2");
        line.SetNumber(line.Weld30, "3");

        var result = WeldNumberLocker.LockFromPoint(line.Id(line.Pipe1Row), new Point3d(41, 0, 0));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "3", "2", "1" }, new[] { line.Number(line.Weld10), line.Number(line.Weld20), line.Number(line.Weld30) });
    }

    [Fact]
    public void A_cancelled_preview_changes_nothing()
    {
        using var line = new WeldPipeline { Confirm = false };

        var result = WeldNumberLocker.Lock(line.Id(line.Pipe1Row));

        Assert.False(result.Success);
        Assert.Equal("Weld numbering cancelled; no numbers changed.", result.Message);
        Assert.Equal("", line.Number(line.Weld10));
    }

    [Fact]
    public void Clear_blanks_the_pipeline_weld_numbers_only()
    {
        using var line = new WeldPipeline();
        line.SetNumber(line.Weld10, "1");
        line.SetNumber(line.Weld20, "2");
        line.SetNumber(line.Weld200, "4");

        var result = WeldNumberLocker.Clear(line.Id(line.Pipe1Row));

        Assert.True(result.Success, result.Message);
        Assert.StartsWith("2 weld number(s) blanked on pipeline group", result.Message);
        Assert.Equal("", line.Number(line.Weld10) + line.Number(line.Weld20));
        Assert.Equal("4", line.Number(line.Weld200));
    }

    [Fact]
    public void LockAll_numbers_every_pipeline_of_the_drawing()
    {
        using var line = new WeldPipeline();

        var result = WeldNumberLocker.LockAllInDrawing();

        Assert.True(result.Success, result.Message);
        Assert.StartsWith("Lock all weld numbers finished for 2 pipe line(s): 2 succeeded, 0 failed.", result.Message);
        Assert.Equal("3", line.Number(line.Weld30));
        Assert.Equal("1", line.Number(line.Weld200));
    }

    [Fact]
    public void Lock_on_an_unlinked_object_or_without_a_project_fails()
    {
        using (var line = new WeldPipeline())
            Assert.Equal("The selected object is not linked to the Piping project.",
                WeldNumberLocker.Lock(line.Document.Database.BlockTableId).Message);
        Assert.Equal("No active drawing.", WeldNumberLocker.Lock(default).Message);
    }

    [Fact]
    public void Diagnose_reports_the_pipeline_and_its_duplicate_numbers()
    {
        using var line = new WeldPipeline();
        line.SetNumber(line.Weld10, "5");
        line.SetNumber(line.Weld30, "5");

        string report = WeldNumberLocker.Diagnose(line.Id(line.Weld20));

        Assert.Contains($"Resolved line group: {line.Group}", report);
        Assert.Contains("Resolved LineNumberTag: L-100", report);
        Assert.Contains("Weld tables: Buttweld", report);
        Assert.Contains($"duplicates: 5: rows {line.Weld30}, {line.Weld10}", report); // in drawing order
    }

    [Fact]
    public void New_welds_are_numbered_after_the_pipeline_numbers()
    {
        using var line = new WeldPipeline();
        line.SetNumber(line.Weld10, "1");
        line.SetNumber(line.Weld30, "2");

        var done = WeldNumberLocker.NumberNewWelds(line.Document, new[] { line.Id(line.Weld20), line.Id(line.Pipe1Row) });

        Assert.Equal("3", line.Number(line.Weld20));
        Assert.Equal(2, done.Count); // the pipe is not a weld and is not offered again
    }

    [Fact]
    public void Mapped_properties_are_copied_from_the_part_on_the_weld_side()
    {
        using var line = new WeldPipeline();
        WeldSettingsText.Save(false, "", "1; Pipe; Material; Buttweld; Material");

        WeldNumberLocker.Lock(line.Id(line.Pipe1Row));

        Assert.Equal("CS", line.Project.Scalar("Piping", "SELECT Material FROM Buttweld WHERE PnPID=@p0", line.Weld10));
        Assert.Equal("SS", line.Project.Scalar("Piping", "SELECT Material FROM Buttweld WHERE PnPID=@p0", line.Weld20));
    }

    [Fact]
    public void Settings_are_checked_against_the_project_before_they_are_saved()
    {
        using var line = new WeldPipeline();

        WeldSettingsText.Save(true, "Shop; 100; Buttweld", "");
        var saved = WeldSettings.Load();
        Assert.True(saved.AutoNumberNewWelds);
        Assert.Equal(100, saved.NumberRules.Single().StartNumber);

        Assert.Contains("unavailable in this project", Assert.Throws<InvalidOperationException>(() => WeldSettingsText.Save(false, "Shop; 1; Fieldweld", "")).Message);
        Assert.Contains("protected", Assert.Throws<InvalidOperationException>(() => WeldSettingsText.Save(false, "", "1; Pipe; Material; Buttweld; WeldNumber")).Message);
        Assert.Throws<FormatException>(() => WeldSettingsText.Save(false, "Shop; one; Buttweld", ""));
        Assert.Equal(100, WeldSettings.Load().NumberRules.Single().StartNumber);
    }
}

public class WeldNumberPlanningTests
{
    private static WeldNumberSnapshot W(int row, string cls, string number = "") => new(row, cls, number);

    [Fact]
    public void Blank_welds_continue_after_the_highest_number_and_skip_used_ones()
    {
        var ordered = new[] { W(1, "Buttweld"), W(2, "Buttweld", "3"), W(3, "Buttweld") };
        var project = ordered.Concat(new[] { W(9, "Buttweld", "5") }).ToList();

        var plan = WeldNumberPlanning.Build(ordered, project, false);

        Assert.Equal(new[] { (1, "6"), (3, "7") }, plan.Select(c => (c.RowId, c.NewValue)));
    }

    [Fact]
    public void Renumbering_some_welds_skips_the_numbers_the_other_welds_keep()
    {
        var ordered = new[] { W(1, "Buttweld", "1"), W(2, "Buttweld", "2"), W(3, "Buttweld", "3") };

        var plan = WeldNumberPlanning.BuildForDrawing(ordered, true, new HashSet<int> { 2, 3 });

        Assert.Equal(new[] { (2, "2"), (3, "3") }, plan.Select(c => (c.RowId, c.NewValue)));
    }

    [Fact]
    public void Each_series_numbers_its_own_classes_from_its_start()
    {
        var rules = new List<WeldNumberRule>
        {
            new() { Name = "Shop", StartNumber = 100, Classes = { "Buttweld" } },
            new() { Name = "Field", StartNumber = 1, Classes = { "FieldWeld" } },
        };
        var ordered = new[] { W(1, "Buttweld"), W(2, "FieldWeld"), W(3, "Buttweld", "100"), W(4, "Socketweld") };

        var plan = WeldNumberPlanning.BuildForDrawing(ordered, true, rules: rules);

        Assert.Equal(new[] { (1, "100"), (2, "1"), (3, "101") }, plan.Select(c => (c.RowId, c.NewValue)));
    }

    [Theory]
    [InlineData("Shop", 1, "Buttweld", "Shop", 1, "Pipeweld", "unique name")]
    [InlineData("Shop", 0, "Buttweld", "Field", 1, "Pipeweld", "start number must be positive")]
    [InlineData("Shop", 1, "", "Field", 1, "Pipeweld", "select at least one weld class")]
    [InlineData("Shop", 1, "Buttweld", "Field", 1, "buttweld", "only one series")]
    public void Series_rules_catch_faults(string name1, int start1, string class1, string name2, int start2, string class2, string fault)
    {
        var rules = new List<WeldNumberRule>
        {
            new() { Name = name1, StartNumber = start1, Classes = class1.Length == 0 ? new List<string>() : new List<string> { class1 } },
            new() { Name = name2, StartNumber = start2, Classes = { class2 } },
        };

        Assert.Contains(fault, Assert.Throws<InvalidOperationException>(() => WeldNumberRule.Validate(rules)).Message);
    }

    [Fact]
    public void Duplicate_keys_follow_the_series_numbering()
    {
        var rules = new List<WeldNumberRule> { new() { Name = "Shop", Classes = { "Buttweld" } } };

        Assert.Equal(WeldNumberPlanning.DuplicateKey("Buttweld", "007", rules), WeldNumberPlanning.DuplicateKey("Buttweld", "7", rules));
        Assert.Equal("unconfigured|W12", WeldNumberPlanning.DuplicateKey("FieldWeld", "w012", rules));
        Assert.Equal("", WeldNumberPlanning.DuplicateKey("Buttweld", " ", rules));
    }

    [Fact]
    public void A_connector_without_a_row_yet_is_retried_and_other_parts_are_not()
    {
        Assert.Equal(new WeldAutomaticLinkResult(5, false, ""), WeldAutomaticLinkLookup.Resolve("Connector", () => 5));
        Assert.True(WeldAutomaticLinkLookup.Resolve("Connector", () => -1).Retry);
        Assert.Contains("boom", WeldAutomaticLinkLookup.Resolve("Connector", () => throw new InvalidOperationException("boom")).Reason);
        Assert.False(WeldAutomaticLinkLookup.Resolve("Pipe", () => -1).Retry);
    }
}
