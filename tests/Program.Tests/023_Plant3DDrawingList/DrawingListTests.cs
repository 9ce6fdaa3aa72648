using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DDrawingList.Config;
using Plant3DDrawingList.Core;
using Plant3DRevisionManager.Core;
using Plant3DRevisionManager.Dwg;
using Program.Tests.RevisionManager;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.DrawingList;

public class DrawingListTests
{
    private static readonly string[] Tags = { "DRAWING_NO", "TITLE", "REV1", "DATE1", "DESC1", "REV2", "DATE2", "DESC2" };

    private static RevisionProjectConfig RevisionConfig(NewestRevisionPlacement placement = NewestRevisionPlacement.Top)
    {
        var config = new RevisionProjectConfig { NumberingScheme = RevisionNumberingScheme.Alphabetic };
        config.Profiles.Add(new TitleBlockProfile
        {
            EffectiveBlockName = "TB",
            NewestRevisionPlacement = placement,
            Rows = RevisionAttributePatternDetector.Detect(Tags, config.Fields).ToList()
        });
        return config;
    }

    private static DrawingListProfile Profile() => new()
    {
        Name = "Register",
        DrawingKind = DrawingListKind.PnId,
        TitleBlockName = "TB",
        Columns = new()
        {
            new() { Header = "File", Source = DrawingListSource.FileName },
            new() { Header = "Path", Source = DrawingListSource.RelativePath }
        }
    };

    /// <summary>A drawing with the title block and, when revisions are given, a synced history; registered in the part.</summary>
    private static void AddDrawing(TestProject project, int id, string relative, string number, string title,
        RevisionProjectConfig? config, params (string Date, string Description)[] revisions)
    {
        string path = Path.Combine(project.Folder, relative);
        using (var database = RevisionDrawing.Create("TB", Tags.ToDictionary(t => t, t => t == "DRAWING_NO" ? number : t == "TITLE" ? title : "")))
        {
            if (config != null)
            {
                using var transaction = database.TransactionManager.StartTransaction();
                var data = new RevisionDocumentData { NumberingScheme = config.NumberingScheme };
                foreach (var (date, description) in revisions)
                {
                    int sequence = RevisionNumbering.GetNextSequence(data.Revisions);
                    var record = new RevisionRecord { Sequence = sequence, RevisionCode = RevisionNumbering.Format(sequence, config.NumberingScheme) };
                    record.SetValue("date", date);
                    record.SetValue("description", description);
                    data.Revisions.Add(record);
                }
                TitleBlockService.Sync(database, transaction, config, data);
                RevisionRepository.Write(database, transaction, data);
                transaction.Commit();
            }
            var properties = new DatabaseSummaryInfoBuilder(database.SummaryInfo) { Author = "J. Smith" };
            properties.CustomPropertyTable["Sheet"] = number + "/1";
            database.SummaryInfo = properties.ToDatabaseSummaryInfo();
            database.SaveAs(path, DwgVersion.Current);
        }
        project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (@p0, @p1, @p2, @p3)", id, "", relative, Path.GetFileName(relative));
    }

    [Fact]
    public void Scanning_the_project_drawings_gives_one_row_each_and_the_export_reads_back()
    {
        using var project = new TestProject("PnId");
        var config = RevisionConfig();
        AddDrawing(project, 1, Path.Combine("PnId", "Area 1", "P-001.dwg"), "P-001", "Feed pumps", config, ("2024-03-05", "For review"), ("2024-04-01", "For construction"));
        AddDrawing(project, 2, Path.Combine("PnId", "P-002.dwg"), "P-002", "Cooling water", config, ("2024-05-06", "First issue"));
        project.Open();

        var tree = ProjectDrawingCatalog.Load(DrawingListKind.PnId, selectAll: true);
        var drawings = tree.SelectedDrawings().ToList();
        Assert.Equal(2, drawings.Count);
        // A profile without "Include subfolders" (the generator's second argument) starts with none ticked.
        Assert.Empty(ProjectDrawingCatalog.Load(DrawingListKind.PnId, false).SelectedDrawings());
        var profile = Profile();
        profile.Columns.InsertRange(0, DrawingListProfile.CreateDefaultColumns());
        profile.Columns[1].SourceKey = "TITLE";
        profile.Columns[2].SourceKey = "Revision";
        profile.Columns.Add(new() { Header = "Sheet", Source = DrawingListSource.DrawingProperty, SourceKey = "sheet" });
        profile.Columns.Add(new() { Header = "Author", Source = DrawingListSource.DrawingProperty, SourceKey = "Author" });

        var result = DrawingListScanner.Scan(drawings, profile, config);

        Assert.Equal(2, result.Successful);
        var first = result.Rows.Single(r => r["Drawing Number"] == "P-001");
        Assert.Equal(("Feed pumps", "B", "01.04.2024", "For construction"), (first["Description"], first["Revision"], first["Revision Date"], first["Revision Description"]));
        Assert.Equal(("P-001", Path.Combine("PnId", "Area 1", "P-001.dwg")), (first["File"], first["Path"]));
        Assert.Equal(Path.Combine(project.Folder, "PnId", "Area 1", "P-001.dwg"), first.FilePath);
        var second = result.Rows.Single(r => r["Drawing Number"] == "P-002");
        Assert.Equal(("A", "06.05.2024"), (second["Revision"], second["Revision Date"]));

        string xlsx = Path.Combine(project.Folder, "list.xlsx");
        second.Include = false;
        DrawingListExcelExporter.Export(xlsx, profile, result.Rows);
        var sheet = ReadSheet(xlsx);
        Assert.Equal(profile.Columns.Select(c => c.Header), sheet[0]);
        Assert.Equal(2, sheet.Count);
        Assert.Equal(new[] { "P-001", "Feed pumps", "B", "01.04.2024", "For construction", "P-001", Path.Combine("PnId", "Area 1", "P-001.dwg"), "P-001/1", "J. Smith" }, sheet[1]);
    }

    [Fact]
    public void Without_a_stored_history_the_newest_visible_title_block_row_is_the_latest_revision()
    {
        using var project = new TestProject("PnId");
        AddDrawing(project, 1, Path.Combine("PnId", "P-001.dwg"), "P-001", "Pumps", null);
        using (var database = RevisionDrawing.Open(Path.Combine(project.Folder, "PnId", "P-001.dwg")))
        {
            RevisionDrawing.SetAttribute(database, "TB", "REV1", "A");
            RevisionDrawing.SetAttribute(database, "TB", "REV2", "B");
            RevisionDrawing.SetAttribute(database, "TB", "DESC2", "Second");
            database.SaveAs(Path.Combine(project.Folder, "PnId", "P-001.dwg"), DwgVersion.Current);
        }
        var input = new DrawingListInput(Path.Combine(project.Folder, "PnId", "P-001.dwg"), "P-001.dwg", "P-001");
        var profile = Profile();
        profile.Columns.Add(new() { Header = "Rev", Source = DrawingListSource.LatestRevisionField, SourceKey = "revision-code" });
        profile.Columns.Add(new() { Header = "Text", Source = DrawingListSource.LatestRevisionField, SourceKey = "description" });

        var top = DrawingListScanner.Scan(new[] { input }, profile, RevisionConfig(NewestRevisionPlacement.Top)).Rows.Single();
        Assert.Equal(("B", "Second", "Revision read from title block"), (top["Rev"], top["Text"], top.Status));
        var bottom = DrawingListScanner.Scan(new[] { input }, profile, RevisionConfig(NewestRevisionPlacement.Bottom)).Rows.Single();
        Assert.Equal("A", bottom["Rev"]);
        // A profile naming a revision field the configuration lacks is refused before any drawing is read.
        profile.Columns.Add(new() { Header = "Checked", Source = DrawingListSource.LatestRevisionField, SourceKey = "checked-by" });
        Assert.Throws<InvalidDataException>(() => DrawingListScanner.Scan(new[] { input }, profile, RevisionConfig()));
    }

    [Fact]
    public void Missing_title_blocks_attributes_and_unreadable_files_are_reported_in_the_row_status()
    {
        string folder = Path.GetDirectoryName(RevisionDrawing.TempFile("x"))!;
        using (var database = RevisionDrawing.Create("OTHER", new Dictionary<string, string> { ["DRAWING_NO"] = "X" }))
            database.SaveAs(Path.Combine(folder, "no-title.dwg"), DwgVersion.Current);
        File.WriteAllText(Path.Combine(folder, "broken.dwg"), "not a drawing");
        var profile = Profile();
        profile.Columns.Add(new() { Header = "Number", Source = DrawingListSource.TitleBlockAttribute, SourceKey = "DRAWING_NO" });

        var rows = DrawingListScanner.Scan(folder, profile).Rows;

        Assert.Equal(new[] { "broken", "no-title" }, rows.Select(r => r["File"]));
        Assert.StartsWith("Could not read DWG", rows[0].Status);
        Assert.Equal("broken.dwg", rows[0]["Path"]);
        Assert.Equal("Number: attribute 'DRAWING_NO' not found; Title block not found", rows[1].Status);
    }

    [Fact]
    public void The_pid_export_inventory_lists_every_registered_drawing_with_its_layouts()
    {
        using var project = new TestProject("PnId");
        AddDrawing(project, 1, Path.Combine("PnId", "P-001.dwg"), "P-001", "Pumps", null);
        project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (2, '', @p0, 'P-404.dwg')", Path.Combine("PnId", "P-404.dwg"));
        project.Open();

        var inventory = ProjectPidExportInventory.Collect();

        var found = inventory.Single(d => d.Drawing.DisplayName == "P-001");
        Assert.Equal("", found.Error);
        Assert.Equal(new[] { "Model", "Layout1" }, found.Layouts.Select(l => l.Name));
        Assert.StartsWith("No accessible local DWG", inventory.Single(d => d.Drawing.DisplayName == "P-404").Error);
    }

    /// <summary>The first worksheet's cell texts, row by row (the exporter leaves empty cells out).</summary>
    private static List<string[]> ReadSheet(string path)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook.Sheets!.Elements<Sheet>().Single();
        Assert.Equal("Drawing List", sheet.Name!.Value);
        var worksheet = ((WorksheetPart)workbook.GetPartById(sheet.Id!)).Worksheet;
        return worksheet.GetFirstChild<SheetData>()!.Elements<Row>()
            .Select(row => row.Elements<Cell>().Select(c => c.DataType?.Value == CellValues.InlineString ? c.InlineString!.InnerText : c.CellValue!.Text).ToArray())
            .ToList();
    }
}
