/*
 * Tests the plant utilities: plain DWG export planning and writing, export tree selection, block
 * attribute updates across drawings, xlsx batch editing, block redefinition, the X-record tree,
 * drawing frame templates and macro runs. Each test instance works in its own folder under the
 * temp path. MakeDrawing fills that folder with drawings that RevisionDrawing.Create makes,
 * holding block TB with attributes DWGNO, TITLE and REV. Tests needing project drawings build a
 * TestProject and add drawing rows through Register. Dispose closes the documents left open,
 * resets host I/O and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DUtilities.Core;
using Plant3DUtilities.UI;
using Program.Tests.RevisionManager;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.Utilities;

public sealed class UtilitiesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so the GUID gives each test a separate folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "gv-014-" + Guid.NewGuid().ToString("N"));

    public UtilitiesTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        AcApp.DocumentManager.CloseAllForHost();
        Autodesk.AutoCAD.StandIn.HostIO.Reset();
        // An IOException while deleting is ignored, so cleanup cannot fail a test that passed.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// REV is always A, so tests can tell whether the attributes they change were rewritten.
    /// </summary>
    private static Dictionary<string, string> Title(string number, string title) =>
        new() { ["DWGNO"] = number, ["TITLE"] = title, ["REV"] = "A" };

    /// <summary>
    /// relative is taken under _folder; the title defaults to Pumps.
    /// </summary>
    private string MakeDrawing(string relative, string number, string title = "Pumps")
    {
        string path = Path.Combine(_folder, relative);
        using var database = RevisionDrawing.Create("TB", Title(number, title));
        database.SaveAs(path, DwgVersion.Current);
        return path;
    }

    /// <summary>
    /// The drawing row gets an empty absolute path, the relative path and the bare file name.
    /// </summary>
    private static void Register(TestProject project, string part, int id, string relative) =>
        project.Sql(part, "INSERT INTO PnPDrawings VALUES (@p0, @p1, @p2, @p3)", id, "", relative, Path.GetFileName(relative));

    // ---- Export to plain DWG ----

    [Fact]
    public async System.Threading.Tasks.Task The_export_plans_and_writes_a_plain_drawing_per_selected_project_drawing()
    {
        // The project has PnId and Piping parts, but only Piping drawings are registered below.
        using var project = new TestProject("PnId", "Piping").Open();
        Directory.CreateDirectory(Path.Combine(project.Folder, "Plant 3D Models", "Area 1"));
        // Site.dwg holds one line from 0 to 100; P-100 xrefs it, and binding should copy that line
        // in.
        using (var site = new Database(true, true))
        {
            using var transaction = site.TransactionManager.StartTransaction();
            var model = (BlockTableRecord)transaction.GetObject(((BlockTable)transaction.GetObject(site.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var line = new Line(Point3d.Origin, new Point3d(100, 0, 0));
            model.AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
            transaction.Commit();
            site.SaveAs(Path.Combine(project.Folder, "Plant 3D Models", "Area 1", "Site.dwg"), DwgVersion.Current);
        }
        foreach (var (id, name) in new[] { (1, "P-100"), (2, "P-200") })
        {
            string relative = Path.Combine("Plant 3D Models", "Area 1", name + ".dwg");
            string path = Path.Combine(project.Folder, relative);
            // Only P-100 gets the SITE xref, given as the bare file name of the Site.dwg beside
            // it.
            using (var database = RevisionDrawing.Create("TB", Title(name, "Model"), paperSpace: false))
            {
                if (id == 1) AddXref(database, "Site.dwg");
                database.SaveAs(path, DwgVersion.Current);
            }
            Register(project, "Piping", id, relative);
        }

        // Only the two registered drawings are listed, not Site.dwg; PnId has none.
        var drawings = PlainAutoCadDrawingLoader.Load(PlantDrawingCategory.Plant3D);
        Assert.Equal(new[] { "P-100", "P-200" }, drawings.Select(d => d.DisplayName));
        Assert.Empty(PlainAutoCadDrawingLoader.Load(PlantDrawingCategory.PnId));

        // A file already at P-200's target makes the Skip policy mark P-200 WillSkip.
        string exportFolder = Path.Combine(_folder, "export");
        string existing = Path.Combine(exportFolder, "Plant 3D Models", "Area 1", "P-200 plain.dwg");
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllText(existing, "old");
        // The suffix replaces .dwg, so P-100.dwg becomes "P-100 plain.dwg", and KeepSubfolders
        // keeps the Plant 3D Models/Area 1 path.
        var options = new PlainAutoCadExportOptions(drawings, exportFolder, AutoCadDwgFormat.Native2018Plus,
            ExistingExportPolicy.Skip, " plain.dwg", KeepSubfolders: true, BindType: XrefBindType.Bind);

        var plan = PlainAutoCadExportService.Preflight(options);
        Assert.Equal(new[] { PlainAutoCadExportItemStatus.Ready, PlainAutoCadExportItemStatus.WillSkip }, plan.Items.Select(i => i.Status).ToArray());
        Assert.True(plan.CanStart);

        var result = await PlainAutoCadExportService.ExportAsync(options, null, CancellationToken.None);
        // One drawing is exported and one is skipped. The old file stays untouched and no
        // documents are left open.
        Assert.Equal((1, 1, 0), (result.Exported, result.Skipped, result.Failed));
        Assert.Equal("old", File.ReadAllText(existing));
        Assert.Empty(AcApp.DocumentManager);

        string exported = Path.Combine(exportFolder, "Plant 3D Models", "Area 1", "P-100 plain.dwg");
        using var output = RevisionDrawing.Open(exported);
        Assert.Equal("P-100", RevisionDrawing.Attributes(output, "TB")["DWGNO"]);
        using var read = output.TransactionManager.StartOpenCloseTransaction();
        // After binding, SITE is an ordinary block holding the copied line, whose end is at X 100.
        var site2 = (BlockTableRecord)read.GetObject(((BlockTable)read.GetObject(output.BlockTableId, OpenMode.ForRead))["SITE"], OpenMode.ForRead);
        Assert.False(site2.IsFromExternalReference);
        var bound = Assert.IsType<Line>(read.GetObject(site2.Cast<ObjectId>().Single(), OpenMode.ForRead));
        Assert.Equal(100, bound.EndPoint.X);
        // The source drawing keeps its xref.
        using var source = RevisionDrawing.Open(drawings[0].Path);
        using var sourceRead = source.TransactionManager.StartOpenCloseTransaction();
        Assert.True(((BlockTableRecord)sourceRead.GetObject(((BlockTable)sourceRead.GetObject(source.BlockTableId, OpenMode.ForRead))["SITE"], OpenMode.ForRead)).IsFromExternalReference);
    }

    /// <summary>
    /// Adds block record SITE flagged as an external reference to path, and inserts a reference to
    /// it at the origin in model space.
    /// </summary>
    private static void AddXref(Database database, string path)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        var record = new BlockTableRecord { Name = "SITE", PathName = path, IsFromExternalReference = true };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
        var model = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        var reference = new BlockReference(Point3d.Origin, record.ObjectId);
        model.AppendEntity(reference);
        transaction.AddNewlyCreatedDBObject(reference, true);
        transaction.Commit();
    }

    [Fact]
    public void The_plan_blocks_missing_sources_clashing_names_and_targets_that_overwrite_a_source()
    {
        // Two drawings named A in different folders, plus a third whose file does not exist.
        string a = MakeDrawing("A.dwg", "A");
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        string b = MakeDrawing(Path.Combine("sub", "A.dwg"), "B");
        var drawings = new List<PlainAutoCadDrawing>
        {
            new() { Name = "A", Path = a },
            new() { Name = "A", Path = b, RelativeFolder = "sub" },
            new() { Name = "Gone", Path = Path.Combine(_folder, "Gone.dwg") },
        };

        // Flattened, both drawings named A map to one target and are blocked as having the same
        // name; Gone is blocked as missing.
        var flat = PlainAutoCadExportService.Preflight(new(drawings, Path.Combine(_folder, "out"), AutoCadDwgFormat.Dwg2013, ExistingExportPolicy.Replace, KeepSubfolders: false));
        Assert.Equal(new[] { PlainAutoCadExportItemStatus.Blocked, PlainAutoCadExportItemStatus.Blocked, PlainAutoCadExportItemStatus.Blocked }, flat.Items.Select(i => i.Status).ToArray());
        Assert.Contains("same name", flat.Items[0].Message);
        Assert.Equal("Source DWG was not found.", flat.Items[2].Message);
        Assert.False(flat.CanStart);

        // With KeepSubfolders at its default, the two A drawings land in separate folders and both
        // are Ready.
        var nested = PlainAutoCadExportService.Preflight(new(drawings.Take(2).ToList(), Path.Combine(_folder, "out"), AutoCadDwgFormat.Dwg2013, ExistingExportPolicy.Replace));
        Assert.All(nested.Items, i => Assert.Equal(PlainAutoCadExportItemStatus.Ready, i.Status));

        // Exporting into the source folder blocks A, because its target would overwrite the
        // source.
        var onSource = PlainAutoCadExportService.Preflight(new(drawings.Take(1).ToList(), _folder, AutoCadDwgFormat.Dwg2013, ExistingExportPolicy.Replace));
        Assert.Equal(PlainAutoCadExportItemStatus.Blocked, onSource.Items.Single().Status);
        // A whitespace-only folder is a fatal error for the whole plan.
        Assert.Equal("Select an export folder.", PlainAutoCadExportService.Preflight(new(drawings, " ", AutoCadDwgFormat.Dwg2013, ExistingExportPolicy.Replace)).FatalError);

        // Worked case: folder X, name Pump.dwg, relative folder ../sub and suffix " rev.DWG " with
        // subfolders kept give X/sub/Pump rev.dwg. The .. is dropped, the trailing space is
        // trimmed and the extension is lower-cased.
        Assert.Equal(Path.Combine("X", "sub", "Pump rev.dwg"),
            PlainAutoCadExportService.BuildTargetPath("X", new PlainAutoCadDrawing { Name = "Pump.dwg", RelativeFolder = Path.Combine("..", "sub") }, " rev.DWG ", true));
    }

    [Fact]
    public void A_filtered_folder_whose_shown_drawings_are_all_ticked_is_unticked_by_a_click()
    {
        var shown = new PlainAutoCadDrawing { Name = "P-1", RelativeFolder = "Area", IsSelected = true };
        var hidden = new PlainAutoCadDrawing { Name = "P-2", RelativeFolder = "Area" };
        var root = ExportDrawingTreeNode.Build("P&ID drawings", new[] { shown, hidden }, () => { });
        // The filter shows only the ticked drawing, yet the folder reads null because its hidden
        // drawing is unticked.
        root.ApplyFilter(drawing => drawing == shown, true);
        var folder = root.Children.Single();
        Assert.Null(folder.IsChecked);

        // A click on the indeterminate folder sets it false, which unticks the hidden drawing as
        // well as the shown one.
        folder.IsChecked = false;

        Assert.False(shown.IsSelected);
        Assert.False(hidden.IsSelected);
    }

    // ---- Update blocks: attributes, definitions, Excel ----

    [Fact]
    public void Attribute_values_picked_from_a_source_block_reach_the_same_block_in_two_other_drawings()
    {
        string source = MakeDrawing("S.dwg", "S-1", "Source title");
        string first = MakeDrawing("T1.dwg", "T-1");
        string second = MakeDrawing("T2.dwg", "T-2");
        string other = Path.Combine(_folder, "O.dwg");
        // O.dwg has only block OTHER, so it has no TB to update.
        using (var database = RevisionDrawing.Create("OTHER", Title("O-1", "Other"))) database.SaveAs(other, DwgVersion.Current);

        var document = AcApp.DocumentManager.OpenForHost(source);
        // Reads the TB reference in the source; its attributes come back sorted by tag.
        var picked = BlockAttributeService.ReadSource(document, RevisionDrawing.ReferenceId(document.Database, "TB"))!;
        Assert.Equal(new[] { "DWGNO", "REV", "TITLE" }, picked.Attributes.Select(a => a.Tag));
        // Only TITLE is sent, with the source's value.
        var changes = picked.Attributes.Where(a => a.Tag == "TITLE").Select(a => new BlockAttributeChange(a.Tag, a.CurrentValue)).ToList();
        // The source is among the targets but, with IncludeSourceDrawing false, is not counted;
        // O.dwg is the one skipped.
        var targets = PlainAutoCadDrawingLoader.LoadExternalDrawings(new[] { source, first, second, other });

        var result = BlockAttributeService.Update(new BlockAttributeUpdateOptions(picked, targets, changes,
            IncludeSourceDrawing: false, UpdateAllMatchingBlocks: true, SaveDrawings: true));

        Assert.Equal((2, 1, 0), (result.UpdatedDrawings, result.SkippedDrawings, result.FailedDrawings));
        Assert.Contains("no block named TB", result.DrawingResults.Single(r => r.DrawingPath == other).Message);
        // The host runs the SAVEALL the update queued, and the drawings are saved to their files.
        var saveAll = Autodesk.AutoCAD.StandIn.HostIO.NextLine();
        Assert.Equal("_.SAVEALL", saveAll);
        new Host.CommandHost().Execute(saveAll!);
        foreach (var target in new[] { first, second })
        {
            using var saved = RevisionDrawing.Open(target);
            var attributes = RevisionDrawing.Attributes(saved, "TB");
            Assert.Equal("Source title", attributes["TITLE"]);
            // DWGNO was not in the changes, so each target keeps its own number.
            Assert.NotEqual("S-1", attributes["DWGNO"]);
        }
    }

    [Fact]
    public async System.Threading.Tasks.Task The_xlsx_batch_edit_round_trips_and_the_edited_values_are_applied()
    {
        string first = MakeDrawing("E1.dwg", "E-1", "Old one");
        string second = MakeDrawing("E2.dwg", "E-2", "Old two");
        using (var drawing = RevisionDrawing.Open(second))
        {
            // A definition the references lack yet: ATTSYNC adds it with its default.
            using (var transaction = drawing.TransactionManager.StartTransaction())
            {
                // Adds a SHEET definition with default 1/1 to E2's TB without touching the
                // reference already inserted.
                var definition = (BlockTableRecord)transaction.GetObject(((BlockTable)transaction.GetObject(drawing.BlockTableId, OpenMode.ForRead))["TB"], OpenMode.ForWrite);
                var sheet = new AttributeDefinition(Point3d.Origin, "1/1", "SHEET", "Sheet", ObjectId.Null);
                definition.AppendEntity(sheet);
                transaction.AddNewlyCreatedDBObject(sheet, true);
                transaction.Commit();
            }
            drawing.SaveAs(second, DwgVersion.Current);
        }
        // The missing file counts as failed. SHEET is not among the tags, since the reference
        // lacks it.
        var read = BatchBlockAttributeService.Read(new[] { first, second, Path.Combine(_folder, "none.dwg") }, "TB");
        Assert.Equal((2, 1), (read.FilesWithBlock, read.FilesFailed));
        Assert.Equal(new[] { "DWGNO", "REV", "TITLE" }, read.AttributeTags);

        string xlsx = Path.Combine(_folder, "batch.xlsx");
        BatchBlockAttributeXlsx.Export(xlsx, read.Rows.ToList(), read.AttributeTags);
        // Row 3 is E2's row, since row 1 holds the headers and E1 is row 2.
        SetCell(xlsx, "TITLE", 3, "New two");
        SetCell(xlsx, "REV", 3, "");

        var imported = BatchBlockAttributeXlsx.Import(xlsx);
        // Three rows come back, so a row was written for the unreadable file too. DwgTitle is the
        // file name without extension.
        Assert.Equal(3, imported.Count);
        Assert.Equal(("E1", "Old one", "A", first), (imported[0]["DwgTitle"], imported[0]["TITLE"], imported[0]["REV"], imported[0]["FilePath"]));
        var edited = imported.Single(r => r["FilePath"] == second);
        Assert.Equal(("New two", ""), (edited["TITLE"], edited["REV"]));

        // Compares the edited row with E2's read values; here it yields TITLE = New two and REV =
        // empty.
        var changes = read.AttributeTags.Where(t => edited[t] != read.Rows[1][t]).ToDictionary(t => t, t => edited[t]);
        // The ATTSYNC path also adds SHEET with its default, and leaves no document open.
        var applied = await BatchBlockAttributeService.ApplyWithNativeAttsyncAsync(second, "TB", changes);
        Assert.Equal("Success", applied.Status);
        Assert.Empty(AcApp.DocumentManager);
        // An unchanged value is Skipped, and so is a block name the drawing lacks.
        Assert.Equal("Skipped", BatchBlockAttributeService.Apply(first, "TB", new Dictionary<string, string> { ["TITLE"] = "Old one" }).Status);
        Assert.Equal("Skipped", BatchBlockAttributeService.Apply(first, "NOPE", changes).Status);
        using var database = RevisionDrawing.Open(second);
        Assert.Equal(new Dictionary<string, string> { ["DWGNO"] = "E-2", ["TITLE"] = "New two", ["REV"] = "", ["SHEET"] = "1/1" }, RevisionDrawing.Attributes(database, "TB"));
    }

    /// <summary>
    /// Finds the header's column letters in row 1, then the cell at those letters plus row. For
    /// example, if TITLE heads column C, row 3 targets C3.
    /// </summary>
    private static void SetCell(string path, string header, int row, string text)
    {
        using var document = SpreadsheetDocument.Open(path, true);
        var data = document.WorkbookPart!.WorksheetParts.First().Worksheet.GetFirstChild<SheetData>()!;
        var rows = data.Elements<Row>().ToList();
        var column = new string(rows[0].Elements<Cell>().First(c => c.InnerText == header).CellReference!.Value!.TakeWhile(char.IsLetter).ToArray());
        var target = rows[row - 1].Elements<Cell>().First(c => c.CellReference!.Value == column + row);
        // Editable documents save on dispose, so the new inline text reaches the file.
        target.InlineString = new InlineString(new Text(text));
    }

    [Fact]
    public void A_block_definition_is_replaced_from_a_source_drawing_and_the_references_keep_their_values()
    {
        string target = MakeDrawing("Target.dwg", "T-9", "Kept title");
        string source = Path.Combine(_folder, "Source.dwg");
        // Source block TB2 has TITLE and SHEET attributes and a circle as its frame.
        using (var database = RevisionDrawing.Create("TB2", new Dictionary<string, string> { ["TITLE"] = "", ["SHEET"] = "" }))
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var definition = (BlockTableRecord)transaction.GetObject(((BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))["TB2"], OpenMode.ForWrite);
            var frame = new Circle(Point3d.Origin, Vector3d.ZAxis, 5);
            definition.AppendEntity(frame);
            transaction.AddNewlyCreatedDBObject(frame, true);
            transaction.Commit();
            database.SaveAs(source, DwgVersion.Current);
        }

        var preview = BlockRedefinitionService.Preview(new[] { target, Path.Combine(_folder, "x.dwg") }, "TB");
        // x.dwg does not exist and is unavailable; Target.dwg is ready with one TB instance.
        Assert.Equal((1, 1, 1), (preview.FilesReady, preview.FilesUnavailable, preview.TotalInstances));

        // TB's contents are replaced from TB2 in Source.dwg, and the name TB is kept.
        var row = BlockRedefinitionService.Apply(target, "TB", new BlockRedefinitionSource(source, "TB2"));
        Assert.Equal("Success", row.Status);
        using var result = RevisionDrawing.Open(target);
        using var transaction2 = result.TransactionManager.StartOpenCloseTransaction();
        var replaced = (BlockTableRecord)transaction2.GetObject(((BlockTable)transaction2.GetObject(result.BlockTableId, OpenMode.ForRead))["TB"], OpenMode.ForRead);
        var entities = replaced.Cast<ObjectId>().Select(id => transaction2.GetObject(id, OpenMode.ForRead)).ToList();
        Assert.Single(entities.OfType<Circle>());
        Assert.Equal(new[] { "SHEET", "TITLE" }, entities.OfType<AttributeDefinition>().Select(a => a.Tag).OrderBy(t => t));
        // TITLE keeps its value, and SHEET is added empty. DWGNO and REV are gone because TB2
        // lacks them.
        Assert.Equal(new Dictionary<string, string> { ["TITLE"] = "Kept title", ["SHEET"] = "" }, RevisionDrawing.Attributes(result, "TB"));
        // A missing target block is Skipped, while a missing source block is an Error.
        Assert.Equal("Skipped", BlockRedefinitionService.Apply(target, "MISSING", new BlockRedefinitionSource(source, "TB2")).Status);
        Assert.Equal("Error", BlockRedefinitionService.Apply(target, "TB", new BlockRedefinitionSource(source, "NOPE")).Status);
    }

    // ---- X-records ----

    [Fact]
    public void The_x_record_tree_shows_dictionaries_holding_records_with_their_values_and_joined_json()
    {
        using var database = new Database(true, true);
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
            var company = new DBDictionary();
            nod.SetAt("GARMEVIA", company);
            transaction.AddNewlyCreatedDBObject(company, true);
            // Three text values and one integer; the middle two texts together form one JSON
            // document.
            var history = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, "GARMEVIA_HISTORY"), new TypedValue((int)DxfCode.Text, "{\"rev\":"), new TypedValue((int)DxfCode.Text, "\"B\"}"), new TypedValue((int)DxfCode.Int32, 7)) };
            company.SetAt("HISTORY", history);
            transaction.AddNewlyCreatedDBObject(history, true);
            // This empty dictionary is expected not to appear in the tree, which shows only
            // dictionaries holding records.
            var empty = new DBDictionary();
            nod.SetAt("EMPTY", empty);
            transaction.AddNewlyCreatedDBObject(empty, true);
            transaction.Commit();
        }

        using var read = database.TransactionManager.StartOpenCloseTransaction();
        // The root label is Drawing and paths start with NOD. XRecordCount counts the records
        // beneath the root, here 1.
        var root = XRecordTree.BuildDictionaryRoot(read, database.NamedObjectsDictionaryId, "Drawing", "NOD");
        var branch = Assert.Single(root.Children);
        Assert.Equal(("GARMEVIA", "NOD/GARMEVIA", 1), (branch.Label, branch.Path, root.XRecordCount));
        var record = Assert.Single(branch.Children);
        Assert.Equal("NOD/GARMEVIA/HISTORY", record.Path);
        Assert.Equal(new[] { "GARMEVIA_HISTORY", "{\"rev\":", "\"B\"}", "7" }, record.Values.Select(v => v.Value));
        // The split text pieces are joined and re-indented as JSON, with line endings normalised
        // for the comparison.
        Assert.Equal("{\n  \"rev\": \"B\"\n}", record.Preview.Replace("\r\n", "\n"));
    }

    // ---- Drawing-frame templates ----

    [Fact]
    public void A_frame_template_from_the_shared_catalog_redefines_the_frame_and_keeps_its_values()
    {
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The config home points into the test folder and is restored in finally, even when an
        // assertion fails.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "home"));
        try
        {
            using var project = new TestProject("PnId").Open();
            string relative = Path.Combine("PnId", "P-1.dwg");
            string drawing = Path.Combine(project.Folder, relative);
            using (var database = RevisionDrawing.Create("FRAME", Title("P-1", "Feed")))
                database.SaveAs(drawing, DwgVersion.Current);
            Register(project, "PnId", 1, relative);

            string shared = Path.Combine(_folder, "shared");
            Directory.CreateDirectory(Path.Combine(shared, "Admin"));
            Directory.CreateDirectory(Path.Combine(shared, "Templates", "PID"));
            // The shared admin config names FRAME as the primary block for PnId only, so Ortho
            // reports that it has no block name.
            File.WriteAllText(Path.Combine(shared, "Admin", "Plant3DUtilities.json"), "{\"DrawingFrameTemplates\":{\"PnId\":{\"PrimaryBlockName\":\"FRAME\"}}}");
            // The template's FRAME has DWGNO, TITLE and CLIENT but no REV.
            using (var template = RevisionDrawing.Create("FRAME", new Dictionary<string, string> { ["DWGNO"] = "", ["TITLE"] = "", ["CLIENT"] = "" }))
                template.SaveAs(Path.Combine(shared, "Templates", "PID", "A1 Client.dwg"), DwgVersion.Current);
            Directory.CreateDirectory(DrawingFrameTemplateConfigStore.UserConfigFolder);
            // Backslashes are doubled so a Windows path stays valid inside the JSON string.
            File.WriteAllText(Path.Combine(DrawingFrameTemplateConfigStore.UserConfigFolder, "SharedAdminLocation.json"), "{\"Folder\":\"" + shared.Replace("\\", "\\\\") + "\"}");

            var document = AcApp.DocumentManager.OpenForHost(drawing);
            Assert.Equal(PlantDrawingCategory.PnId, DrawingFrameTemplateService.ResolveActiveCategory(document));
            var catalog = DrawingFrameTemplateConfigStore.GetSharedCatalog(PlantDrawingCategory.PnId);
            Assert.True(catalog.IsAvailable);
            Assert.Equal("A1 Client", catalog.Templates.Single().DisplayName);
            Assert.Contains("No block name", DrawingFrameTemplateConfigStore.GetSharedCatalog(PlantDrawingCategory.Ortho).Error);

            var result = DrawingFrameTemplateService.Apply(document, catalog.Templates[0].FilePath, catalog.Scope);
            Assert.True(result.Success, result.Message);
            // One block is redefined and three attributes are synced. DWGNO and TITLE keep their
            // values, CLIENT is added empty and REV is dropped.
            Assert.Equal((1, 3), (result.BlocksRedefined, result.AttributesSynced));
            Assert.Equal(new Dictionary<string, string> { ["DWGNO"] = "P-1", ["TITLE"] = "Feed", ["CLIENT"] = "" }, RevisionDrawing.Attributes(document.Database, "FRAME"));

            // The scope is changed in place. The template has no LEGEND block, so the second apply
            // is refused.
            catalog.Scope.SecondaryBlockName = "LEGEND";
            var refused = DrawingFrameTemplateService.Apply(document, catalog.Templates[0].FilePath, catalog.Scope);
            Assert.False(refused.Success);
            Assert.Contains("does not contain block 'LEGEND'", refused.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }

    // ---- Macro batch ----

    [Fact]
    public async System.Threading.Tasks.Task A_macro_is_sent_to_the_chosen_open_drawing_as_its_menu_item_would_send_it()
    {
        string path = MakeDrawing("M.dwg", "M-1");
        var document = AcApp.DocumentManager.OpenForHost(path);
        // A new document becomes active, so the run has to switch back to the chosen drawing.
        AcApp.DocumentManager.NewForHost();
        var row = new MacroBatchDrawingRow { DocumentName = document.Name };
        // SentStrings is shared and static, so it is locked and cleared before the run.
        lock (Autodesk.AutoCAD.ApplicationServices.Document.SentStrings) Autodesk.AutoCAD.ApplicationServices.Document.SentStrings.Clear();

        var result = await MacroBatchRunService.RunMacroAsync(row, "^C^C_ZOOM;_E;");

        Assert.True(result.Success, result.Message);
        Assert.Same(document, AcApp.DocumentManager.MdiActiveDocument);
        // Each ^C becomes \x03 and each ; becomes a newline, so "^C^C_ZOOM;_E;" is sent as
        // "\x03\x03_ZOOM\n_E\n".
        Assert.Equal("\x03\x03_ZOOM\n_E\n", Autodesk.AutoCAD.ApplicationServices.Document.SentStrings.Single());
        // A drawing that is not open fails, and so does a macro made only of cancels.
        Assert.False(MacroBatchRunService.QueueMacro(new MacroBatchDrawingRow { DocumentName = "closed.dwg" }, "_LINE").Success);
        Assert.False(MacroBatchRunService.QueueMacro(row, "^C^C").Success);
    }
}
