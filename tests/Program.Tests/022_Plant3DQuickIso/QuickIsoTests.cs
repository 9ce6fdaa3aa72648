using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DQuickIso;
using Plant3DQuickIso.ModelImages;
using Plant3DToolkit.ProjectFiles;
using Program.Tests.Support;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.QuickIso;

/// <summary>
/// A Piping project with two lines (L-100: two pipes, L-200: one pipe) drawn in one model drawing:
/// each entity is linked to its row; a second project drawing also holds a pipe of L-100.
/// </summary>
public sealed class PipingDrawing : IDisposable
{
    public PipingDrawing()
    {
        Project = new TestProject("Piping", "Misc");
        Project.AddClass("Piping", "P3dLineGroup", null, "Tag");
        Project.AddClass("Piping", "Pipe", null, "Size");
        Project.Sql("Piping", "CREATE TABLE P3dLineGroupPartRelationship (PnPID INTEGER PRIMARY KEY, LineGroup INTEGER, Part INTEGER);" +
                              "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT)");
        Project.Sql("Piping", "INSERT INTO PnPRelationshipTypes VALUES ('P3dLineGroupPartRelationship', 'LineGroup', 'Part')");
        L100 = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-100"));
        L200 = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-200"));
        var pipes = new[] { (L100, 0.0), (L100, 10.0), (L200, 20.0) };
        var rows = pipes.Select(p => Project.AddRow("Piping", "Pipe", ("Size", "4\""))).ToArray();
        for (int i = 0; i < rows.Length; i++)
            Project.Sql("Piping", "INSERT INTO P3dLineGroupPartRelationship (LineGroup, Part) VALUES (@p0, @p1)", pipes[i].Item1, rows[i]);

        string path = Path.Combine(Project.Folder, "Piping", "Area1.dwg");
        using (var db = new Database(true, true))
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                foreach (var (_, x) in pipes) Add(tr, model, Box(x));
                Add(tr, model, new Line(new Point3d(0, 20, 0), new Point3d(30, 20, 0)));       // plain geometry, not linked
                tr.Commit();
            }
            db.SaveAs(path, DwgVersion.Current);
        }
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (1, @p0, 'Piping\\Area1.dwg', 'Area1.dwg')", path);
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (2, '', 'Piping\\Area2.dwg', 'Area2.dwg')");
        Project.Sql("Piping", "INSERT INTO PnPDataLinks VALUES (@p0, 2, 99, 0)", rows[0]);
        Project.Open();
        Document = Application.DocumentManager.OpenForHost(path);
        var dataLinks = DataLinks;
        Entities = ModelSpace(Document.Database);
        for (int i = 0; i < rows.Length; i++) dataLinks.Link(Entities[i], rows[i]);
    }

    public TestProject Project { get; }
    public Document Document { get; }
    public int L100 { get; }
    public int L200 { get; }
    /// <summary>Pipes (L-100, L-100, L-200), then the unlinked line.</summary>
    public ObjectId[] Entities { get; }
    public DataLinksManager DataLinks => PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;

    private static Solid3d Box(double x)
    {
        var solid = new Solid3d { Color = Autodesk.AutoCAD.Colors.Color.FromRgb(200, 30, 30) };
        solid.CreateBox(8, 4, 4);
        solid.TransformBy(Matrix3d.Displacement(new Vector3d(x + 4, 0, 0)));
        return solid;
    }

    private static void Add(Transaction tr, BlockTableRecord model, Entity entity)
    {
        model.AppendEntity(entity);
        tr.AddNewlyCreatedDBObject(entity, true);
    }

    public static ObjectId[] ModelSpace(Database db) =>
        ((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(db).GetObject(OpenMode.ForRead)).Cast<ObjectId>().ToArray();

    public void Dispose()
    {
        Application.DocumentManager.CloseAllForHost();
        HostIO.Reset();
        HostIO.Write = text => Console.Write(text);
        Project.Dispose();
    }
}

public class QuickIsoTests
{
    private static StringBuilder Capture()
    {
        var output = new StringBuilder();
        HostIO.Write = text => output.Append(text);
        return output;
    }

    [Fact]
    public void Quick_iso_resolves_the_selected_lines_and_sends_the_host_command()
    {
        using var drawing = new PipingDrawing();
        var output = Capture();
        var picks = drawing.Entities.Select(id => id.Handle.ToString());
        HostIO.Reset(new[] { string.Join(" ", picks) });
        Commands.QuickIsoFromPipelineGroup();

        Assert.Equal("_.PLANTQUICKISO _Line ", Document.SentStrings.Last());
        Assert.Contains("opening Line number mode with 2 pipeline group(s): L-100, L-200", output.ToString());

        // The host's dialog is then looked for by reflection on a Windows Forms timer; its check for
        // a visible dialog names WPF's Window, which does not load here, so the wait is stopped unpumped.
        typeof(Commands).Assembly.GetType("Plant3DQuickIso.NativeLineNumberDialogPreselector")!
            .GetMethod("StopTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
    }

    [Fact]
    public void Pipeline_groups_resolve_from_linked_objects_only()
    {
        using var drawing = new PipingDrawing();
        var db = drawing.Document.Database;
        var line = PipelineGroupSelection.Resolve(db, drawing.Entities[1]);
        Assert.True(line.Success, line.Message);
        Assert.Equal(drawing.L100, line.LineGroupId);
        Assert.Equal("L-100", line.DisplayName);
        Assert.Equal(drawing.Entities.Take(2), line.ObjectIds);

        Assert.Contains("not linked", PipelineGroupSelection.Resolve(db, drawing.Entities[3]).Message);
        var output = Capture();
        HostIO.Reset(new[] { drawing.Entities[3].Handle.ToString() });
        Commands.QuickIsoFromPipelineGroup();
        Assert.Contains("Quick Iso: the selected object is not linked", output.ToString());

        Assert.False(Commands.TryOpenFromLineNumbers(new[] { " ", "" }, out var message));
        Assert.Equal("no valid line numbers were supplied.", message);
        Assert.True(Commands.TryOpenProductionIsoFromLineNumbers(new[] { "l-100 ", "L-100", "A-1" }, out message));
        Assert.Equal("Production Iso: opening with 2 pipeline group(s): A-1, l-100", message);
        Assert.Equal("_.PLANTPRODUCTIONISO ", Document.SentStrings.Last());
    }

    [Fact]
    public void The_model_image_line_counts_its_components_here_and_its_other_drawings()
    {
        using var drawing = new PipingDrawing();
        var line = PipelineGroupSelection.ResolveModelImageLine(drawing.Document.Database, drawing.DataLinks,
            new[] { drawing.Entities[3], drawing.Entities[0] });
        Assert.Equal("L-100", line.Number);
        Assert.Equal(2, line.Objects.Count);
        Assert.Equal(1, line.OtherDrawingCount);
        Assert.Null(PipelineGroupSelection.ResolveModelImageLine(drawing.Document.Database, drawing.DataLinks, new[] { drawing.Entities[3] }));
    }

    [Fact]
    public void A_model_image_is_rendered_over_black_and_white_recovered_with_transparency_and_registered()
    {
        using var drawing = new PipingDrawing();
        var doc = drawing.Document;
        using (var view = doc.Editor.GetCurrentView())
        {
            view.CenterPoint = new Point2d(15, 0);
            view.Width = 40;
            view.Height = 20;
            doc.Editor.SetCurrentView(view);
        }
        var screen = Application.GetSystemVariable("SCREENSIZE");
        Application.SetSystemVariable("SCREENSIZE", new Point2d(200, 100));
        try
        {
            var (width, height, black, white) = ModelImageCapture.RenderMattes(doc, false);
            Assert.Equal((200, 100), (width, height));
            var pixels = ModelImagePixels.RecoverAlphaPixels(width, height, black, white);
            // Background: fully transparent; a pipe (x 0..8 of a 40-unit field at 5 px a unit): opaque and red.
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(pixels, width, 2, 50));
            Assert.Equal(new byte[] { 30, 30, 200, 255 }, Pixel(pixels, width, 45, 50));
            // The L-200 pipe (x 20..28) is drawn without isolation and hidden with it.
            Assert.Equal(255, Pixel(pixels, width, 145, 50)[3]);
            var line = PipelineGroupSelection.ResolveModelImageLine(doc.Database, drawing.DataLinks, new[] { drawing.Entities[0] });
            using (new ModelImageLineIsolation(doc, line.Objects))
            {
                var isolated = ModelImageCapture.RenderMattes(doc, false);
                var only = ModelImagePixels.RecoverAlphaPixels(200, 100, isolated.Black, isolated.White);
                Assert.Equal(0, Pixel(only, width, 145, 50)[3]);
                Assert.Equal(255, Pixel(only, width, 45, 50)[3]);
            }

            // An empty view cannot be told from its background.
            Assert.Throws<InvalidOperationException>(() => ModelImagePixels.RecoverAlphaPixels(2, 1, new byte[8], new byte[8]));

            var project = PlantApplication.CurrentProject!;
            var directory = ModelImageFiles.GetOutputDirectory(RelatedProjectFiles.GetRoot(project));
            var name = ModelImageFiles.SuggestCaptureName(directory, doc.Name, line.Number, true);
            Assert.Equal("Area1-L-100.png", name);
            Assert.True(ModelImageFiles.TryPublish(directory, name, stream => WritePng(stream, pixels, width, height), out var path));
            Assert.False(ModelImageFiles.TryPublish(directory, name, stream => WritePng(stream, pixels, width, height), out _));
            Assert.Equal("Area1-L-100 (2).png", ModelImageFiles.SuggestCaptureName(directory, doc.Name, line.Number, true));
            using (var saved = new Bitmap(path))
                Assert.Equal(0, saved.GetPixel(2, 50).A);
            Assert.True(RelatedProjectFiles.TryRegister(project, path, out var error), error);
            var misc = (Autodesk.ProcessPower.ProjectManager.MiscProject)project.ProjectParts["Misc"]!;
            Assert.NotNull(misc.FindProjectFileByPath(path));
        }
        finally { Application.SetSystemVariable("SCREENSIZE", screen); }
    }

    private static byte[] Pixel(byte[] pixels, int width, int x, int y) => pixels.Skip((y * width + x) * 4).Take(4).ToArray();

    private static void WritePng(Stream stream, byte[] pixels, int width, int height)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++) Marshal.Copy(pixels, y * width * 4, IntPtr.Add(data.Scan0, y * data.Stride), width * 4);
        bitmap.UnlockBits(data);
        bitmap.Save(stream, ImageFormat.Png);
    }
}
