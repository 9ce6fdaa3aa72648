/*
 * Zooms the active AutoCAD editor onto the entity behind an audit row and leaves it selected.
 * ZoomTo validates the document and object, leaves any active floating viewport, and reads the
 * entity's world extents under the document lock. ZoomToExtents then projects those extents into
 * display coordinates through BuildWorldToDisplayTransform and resizes the current view to fit
 * them at the viewport's aspect ratio. Failures come back as TagNavigationResult errors rather
 * than exceptions.
 */
using AssigntagExtended.Models;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace AssigntagExtended.Core;

internal static class TagNavigationService
{
    public static TagNavigationResult ZoomTo(TagAuditItem item)
    {
        AcadDoc doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return TagNavigationResult.Error("No active document.");
        }

        if (item.ObjectId.IsNull)
        {
            return TagNavigationResult.Error("No drawable object for this tag.");
        }

        if (item.ObjectId.Database != doc.Database)
        {
            return TagNavigationResult.Error("The tag belongs to a different drawing.");
        }

        try
        {
            bool elementScale =
                string.Equals(item.PartKey, "Piping", StringComparison.OrdinalIgnoreCase);

            // 线状对象需要更大的最小尺寸和周边空间；其它元件用相对空间。
            bool lineLike = IsLineLike(item);
            // Piping rows take precedence over line-like ones: they get padding 3.5 with a 5-unit
            // minimum and also have the view target moved to the object's centre. Line-like rows
            // get 3.0 with a 45-unit minimum. Everything else is padded 30 times with a 1-unit
            // floor.
            double contextDefault = elementScale ? 3.5 : lineLike ? 3.0 : 30.0;
            double minimumDefault = elementScale ? 5.0 : lineLike ? 45.0 : 1.0;

            // Runs before the lock and transaction, so the view read and written below belongs to
            // the layout itself and not to a floating viewport.
            DeactivateActivePaperSpaceViewport(doc);

            using (doc.LockDocument())
            {
                using OpenCloseTransaction transaction =
                    doc.Database.TransactionManager.StartOpenCloseTransaction();

                if (transaction.GetObject(item.ObjectId, OpenMode.ForRead) is not Entity entity)
                {
                    return TagNavigationResult.Error("Selected row is not a drawable entity.");
                }

                Extents3d worldExtents;

                try
                {
                    // Reading the extents is guarded separately so a failure gives a specific
                    // message rather than the raw exception text.
                    worldExtents = entity.GeometricExtents;
                }
                catch
                {
                    return TagNavigationResult.Error("Could not read object extents.");
                }

                // Only reads happened, so committing ends the transaction before the view changes;
                // the early returns above dispose it without a commit.
                transaction.Commit();

                ZoomToExtents(
                    doc.Editor,
                    worldExtents,
                    contextDefault,
                    minimumDefault,
                    elementScale);

                // Puts the object into the pickfirst selection so a following command acts on it.
                doc.Editor.SetImpliedSelection(new ObjectId[] { item.ObjectId });

                doc.Editor.UpdateScreen();
            }

            return TagNavigationResult.Ok();
        }
        catch (Exception exception)
        {
            return TagNavigationResult.Error(exception.Message);
        }
    }

    private static void DeactivateActivePaperSpaceViewport(AcadDoc doc)
    {
        // 只有当前的“图纸空间”真是一个激活的（CVPORT > 1）局部视口窗口时才跳出去。
        try
        {
            int tileMode = Convert.ToInt32(Application.GetSystemVariable("TILEMODE"));
            int cvport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));

            if (tileMode == 0 && cvport > 1)
            {
                doc.Editor.SwitchToPaperSpace();
            }
        }
        catch
        {
            // If reading or switching fails, it falls back to setting CVPORT to 1 and ignores any
            // further error, so navigation continues either way.
            try
            {
                Application.SetSystemVariable("CVPORT", 1);
            }
            catch
            {
            }
        }
    }

    private static void ZoomToExtents(
        Editor ed,
        Extents3d worldExtents,
        double contextMultiplier,
        double minimumSize,
        bool centerTarget)
    {
        Matrix3d wcsToDcs;

        using (ViewTableRecord view = ed.GetCurrentView())
        {
            // Moving the target first centres the world-to-display transform on the object, so the
            // object's centre projects to the display origin.
            if (centerTarget)
            {
                view.Target = CenterOf(worldExtents);
            }

            wcsToDcs = BuildWorldToDisplayTransform(view);

            // 8 个角点都投影一遍，得到屏幕空间的包围框。
            System.Collections.Generic.List<Point3d> corners = CornersOf(worldExtents)
                .Select(p => p.TransformBy(wcsToDcs))
                .ToList();

            double minX = corners.Min(p => p.X);
            double maxX = corners.Max(p => p.X);
            double minY = corners.Min(p => p.Y);
            double maxY = corners.Max(p => p.Y);

            // Example for an ordinary row: a projected box of 2 by 0.5 becomes 2 by 1 after the
            // 1-unit floor, then 60 by 30 after padding. With a 300 by 200 view (aspect 1.5), the
            // ratio 2 exceeds 1.5, so the height grows to 40 and the view becomes 60 by 40.
            double width = Math.Max(maxX - minX, minimumSize);
            double height = Math.Max(maxY - minY, minimumSize);

            width *= contextMultiplier;
            height *= contextMultiplier;

            // Honor the viewport's aspect ratio so the selected object is not
            // cropped on the long axis.
            double viewAspect = view.Width / view.Height;

            if (width / height > viewAspect)
            {
                height = width / viewAspect;
            }
            else
            {
                width = height * viewAspect;
            }

            view.Width = width;
            view.Height = height;
            // CenterPoint is in display coordinates, so the centre of the projected box is used
            // directly.
            view.CenterPoint = new Point2d(
                (minX + maxX) / 2.0,
                (minY + maxY) / 2.0);

            ed.SetCurrentView(view);
        }
    }

    /// <summary>
    /// Builds the world->display transform as the inverse of the view's
    /// display->world transform around the view target.
    /// </summary>
    private static Matrix3d BuildWorldToDisplayTransform(ViewTableRecord view)
    {
        // Composition runs right to left: the display plane is oriented along the view direction,
        // shifted to the target, and then the twist is undone about the view direction through the
        // target.
        Matrix3d displayToWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
        displayToWorld = Matrix3d.Displacement(view.Target - Point3d.Origin) * displayToWorld;
        displayToWorld = Matrix3d.Rotation(
            -view.ViewTwist, view.ViewDirection, view.Target) * displayToWorld;

        return displayToWorld.Inverse();
    }

    private static Point3d CenterOf(Extents3d extents)
    {
        return new Point3d(
            (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
            (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
            (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
    }

    private static bool IsLineLike(TagAuditItem item)
    {
        // True when any of the five name and source fields contains one of the tokens.
        return new[]
        {
            item.SourceClassName,
            item.TagClassName,
            item.DisplayClassName,
            item.AuditSourceKey,
            item.AuditSourceDisplayName
        }.Any(value =>
            ContainsToken(value, "Line") ||
            ContainsToken(value, "PipeLine") ||
            ContainsToken(value, "SignalLine") ||
            ContainsToken(value, "P3dLine"));
    }

    private static bool ContainsToken(string value, string token)
    {
        // Null or blank values never match; matching is a case-insensitive substring search.
        return !string.IsNullOrWhiteSpace(value) &&
               value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// All eight corners are needed because a tilted or twisted view can make any of them the
    /// extreme point on screen.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Point3d> CornersOf(
        Extents3d extents)
    {
        Point3d min = extents.MinPoint;
        Point3d max = extents.MaxPoint;

        yield return new Point3d(min.X, min.Y, min.Z);
        yield return new Point3d(min.X, min.Y, max.Z);
        yield return new Point3d(min.X, max.Y, min.Z);
        yield return new Point3d(min.X, max.Y, max.Z);
        yield return new Point3d(max.X, min.Y, min.Z);
        yield return new Point3d(max.X, min.Y, max.Z);
        yield return new Point3d(max.X, max.Y, min.Z);
        yield return new Point3d(max.X, max.Y, max.Z);
    }
}
