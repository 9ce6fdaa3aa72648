/*
 * Tests the interactive 3D export. SceneCollector.Collect turns entities of the open drawing into
 * an ExportScene, ValidateAndCenter checks the scene and moves it to the origin,
 * WebGlExporter.Write produces an HTML page, and WebGlSceneCodec.Decode reads back the JSON
 * embedded in that page. PipingModel builds the shared fixture: a Piping project and one saved
 * drawing with two boxes and one or more pipes, where only the first pipe is linked to a Pipe row.
 * Other tests cover clipping to the Clipper's box, leaving out hidden and flat entities, and
 * AtomicExportFile keeping the old file when a write is cancelled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DClipper.Core;
using Plant3DClipper.Models;
using Plant3DInteractiveExport.ThreeD;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.InteractiveExport;

/// <summary>
/// A Piping project with one model drawing, open in the host: two boxes (100 wide, at x 0 and
/// x 500) and a pipe (outer diameter 100, from x 0 to 1000 at y 300) linked to a Pipe row tagged P-101.
/// </summary>
public sealed class PipingModel : IDisposable
{
    /// <summary>
    /// Each pipe after the first is 200 further along y, so pipe i runs at y = 300 + 200 * i.
    /// </summary>
    public PipingModel(int pipes = 1)
    {
        Project = new TestProject("Piping");
        Project.AddClass("Piping", "Pipe", null, "Tag", "Size");
        int row = Project.AddRow("Piping", "Pipe", ("Tag", "P-101"), ("Size", "4\""));
        string path = Path.Combine(Project.Folder, "Piping", "Model.dwg");
        using (var empty = new Database(true, true)) empty.SaveAs(path, DwgVersion.Current);
        // The drawing row is inserted with explicit id, absolute path, relative path and file
        // name.
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (1, @p0, @p1, @p2)", path, "Piping/Model.dwg", "Model.dwg");
        Project.Open();
        Document = AcApp.DocumentManager.OpenForHost(path);
        using (var tr = Document.Database.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Document.Database), OpenMode.ForWrite);
            foreach (var x in new[] { 0.0, 500.0 })
            {
                var box = new Solid3d();
                box.CreateBox(100, 100, 100);
                // CreateBox centres the box on the origin, so the box at x 0 spans -50..50 and the
                // box at x 500 spans 450..550.
                box.TransformBy(Matrix3d.Displacement(new Vector3d(x, 0, 0)));
                Boxes.Add(ms.AppendEntity(box));
                tr.AddNewlyCreatedDBObject(box, true);
            }
            for (int i = 0; i < pipes; i++)
            {
                var pipe = new Pipe(new Point3d(0, 300 + i * 200, 0), new Point3d(1000, 300 + i * 200, 0)) { OuterDiameter = 100 };
                Pipes.Add(ms.AppendEntity(pipe));
                tr.AddNewlyCreatedDBObject(pipe, true);
            }
            tr.Commit();
        }
        // Only the first pipe gets a data link, so it is the one object that carries properties.
        PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager.Link(Pipes[0], row);
    }

    public TestProject Project { get; }
    public Document Document { get; }
    public List<ObjectId> Boxes { get; } = new();
    public List<ObjectId> Pipes { get; } = new();
    public ObjectId[] All => Boxes.Concat(Pipes).ToArray();

    /// <summary>Writes the scene as the export does and reads back the scene embedded in the page.</summary>
    public static (string Html, ExportScene Scene) WriteAndRead(ExportScene scene)
    {
        // Validation and centring run before Write, in the same order the export uses;
        // ValidateAndCenter throws on an empty scene (see the fourth test).
        scene.ValidateAndCenter();
        using var output = new MemoryStream();
        WebGlExporter.Write(scene, output);
        var html = Encoding.UTF8.GetString(output.ToArray());
        const string open = "<script type=\"application/json\" id=\"rk-scene\">";
        // The scene JSON lies between the script tag's opening text and the next closing script
        // tag.
        int start = html.IndexOf(open, StringComparison.Ordinal) + open.Length;
        return (html, WebGlSceneCodec.Decode(html.Substring(start, html.IndexOf("</script>", start, StringComparison.Ordinal) - start)));
    }

    public void Dispose()
    {
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}

public class ThreeDExportTests
{
    [Fact]
    public void Exporting_a_drawing_gives_an_offline_page_whose_scene_holds_the_meshes_and_properties()
    {
        using var model = new PipingModel();

        var scene = SceneCollector.Collect(model.Document, model.All, includeProperties: true);
        var (html, read) = PipingModel.WriteAndRead(scene);

        // The page must contain no "__RK_" text and must include RkSceneCodec.
        Assert.DoesNotContain("__RK_", html);
        Assert.Contains("RkSceneCodec", html);
        Assert.Equal(3, read.Objects.Count);
        var boxes = read.Objects.Where(o => o.Name.StartsWith("Solid3d", StringComparison.Ordinal)).ToList();
        Assert.Equal(2, boxes.Count);
        // A box has 8 corners, giving 24 coordinates. Its 12 triangles give 36 indices, and each
        // of their 36 corners has an x,y,z normal, giving 108 values.
        Assert.All(boxes, b => { Assert.Equal(24, b.Positions.Count); Assert.Equal(36, b.Triangles.Count); Assert.Equal(108, b.CornerNormals.Length); });
        var pipe = read.Objects.Single(o => o.Properties.Count > 0);
        Assert.Equal("P-101", pipe.Properties["Tag"]);
        Assert.StartsWith("P-101 — Pipe", pipe.Name);
        Assert.Equal(194 * 3, pipe.Positions.Count);
        // Centred: the model's middle moved to the origin and is kept as the scene's origin.
        Assert.Equal(new[] { 475.0, 150.0, 0.0 }, read.Origin);
        Assert.Equal(-525.0, read.Objects.SelectMany(o => o.Positions.Where((_, i) => i % 3 == 0)).Min(), 6);
    }

    [Fact]
    public void Large_scenes_are_embedded_in_the_compact_codec_and_decode_to_the_same_meshes()
    {
        // 27 pipes make the scene large enough for the compact encoding that this test expects.
        using var model = new PipingModel(pipes: 27);

        var scene = SceneCollector.Collect(model.Document, model.All, includeProperties: false);
        var (html, read) = PipingModel.WriteAndRead(scene);

        Assert.Contains("\"encoding\":\"rk3d-binary-gzip-base64\"", html);
        Assert.Equal(scene.Objects.Count, read.Objects.Count);
        for (int i = 0; i < scene.Objects.Count; i++)
        {
            Assert.Equal(scene.Objects[i].Handle, read.Objects[i].Handle);
            Assert.Equal(scene.Objects[i].Positions, read.Objects[i].Positions);
            Assert.Equal(scene.Objects[i].Triangles, read.Objects[i].Triangles);
            // Normals are compared after a cast to float, so values stored at single precision
            // still compare equal.
            Assert.Equal(scene.Objects[i].CornerNormals.Select(v => (float)v), read.Objects[i].CornerNormals.Select(v => (float)v));
        }
    }

    [Fact]
    public void The_clippers_box_limits_the_scene()
    {
        using var model = new PipingModel();
        // The box reaches y 100, so the pipe at y 300 (radius 50) lies outside it, and at x 520 it
        // cuts the second box.
        ClipperService.SetBox(new ClipBox { MinX = -100, MinY = -100, MinZ = -100, MaxX = 520, MaxY = 100, MaxZ = 100, ExactClipping = true });
        var box = ClipperService.CurrentBox;
        Assert.NotNull(box);
        // As the command builds it from the Clipper's box.
        var clip = new ExportClipVolume { Min = new[] { box!.MinX, box.MinY, box.MinZ }, Max = new[] { box.MaxX, box.MaxY, box.MaxZ }, Exact = box.ExactClipping };

        var exact = SceneCollector.Collect(model.Document, model.All, false, clip: clip);

        // The pipe at y 300 is outside; the box at x 0 is whole; the box at x 450..550 is cut at x 520.
        Assert.Equal(2, exact.Objects.Count);
        // With exact clipping no vertex lies beyond the box: x stays within -50..520, and some
        // object ends exactly at 520.
        Assert.All(exact.Objects.SelectMany(o => o.Positions.Where((_, i) => i % 3 == 0)), x => Assert.InRange(x, -50, 520));
        Assert.Contains(exact.Objects, o => o.Positions.Where((_, i) => i % 3 == 0).Max() == 520);

        // Without exact clipping, objects the box touches are kept whole, so the second box still
        // reaches x 550.
        clip.Exact = false;
        var whole = SceneCollector.Collect(model.Document, model.All, false, clip: clip);
        Assert.Equal(2, whole.Objects.Count);
        Assert.Equal(550, whole.Objects.SelectMany(o => o.Positions.Where((_, i) => i % 3 == 0)).Max());
        // ClipperService holds its box in static members; Shutdown ends it at the end of this
        // test.
        ClipperService.Shutdown();
    }

    [Fact]
    public void An_invalid_clip_box_stops_the_export_and_an_empty_scene_is_refused()
    {
        using var model = new PipingModel();
        // The minimum x (10) is greater than the maximum x (0), so Collect throws
        // InvalidDataException.
        var inverted = new ExportClipVolume { Min = new[] { 10.0, 0, 0 }, Max = new[] { 0.0, 10, 10 } };
        Assert.Throws<InvalidDataException>(() => SceneCollector.Collect(model.Document, model.All, false, clip: inverted));

        // The box lies far from all entities, so Collect returns an empty scene without error, and
        // only ValidateAndCenter refuses it.
        var away = new ExportClipVolume { Min = new[] { 5000.0, 5000, 5000 }, Max = new[] { 6000.0, 6000, 6000 }, Exact = true };
        var scene = SceneCollector.Collect(model.Document, model.All, false, clip: away);
        Assert.Empty(scene.Objects);
        Assert.Throws<InvalidDataException>(() => scene.ValidateAndCenter());
    }

    [Fact]
    public void Hidden_layers_and_flat_annotations_are_left_out_with_diagnostics()
    {
        using var model = new PipingModel();
        var db = model.Document.Database;
        ObjectId line, hidden;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
            // A layer created with IsOff set: the small solid placed on it is left out as
            // invisible.
            var off = new LayerTableRecord { Name = "Off", IsOff = true };
            layers.Add(off); tr.AddNewlyCreatedDBObject(off, true);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            var flat = new Line(Point3d.Origin, new Point3d(10, 0, 0));
            line = ms.AppendEntity(flat); tr.AddNewlyCreatedDBObject(flat, true);
            var solid = new Solid3d { Layer = "Off" };
            solid.CreateBox(5, 5, 5);
            hidden = ms.AppendEntity(solid); tr.AddNewlyCreatedDBObject(solid, true);
            tr.Commit();
        }

        // Only the first fixture box is passed with the line and the hidden solid, so a single
        // object remains and each of the other two adds one diagnostic.
        var scene = SceneCollector.Collect(model.Document, new[] { model.Boxes[0], line, hidden }, false);

        Assert.Single(scene.Objects);
        Assert.Contains("1 non-volumetric annotations, curves or points ignored.", scene.Issues);
        Assert.Contains("1 invisible entities or entities on off/frozen layers ignored.", scene.Issues);
    }

    [Fact]
    public void A_cancelled_write_leaves_the_destination_unchanged()
    {
        var folder = Path.Combine(Path.GetTempPath(), "gv-017-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var path = Path.Combine(folder, "model-3d.html");
            File.WriteAllText(path, "before");
            // The callback writes three bytes and then cancels. The exception passes through
            // Write, and the old content stays in place.
            Assert.Throws<OperationCanceledException>(() => AtomicExportFile.Write(path, stream =>
            {
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                throw new OperationCanceledException();
            }));
            Assert.Equal("before", File.ReadAllText(path));
            // Only the target file is left in the folder after the cancelled write.
            Assert.Single(Directory.GetFiles(folder));

            AtomicExportFile.Write(path, stream => stream.Write(Encoding.UTF8.GetBytes("after"), 0, 5));
            Assert.Equal("after", File.ReadAllText(path));
            Assert.Single(Directory.GetFiles(folder));
        }
        finally { Directory.Delete(folder, true); }
    }
}
