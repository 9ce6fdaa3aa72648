/*
 * Implements the cable-tray support commands: place, edit, delete and move a support block that is
 * stored on its own, with no link to any tray. Each public command goes through Run, which checks
 * the document, the licence and the active space, then hands off to a lambda. Placement and
 * editing share one loop in ChoosePlacement: show the SupportWindow, get a position from a tray
 * pick, manual points or the saved anchor, optionally snap rod tops to a roof, then preview the
 * result. The preview draws a transient mesh and asks for confirmation before any transaction
 * writes to the drawing.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Supports;
using Plant3DCableBasket.UI;
using Plant3DToolkit.Licensing;

namespace Plant3DCableBasket.Commands;

public static class SupportCommands
{
    /// <summary>
    /// Shared wrapper for every command. It returns without a message when there is no active
    /// document or the licence check fails. Any exception from the steps or the action is shown as
    /// a "Support:" message rather than thrown into AutoCAD.
    /// </summary>
    private static void Run(Action<Document> action)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || !FeatureLicenseGuard.EnsureLicensed(
                message => doc.Editor.WriteMessage("\n" + message)))
        {
            return;
        }

        try
        {
            TrayDrawingUnits.For(doc.Database);
            // In AutoCAD, CVPORT is 1 while the paper space viewport is active, so placing a
            // support there is refused.
            if (Convert.ToInt32(Application.GetSystemVariable("CVPORT")) == 1)
            {
                throw new InvalidDataException(
                    "Activate model space before placing supports.");
            }

            // Stops any running persistent tray command on this document before the support action
            // prompts for input.
            PersistentTrayCommands.Stop(doc);
            action(doc);
        }
        catch (Exception ex)
        {
            doc.Editor.WriteMessage("\nSupport: " + ex.Message);
        }
    }

    public static void Place() => Run(doc =>
    {
        var placement = ChoosePlacement(doc, null);
        if (placement == null)
        {
            return;
        }

        using var tx = doc.Database.TransactionManager.StartTransaction();
        ObjectId id = SupportStore.Create(tx, doc.Database, placement);
        tx.Commit();
        // Leaves the new block selected so it is highlighted as soon as the command ends.
        doc.Editor.SetImpliedSelection(new[] { id });
        doc.Editor.Regen();
        doc.Editor.WriteMessage(
            "\nPlaced support " + placement.Product.ArticleNumber +
            ". Independent of trays. Use GARMEVIA_CABLETRAY_SUPPORT_EDIT to adjust " +
            "rod lengths or pick roof points. Save normally with QSAVE.");
    });

    /// <summary>
    /// Reads the picked support, runs the same dialog-and-review loop with the saved placement as
    /// its starting point, then swaps the stored block through SupportStore.Replace in one
    /// transaction.
    /// </summary>
    public static void Edit() => Run(doc =>
    {
        var selection = Select(doc);
        if (selection == null)
        {
            return;
        }

        (ObjectId id, SupportPlacement existing) = selection.Value;
        var placement = ChoosePlacement(doc, existing);
        if (placement == null)
        {
            return;
        }

        using var tx = doc.Database.TransactionManager.StartTransaction();
        var reference = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
        SupportStore.Replace(tx, doc.Database, reference, placement);
        tx.Commit();
        doc.Editor.Regen();
    });

    public static void Delete() => Run(doc =>
    {
        var selection = Select(doc);
        if (selection == null)
        {
            return;
        }

        (ObjectId id, SupportPlacement existing) = selection.Value;
        // Deleting shows the same preview in a different colour, and only an explicit Delete
        // answer goes ahead.
        if (Review(doc, existing, deleting: true) != ReviewResult.Apply)
        {
            return;
        }

        using var tx = doc.Database.TransactionManager.StartTransaction();
        SupportStore.Delete(tx, (BlockReference)tx.GetObject(id, OpenMode.ForRead));
        tx.Commit();
        doc.Editor.Regen();
        doc.Editor.WriteMessage("\nSupport removed. Tray geometry is unchanged.");
    });

    /// <summary>
    /// Drags a saved support to a new position with a jig. When picked is null, the base point is
    /// asked for here. A drop the jig marks invalid shows its error and starts another drag. The
    /// first valid drop applies the move and ends the loop, and Esc leaves the block unchanged.
    /// </summary>
    internal static void Move(
        Document doc,
        ObjectId id,
        SupportPlacement saved,
        Point3d? picked,
        Matrix3d toView)
    {
        if (picked == null)
        {
            var prompt = doc.Editor.GetPoint("\nPick a base point on the support to move: ");
            if (prompt.Status != PromptStatus.OK)
            {
                return;
            }

            picked = prompt.Value;
        }

        var jig = new SupportMoveDrawJig(saved, picked.Value, toView);
        try
        {
            while (doc.Editor.Drag(jig).Status == PromptStatus.OK)
            {
                if (jig.Valid)
                {
                    using var tx = doc.Database.TransactionManager.StartTransaction();
                    var reference = (BlockReference)tx.GetObject(id, OpenMode.ForRead);
                    // Reads the block again inside the write transaction so that only a block
                    // still readable as a support gets moved.
                    if (!SupportStore.TryRead(reference, tx, out _))
                    {
                        throw new InvalidDataException("Select a CableTray support.");
                    }

                    reference.UpgradeOpen();
                    // Moves the block by the anchor offset. Example: saved anchor (0,0,0) and jig
                    // anchor (500,0,0) in physical units give a 500 displacement along X, which is
                    // then converted to drawing units.
                    reference.TransformBy(Matrix3d.Displacement(
                        TrayDrawingUnits.ToDrawing(
                            jig.Result.Anchor - saved.Anchor).GetAsVector()));
                    tx.Commit();
                    doc.Editor.Regen();
                    break;
                }

                doc.Editor.WriteMessage("\n" + jig.Error + " Drag again, or Esc to cancel.");
            }
        }
        finally
        {
            // The jig is disposed on every exit path: a valid move, Esc, or an exception from the
            // transaction.
            jig.Dispose();
        }
    }

    /// <summary>
    /// Returns null only when the entity prompt is cancelled. A block that cannot be read as a
    /// support throws instead, so Run reports it.
    /// </summary>
    private static (ObjectId Id, SupportPlacement Placement)? Select(Document doc)
    {
        var options = new PromptEntityOptions("\nSelect a support: ");
        options.SetRejectMessage("\nSelect a support block.");
        options.AddAllowedClass(typeof(BlockReference), false);
        var result = doc.Editor.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            return null;
        }

        // This read-only open/close transaction is never committed, which is all that reading
        // needs.
        using var tx = doc.Database.TransactionManager.StartOpenCloseTransaction();
        if (!SupportStore.TryRead(
                (BlockReference)tx.GetObject(result.ObjectId, OpenMode.ForRead), tx, out var saved))
        {
            throw new InvalidDataException("This block is not a saved CableTray support.");
        }

        return (result.ObjectId, saved);
    }

    /// <summary>
    /// Repeats until the user applies or cancels. Each pass opens a new window owned by the
    /// previous one and passes along the error from the last attempt. A Settings answer, or an
    /// InvalidDataException from picking, reopens the window. Other exceptions go up to Run.
    /// </summary>
    private static SupportPlacement? ChoosePlacement(Document doc, SupportPlacement? saved)
    {
        SupportWindow? owner = null;
        string? error = null;
        while (true)
        {
            var picker = new SupportWindow(saved, null, owner, error);
            if (Application.ShowModalWindow(picker) != true)
            {
                return null;
            }

            error = null;
            try
            {
                var placement = Pick(doc, picker, saved);
                if (placement == null)
                {
                    return null;
                }

                placement = PickRodTops(doc, picker, placement);
                if (placement == null)
                {
                    return null;
                }

                ReviewResult result = Review(doc, placement, deleting: false);
                if (result == ReviewResult.Apply)
                {
                    return placement;
                }

                if (result == ReviewResult.Cancel)
                {
                    return null;
                }
            }
            catch (InvalidDataException ex)
            {
                error = ex.Message;
            }

            owner = picker;
        }
    }

    /// <summary>
    /// Turns the window's choices into a placement in one of three ways. With KeepPosition and a
    /// saved support, it reconfigures that support in place. In Tray mode, it snaps to the nearest
    /// straight of a picked tray route. Otherwise it builds the placement from manually picked
    /// points.
    /// </summary>
    private static SupportPlacement? Pick(
        Document doc,
        SupportWindow picker,
        SupportPlacement? saved)
    {
        if (picker.KeepPosition && saved != null)
        {
            return SupportGeometry.Reconfigure(
                saved,
                picker.SelectedProduct,
                picker.Datum,
                picker.RotationDegrees,
                picker.LeftRodLengthMm,
                picker.RightRodLengthMm);
        }

        if (picker.PlacementMode == SupportPlacementMode.Tray)
        {
            var options = new PromptEntityOptions(picker.SelectedProduct.ModelKind ==
                    "ArmEnvelope"
                ? "\nSelect a CableTray straight near the support position, on the edge nearest the wall (Esc cancels): "
                : "\nSelect a CableTray straight near the support position (Esc cancels): ");
            options.SetRejectMessage("\nSelect a toolkit CableTray route block.");
            options.AddAllowedClass(typeof(BlockReference), false);
            var result = doc.Editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }

            using var tx = doc.Database.TransactionManager.StartOpenCloseTransaction();
            var host = (BlockReference)tx.GetObject(result.ObjectId, OpenMode.ForRead);
            if (!DirectTrayStore.TryRead(host, tx, out var route))
            {
                throw new InvalidDataException(
                    "This is not a toolkit CableTray route. Choose Manual placement for other model geometry.");
            }

            // Takes the pick point from world space into the block's own space, where the route
            // geometry is defined.
            Point3d picked = result.PickedPoint.TransformBy(host.BlockTransform.Inverse());
            TrayDisplayVector physicalPick = TrayDrawingUnits.ToPhysical(picked);
            // Flattens all runs of the route network into straight segments, each kept with its
            // run's profile, and sorts them by distance from the pick. The first item is the
            // nearest straight.
            var straights = TrayNetworkMath.GetNetwork(route).Runs.SelectMany(
                run => DirectTrayMath.Plan(run).Straights.Select(
                    frame => (frame, run.Profile))).OrderBy(
                c => BearingDistance(physicalPick, c.frame.Start, c.frame.X,
                    c.frame.Length)).ToArray();
            if (straights.Length == 0)
            {
                throw new InvalidDataException("The tray has no straight bearing segment.");
            }

            var (straight, profile) = straights[0];
            // Only the product and rod lengths from the window reach SnapToTray, together with a
            // unit frame (X axis, Z up), mounting-face datum and zero roll. The snapped result is
            // then mapped out of block space.
            var snapped = SupportGeometry.SnapToTray(
                new SupportPlacement(
                    picker.SelectedProduct,
                    new TrayDisplayVector(0, 0, 0),
                    new TrayDisplayVector(1, 0, 0),
                    new TrayDisplayVector(0, 0, 1),
                    SupportDatum.MountingFace,
                    0,
                    picker.LeftRodLengthMm,
                    picker.RightRodLengthMm),
                straight,
                profile.WidthMm,
                profile.HeightMm,
                physicalPick,
                picker.FlipTraySide);
            // The anchor goes from physical units to drawing units, through the host's
            // BlockTransform into the container, and back to physical units.
            var anchor = TrayDrawingUnits.ToDrawing(snapped.Anchor);
            var containerPoint = anchor.TransformBy(host.BlockTransform);
            TrayDisplayVector containerAnchor =
                TrayDrawingUnits.ToPhysical(containerPoint);
            return snapped with
            {
                Anchor = new TrayDisplayVector(
                    containerAnchor.X, containerAnchor.Y, containerAnchor.Z),
                Axis = D(new Vector3d(
                    snapped.Axis.X, snapped.Axis.Y, snapped.Axis.Z)
                        .TransformBy(host.BlockTransform)),
                Up = D(new Vector3d(
                    snapped.Up.X, snapped.Up.Y, snapped.Up.Z)
                        .TransformBy(host.BlockTransform)),
            };
        }

        doc.Editor.WriteMessage(
            "\nManual placement: use object snaps on the intended tray/model. " +
            "Supports have no persistent tray association.");

        var anchorPrompt = doc.Editor.GetPoint(
            "\nPick support insertion point (" +
            SupportGeometry.DatumLabel(picker.Datum) + "): ");
        if (anchorPrompt.Status != PromptStatus.OK)
        {
            return null;
        }

        var armPrompt = doc.Editor.GetPoint(new PromptPointOptions(
            "\nPick arm direction from the anchor: ")
        {
            BasePoint = anchorPrompt.Value,
            UseBasePoint = true,
        });
        if (armPrompt.Status != PromptStatus.OK)
        {
            return null;
        }

        // GetPoint returns UCS coordinates, so points and differences are converted to world
        // coordinates with the UCS matrix. The default up is the UCS Z axis, which is already
        // expressed in world space.
        var ucs = doc.Editor.CurrentUserCoordinateSystem;
        var normal = ucs.CoordinateSystem3d.Zaxis;
        if (picker.PickUpDirection)
        {
            var upPrompt = doc.Editor.GetPoint(new PromptPointOptions(
                "\nPick up direction from the anchor: ")
            {
                BasePoint = anchorPrompt.Value,
                UseBasePoint = true,
            });
            if (upPrompt.Status != PromptStatus.OK)
            {
                return null;
            }

            normal = (upPrompt.Value - anchorPrompt.Value).TransformBy(ucs);
        }

        var placement = new SupportPlacement(
            picker.SelectedProduct,
            TrayDrawingUnits.ToPhysical(anchorPrompt.Value.TransformBy(ucs)),
            D((armPrompt.Value - anchorPrompt.Value).TransformBy(ucs)),
            D(normal),
            picker.Datum,
            picker.RotationDegrees,
            picker.LeftRodLengthMm,
            picker.RightRodLengthMm);
        // Validate runs before Snapshot, so bad manual input becomes an exception that
        // ChoosePlacement shows in the reopened window.
        placement.Validate();
        return placement.Snapshot();
    }

    /// <summary>
    /// Distance from a point to the nearest point of a straight segment. The projection is clamped
    /// to 0..length. Example: start (0,0,0), direction (1,0,0), length 1000 and point (1500,200,0)
    /// give along 1000, nearest point (1000,0,0) and distance about 538.5.
    /// </summary>
    private static double BearingDistance(
        TrayDisplayVector point,
        TrayDisplayVector start,
        TrayDisplayVector direction,
        double length)
    {
        double along = Math.Clamp((point - start).Dot(direction), 0, length);
        return (point - (start + direction * along)).Length;
    }

    /// <summary>
    /// When the window asks for it, the left rod is handled first and then the right. Each rod's
    /// length comes from a roof point projected along the rod. The right rod is computed from the
    /// placement that already carries the new left length. Esc at any prompt cancels the whole
    /// placement.
    /// </summary>
    private static SupportPlacement? PickRodTops(
        Document doc,
        SupportWindow picker,
        SupportPlacement placement)
    {
        if (!picker.PickRodTops)
        {
            return placement;
        }

        var ucs = doc.Editor.CurrentUserCoordinateSystem;
        foreach (bool right in new[] { false, true })
        {
            var baseDrawing = SupportGeometry.RodBase(placement, right);
            var roof = doc.Editor.GetPoint(new PromptPointOptions(
                "\nSnap to roof above " + (right ? "right" : "left") +
                " rod (height projected along rod): ")
            {
                BasePoint = TrayDrawingUnits.ToDrawing(baseDrawing).TransformBy(ucs.Inverse()),
                UseBasePoint = true,
            });
            if (roof.Status != PromptStatus.OK)
            {
                return null;
            }

            double length;
            // Repeats the roof pick until RodLengthToRoof accepts the point or the user cancels.
            while (true)
            {
                try
                {
                    length = SupportGeometry.RodLengthToRoof(
                        placement,
                        right,
                        TrayDrawingUnits.ToPhysical(roof.Value.TransformBy(ucs)));
                    break;
                }
                catch (InvalidDataException ex)
                {
                    doc.Editor.WriteMessage("\n" + ex.Message + " Pick again, or Esc to cancel.");
                    roof = doc.Editor.GetPoint(new PromptPointOptions(
                        "\nPick a roof height above the rod: ")
                    {
                        BasePoint = TrayDrawingUnits.ToDrawing(baseDrawing).TransformBy(ucs.Inverse()),
                        UseBasePoint = true,
                    });
                    if (roof.Status != PromptStatus.OK)
                    {
                        return null;
                    }
                }
            }

            placement = right ?
                placement with { RightRodLengthMm = length } :
                placement with { LeftRodLengthMm = length };
        }

        return placement;
    }

    /// <summary>
    /// Shows the placement as a temporary mesh and asks for confirmation. Nothing is written to the
    /// drawing here.
    /// </summary>
    private static ReviewResult Review(
        Document doc,
        SupportPlacement placement,
        bool deleting)
    {
        placement.Validate();
        using var points = new Point3dCollection();
        var counts = new Int32Collection();
        foreach (var face in SupportGeometry.Build(placement))
        {
            // Duplicate corners are removed, so a face whose C equals D becomes a triangle. Each
            // face adds its own points with no sharing. The face list entry is the vertex count
            // followed by indices, for example 3, first, first+1, first+2.
            var vertices = new[] { face.A, face.B, face.C, face.D }
                .Distinct().ToArray();
            int first = points.Count;
            foreach (var vertex in vertices)
            {
                points.Add(TrayDrawingUnits.ToDrawing(vertex));
            }

            counts.Add(vertices.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                counts.Add(first + i);
            }
        }

        using var mesh = new SubDMesh();
        mesh.SetSubDMesh(points, counts, 0);
        // AutoCAD colour index 1 is red, used when deleting, and 3 is green, used when placing.
        mesh.ColorIndex = deleting ? 1 : 3;
        var manager = TransientManager.CurrentTransientManager;
        var selected = new IntegerCollection();
        // Tracks whether the transient was added, so the finally block erases it only when it
        // actually exists.
        bool added = false;
        try
        {
            if (!manager.AddTransient(
                    mesh,
                    TransientDrawingMode.DirectShortTerm,
                    128,
                    selected))
            {
                throw new InvalidDataException(
                    "The support preview could not be displayed. No drawing changes were applied.");
            }

            added = true;
            doc.Editor.WriteMessage($"\nReview {(deleting ? "removal" : "placement")}: " +
                $"{placement.Product.ArticleNumber} · {placement.Product.Material} · " +
                $"{placement.Product.DimensionText} · 1 pcs. Anchor " +
                $"{SupportGeometry.DatumLabel(placement.Datum)} at (" +
                $"{TrayDrawingUnits.Active.ToDrawing(placement.Anchor.X):G}, " +
                $"{TrayDrawingUnits.Active.ToDrawing(placement.Anchor.Y):G}, " +
                $"{TrayDrawingUnits.Active.ToDrawing(placement.Anchor.Z):G}) " +
                $"{TrayDrawingUnits.Active.Symbol}; roll {placement.RotationDegrees:G}°.\n" +
                placement.Product.GeometryNotes);
            var keywords = new PromptKeywordOptions(deleting ?
                    "\nDelete highlighted support [Delete/Cancel] <Cancel>: " :
                    "\nApply highlighted support [Apply/Settings/Cancel] <Apply>: ",
                deleting ? "Delete Cancel" : "Apply Settings Cancel")
            { AllowNone = true };
            keywords.Keywords.Default = deleting ? "Cancel" : "Apply";
            var result = doc.Editor.GetKeywords(keywords);
            if (!deleting && result.Status == PromptStatus.OK &&
                result.StringResult == "Settings")
            {
                return ReviewResult.Settings;
            }

            // For placement, pressing Enter (status None) or choosing Apply gives Apply, and
            // Cancel or Esc gives Cancel. For deletion, only an explicit Delete gives Apply, while
            // Enter, Esc and Cancel all give Cancel.
            return (deleting || result.Status != PromptStatus.None) &&
                (result.Status != PromptStatus.OK ||
                result.StringResult != (deleting ? "Delete" : "Apply")) ?
                    ReviewResult.Cancel : ReviewResult.Apply;
        }
        finally
        {
            if (added)
            {
                manager.EraseTransient(mesh, selected);
            }
        }
    }

    private static TrayDisplayVector D(Vector3d v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Settings tells ChoosePlacement to reopen the window. Apply and Cancel end the loop.
    /// </summary>
    private enum ReviewResult
    {
        Apply,
        Settings,
        Cancel,
    }
}
