/*
 * Builds a P&ID project for export tests and runs the publish session, the OPC linker, the PDF
 * sheet matcher, the preflight collector, the licence check and single-layout plotting against it.
 * PidProject writes two drawings whose connector circles are tied to Connectors rows through
 * PnPDataLinks rows keyed by drawing id and entity handle, pairs C1 with C3 in
 * ConnectorsRelationship, and registers a third drawing with no file. Tests that run a session end
 * it with a PUBLISH cancel before their checks. LinkTargets reads a written PDF back as, for each
 * page, the page indexes its link annotations jump to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Plant3DInteractiveExport;
using Plant3DInteractiveExport.Core;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.InteractiveExport;

/// <summary>
/// A P&amp;ID project of two drawings, P-001 (connectors C1, C2) and P-002 (C3, C4), drawn as
/// circles in model space and shown through a 1:1 viewport on an A3 PDF layout; C1 and C3 are
/// paired. A third registered drawing, P-404, has no file.
/// </summary>
public sealed class PidProject : IDisposable
{
    public PidProject()
    {
        Project = new TestProject("PnId");
        // The type row maps ConnectorsRelationship's two roles to its Connector1 and Connector2
        // columns, so one relationship row pairs two Connectors rows.
        Project.Sql("PnId", "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('ConnectorsRelationship', 'Connector1', 'Connector2');" +
            "CREATE TABLE ConnectorsRelationship (PnPID INTEGER PRIMARY KEY, Connector1 INTEGER, Connector2 INTEGER);");
        Project.AddClass("PnId", "Connectors", null, "ConnectorNumber");
        Drawing1 = AddDrawing(1, "P-001", ("C1", new Point3d(40, 20, 0)), ("C2", new Point3d(160, 80, 0)));
        Drawing2 = AddDrawing(2, "P-002", ("C3", new Point3d(100, 50, 0)), ("C4", new Point3d(20, 90, 0)));
        // Drawing id 3 has a relative path but no file is ever written, so the preflight reports
        // it and publish has no sheet for it.
        Project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (3, '', @p0, 'P-404.dwg')", Path.Combine("PnId", "P-404.dwg"));
        // This is the only pairing, so C2 and C4 stay unconnected; it must follow both AddDrawing
        // calls, which fill Rows.
        Project.Sql("PnId", "INSERT INTO ConnectorsRelationship (Connector1, Connector2) VALUES (@p0, @p1)", Rows["C1"], Rows["C3"]);
        // The project is opened only after every table, row and link exists.
        Project.Open();
    }

    public TestProject Project { get; }
    public string Drawing1 { get; }
    public string Drawing2 { get; }
    /// <summary>
    /// Connector number to Connectors row id, filled by AddDrawing.
    /// </summary>
    public Dictionary<string, int> Rows { get; } = new();
    public DataLinksManager DataLinks => PlantApplication.CurrentProject!.ProjectParts["PnId"]!.DataLinksManager;
    public string PublishedPdf => Path.Combine(Project.Folder, "TestProject-PID.pdf");

    private string AddDrawing(int dwgId, string name, params (string Number, Point3d At)[] connectors)
    {
        var path = Path.Combine(Project.Folder, "PnId", name + ".dwg");
        // Handles are kept in connector order, so index i ties each connector to its own circle.
        var handles = new List<long>();
        using (var db = new Database(true, true))
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                // Layout1 is made plot-ready as an A3 full-bleed PDF sheet of 420 by 297 mm;
                // Layout2 is left untouched.
                var layout = (Layout)tr.GetObject(layouts.GetAt("Layout1"), OpenMode.ForWrite);
                layout.PlotConfigurationName = "DWG To PDF.pc3";
                layout.CanonicalMediaName = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
                layout.PlotPaperSize = new Point2d(420, 297);
                var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
                // The viewport is centred on the sheet (half of 420 by 297) and its ViewHeight
                // equals its Height of 277, giving scale 1:1, with model point (100, 50) at the
                // sheet centre; C2 at (160, 80) thus lands at (210 + 60, 148.5 + 30) = (270,
                // 178.5) mm.
                var viewport = new Viewport { CenterPoint = new Point3d(210, 148.5, 0), Width = 400, Height = 277, ViewCenter = new Point2d(100, 50), ViewHeight = 277 };
                paper.AppendEntity(viewport); tr.AddNewlyCreatedDBObject(viewport, true);
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var connector in connectors)
                {
                    // Radius 5 gives a 10 mm circle on the sheet, the width the first test expects
                    // of the link rectangle.
                    var circle = new Circle(connector.At, Vector3d.ZAxis, 5);
                    handles.Add(ms.AppendEntity(circle).Handle.Value);
                    tr.AddNewlyCreatedDBObject(circle, true);
                }
                tr.Commit();
            }
            db.SaveAs(path, DwgVersion.Current);
        }
        // The drawing row stores the relative path, unlike PidPaletteWorld's absolute one.
        Project.Sql("PnId", "INSERT INTO PnPDrawings VALUES (@p0, '', @p1, @p2)", dwgId, Path.Combine("PnId", name + ".dwg"), name + ".dwg");
        for (int i = 0; i < connectors.Length; i++)
        {
            Rows[connectors[i].Number] = Project.AddRow("PnId", "Connectors", ("ConnectorNumber", connectors[i].Number));
            // Each link row holds the connector's row id, the drawing id and the circle's handle
            // value, which is how a row is found on its sheet.
            Project.Sql("PnId", "INSERT INTO PnPDataLinks VALUES (@p0, @p1, @p2, 0)", Rows[connectors[i].Number], dwgId, handles[i]);
        }
        return path;
    }

    /// <summary>The pages each page's links jump to (zero-based), page by page.</summary>
    public static List<int[]> LinkTargets(string pdfPath)
    {
        using var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
        var pages = pdf.Pages.Cast<PdfPage>().ToList();
        // A link's target is the first element of its /Dest array; annotations without one are
        // dropped, and a target that is not a page of this document gives -1.
        return pages.Select(page => Enumerable.Range(0, page.Annotations.Count)
            .Select(i => page.Annotations[i].Elements.GetArray("/Dest")?.Elements[0] as PdfReference)
            .Where(target => target != null)
            .Select(target => pages.FindIndex(p => ReferenceEquals(p.Reference, target)))
            .ToArray()).ToList();
    }

    public void Dispose()
    {
        HostIO.Reset();
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}

public class PidPublishTests
{
    [Fact]
    public void The_linked_publish_writes_one_pdf_and_the_linker_links_each_paired_connectors_page_to_its_partners()
    {
        using var world = new PidProject();
        // The new document is the one the session starts from and later receives the PUBLISH
        // cancel.
        var origin = AcApp.DocumentManager.NewForHost();
        // Queued input is cleared so that the next line read is the one the session queues.
        HostIO.Reset();
        var sheets = new List<PublishedSheet>();
        // The DSD entries are captured as publishing begins, giving the linker the same sheets,
        // titles and drawing names that publish used.
        Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler read = (_, e) =>
            sheets.AddRange(e.DsdData.GetDsdEntryCollection().Select(entry => new PublishedSheet(entry.DwgName, entry.Layout, entry.Title, entry.Nps)));
        AcApp.Publisher.AboutToBeginPublishing += read;
        try
        {
            // P3DPIDPDFEXPORT's work behind the licence check: start the session and let the host
            // run the PUBLISH it queued on the project's sheet list.
            NativePublishSession.Start(origin, world.DataLinks, allProjectPids: true, linkOpc: true);
            // FILEDIA 0 keeps the queued PUBLISH reading its sheet list from the command line
            // instead of a file dialog.
            Assert.Equal((short)0, AcApp.GetSystemVariable("FILEDIA"));
            var publish = HostIO.NextLine();
            Assert.Equal("_.PUBLISH", publish);
            new Host.CommandHost().Execute(publish!);
        }
        finally { AcApp.Publisher.AboutToBeginPublishing -= read; }
        // P-404 has no file, so only the two existing drawings give sheets, each titled drawing
        // name, dash, layout.
        Assert.Equal(new[] { "P-001-Layout1", "P-002-Layout1" }, sheets.Select(s => s.Title));
        Assert.True(File.Exists(world.PublishedPdf));

        // The session links at the next idle, where its messages are WPF message boxes that cannot
        // run here: the linking it runs is called as it calls it, and the session ends as on a cancel.
        var result = NativePublishOpcLinker.Link(world.PublishedPdf, sheets, world.DataLinks);
        origin.RaiseCommandCancelled("PUBLISH");

        // Two links: C1 on page 1 jumps to page 2 and C3 on page 2 back to page 1, which
        // LinkTargets reads as [[1], [0]]; every sheet was published, so the links go into the
        // published PDF itself.
        Assert.Equal(2, result.Pdf.OpcLinkCount);
        Assert.False(result.Pdf.SavedAsLinkedCopy);
        Assert.Equal(new[] { new[] { 1 }, new[] { 0 } }, PidProject.LinkTargets(world.PublishedPdf));
        // C1 at (40, 20) shows through the 1:1 viewport centred on (100, 50) at sheet (150, 118.5) mm.
        using (var pdf = PdfReader.Open(world.PublishedPdf, PdfDocumentOpenMode.Import))
        {
            var rect = pdf.Pages[0].Annotations[0].Elements.GetRectangle("/Rect");
            // Sheet millimetres become PDF points by 72 / 25.4: 150 mm is about 425.2 pt, 118.5 mm
            // about 335.9 pt and the 10 mm circle about 28.3 pt wide.
            Assert.Equal(150 * 72 / 25.4, (rect.X1 + rect.X2) / 2, 1);
            Assert.Equal(118.5 * 72 / 25.4, (rect.Y1 + rect.Y2) / 2, 1);
            Assert.Equal(10 * 72 / 25.4, rect.X2 - rect.X1, 1);
        }
        // Both unpaired connectors are reported by their page, sheet title and row id instead of
        // getting a link.
        Assert.Contains($"Page 1 (P-001-Layout1): OPC row {world.Rows["C2"]}: not connected; no PDF link.", result.Issues);
        Assert.Contains($"Page 2 (P-002-Layout1): OPC row {world.Rows["C4"]}: not connected; no PDF link.", result.Issues);
        // The session put back the user's settings.
        Assert.Equal((short)1, AcApp.GetSystemVariable("FILEDIA"));
        // FILEDIA and BACKGROUNDPLOT are back to 1 and 2 after the cancel; the next test sees
        // BACKGROUNDPLOT at 0 while a session waits.
        Assert.Equal((short)2, AcApp.GetSystemVariable("BACKGROUNDPLOT"));
    }

    [Fact]
    public void A_publish_command_that_ends_before_its_publish_does_leaves_the_session_waiting_to_link()
    {
        using var world = new PidProject();
        var origin = AcApp.DocumentManager.NewForHost();
        HostIO.Reset();
        var output = new StringBuilder();
        NativePublishSession.Start(origin, world.DataLinks, allProjectPids: true, linkOpc: true);
        // The command ends once the publish has begun, before its end event.
        Autodesk.AutoCAD.Publishing.AboutToBeginPublishingEventHandler endCommand = (_, _) => origin.RaiseCommandEnded("PUBLISH");
        AcApp.Publisher.AboutToBeginPublishing += endCommand;
        HostIO.Write = text => output.Append(text);
        // The finally unhooks the handler and sends host output back to the console so later tests
        // are not affected.
        try { new Host.CommandHost().Execute(HostIO.NextLine()!); }
        finally { AcApp.Publisher.AboutToBeginPublishing -= endCommand; HostIO.Write = text => Console.Write(text); }

        // Linking runs at the next idle (WPF message boxes, not run here): until then the session
        // keeps foreground plotting and has not given up on the PDF. It ends as on a cancel before
        // the checks, so a failed check leaves no session open for the next test.
        var backgroundPlot = AcApp.GetSystemVariable("BACKGROUNDPLOT");
        origin.RaiseCommandCancelled("PUBLISH");
        // The session did not give up on adding links while it was still waiting to link.
        Assert.DoesNotContain("OPC links were not added", output.ToString());
        Assert.Equal((short)0, backgroundPlot);
    }

    [Fact]
    public void A_sheet_that_publish_left_out_is_reported_and_the_links_go_to_a_linked_copy()
    {
        using var world = new PidProject();
        // A plain PUBLISH with no session writes the PDF: FILEDIA 0 lets the queued sheet-list
        // path answer its prompt, and FILEDIA is set back to 1 right after.
        using (var list = ProjectPublishSheetList.Create())
        {
            HostIO.Enqueue(list.Path);
            AcApp.SetSystemVariable("FILEDIA", 0);
            Autodesk.AutoCAD.Publishing.PublishCommand.Run(AcApp.DocumentManager.NewForHost());
            AcApp.SetSystemVariable("FILEDIA", 1);
        }
        // Three sheets are claimed but the PDF holds only the two plot-ready Layout1 pages, so the
        // second sheet, P-001-Layout2, has no page.
        var sheets = new[]
        {
            new PublishedSheet(world.Drawing1, "Layout1", "P-001-Layout1"),
            new PublishedSheet(world.Drawing1, "Layout2", "P-001-Layout2"),
            new PublishedSheet(world.Drawing2, "Layout1", "P-002-Layout1"),
        };

        var result = NativePublishOpcLinker.Link(world.PublishedPdf, sheets, world.DataLinks);

        // Sheets are counted from one, so the omitted middle entry is DSD sheet 2.
        Assert.Contains("DSD sheet 2 (P-001-Layout2) was omitted by Publish; check the AutoCAD Publish log.", result.Issues);
        // With a sheet missing, the links go to a copy with a _linked suffix and the published PDF
        // keeps no links, as the final check shows.
        Assert.True(result.Pdf.SavedAsLinkedCopy);
        Assert.Equal(Path.Combine(world.Project.Folder, "TestProject-PID_linked.pdf"), result.Pdf.OutputPath);
        Assert.Equal(new[] { new[] { 1 }, new[] { 0 } }, PidProject.LinkTargets(result.Pdf.OutputPath));
        Assert.All(PidProject.LinkTargets(world.PublishedPdf), links => Assert.Empty(links));
    }

    [Fact]
    public void Pages_are_matched_to_sheets_by_their_bookmarks()
    {
        // A GUID in the temp file name keeps the file apart from other runs; the finally deletes
        // it.
        var path = Path.Combine(Path.GetTempPath(), "gv-017-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var pdf = new PdfDocument();
            var first = pdf.AddPage(); var second = pdf.AddPage();
            // Bookmarks are in reverse order of the titles: page 0 is B and page 1 is A.
            pdf.Outlines.Add("B", first);
            pdf.Outlines.Add("A", second);
            pdf.Save(path);
            using (var read = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            {
                // Match gives, for each title in order, the index of the page bookmarked with it:
                // A is page 1, B is page 0; a title with no bookmark, C, throws
                // InvalidDataException.
                Assert.Equal(new[] { 1, 0 }, PublishedPdfSheetMatcher.Match(read, new[] { "A", "B" }));
                Assert.Throws<InvalidDataException>(() => PublishedPdfSheetMatcher.Match(read, new[] { "A", "C" }));
            }
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Preflight_lists_the_projects_pid_drawings_and_their_plot_ready_layouts()
    {
        using var world = new PidProject();

        var plan = ProjectDrawingCollector.Collect();

        // All three registered drawings are listed, in id order, including P-404.
        Assert.Equal(new[] { "P-001", "P-002", "P-404" }, plan.Drawings.Select(d => d.Drawing.DisplayName));
        Assert.Equal(2, plan.AvailableDrawingCount);
        // Only the two existing drawings count, each with one plot-ready layout; Layout2 of P-001
        // is not ready.
        Assert.Equal(2, plan.PrintableLayoutCount);
        Assert.StartsWith("No accessible local DWG", plan.Drawings[2].Error);
        Assert.Equal(new[] { "Layout1" }, plan.Drawings[0].Layouts.Where(l => l.IsReadyForPlot).Select(l => l.Name));
    }

    [Fact]
    public void The_export_commands_stop_at_the_licence_check()
    {
        using var world = new PidProject();
        AcApp.DocumentManager.NewForHost();
        var output = new StringBuilder();
        HostIO.Write = text => output.Append(text);
        try
        {
            Commands.ExportProjectPreflight();
            Commands.ExportWithPublish();
            Commands.PlotActiveLayout();
        }
        finally { HostIO.Write = text => Console.Write(text); }

        // Splitting on the licence message and subtracting one counts its occurrences: three, one
        // per command.
        Assert.Equal(3, output.ToString().Split(new[] { "GarmeVia license required" }, StringSplitOptions.None).Length - 1);
        // No drawing name printed and no input queued shows that none of the commands did work
        // past the check.
        Assert.DoesNotContain("P-001", output.ToString());
        Assert.False(HostIO.HasQueued);
    }

    [Fact]
    public void Plotting_the_active_layout_writes_a_pdf_of_its_paper_and_refuses_an_existing_file()
    {
        using var world = new PidProject();
        var document = AcApp.DocumentManager.OpenForHost(world.Drawing1);
        Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = "Layout1";
        var pdfPath = Path.Combine(world.Project.Folder, "P-001-Layout1.pdf");

        // The error text is passed as the assertion message, so a failed plot shows why.
        Assert.True(DrawingPlotService.TryPlotActiveLayoutToPdf(document, pdfPath, out var error), error);

        using (var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(1, pdf.PageCount);
            // One page 420 mm wide, about 1190.55 pt, so the plot used the layout's A3 paper.
            Assert.Equal(420 * 72 / 25.4, pdf.Pages[0].Width.Point, 3);
        }
        // The second plot to the same path is refused with the message below instead of
        // overwriting the file.
        Assert.False(DrawingPlotService.TryPlotActiveLayoutToPdf(document, pdfPath, out error));
        Assert.Equal("The PDF already exists. Choose a new filename.", error);
        // The current layout is global host state and is set back to Model so later tests do not
        // start on Layout1.
        Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout = "Model";
    }
}
