/*
 * Tests the data validator against a project whose P&ID and Piping parts each hold Equipment rows
 * keyed by Tag. ValidatorWorld seeds both parts so one comparison yields each issue kind, saves
 * and links the Piping drawing, then closes it. Load picks the P&ID and Piping source options,
 * loads rows with the shared Request and filters both sides by class, applying the exclude pattern
 * to side A only. Validate compares those sets on Tag with Description as the only mapped field.
 * The other tests reuse that result for export, write-back, navigation and snapshots, or exercise
 * the selection store under this world's own config folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DDataValidator.Core;
using Plant3DDataValidator.Models;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataValidator;

/// <summary>
/// A project whose P&amp;ID part (Data A) holds P-1, P-2, P-3 and a row with no tag, and whose
/// Piping part (Data B) holds P-1 twice and P-2 with another description; the Piping rows sit on
/// a saved drawing, linked through PnPDataLinks.
/// </summary>
public sealed class ValidatorWorld : IDisposable
{
    /// <summary>
    /// The P&amp;ID rows are linked to drawing 1 with made-up handles 100 to 103. That drawing file
    /// is never saved, so these rows cannot be opened or zoomed to.
    /// </summary>
    public ValidatorWorld()
    {
        // Selections, row cache and last results go under a folder of this world's own.
        ConfigHome = Path.Combine(Path.GetTempPath(), "gv-validator-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        Project = new TestProject("PnId", "Piping");
        foreach (var part in new[] { "PnId", "Piping" })
            Project.AddClass(part, "Equipment", null, "Tag", "Description");

        Project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (1, 'PnId/PID-001.dwg', 'PnId/PID-001.dwg', 'PID-001.dwg')");
        long handle = 100;
        foreach (var (tag, description) in new[] { ("P-1", "Feed"), ("P-2", "Spare"), ("P-3", "Drain"), ("", "Untagged") })
        {
            var row = Project.AddRow("PnId", "Equipment", ("Tag", tag), ("Description", description));
            Project.Sql("PnId", "INSERT INTO PnPDataLinks VALUES (@p0, 1, @p1, 0)", row, handle++);
        }

        var doc = AcApp.DocumentManager.NewForHost();
        // Side B has P-1 twice, giving a duplicate key, and P-2 with Standby against Spare, giving
        // a mismatch. It has no P-3, giving a missing row, and A's untagged row gives an empty
        // key.
        var rows = new[] { ("P-1", "Feed"), ("P-1", "Feed"), ("P-2", "Standby") }
            .Select(r => Project.AddRow("Piping", "Equipment", ("Tag", r.Item1), ("Description", r.Item2))).ToList();
        var ids = new List<ObjectId>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForWrite);
            for (int i = 0; i < rows.Count; i++)
            {
                var line = new Line(new Point3d(i * 10, 0, 0), new Point3d(i * 10 + 5, 0, 0));
                ids.Add(ms.AppendEntity(line));
                tr.AddNewlyCreatedDBObject(line, true);
            }
            tr.Commit();
        }
        DrawingPath = Path.Combine(Project.Folder, "Piping", "Area1.dwg");
        doc.Database.SaveAs(DrawingPath, DwgVersion.Current);
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (1, @p0, 'Piping/Area1.dwg', 'Area1.dwg')", DrawingPath);
        for (int i = 0; i < rows.Count; i++)
            Project.Sql("Piping", "INSERT INTO PnPDataLinks VALUES (@p0, 1, @p1, 0)", rows[i], ids[i].Handle.Value);
        // rows[2] is the Piping P-2 row, later checked as the mismatch's RowB and as the row that
        // receives the written value.
        P2Piping = rows[2];
        // The drawing is closed: writing and zooming open it again.
        AcApp.DocumentManager.CloseAllForHost();
        Project.Open();
    }

    public string ConfigHome { get; }
    public TestProject Project { get; }
    public string DrawingPath { get; }
    public int P2Piping { get; }

    public static readonly ValidatorRowLoadRequest Request = new()
    {
        Fields = new[] { "Tag", "Description" },
        Classes = new[] { "Equipment" },
        UseClassFilter = true
    };

    /// <summary>
    /// Description is the only field compared between the two sides.
    /// </summary>
    public static readonly List<ValidationFieldMapping> Mappings = new() { new() { FieldA = "Description", FieldB = "Description" } };

    /// <summary>Loads both sides as the window does (source list, rows, class and exclusion filter).</summary>
    public (ValidationDataSet A, ValidationDataSet B) Load(string excludeA = "")
    {
        var options = ValidatorDataLoader.GetSourceOptions();
        var a = ValidatorDataLoader.LoadRows(options.Single(o => o.Kind == ValidatorSourceKind.PnId), Request);
        var b = ValidatorDataLoader.LoadRows(options.Single(o => o.Kind == ValidatorSourceKind.Piping), Request);
        // The exclude pattern is applied to side A only; side B is always filtered with an empty
        // pattern.
        return (ValidationRowFilter.FilterDataSet(a, new[] { "Equipment" }, "Tag", excludeA),
            ValidationRowFilter.FilterDataSet(b, new[] { "Equipment" }, "Tag", ""));
    }

    public List<ValidationIssue> Validate(string excludeA = "")
    {
        var (a, b) = Load(excludeA);
        return ValidationEngine.Validate(a, "Tag", b, "Tag", Mappings);
    }

    public void Dispose()
    {
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
        // Only an IOException from deleting the folder is ignored; any other exception propagates.
        try { Directory.Delete(ConfigHome, true); } catch (IOException) { }
    }
}

public class DataValidatorTests
{
    [Fact]
    public void Two_plant_sources_give_the_missing_duplicate_empty_key_and_mismatch_issues()
    {
        using var world = new ValidatorWorld();
        var issues = world.Validate();

        // The issues come in the order empty key, duplicate in B, mismatch, missing in B, so
        // issues[2] is the P-2 mismatch.
        Assert.Equal(
            new[] { "EmptyKey:", "DuplicateKeyInB:P-1", "ValueMismatch:P-2", "MissingInB:P-3" },
            issues.Select(i => i.Kind + ":" + i.Key));
        var mismatch = issues[2];
        Assert.Equal(("Spare", "Standby"), (mismatch.ValueA, mismatch.ValueB));
        Assert.Equal((ValueAgreementState.Disagree, ValueAgreementState.Disagree), (mismatch.ValueAAgreement, mismatch.ValueBAgreement));
        // LocationB joins the drawing name without its extension and the class name.
        Assert.Equal("Area1 / Equipment", mismatch.LocationB);
        Assert.True(mismatch.RowB!.SourceKind == ValidatorSourceKind.Piping && mismatch.RowB.RowId == world.P2Piping);
    }

    [Fact]
    public void An_exclude_pattern_drops_the_rows_whose_key_matches_and_a_bad_pattern_drops_none()
    {
        using var world = new ValidatorWorld();
        // Excluding P-3 removes the only MissingInB issue, leaving 3 of the 4.
        var issues = world.Validate(excludeA: "^P-3$");
        Assert.DoesNotContain(issues, i => i.Kind == ValidationIssueKind.MissingInB);
        Assert.Equal(3, issues.Count);

        // An invalid pattern is reported by the window and filters nothing here.
        Assert.Equal(4, world.Load(excludeA: "(").A.Rows.Count);
        Assert.Throws<ArgumentException>(() => ValidationRowFilter.CreateExcludeRegex("("));
    }

    [Fact]
    public void A_linked_pipeline_group_row_loads_under_the_pipeline_group_family_filter()
    {
        using var world = new ValidatorWorld();
        world.Project.AddClass("Piping", "P3dLineGroup", null, "Tag");
        var group = world.Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-1"));
        // The group links to handle 999, which has no entity in the drawing. Opening the project
        // again picks up the new class and row.
        world.Project.Sql("Piping", "INSERT INTO PnPDataLinks VALUES (@p0, 1, 999, 0)", group);
        world.Project.Open();

        var piping = ValidatorDataLoader.GetSourceOptions().Single(o => o.Kind == ValidatorSourceKind.Piping);
        var rows = ValidatorDataLoader.LoadRows(piping, new ValidatorRowLoadRequest { Fields = new[] { "Tag" }, Families = new[] { "PipelineGroups" } }).Rows;

        Assert.Equal(new[] { "L-1" }, rows.Select(r => r.Text("Tag")));
    }

    [Fact]
    public void A_saved_selection_loads_back_and_is_listed_as_a_local_view()
    {
        using var world = new ValidatorWorld();
        int changed = 0;
        // Counts CatalogChanged events. The two saves raise it twice, which the final assert
        // checks.
        EventHandler onChange = (_, _) => changed++;
        ValidatorSelectionStore.CatalogChanged += onChange;
        try
        {
            var profile = new ValidatorSelectionProfile
            {
                Name = "Equipment check",
                SourceAName = "P&ID",
                SourceBName = "3D Piping",
                KeyA = "Tag",
                KeyB = "Tag",
                ClassesA = new List<string> { "Equipment" },
                ClassesB = new List<string> { "Equipment" },
                Mappings = ValidatorWorld.Mappings,
                ResultColumns = new List<ValidationResultPropertyColumn> { new() { Source = "B", Field = "Tag" } },
                ExcludeRegexA = "^P-3$",
                PreviewRowLimit = 500
            };
            ValidatorSelectionStore.Save(profile);
            // Saving again under the same name in other casing replaces the first.
            profile.Name = "EQUIPMENT CHECK";
            ValidatorSelectionStore.Save(profile);

            // Names match without regard to case, so the second save replaced the first and only
            // one selection remains.
            var loaded = Assert.Single(ValidatorSelectionStore.Load());
            Assert.Equal(("EQUIPMENT CHECK", "3D Piping", "^P-3$", 500), (loaded.Name, loaded.SourceBName, loaded.ExcludeRegexA, loaded.PreviewRowLimit));
            Assert.Equal("Description", loaded.Mappings.Single().FieldB);
            // The header "B Tag" is formed from the column's Source and Field.
            Assert.Equal("B Tag", loaded.ResultColumns.Single().Header);

            var entry = Assert.Single(ValidatorSelectionStore.LoadCatalog());
            Assert.Equal((ValidatorViewOrigin.Local, "Local"), (entry.Origin, entry.OriginLabel));
            Assert.Equal("Equipment", ValidatorSelectionStore.LoadEntry(entry.FilePath, entry.Origin)!.Profile.ClassesA.Single());
            // A path with no file loads as null.
            Assert.Null(ValidatorSelectionStore.LoadEntry(entry.FilePath + ".gone", ValidatorViewOrigin.Local));
            Assert.Equal(2, changed);
        }
        finally
        {
            ValidatorSelectionStore.CatalogChanged -= onChange;
        }
    }

    [Fact]
    public void A_view_in_the_projects_shared_folder_is_listed_after_the_local_ones()
    {
        using var world = new ValidatorWorld();
        // The settings root is swapped for one inside this world's folder and restored in the
        // finally block.
        var oldRoot = Plant3DDataBridge.Config.ConfigManager.UserSettingsRoot;
        Plant3DDataBridge.Config.ConfigManager.UserSettingsRoot = Path.Combine(world.ConfigHome, "settings");
        try
        {
            var doc = AcApp.DocumentManager.NewForHost();
            // No shared admin folder configured: only local views.
            ValidatorSelectionStore.Save(new ValidatorSelectionProfile { Name = "Mine" });
            Assert.Equal("Mine", Assert.Single(ValidatorSelectionStore.LoadCatalog()).Name);

            Plant3DDataBridge.Config.ConfigManager.SetCustomConfigRoot(doc, Path.Combine(world.ConfigHome, "shared"));
            var folder = Path.Combine(Plant3DDataBridge.Config.ConfigManager.GetConfiguredSharedProjectResolution(doc)!.ProjectFolderPath, "DataValidator");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "team.json"), "{\"Name\":\"Team check\",\"KeyA\":\"Tag\"}");
            File.WriteAllText(Path.Combine(folder, "broken.json"), "{");

            // broken.json does not parse and is left out of the catalog, while team.json is listed
            // after the local view with "(shared)" added to its name.
            var catalog = ValidatorSelectionStore.LoadCatalog();
            Assert.Equal(new[] { "Mine", "Team check (shared)" }, catalog.Select(e => e.DisplayName));
            Assert.Equal((ValidatorViewOrigin.Shared, "Tag"), (catalog[1].Origin, catalog[1].Profile.KeyA));
            // The palette's own list holds the local selections only.
            Assert.Equal("Mine", Assert.Single(ValidatorSelectionStore.Load()).Name);
        }
        finally
        {
            Plant3DDataBridge.Config.ConfigManager.UserSettingsRoot = oldRoot;
        }
    }

    [Fact]
    public void The_exported_workbook_reads_back_with_the_results_and_extra_columns()
    {
        using var world = new ValidatorWorld();
        var issues = world.Validate();
        var path = Path.Combine(world.Project.Folder, "results.xlsx");
        ValidationResultExporter.ExportXlsx(path, issues,
            new List<ValidationResultPropertyColumn> { new() { Source = "B", Field = "Tag" } }, DateTimeOffset.Now);

        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single();
        var rows = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet.GetFirstChild<SheetData>()!.Elements<Row>()
            .Select(r => r.Elements<Cell>().Select(c => Text(workbook, c)).ToList()).ToList();
        Assert.Equal(new[] { "Status", "Key", "Field A", "Value A", "Location A", "Field B", "Value B", "Location B", "Message", "B Tag", "Validated" }, rows[0]);
        // One header row plus one row for each of the 4 issues.
        Assert.Equal(5, rows.Count);
        var mismatch = rows.Single(r => r[0] == "ValueMismatch");
        Assert.Equal(new[] { "P-2", "Description", "Spare" }, mismatch.Skip(1).Take(3));
        // Index 9 is the extra "B Tag" column, holding the B row's tag.
        Assert.Equal("P-2", mismatch[9]);
    }

    [Fact]
    public void Accepting_A_into_B_writes_through_the_data_links_of_the_reopened_drawing()
    {
        using var world = new ValidatorWorld();
        var issues = world.Validate();
        var mismatch = issues.Single(i => i.Kind == ValidationIssueKind.ValueMismatch);
        Assert.True(new ValidatorSourceOption { Kind = ValidatorSourceKind.Piping }.IsWritable);
        Assert.False(new ValidatorSourceOption { Kind = ValidatorSourceKind.External }.IsWritable);

        // ApplyToB copies the A value into the B row. The closed drawing is opened again and
        // becomes the active document.
        var summary = ValidationWriteService.Apply(issues, AcceptDirection.ApplyToB);

        Assert.StartsWith("1 value(s) written.", summary);
        // The applied issue is changed to Written in place, so the second Apply below finds
        // nothing to write.
        Assert.Equal(ValidationIssueKind.Written, mismatch.Kind);
        Assert.Equal("Spare", world.Project.Scalar("Piping", "SELECT Description FROM Equipment WHERE PnPID=@p0", world.P2Piping));
        Assert.Equal(world.DrawingPath, AcApp.DocumentManager.MdiActiveDocument.Name);
        // A second run finds nothing left to write; a row with no data links is refused.
        Assert.StartsWith("0 value(s) written.", ValidationWriteService.Apply(issues, AcceptDirection.ApplyToB));
        // A row with only a row id and no source or links is reported as not writable.
        var unlinked = new ValidationIssue { Kind = ValidationIssueKind.ValueMismatch, Key = "X", FieldB = "Description", RowB = new ValidationRow { RowId = 5 } };
        Assert.Contains("X / Description: target is not writable.", ValidationWriteService.Apply(new[] { unlinked }, AcceptDirection.ApplyToB));
    }

    [Fact]
    public void Zooming_to_a_result_opens_its_drawing_and_selects_the_object()
    {
        using var world = new ValidatorWorld();
        var mismatch = world.Validate().Single(i => i.Kind == ValidationIssueKind.ValueMismatch);

        // Zooming to RowB opens the saved Piping drawing and makes it active.
        Assert.Equal("Zoomed to linked object.", ValidationNavigationService.ZoomTo(mismatch.RowB!));
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        Assert.Equal(world.DrawingPath, doc.Name);
        // Row A's drawing was never saved, so it cannot be opened.
        Assert.StartsWith("Could not open drawing", ValidationNavigationService.ZoomTo(mismatch.RowA!));
    }

    [Fact]
    public void Results_of_two_plant_sources_are_kept_and_results_with_an_external_source_are_not()
    {
        using var world = new ValidatorWorld();
        var issues = world.Validate();
        // Results are saved for the P&ID and Piping sources with no OData content, and all 4
        // issues load back.
        ValidationResultSnapshotStore.Save(DateTimeOffset.Now, issues, new List<ValidationResultPropertyColumn>(), (_, _) => "",
            new[] { ValidatorSourceKind.PnId, ValidatorSourceKind.Piping }, containsOData: false);
        Assert.Equal(4, ValidationResultSnapshotStore.Load()!.Issues.Count);

        // Persisting is refused when an external source is involved or when the OData flag is
        // unknown (null).
        Assert.False(ValidationResultSnapshotStore.CanPersist(new[] { ValidatorSourceKind.PnId, ValidatorSourceKind.External }, false));
        Assert.False(ValidationResultSnapshotStore.CanPersist(new[] { ValidatorSourceKind.PnId, ValidatorSourceKind.Piping }, null));
    }

    /// <summary>
    /// Takes the inline string first, then the cell value. For a shared-string cell that value is
    /// the index into the shared string table, whose item text is returned.
    /// </summary>
    private static string Text(WorkbookPart workbook, Cell cell)
    {
        var value = cell.InlineString?.Text?.Text ?? cell.CellValue?.Text ?? "";
        return cell.DataType?.Value == CellValues.SharedString
            ? workbook.SharedStringTablePart!.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(value)).InnerText
            : value;
    }
}
