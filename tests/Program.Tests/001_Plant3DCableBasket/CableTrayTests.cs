using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PnP3dObjects;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Plant3DCableBasket.Bom;
using Plant3DCableBasket.Commands;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Resolution;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Supports;
using Program.Tests.QuickEdit;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CableTray;

/// <summary>
/// A millimetre drawing and a product library folder holding one open sheet-tray series
/// (100 and 200 wide, 60 high, bends, tees, crosses and a 200 → 100 reducer), written through the
/// library's own GenerateSize and SaveSeries.
/// </summary>
internal sealed class CableTrayWorld : IDisposable
{
    /// <summary>
    /// The series name is also the folder under Root that holds the series;
    /// LibraryAddsASizeAndSavesIt saves back under it.
    /// </summary>
    public const string Series = "Test Sheet Tray";

    public CableTrayWorld()
    {
        // A fresh folder per world keeps tests from sharing library files; Dispose deletes it.
        Root = Path.Combine(Path.GetTempPath(), "gv-tray-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, Series));
        var template = new TrayProductSnapshot("garmevia-cabletray", Series, "template", "1", "SheetTray", "Straight", "", "Maker", "Steel",
            new Dictionary<string, double> { ["W"] = 200, ["H"] = 60, ["T"] = 2, ["MODE"] = 1 }, "template");
        var products = TrayFolderLibrary.GenerateSize(template, 100, 60, 2, "100x60", "Tray 100 x 60", "T-100")
            .Concat(TrayFolderLibrary.GenerateSize(template, 200, 60, 2, "200x60", "Tray 200 x 60", "T-200")).ToList();
        // A reducer has two widths, W1 in and W2 out (200 → 100), so the single width W is dropped
        // from the copied parameters.
        var p = template.Parameters.ToDictionary(x => x.Key, x => x.Value); p.Remove("W");
        p["W1"] = 200; p["W2"] = 100; p["L"] = 400; p["ALIGN"] = 0; p["C"] = 20;
        products.Add(template with { SizeId = "200x60-to-100x60", Role = "Reducer", Parameters = p, Description = "Reducer 200 to 100", ArticleNumber = "R-200-100" });
        TrayFolderLibrary.SaveSeries(Root, Series, products);
        // Choices are read back from disk, so tests see what the library parses rather than the
        // products built above.
        Choices = TrayFolderLibrary.Read(Root);
        Doc = AcApp.DocumentManager.NewForHost();
        // Every coordinate and length in these tests is in millimetres.
        Doc.Database.Insunits = UnitsValue.Millimeters;
        // Output collects the messages that tests look for, such as "too short" and "must be
        // positive".
        HostIO.Reset();
        Output = new System.Text.StringBuilder();
        HostIO.Write = text => Output.Append(text);
    }

    public string Root { get; }
    public IReadOnlyList<DirectTraySpecChoice> Choices { get; }
    public Document Doc { get; }
    public System.Text.StringBuilder Output { get; }

    /// <summary>
    /// Single throws unless exactly one choice has the width; this world holds one each for 100 and
    /// 200.
    /// </summary>
    public DirectTraySpecChoice Choice(double width) => Choices.Single(c => c.Profile.WidthMm == width);

    /// <summary>An empty route of a size, opening up, as Route seeds the routing loop.</summary>
    public DirectTrayRoute Template(double width) => Template(Choice(width));

    public DirectTrayRoute Template(DirectTraySpecChoice choice)
    {
        // The bend radius is the spec's first bend, or 300 when the spec lists none.
        return new DirectTrayRoute(Array.Empty<TrayDisplayVector>(), choice.Profile, choice.Spec.Bends.FirstOrDefault()?.Radius ?? 300,
            new TrayDisplayVector(0, 0, 1), "", "", "", choice.Spec, null, TrayInsertionPoint.Middle, TrayCornerJoint.Overlap, TrayGraphicsMode.Detailed);
    }

    /// <summary>Routes through typed answers, as the routing loop reads them.</summary>
    public DirectTrayRoute Route(double width, params string[] answers) => Route(Choice(width), answers);

    public DirectTrayRoute Route(DirectTraySpecChoice choice, params string[] answers)
    {
        HostIO.Reset(answers);
        // The null-forgiving mark checks nothing: a cancelled loop still gives null, which
        // RoutingUndoDropsThePointAndInvalidCornerIsRefused asserts.
        return DirectTrayCommands.PickRoutingRoute(Doc, Array.Empty<Point3d>(), Template(choice), 0, null, null, null, null)!;
    }

    public ObjectId Store(DirectTrayRoute route)
    {
        using var tx = Doc.Database.TransactionManager.StartTransaction();
        var id = DirectTrayStore.Create(tx, Doc.Database, route, Point3d.Origin);
        tx.Commit();
        return id;
    }

    public DirectTrayRoute Read(ObjectId id)
    {
        using var tx = Doc.Database.TransactionManager.StartOpenCloseTransaction();
        Assert.True(DirectTrayStore.TryRead((BlockReference)tx.GetObject(id, OpenMode.ForRead), tx, out var route));
        return route;
    }

    public void Dispose()
    {
        HostIO.Reset();
        // A folder still held open is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public sealed class CableTrayTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own world and library
    /// folder.
    /// </summary>
    private readonly CableTrayWorld world = new();
    public void Dispose() => world.Dispose();

    [Fact]
    public void RouteThroughTypedPointsMakesBlockWithItsRouteJson()
    {
        // The empty answer ends the loop after three vertices.
        var route = world.Route(200, "0,0,0", "2000,0,0", "2000,1500,0", "");

        Assert.Equal(new[] { new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(2000, 0, 0), new TrayDisplayVector(2000, 1500, 0) }, route.Vertices);
        var plan = DirectTrayMath.Plan(route);
        // The 90° corner takes the series bend: R 200 to the inner edge (300 on the centreline of
        // the 200 wide tray) plus a 20 mm collar, so each leg loses 320 mm.
        Assert.Equal(new[] { 1680.0, 1180.0 }, plan.Straights.Select(s => Math.Round(s.Length, 6)));
        Assert.Single(plan.Bends);
        Assert.Equal("Horizontal bend 90° 200 × 60 mm", plan.BendParts.Single().Description);

        var id = world.Store(route);
        using (var tx = world.Doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var block = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
            var definition = (BlockTableRecord)tx.GetObject(block.BlockTableRecord, OpenMode.ForRead);
            var dictionary = (DBDictionary)tx.GetObject(definition.ExtensionDictionary, OpenMode.ForRead);
            // The route lives in the block definition's extension dictionary under
            // DirectTrayStore.Key.
            Assert.True(dictionary.Contains(DirectTrayStore.Key));
        }
        var stored = world.Read(id);
        Assert.Equal(route.Vertices, stored.Vertices);
        Assert.Equal(route.Profile, stored.Profile);
        Assert.True(route.Spec!.Straight.Matches(stored.Spec!.Straight));
    }

    [Fact]
    public void RoutingUndoDropsThePointAndInvalidCornerIsRefused()
    {
        // A corner 100 mm on is too short a leg for the bend: it is reported and the loop asks again.
        var route = world.Route(200, "0,0,0", "1000,0,0", "1000,100,0", "3000,0,0", "Undo", "2000,0,0", "");
        Assert.Contains("too short", world.Output.ToString());
        Assert.Equal(new[] { new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1000, 0, 0), new TrayDisplayVector(2000, 0, 0) }, route.Vertices);
        // Cancelling at the first prompt gives no route.
        Assert.Null(world.Route(200, "0,0,0", "*cancel*"));
    }

    [Fact]
    public void LengthEditRebuildsTheStoredRoute()
    {
        var id = world.Store(world.Route(200, "0,0,0", "2000,0,0", "2000,1500,0", ""));
        var placed = world.Read(id);
        // "+500" lengthens the picked straight by 500 mm.
        HostIO.Reset(new[] { "Length", "+500" });
        var resized = DirectTrayCommands.ResizeStraight(world.Doc, placed, new Point3d(1000, 0, 0))!;
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            DirectTrayStore.Replace(tx, world.Doc.Database, (BlockReference)tx.GetObject(id, OpenMode.ForRead), resized);
            tx.Commit();
        }
        var plan = DirectTrayMath.Plan(world.Read(id));
        // 1680 + 500 = 2180.
        Assert.Equal(2180, plan.Straights[0].Length, 6);
        // Everything after the straight moves along it: the second leg keeps its length.
        Assert.Equal(1180, plan.Straights[1].Length, 6);
        // The last vertex moves by the same 500 mm: 2000 + 500 = 2500.
        Assert.Equal(new TrayDisplayVector(2500, 1500, 0), world.Read(id).Vertices[^1]);

        // A bad typed length is reported; the next drag starts without it, so Esc ends the edit.
        HostIO.Reset(new[] { "-99999", "*cancel*" });
        // The edit runs off the test thread with a 20 s limit, so an edit that never ends fails
        // the test instead of hanging it.
        var edit = System.Threading.Tasks.Task.Run(() => DirectTrayCommands.ResizeStraight(world.Doc, placed, new Point3d(1000, 0, 0)));
        Assert.True(edit.Wait(TimeSpan.FromSeconds(20)), "The length edit did not end at Esc.");
        Assert.Null(edit.Result);
        Assert.Contains("must be positive", world.Output.ToString());
    }

    [Fact]
    public void TeeAndReducerInsertedInANetworkKeepItValid()
    {
        var straight = world.Route(200, "0,0,0", "4000,0,0", "");
        var definitions = TrayLibraryCatalog.Junctions(world.Choice(200), world.Choices);
        var tee = definitions.First(d => d.Kind == TrayJunctionKind.Tee && d.BranchProfile!.WidthMm == 200);
        var reducer = definitions.Single(d => d.Kind == TrayJunctionKind.Reducer);

        // With the tee at x = 1000, the straight splits into two runs that end MainHalfLength
        // either side of it.
        var withTee = TrayNetworkMath.InsertTee(straight, 0, 0, 1000, tee, 1);
        var network = withTee.Network!;
        Assert.Equal(2, network.Runs.Count);
        Assert.Equal(1000 - tee.MainHalfLength, network.Runs[0].Vertices[^1].X, 6);
        Assert.Equal(1000 + tee.MainHalfLength, network.Runs[1].Vertices[0].X, 6);
        // The tee's side port is the one open end it adds.
        Assert.Contains(TrayOpenEndMath.OpenEnds(withTee), e => e.JunctionIndex == 0 && e.Name == "S3");

        // The reducer splits run 1 again; the 100 wide part downstream keeps the original end at
        // 4000.
        var withReducer = TrayNetworkMath.InsertReducer(withTee, 1, 0, 1000, reducer);
        TrayNetworkMath.Validate(withReducer);
        var downstream = withReducer.Network!.Runs[2];
        Assert.Equal(100, downstream.Profile.WidthMm);
        Assert.Equal(new TrayDisplayVector(4000, 0, 0), downstream.Vertices[^1]);
        // Open ends are the start at 0, the tee's S3 and the end at 4000.
        Assert.Equal(3, TrayOpenEndMath.OpenEnds(withReducer).Count);

        // No room for the tee's takeout near the end of the straight.
        Assert.Throws<ArgumentException>(() => TrayNetworkMath.InsertTee(straight, 0, 0, 3990, tee, 1));
        // A 100 wide run cannot meet the 200 inlet of the tee.
        var broken = withTee with { Network = network with { Runs = new[] { network.Runs[0] with { Profile = world.Choice(100).Profile, Spec = world.Choice(100).Spec }, network.Runs[1] } } };
        Assert.Throws<InvalidDataException>(() => TrayNetworkMath.Validate(broken));
    }

    [Fact]
    public void SideBranchIsInsertedMovedAndDeleted()
    {
        var main = world.Route(200, "0,0,0", "4000,0,0", "");
        // The branch starts at y = 100, the edge of the 200 wide main straight.
        var branch = world.Template(100) with { Vertices = new[] { new TrayDisplayVector(1500, 100, 0), new TrayDisplayVector(1500, 1100, 0) } };
        var root = TrayNetworkMath.InsertSideBranch(main, 0, 0, 1500, 1, branch);
        var relation = root.Network!.Branches!.Single();
        Assert.Equal(1, relation.BranchRun);
        Assert.Equal(100, TrayNetworkMath.BranchMouthWidth(root.Network, relation));
        Assert.Equal(new TrayDisplayVector(1500, 100, 0), TrayNetworkMath.BranchPort(root.Network, relation).Position);

        // Side -1 mirrors the branch to the other edge: y -100 to -1100 at x = 2500.
        var moved = TrayNetworkMath.MoveSideBranch(root, 0, 2500, -1);
        Assert.Equal(new[] { new TrayDisplayVector(2500, -100, 0), new TrayDisplayVector(2500, -1100, 0) }, moved.Network!.Runs[1].Vertices);
        var slid = TrayNetworkMath.SlideSideConnection(moved, 0, 300);
        // 2500 + 300 = 2800.
        Assert.Equal(2800, slid.Network!.Branches!.Single().Distance, 9);

        // The opening must stay inside the main straight.
        Assert.Throws<InvalidDataException>(() => TrayNetworkMath.MoveSideBranch(root, 0, 3990, 1));
        var deleted = TrayNetworkMath.DeleteSideBranch(slid, 0);
        Assert.Single(deleted.Network!.Runs);
        Assert.Empty(deleted.Network.Branches!);
    }

    [Fact]
    public void SupportIsPlacedOnATrayStraightAndStored()
    {
        var route = world.Route(200, "0,0,0", "4000,0,0", "");
        var product = SupportLibrary.BuiltIns().SelectMany(f => f.Catalog.Products).Single(p => p.ModelKind == "SuspendedBar");
        var frame = DirectTrayMath.Plan(route).Straights[0];
        var placement = SupportGeometry.SnapToTray(
            new SupportPlacement(product, new TrayDisplayVector(0, 0, 0), new TrayDisplayVector(1, 0, 0), new TrayDisplayVector(0, 0, 1)),
            frame, route.Profile.WidthMm, route.Profile.HeightMm, new TrayDisplayVector(1200, 40, 0));
        // Under the tray at the picked station, across it.
        Assert.Equal(new TrayDisplayVector(1200, 0, -30), placement.Anchor);
        Assert.Equal(new TrayDisplayVector(0, 1, 0), placement.Axis);
        ObjectId id;
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            id = SupportStore.Create(tx, world.Doc.Database, placement);
            tx.Commit();
        }
        using (var tx = world.Doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            Assert.True(SupportStore.TryRead((BlockReference)tx.GetObject(id, OpenMode.ForRead), tx, out var stored));
            Assert.Equal("BAR-300", stored.Product.ArticleNumber);
            Assert.Equal(placement.Anchor, stored.Anchor);
        }
        // A 300 bar's rods leave room for trays up to 270 wide only.
        var wide = new TrayDisplayFrame(frame.Start, frame.X, frame.Y, frame.Z, frame.Length);
        Assert.Throws<InvalidDataException>(() => SupportGeometry.SnapToTray(placement, wide, 300, 60, new TrayDisplayVector(100, 0, 0)));
    }

    [Fact]
    public void BillOfMaterialListsRoutedTrayAndExportsToExcel()
    {
        // Straights of 1680 and 1180 mm, and a single 3000 mm straight with no bend: three
        // straights in all.
        world.Store(world.Route(200, "0,0,0", "2000,0,0", "2000,1500,0", ""));
        world.Store(world.Route(200, "0,5000,0", "3000,5000,0", ""));
        var product = SupportLibrary.BuiltIns().SelectMany(f => f.Catalog.Products).Single(p => p.ModelKind == "SuspendedBar");
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var x in new[] { 500.0, 1500.0 })
                SupportStore.Create(tx, world.Doc.Database, new SupportPlacement(product, new TrayDisplayVector(x, 5000, -30), new TrayDisplayVector(0, 1, 0), new TrayDisplayVector(0, 0, 1), SupportDatum.BearingSurface));
            tx.Commit();
        }
        var result = TrayBomReader.Read(world.Doc.Database);
        var straight = result.Rows.Single(r => r.Component == "Straight");
        Assert.Equal(3, straight.Count);
        Assert.Equal((1680 + 1180 + 3000) / 1000.0, straight.LengthM, 6);
        Assert.Equal("T-200", straight.Article);
        Assert.Equal(1, result.Rows.Single(r => r.Component == "Horizontal bend").Count);
        var support = result.Rows.Single(r => r.Component == "Support");
        Assert.Equal(2, support.Count);
        Assert.Equal("pcs", support.Unit);

        var path = Path.Combine(world.Root, "bom.xlsx");
        TrayBomExcelExport.Export(path, result.Rows);
        using var workbook = SpreadsheetDocument.Open(path, false);
        var part = workbook.WorkbookPart!;
        var sheet = part.Workbook.Sheets!.Elements<Sheet>().Single();
        Assert.Equal("Bill of material", sheet.Name!.Value);
        var rows = ((WorksheetPart)part.GetPartById(sheet.Id!)).Worksheet.Descendants<Row>().ToArray();
        // One more row than the BOM rows for the header.
        Assert.Equal(result.Rows.Count + 1, rows.Length);
        // Reads a cell whether it holds a shared string, an inline string or a plain value.
        string Text(Cell c) => c.DataType?.Value == CellValues.SharedString
            ? part.SharedStringTablePart!.SharedStringTable.ElementAt(int.Parse(c.CellValue!.Text)).InnerText
            : c.InlineString?.InnerText ?? c.CellValue?.Text ?? "";
        Assert.Equal(TrayBomBuilder.DefaultColumns.Select(c => c.Header), rows[0].Elements<Cell>().Select(Text));
        Assert.Contains(rows.Skip(1), r => r.Elements<Cell>().Select(Text).Contains("T-200"));
    }

    [Fact]
    public void SuppliedLadderSeriesIsInstalledAndRoutes()
    {
        // The supplied ladder series is installed next to the test series, so exactly one choice
        // is a ladder.
        TrayFolderLibrary.InstallSuppliedModels(world.Root);
        var ladder = TrayFolderLibrary.Read(world.Root).Single(c => c.Profile.Ladder is not null);
        Assert.True(File.Exists(Path.Combine(world.Root, "Scankab Cable Ladder", "RK_SCANKAB_LADDER_CROSS.py")));
        // The ladder series offers a tee and a cross only: no reducer.
        Assert.Equal(new[] { TrayJunctionKind.Tee, TrayJunctionKind.Cross }, TrayLibraryCatalog.Junctions(ladder).Select(j => j.Kind).ToArray());

        var route = world.Route(ladder, "0,0,0", "2000,0,0", "2000,1500,0", "");
        var plan = DirectTrayMath.Plan(route);
        // The ladder elbow: R 100 to the inner rail, 200 on the centreline, no collar.
        Assert.Equal(new[] { 1800.0, 1300.0 }, plan.Straights.Select(s => Math.Round(s.Length, 6)));
        Assert.Equal("RK_SCANKAB_LADDER_ELBOW", plan.BendParts.Single()!.Script);
        Assert.Equal(route.Vertices, world.Read(world.Store(route)).Vertices);
    }

    [Fact]
    public void LadderRouteSavedWithoutItsSectionStillReads()
    {
        // A payload with no ladder section takes it from its ladder product; the route is one mesh.
        TrayFolderLibrary.InstallSuppliedModels(world.Root);
        var ladder = TrayFolderLibrary.Read(world.Root).Single(c => c.Profile.Ladder is not null);
        var id = world.Store(world.Route(ladder, "0,0,0", "2000,0,0", ""));
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            var definition = (BlockTableRecord)tx.GetObject(((BlockReference)tx.GetObject(id, OpenMode.ForRead)).BlockTableRecord, OpenMode.ForRead);
            var xrecord = (Xrecord)tx.GetObject(((DBDictionary)tx.GetObject(definition.ExtensionDictionary, OpenMode.ForRead)).GetAt(DirectTrayStore.Key), OpenMode.ForWrite);
            // The stored JSON may be split over several strings, so they are joined before
            // parsing.
            var payload = System.Text.Json.JsonSerializer.Deserialize<DirectTrayPayload>(string.Concat(xrecord.Data.AsArray().Select(v => (string)v.Value)))!;
            // It is written back as one group code 1 text value with Ladder removed.
            xrecord.Data = new ResultBuffer(new TypedValue(1, System.Text.Json.JsonSerializer.Serialize(payload with { Ladder = null })));
            tx.Commit();
        }
        Assert.NotNull(world.Read(id).Profile.Ladder);
    }

    [Fact]
    public void SavedDisplayRunsFromAHandMadeConfigurationAndProjectSpec()
    {
        // The project spec Tray (Spec Sheets/Tray.pspc and .pspx, registered in the Piping part):
        // part 1 a Pipe (the carrier), part 2 a Coupling (the tray straight, W/H/T/MODE), both
        // 200 mm with plain ports S1 and S2.
        using var project = new TestProject();
        // The two GUIDs are the parts' SizeRecordId values and are bound again by partGuid in the
        // configuration.
        string sheets = Directory.CreateDirectory(Path.Combine(project.Folder, "Spec Sheets")).FullName, carrier = Guid.NewGuid().ToString(), straight = Guid.NewGuid().ToString();
        project.Sql("Piping", "ALTER TABLE PnPDrawings ADD COLUMN PnPType TEXT; INSERT INTO PnPDrawings (Path, PnPRelativePath, PnPType) VALUES ('', 'Spec Sheets/Tray.pspx', 'SPEC')");
        File.WriteAllText(Path.Combine(sheets, "Tray.pspx"), "");
        // Pooling=False closes the file when the connection is disposed; a pooled connection would
        // keep it open.
        using (var spec = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(sheets, "Tray.pspc") + ";Pooling=False"))
        {
            spec.Open();
            using var command = spec.CreateCommand();
            command.CommandText = "CREATE TABLE PnPBase (PnPID INTEGER PRIMARY KEY, PnPClassName TEXT);" +
                "CREATE TABLE EngineeringItems (PnPID INTEGER PRIMARY KEY, SizeRecordId TEXT, NominalDiameter REAL, NominalUnit TEXT, ContentGeometryParamDefinition TEXT, LengthUnit TEXT);" +
                "CREATE TABLE Port (PnPID INTEGER PRIMARY KEY, PortName TEXT, EndType TEXT, NominalDiameter REAL, NominalUnit TEXT, MatchingPipeOd REAL);" +
                "CREATE TABLE PartPort (Part INTEGER, Port INTEGER);" +
                "INSERT INTO PnPBase VALUES (1, 'Pipe'), (2, 'Coupling');" +
                $"INSERT INTO EngineeringItems VALUES (1, '{carrier}', 200, 'mm', 'L=1000', 'mm'), (2, '{straight}', 200, 'mm', 'W=200,H=60,T=2,MODE=1', 'mm');" +
                "INSERT INTO Port VALUES (1, 'S1', 'PL', 200, 'mm', 219.1), (2, 'S2', 'PL', 200, 'mm', 219.1), (3, 'S1', 'PL', 200, 'mm', 219.1), (4, 'S2', 'PL', 200, 'mm', 219.1);" +
                "INSERT INTO PartPort VALUES (1, 1), (1, 2), (2, 3), (2, 4)";
            command.ExecuteNonQuery();
        }
        // CableTrayConfiguration.json in the project folder binds the spec's parts to a tray profile.
        File.WriteAllText(Path.Combine(project.Folder, "CableTrayConfiguration.json"), $$"""
            { "schemaVersion": 1, "specName": "Tray", "specFingerprint": "{{ConfigurationResolver.FingerprintFiles(Path.Combine(sheets, "Tray.pspc"), Path.Combine(sheets, "Tray.pspx"))}}",
              "profiles": [ { "id": "ST200", "label": "Sheet tray 200", "adapter": "tray-v1", "bindings": [
                { "role": "Carrier", "nativeClass": "Pipe", "partId": 1, "partGuid": "{{carrier}}" },
                { "role": "Straight", "nativeClass": "Coupling", "partId": 2, "partGuid": "{{straight}}", "aliases": { "width": "W", "height": "H", "thickness": "T", "mode": "MODE" } } ] } ] }
            """);
        project.Open();
        var pipe = new Pipe(Point3d.Origin, new Point3d(2000, 0, 0));
        using (var sizes = SpecManager.GetSpecManager().SelectParts("Tray", "Pipe"))
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            // The first Pipe size of spec Tray gives the pipe its part size properties.
            sizes.Next();
            pipe.PartSizeProperties = sizes.Current;
            ((BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(world.Doc.Database), OpenMode.ForWrite)).AppendEntity(pipe);
            tx.AddNewlyCreatedDBObject(pipe, true);
            tx.Commit();
        }
        BlockReference[] Blocks()
        {
            using var tx = world.Doc.Database.TransactionManager.StartOpenCloseTransaction();
            var space = (BlockTableRecord)tx.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(world.Doc.Database), OpenMode.ForRead);
            return space.Cast<ObjectId>().Where(id => !id.IsErased).Select(id => tx.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().ToArray();
        }
        BlockReference Companion() => Blocks().Single();

        // Refresh (behind the licence check): the setup read from the file, the pipe attached.
        var setup = QuickEditWorld.Invoke(typeof(PersistentTrayCommands), "ReadSetup", null, Array.Empty<object?>());
        // ReadSetup and Apply are reached by name through reflection, so renaming either breaks
        // this test only at run time.
        QuickEditWorld.Invoke(typeof(PersistentTrayCommands), "Apply", null, new object?[] { world.Doc, new[] { pipe.ObjectId }, setup, Vector3d.ZAxis, true });
        Assert.Contains("Saved CableTray display: 1 straight segments, 0 bends", world.Output.ToString());
        Assert.False(pipe.Visible);
        var extents = Companion().GeometricExtents;
        // 200 wide gives y ±100, 60 high gives z ±30, and the pipe is 2000 long.
        Assert.Equal(new Point3d(0, -100, -30), extents.MinPoint);
        Assert.Equal(new Point3d(2000, 100, 30), extents.MaxPoint);

        // The display sync follows the pipe's new end; Restore shows the native pipe again.
        using (var tx = world.Doc.Database.TransactionManager.StartTransaction())
        {
            ((Pipe)tx.GetObject(pipe.ObjectId, OpenMode.ForWrite)).EndPoint = new Point3d(3000, 0, 0);
            tx.Commit();
        }
        Assert.True(PersistentTrayDisplay.Sync(world.Doc, true, true));
        Assert.Equal(3000, Companion().GeometricExtents.MaxPoint.X, 6);
        // Restore returns the pipes it showed again and erases their companions, leaving model
        // space with no block.
        Assert.Equal(new[] { pipe.ObjectId }, PersistentTrayDisplay.Restore(world.Doc, new[] { Companion().ObjectId }));
        Assert.True(pipe.Visible);
        Assert.Empty(Blocks());
    }

    [Fact]
    public void LibraryAddsASizeAndSavesIt()
    {
        var series = TrayFolderLibrary.ReadSeries(world.Root).Single();
        var straight = series.Products.Single(p => p.Role == "Straight" && p.SizeId == "100x60");
        var added = TrayFolderLibrary.GenerateSize(straight, 300, 60, 2, "300x60", "Tray 300 x 60", "T-300");
        TrayFolderLibrary.SaveSeries(world.Root, CableTrayWorld.Series, series.Products.Concat(added).ToArray());

        var choices = TrayFolderLibrary.Read(world.Root);
        // Reading back yields the new 300 size next to 100 and 200.
        Assert.Equal(new[] { 100.0, 200.0, 300.0 }, choices.Select(c => c.Profile.WidthMm).OrderBy(w => w));
        // Resizing 300 to 400 carries its bends, tees and crosses along, under the new size name.
        var saved = TrayFolderLibrary.ReadSeries(world.Root).Single().Products;
        var resized = TrayFolderLibrary.ResizeSize(saved, saved.Single(p => p.Role == "Straight" && p.SizeId == "300x60"), 400, 60, 2, "400x60", "Tray 400 x 60", "T-400");
        // Resizing replaces the 300 family part for part, so the count stays the same.
        Assert.Equal(saved.Count, resized.Count);
        Assert.DoesNotContain(resized, p => p.SizeId.StartsWith("300x60", StringComparison.Ordinal));
        Assert.All(resized.Where(p => p.SizeId.StartsWith("400x60-", StringComparison.Ordinal)), p => Assert.Equal(400, p.Parameters["W"]));
        // The tee's branch width WB follows the new width too.
        Assert.Equal(400, resized.Single(p => p.SizeId == "400x60-tee").Parameters["WB"]);
    }
}
