/*
 * Checks that PreviewPartPlacement.Place turns a rendered preview into an entity in the active
 * drawing and a linked project row. Each test builds a request from TestCatalog, renders it with
 * NativePreviewEngine.Process, queues answers for the host's prompts through HostIO, then calls
 * Place and inspects model space and the project database. The constructor declares the classes,
 * saves an empty drawing and registers it in PnPDrawings, opens the project and then the drawing,
 * and resets HostIO. Dispose resets HostIO again and closes the documents before it disposes the
 * project and the catalog.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DSpecEditorPreview;
using Program.Tests.Support;
using SpecEditorNativeBridge;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.SpecEditorPreview;

/// <summary>
/// Test placement of the previewed part: a Piping project whose Valve class is a pipe-run component
/// and one registered model drawing, open as the active document.
/// </summary>
public sealed class PlacementTests : IDisposable
{
    private readonly TestCatalog _catalog = new();
    private readonly TestProject _project = new("Piping");
    private readonly Document _document;

    public PlacementTests()
    {
        // Valve inherits PipeRunComponent, so it gets the PartSizeLongDesc and
        // ComponentDesignation columns checked after placement. Fasteners sits under Gasket and is
        // the class the last test uses for a part that Place refuses.
        _project.AddClass("Piping", "PipeRunComponent", null, "PartSizeLongDesc", "ComponentDesignation");
        _project.AddClass("Piping", "Valve", "PipeRunComponent");
        _project.AddClass("Piping", "Gasket", "PipeRunComponent");
        _project.AddClass("Piping", "Fasteners", "Gasket");
        string path = Path.Combine(_project.Folder, "Piping", "Model.dwg");
        // An empty drawing is saved to disk first so it has a path to register and open; the
        // in-memory database is disposed before that file is opened as a document.
        using (var database = new Database(true, true)) database.SaveAs(path, DwgVersion.Current);
        // The drawing is registered before _project.Open(), so the opened project already lists
        // it.
        _project.AddRow("Piping", "PnPDrawings", ("Path", path));
        _project.Open();
        _document = Application.DocumentManager.OpenForHost(path);
        // Starts each test with a reset HostIO, so the only answers consumed are the ones that
        // test enqueues.
        HostIO.Reset();
    }

    public void Dispose()
    {
        HostIO.Reset();
        Application.DocumentManager.CloseAllForHost();
        _project.Dispose();
        _catalog.Dispose();
    }

    [Fact]
    public void Placement_inserts_the_previewed_part_at_the_picked_point_and_angle_and_links_a_new_row()
    {
        var request = _catalog.Exact(_catalog.Size2);
        var displayed = NativePreviewEngine.Process(request);
        Assert.True(displayed.Success, displayed.Message);
        // Answers are consumed in order: the insertion point, then the angle. S2 lies L = 200
        // along the part's x axis for the 2" size. Turned by 90 it points along +y, which moves it
        // from (100,50,0) to (100,250,0).
        HostIO.Enqueue("100,50,0");
        HostIO.Enqueue("90");

        var message = PreviewPartPlacement.Place(_document, request, displayed, CancellationToken.None);

        Assert.Equal("Custom Valve placed in Model.dwg.", message);
        using var transaction = _document.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_document.Database), OpenMode.ForRead);
        var asset = Assert.Single(space.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<PipeInlineAsset>());
        Assert.Equal(new Point3d(100, 50, 0), asset.Position);
        var ports = asset.GetPorts(PortType.Inline).Cast<Port>().ToArray();
        Assert.Equal(new[] { "S1", "S2" }, ports.Select(p => p.Name));
        // A tolerance is used because the rotated port position carries floating-point error.
        Assert.True(ports[1].Position.IsEqualTo(new Point3d(100, 250, 0), new Tolerance(1e-9, 1e-9)), ports[1].Position.ToString());
        // The new entity is found through its handle in PnPDataLinks, and that RowId is the PnPID
        // of the Valve row that the two checks below read.
        var row = Convert.ToInt32(_project.Scalar("Piping", "SELECT RowId FROM PnPDataLinks WHERE DwgHandleLow = @p0", asset.Handle.Value));
        Assert.Equal("Custom", _project.Scalar("Piping", "SELECT ComponentDesignation FROM Valve WHERE PnPID = @p0", row));
        Assert.Equal("GATE VALVE 2\" CL150 RF", _project.Scalar("Piping", "SELECT PartSizeLongDesc FROM Valve WHERE PnPID = @p0", row));
    }

    [Fact]
    public void Placement_takes_the_picked_point_in_the_current_user_coordinate_system()
    {
        var request = _catalog.Exact(_catalog.Size2);
        var displayed = NativePreviewEngine.Process(request);
        // The UCS is moved 1000 along x, so the typed point 100,50,0 is read in UCS and becomes
        // 1100,50,0 in world coordinates.
        _document.Editor.CurrentUserCoordinateSystem = Matrix3d.Displacement(new Vector3d(1000, 0, 0));
        HostIO.Enqueue("100,50,0");
        // An empty angle answer still lets placement finish; this test checks only the position.
        HostIO.Enqueue("");

        PreviewPartPlacement.Place(_document, request, displayed, CancellationToken.None);

        using var transaction = _document.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_document.Database), OpenMode.ForRead);
        Assert.Equal(new Point3d(1100, 50, 0), Assert.Single(space.Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<PipeInlineAsset>()).Position);
    }

    [Fact]
    public void Placement_is_cancelled_by_the_point_prompt_and_refused_for_a_class_that_is_no_inline_fitting()
    {
        var request = _catalog.Exact(_catalog.Size2);
        var displayed = NativePreviewEngine.Process(request);
        // Cancelling the point prompt makes Place return a message instead of throwing.
        HostIO.Enqueue("*cancel*");
        Assert.Equal("Placement cancelled.", PreviewPartPlacement.Place(_document, request, displayed, CancellationToken.None));

        // Ports that differ from the catalog's saved connections stop placement before any prompt.
        var renamed = displayed with { Ports = displayed.Ports.Select(p => p with { Name = p.Name == "S2" ? "S3" : p.Name }).ToArray() };
        Assert.Contains("no unique saved connection", Assert.Throws<InvalidOperationException>(() => PreviewPartPlacement.Place(_document, request, renamed, CancellationToken.None)).Message);

        // A fastener class cannot be placed inline.
        _catalog.Sql("UPDATE PnPBase SET PnPClassName = 'Fasteners'");
        // Both the catalog's class name and the request's PartType now say Fasteners, so the class
        // check rejects the part.
        var fastener = request with { PartType = "Fasteners" };
        HostIO.Enqueue("0,0,0");
        HostIO.Enqueue("");
        Assert.Contains("cannot be placed as an inline fitting", Assert.Throws<InvalidOperationException>(() => PreviewPartPlacement.Place(_document, fastener, displayed, CancellationToken.None)).Message);
        // Model space is still empty after the cancel and both refusals, so none of them left an
        // entity behind.
        Assert.Empty(((BlockTableRecord)SymbolUtilityServices.GetBlockModelSpaceId(_document.Database).GetObject(OpenMode.ForRead)).Cast<ObjectId>());
    }
}
