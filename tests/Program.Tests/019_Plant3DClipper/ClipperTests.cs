/*
 * Tests ClipperService: building a box from the implied selection, drawing it, editing it with
 * scripted HostIO answers, applying it and restoring it. StandInDisplay.Draw shows what each
 * entity draws through the registered overrules. The service keeps the current box and active flag
 * in static state. For that reason the constructor resets HostIO, and Dispose calls Shutdown
 * before closing the documents. ClipFaceMath.MoveFace and Zoom are tested on their own with worked
 * numbers.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.StandIn;
using Plant3DClipper.Core;
using Plant3DClipper.Models;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Program.Tests.Clipper;

/// <summary>The clipper's jobs behind the licence check: a box from a selection, drawn or edited, applied through the overrule.</summary>
public sealed class ClipperTests : IDisposable
{
    /// <summary>
    /// Each test starts with an empty input script.
    /// </summary>
    public ClipperTests() => HostIO.Reset();

    public void Dispose()
    {
        // Shutdown comes first, so the static box and overrules do not carry into the next test.
        ClipperService.Shutdown();
        AcApp.DocumentManager.CloseAllForHost();
        HostIO.Reset();
    }

    /// <summary>
    /// Appends every line to the current space in one transaction. It returns their ids in argument
    /// order so tests can index them.
    /// </summary>
    private static ObjectId[] AddLines(Document doc, params (Point3d From, Point3d To)[] lines)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
        var ids = lines.Select(l =>
        {
            var line = new Line(l.From, l.To);
            var id = space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            return id;
        }).ToArray();
        tr.Commit();
        return ids;
    }

    /// <summary>What the host would draw for the entity now, through the registered overrules.</summary>
    private static WorldDraw Drawn(ObjectId id, bool plot = false)
    {
        // An open-close transaction is enough for a read. It is disposed after Draw has built the
        // WorldDraw.
        using var tr = id.Database.TransactionManager.StartOpenCloseTransaction();
        return StandInDisplay.Draw((Entity)tr.GetObject(id, OpenMode.ForRead), plot);
    }

    [Fact]
    public void BoxFromSelection_HidesWhatLiesOutside_UntilRestored()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        var ids = AddLines(doc,
            (new Point3d(0, 0, 0), new Point3d(100, 40, 0)),      // selected
            (new Point3d(50, 20, 0), new Point3d(50, 20, 10)),    // selected
            (new Point3d(200, 200, 0), new Point3d(210, 200, 0)), // outside
            (new Point3d(90, 20, 5), new Point3d(150, 20, 5)));   // crosses the +X face
        // Only the first two lines are selected. Their extents are X 0..100, Y 0..40, Z 0..10.
        doc.Editor.SetImpliedSelection(new[] { ids[0], ids[1] });

        Assert.True(ClipperService.FromSelection());

        // Extents 100 x 40 x 10: the margin is 2% of 100 on every side.
        var box = ClipperService.CurrentBox!;
        // The margin comes from the largest extent only, so the 10-deep Z range also grows by 2,
        // not by 0.2.
        Assert.Equal((-2.0, -2.0, -2.0, 102.0, 42.0, 12.0), (box.MinX, box.MinY, box.MinZ, box.MaxX, box.MaxY, box.MaxZ));
        Assert.True(ClipperService.IsActive);
        Assert.True(ClipperService.HasActiveClipping);

        Assert.NotEmpty(Drawn(ids[0]).Primitives);
        // The line at (200,200) lies wholly outside the box, so it draws nothing.
        Assert.Empty(Drawn(ids[2]).Primitives);
        // Exact clipping: what is not outside is drawn cut at the box's faces.
        var clip = Assert.Single(Drawn(ids[3]).Primitives).ClipBoundary;
        // The cut planes match the box: front at MaxZ 12, back at MinZ -2.
        Assert.Equal((12.0, -2.0), (clip!.FrontClipZ, clip.BackClipZ));
        // A plot is drawn whole.
        Assert.NotEmpty(Drawn(ids[2], plot: true).Primitives);

        // Restore turns clipping off but keeps CurrentBox. The outside line draws again and the
        // crossing line loses its clip boundary.
        ClipperService.Restore();

        Assert.False(ClipperService.IsActive);
        Assert.NotNull(ClipperService.CurrentBox);
        Assert.NotEmpty(Drawn(ids[2]).Primitives);
        Assert.Null(Assert.Single(Drawn(ids[3]).Primitives).ClipBoundary);
    }

    [Fact]
    public void WithoutExactClipping_CrossingObjectsDrawWhole()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        var ids = AddLines(doc, (new Point3d(5, 5, 0), new Point3d(50, 5, 0)), (new Point3d(30, 30, 0), new Point3d(40, 30, 0)));

        // Applies a box of 0..10 by 0..10 by -1..1. The first line crosses its +X face; the second
        // line lies wholly outside.
        Assert.True(ClipperService.Apply(new ClipBox { MaxX = 10, MaxY = 10, MinZ = -1, MaxZ = 1, ExactClipping = false }));

        // The line from (30,30) to (40,30) is outside the box and stays hidden.
        Assert.Empty(Drawn(ids[1]).Primitives);
    }

    [Fact]
    public void BoxFromAPipe_EnclosesItsOuterDiameter()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // The pipe runs along X for 1000, and its diameter of 150 spans -75..75 in Y and Z.
            var pipe = new Autodesk.ProcessPower.PnP3dObjects.Pipe(Point3d.Origin, new Point3d(1000, 0, 0)) { OuterDiameter = 150 };
            doc.Editor.SetImpliedSelection(new[] { ((BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(pipe) });
            tr.AddNewlyCreatedDBObject(pipe, true);
            tr.Commit();
        }

        Assert.True(ClipperService.FromSelection());

        // Extents 1000 x 150 x 150: the margin is 20.
        var box = ClipperService.CurrentBox!;
        // 2% of the largest extent, 1000, gives 20. So X runs -20..1020, and Y and Z run -75-20 =
        // -95 to 95.
        Assert.Equal((-20.0, -95.0, -95.0, 1020.0, 95.0, 95.0), (box.MinX, box.MinY, box.MinZ, box.MaxX, box.MaxY, box.MaxZ));
    }

    [Fact]
    public void SelectionOfOnePoint_GetsAUnitMargin()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        // A zero-length line gives zero extents, so a 2% margin would be zero.
        var ids = AddLines(doc, (new Point3d(3, 4, 5), new Point3d(3, 4, 5)));
        doc.Editor.SetImpliedSelection(ids);

        Assert.True(ClipperService.FromSelection());

        var box = ClipperService.CurrentBox!;
        // A margin of 1 on each side of (3,4,5) gives 2..4, 3..5 and 4..6.
        Assert.Equal((2.0, 3.0, 4.0, 4.0, 5.0, 6.0), (box.MinX, box.MinY, box.MinZ, box.MaxX, box.MaxY, box.MaxZ));
    }

    [Fact]
    public void OutsideModelSpace_NothingIsClipped()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        var ids = AddLines(doc, (new Point3d(0, 0, 0), new Point3d(1, 1, 0)));
        doc.Editor.SetImpliedSelection(ids);
        // TileMode false makes a paper-space layout current.
        doc.Database.TileMode = false;

        Assert.False(ClipperService.FromSelection());

        Assert.False(ClipperService.IsActive);
        // The refusal is explained through Status, and clipping stays inactive.
        Assert.Contains("model space", ClipperService.Status);
    }

    [Fact]
    public void DrawBox_TypedCornersAndHeight_GiveTheAppliedBox()
    {
        AcApp.DocumentManager.NewForHost();
        // Plan view: the height cannot be dragged, so it is typed; a negative height builds downward.
        HostIO.Reset(new[] { "0,0,5", "10,4,0", "-3" });

        Assert.True(ClipperService.DrawBox());

        var box = ClipperService.CurrentBox!;
        // The base Z of 5 comes from the first corner; the second corner's Z of 0 plays no part.
        // The height of -3 builds down to 2.
        Assert.Equal((0.0, 0.0, 2.0, 10.0, 4.0, 5.0), (box.MinX, box.MinY, box.MinZ, box.MaxX, box.MaxY, box.MaxZ));
        Assert.True(ClipperService.IsActive);
    }

    [Fact]
    public void DrawBox_FlatFootprint_AsksForAnotherCorner()
    {
        AcApp.DocumentManager.NewForHost();
        // (10,0,0) with the first corner gives zero depth in Y, so a further corner (10,4,0) is
        // asked for. The final 2 is the height.
        HostIO.Reset(new[] { "0,0,0", "10,0,0", "10,4,0", "2" });

        Assert.True(ClipperService.DrawBox());

        // MaxY 4 shows the footprint came from the third point, not the flat one.
        Assert.Equal(4.0, ClipperService.CurrentBox!.MaxY);
    }

    [Fact]
    public void EditBox_TypedFaceOffset_MovesThatFaceOnly()
    {
        AcApp.DocumentManager.NewForHost();
        // Starts from a 0..10 cube.
        ClipperService.Apply(new ClipBox { MaxX = 10, MaxY = 10, MaxZ = 10 });
        // Plan view: the Top face cannot be dragged on screen, so its offset is typed.
        HostIO.Reset(new[] { "Top", "2.5" });

        ClipperService.EditBox();

        var box = ClipperService.CurrentBox!;
        // Only MaxZ moves: 10 + 2.5 = 12.5. MinZ and MaxX keep their values.
        Assert.Equal((0.0, 10.0, 12.5), (box.MinZ, box.MaxX, box.MaxZ));
        Assert.True(ClipperService.IsActive);
    }

    [Fact]
    public void MoveFace_StopsShortOfTheOppositeFace()
    {
        // Face 1 moves MaxX. Moving it by -50 from 10 would pass MinX 0, so it stops just above 0.
        var moved = ClipFaceMath.MoveFace(new ClipBox { MaxX = 10, MaxY = 10, MaxZ = 10 }, 1, -50)!;

        Assert.True(moved.MaxX > moved.MinX && moved.MaxX < 1e-5);
        // Face index 6 gives null instead of a box.
        Assert.Null(ClipFaceMath.MoveFace(new ClipBox { MaxX = 10, MaxY = 10, MaxZ = 10 }, 6, 1));
    }

    [Fact]
    public void Zoom_FitsTheBoxWithPadding()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        // The view is 20 wide by 10 high, an aspect ratio of 2.
        using (var view = doc.Editor.GetCurrentView()) { view.Width = 20; view.Height = 10; doc.Editor.SetCurrentView(view); }
        ClipperService.SetBox(new ClipBox { MinX = 10, MaxX = 20, MaxY = 4, MaxZ = 1 });

        ClipperService.Zoom();

        using var zoomed = doc.Editor.GetCurrentView();
        // 10 wide at ratio 2 needs height 5, padded 15%.
        Assert.Equal(5.75, zoomed.Height, 9);
        // Width follows from the ratio: 5.75 × 2 = 11.5.
        Assert.Equal(11.5, zoomed.Width, 9);
        // The new centre is the XY midpoint of the box: ((10+20)/2, (0+4)/2).
        Assert.Equal(new Point2d(15, 2), zoomed.CenterPoint);
    }
}
