/*
 * Takes a validation row linked to a Plant 3D object and brings that object into view in its
 * drawing. QueueZoomToAsync checks the target, reads a not-yet-open drawing file fully on a worker
 * thread, stores the row and callback in two static fields, and hooks the AutoCAD Idle event. On
 * idle, RunQueuedZoom takes and clears those fields, then ZoomToResult resolves or opens the
 * document, activates it, reads the object's extents under a document lock, fits the view,
 * restores viewport mode and selects the object. Every outcome is reported as a
 * ValidationNavigationResult, and all exceptions become error results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core;

public static partial class ValidationNavigationService
{
    /// <summary>
    /// Only one target can be pending: a later QueueZoomToAsync overwrites this and the callback
    /// before the Idle handler runs, and RunQueuedZoom clears both.
    /// </summary>
    private static ValidationRow? _queuedZoomRow;
    private static Action<ValidationNavigationResult>? _queuedZoomCallback;

    /// <summary>
    /// The Ok returned here only means the zoom was queued; the real zoom outcome arrives later
    /// through the callback and RunQueuedZoom's return value.
    /// </summary>
    public static async Task<ValidationNavigationResult> QueueZoomToAsync(ValidationRow row, Action<ValidationNavigationResult>? callback = null)
    {
        var result = ValidateZoomTarget(row);
        if (!result.Success)
        {
            return result;
        }

        // Reaching this point means ValidateZoomTarget succeeded, so if the drawing is open
        // neither by path nor by name, its file was seen on disk and only needs reading.
        if (row is not null
            && !string.IsNullOrWhiteSpace(row.DrawingPath)
            && FindOpenDocument(row.DrawingPath) is null
            && FindOpenDocumentByName(row.DrawingName) is null)
        {
            // Awaited before the queue fields are set, so a failed read returns an error and
            // leaves any previously queued target untouched.
            var downloadResult = await ValidationDrawingFileService.EnsureDownloadedAsync(row.DrawingPath);
            if (!downloadResult.Success)
            {
                return ValidationNavigationResult.Error(downloadResult.Message!);
            }
        }

        _queuedZoomRow = row;
        _queuedZoomCallback = callback;
        // The zoom runs when AutoCAD next goes idle; QueuedZoomIdle removes itself before running
        // it.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += QueuedZoomIdle;
        return ValidationNavigationResult.Ok("Opening drawing and zooming...");
    }

    /// <summary>
    /// Check order: open by full path, file on disk, open by file name; with no path only a name
    /// match succeeds. This follows the same order ResolveDocument uses to find the document later.
    /// </summary>
    private static ValidationNavigationResult ValidateZoomTarget(ValidationRow row)
    {
        if (row is null)
        {
            return ValidationNavigationResult.Error("No row is available.");
        }

        if (row.DataLinksManager is null || row.RowId <= 0)
        {
            return ValidationNavigationResult.Error("This row is not linked to a Plant 3D object.");
        }

        if (!string.IsNullOrWhiteSpace(row.DrawingPath))
        {
            if (FindOpenDocument(row.DrawingPath) is not null)
            {
                return ValidationNavigationResult.Ok("Drawing is already open.");
            }

            if (File.Exists(row.DrawingPath))
            {
                return ValidationNavigationResult.Ok("Drawing file exists.");
            }

            if (FindOpenDocumentByName(row.DrawingName) is not null)
            {
                return ValidationNavigationResult.Ok("Drawing is already open.");
            }

            return ValidationNavigationResult.Error($"Drawing file does not exist: {row.DrawingPath}");
        }

        if (FindOpenDocumentByName(row.DrawingName) is not null)
        {
            return ValidationNavigationResult.Ok("Drawing is already open.");
        }

        return ValidationNavigationResult.Error("Drawing path is not available. Open the drawing and try again.");
    }

    /// <summary>
    /// Both fields are read and cleared before zooming, so a queued target runs at most once; the
    /// callback receives the same result that is returned.
    /// </summary>
    public static ValidationNavigationResult RunQueuedZoom()
    {
        var row = _queuedZoomRow;
        var callback = _queuedZoomCallback;
        _queuedZoomRow = null;
        _queuedZoomCallback = null;

        var result = row is null
            ? ValidationNavigationResult.Error("No queued zoom target was found.")
            : ZoomToResult(row);

        callback?.Invoke(result);
        return result;
    }

    /// <summary>
    /// Synchronous variant with no queueing, download or path validation; callers get only the
    /// message text.
    /// </summary>
    public static string ZoomTo(ValidationRow row)
    {
        return ZoomToResult(row).Message;
    }

    private static ValidationNavigationResult ZoomToResult(ValidationRow row)
    {

        try
        {
            if (row is null)
            {
                return ValidationNavigationResult.Error("No row is available.");
            }

            // Repeated here because ZoomTo reaches this method without ValidateZoomTarget.
            if (row.DataLinksManager is null || row.RowId <= 0)
            {
                return ValidationNavigationResult.Error("This row is not linked to a Plant 3D object.");
            }

            var document = ResolveDocument(row);
            if (document is null)
            {
                return ValidationNavigationResult.Error(string.IsNullOrWhiteSpace(row.DrawingPath)
                    ? "Drawing path is not available. Open the drawing and try again."
                    : $"Could not open drawing: {row.DrawingPath}");
            }

            // Activating first matters because the viewport helpers read TILEMODE and CVPORT
            // through the application, which reflect the active document.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
            // Records whether a layout was current, so ActivateViewAfterZoom knows whether to
            // switch back into model space.
            var viewportState = DeactivateActivePaperSpaceViewport(document);
            var objectId = FindObjectId(row, document);
            if (objectId.IsNull)
            {
                return ValidationNavigationResult.Error("Linked object was not found in the drawing.");
            }

            // Stays null when the object is not an Entity or its GeometricExtents throws; both
            // cases end in the "not a drawable entity" error.
            Extents3d? extents = null;
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity)
                {
                    try
                    {
                        extents = entity.GeometricExtents;
                    }
                    catch
                    {
                        // Keep current view if extents are unavailable.
                    }
                }

                transaction.Commit();
            }

            if (extents is null)
            {
                return ValidationNavigationResult.Error("Linked object is not a drawable entity.");
            }

            // A factor of 10 makes the view ten times the object's projected size; for piping rows
            // the view target is also moved to the object's center.
            ZoomToExtents(document.Editor, extents.Value, 10.0, centerViewTarget: row.SourceKind == ValidatorSourceKind.Piping);
            ActivateViewAfterZoom(document, viewportState);
            // Leaves the object selected as the implied (pickfirst) selection once the zoom
            // finishes.
            document.Editor.SetImpliedSelection(new[] { objectId });
            document.Editor.UpdateScreen();
            return ValidationNavigationResult.Ok("Zoomed to linked object.");
        }
        catch (Exception ex)
        {
            return ValidationNavigationResult.Error($"Zoom failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolution order: document already open at the path, then the file opened from disk, then an
    /// open document whose file name matches DrawingName; null if none apply.
    /// </summary>
    internal static Document? ResolveDocument(ValidationRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.DrawingPath))
        {
            var open = FindOpenDocument(row.DrawingPath!);
            if (open is not null)
            {
                return open;
            }

            if (File.Exists(row.DrawingPath!))
            {
                return EnsureOpen(row.DrawingPath!);
            }
        }

        if (!string.IsNullOrWhiteSpace(row.DrawingName))
        {
            var openByName = FindOpenDocumentByName(row.DrawingName!);
            if (openByName is not null)
            {
                return openByName;
            }
        }

        return null;
    }

    /// <summary>
    /// Matching is by PathsEqual, so "C:\P\A.dwg" and "c:\p\a.dwg" are the same document.
    /// </summary>
    private static Document? FindOpenDocument(string path)
    {
        foreach (Document document in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            if (PathsEqual(document.Name, path))
            {
                return document;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches either the bare name or the full name, so DrawingName "Unit1.dwg" becomes "Unit1"
    /// and matches a document named "C:\Work\Unit1.dwg".
    /// </summary>
    private static Document? FindOpenDocumentByName(string drawingName)
    {
        if (string.IsNullOrWhiteSpace(drawingName))
        {
            return null;
        }

        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(drawingName);
        foreach (Document document in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
        {
            var documentName = "";
            try
            {
                documentName = Path.GetFileNameWithoutExtension(document.Name);
            }
            catch
            {
                // Ignore transient document names.
            }

            if (string.Equals(documentName, fileNameWithoutExtension, StringComparison.OrdinalIgnoreCase)
                || string.Equals(documentName, drawingName, StringComparison.OrdinalIgnoreCase))
            {
                return document;
            }
        }

        return null;
    }

    /// <summary>
    /// Opened with read-only set to false; any exception from Open becomes null, which ZoomToResult
    /// reports as "Could not open drawing".
    /// </summary>
    private static Document? EnsureOpen(string path)
    {
        var open = FindOpenDocument(path);
        if (open is not null)
        {
            return open;
        }

        try
        {
            return Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// TILEMODE 0 means a layout is current, and CVPORT above 1 means a floating viewport is
    /// active; that viewport is left so paper space is current during the zoom.
    /// </summary>
    private static ViewportActivationState DeactivateActivePaperSpaceViewport(Document document)
    {
        try
        {
            var tileMode = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE"));
            var currentViewport = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"));

            if (tileMode == 0 && currentViewport > 1)
            {
                document.Editor.SwitchToPaperSpace();
                return new ViewportActivationState(IsPaperSpaceLayout: true, WasPaperSpaceViewportActive: true);
            }

            return new ViewportActivationState(IsPaperSpaceLayout: tileMode == 0, WasPaperSpaceViewportActive: false);
        }
        catch
        {
            // If the system variables cannot be read, CVPORT is set to 1 as a fallback and the
            // returned state marks no layout, so nothing is restored afterwards.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CVPORT", 1);
            }
            catch
            {
                // Zoom can still proceed if the deactivation variable is unavailable.
            }
        }

        return new ViewportActivationState(IsPaperSpaceLayout: false, WasPaperSpaceViewportActive: false);
    }

    /// <summary>
    /// Only IsPaperSpaceLayout is checked: on any layout where CVPORT reads 1 after the zoom, the
    /// editor switches into model space through a viewport.
    /// </summary>
    private static void ActivateViewAfterZoom(Document document, ViewportActivationState viewportState)
    {
        if (!viewportState.IsPaperSpaceLayout)
        {
            return;
        }

        try
        {
            var tileMode = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE"));
            var currentViewport = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"));

            if (tileMode == 0 && currentViewport == 1)
            {
                document.Editor.SwitchToModelSpace();
            }
        }
        catch
        {
            // Viewport activation is a display nicety; the zoom already succeeded.
        }
    }

    /// <summary>
    /// Projects all eight corners into display coordinates, takes their bounding box, scales it by
    /// factor and widens one side to the view's aspect ratio. Example: a 4 by 2 box at factor 10
    /// gives 40 by 20; with aspect 16/9, 40/20 = 2 exceeds 1.78, so height becomes 40 / 1.78 =
    /// 22.5. A flat or point object is clamped to 1 unit per side.
    /// </summary>
    private static void ZoomToExtents(Autodesk.AutoCAD.EditorInput.Editor editor, Extents3d extents, double factor, bool centerViewTarget)
    {
        using var currentView = editor.GetCurrentView();
        if (centerViewTarget)
        {
            // Set before the transform is built, so display coordinates are measured from the new
            // target and the object's center maps to the display origin.
            currentView.Target = CenterOf(extents);
        }

        var wcsToDcs = BuildWorldToDisplayTransform(currentView);
        var screenPoints = CornersOf(extents).Select(p => p.TransformBy(wcsToDcs)).ToList();

        var minX = screenPoints.Min(p => p.X);
        var maxX = screenPoints.Max(p => p.X);
        var minY = screenPoints.Min(p => p.Y);
        var maxY = screenPoints.Max(p => p.Y);

        var width = Math.Max(maxX - minX, 1.0) * factor;
        var height = Math.Max(maxY - minY, 1.0) * factor;
        var aspect = currentView.Width / currentView.Height;

        if (width / height > aspect)
        {
            height = width / aspect;
        }
        else
        {
            width = height * aspect;
        }

        currentView.Width = width;
        currentView.Height = height;
        // The center is taken from the projected box, so it is in display coordinates as
        // SetCurrentView expects.
        currentView.CenterPoint = new Point2d((minX + maxX) / 2.0, (minY + maxY) / 2.0);
        editor.SetCurrentView(currentView);
    }

    /// <summary>
    /// Composes display-to-world from the view plane, the target offset and the negated twist about
    /// the view direction, then inverts it to map world points into display coordinates.
    /// </summary>
    private static Matrix3d BuildWorldToDisplayTransform(ViewTableRecord view)
    {
        var displayToWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
        displayToWorld = Matrix3d.Displacement(view.Target - Point3d.Origin) * displayToWorld;
        displayToWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * displayToWorld;
        return displayToWorld.Inverse();
    }

    private static Point3d CenterOf(Extents3d extents)
    {
        return new Point3d(
            (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
            (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
            (extents.MinPoint.Z + extents.MaxPoint.Z) / 2.0);
    }

    /// <summary>
    /// All eight corners are needed because under an arbitrary view direction any of them can form
    /// the edge of the projected box.
    /// </summary>
    private static IEnumerable<Point3d> CornersOf(Extents3d extents)
    {
        var min = extents.MinPoint;
        var max = extents.MaxPoint;
        yield return new Point3d(min.X, min.Y, min.Z);
        yield return new Point3d(min.X, min.Y, max.Z);
        yield return new Point3d(min.X, max.Y, min.Z);
        yield return new Point3d(min.X, max.Y, max.Z);
        yield return new Point3d(max.X, min.Y, min.Z);
        yield return new Point3d(max.X, min.Y, max.Z);
        yield return new Point3d(max.X, max.Y, min.Z);
        yield return new Point3d(max.X, max.Y, max.Z);
    }

    /// <summary>
    /// Both paths are expanded to full form and compared ordinally ignoring case; if expansion
    /// throws, that side keeps its raw string.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        try
        {
            left = Path.GetFullPath(left);
        }
        catch
        {
            // Compare the original strings if one path is malformed.
        }

        try
        {
            right = Path.GetFullPath(right);
        }
        catch
        {
            // Compare the original strings if one path is malformed.
        }

        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private readonly record struct ViewportActivationState(bool IsPaperSpaceLayout, bool WasPaperSpaceViewportActive);

    /// <summary>
    /// Unsubscribing first means each subscription runs the queued zoom once, even if RunQueuedZoom
    /// throws or takes long.
    /// </summary>
    private static void QueuedZoomIdle(object? sender, EventArgs e)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= QueuedZoomIdle;
        RunQueuedZoom();
    }
}

/// <summary>
/// Message is null on success and carries the reason on failure.
/// </summary>
internal sealed record DrawingFileResult(bool Success, string? Message)
{
    public static DrawingFileResult Ok() => new(true, null);

    public static DrawingFileResult Error(string message) => new(false, message);
}

internal static class ValidationDrawingFileService
{
    /// <summary>
    /// 1 MiB, used both as the FileStream buffer and as the read chunk size.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Task.Run keeps the full-file read, which can be slow for remote-backed files, off the
    /// caller's thread.
    /// </summary>
    public static Task<DrawingFileResult> EnsureDownloadedAsync(string path)
    {
        return Task.Run(() => EnsureDownloaded(path));
    }

    private static DrawingFileResult EnsureDownloaded(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return DrawingFileResult.Error("Drawing path is empty.");
        }

        if (!File.Exists(path))
        {
            return DrawingFileResult.Error($"Drawing file does not exist: {path}");
        }

        try
        {
            // Sharing ReadWrite and Delete lets other processes keep the file open for writing or
            // deleting while it is read; SequentialScan suits the single forward pass.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BufferSize, FileOptions.SequentialScan);
            var buffer = new byte[BufferSize];
            while (stream.Read(buffer, 0, buffer.Length) > 0)
            {
                // Draining the stream forces placeholder-backed content to hydrate.
            }

            return DrawingFileResult.Ok();
        }
        catch (Exception ex)
        {
            return DrawingFileResult.Error($"Could not download/open drawing from Autodesk Docs:\n{path}\n\n{ex.Message}");
        }
    }
}

/// <summary>
/// Message is always set, for success as well as failure, since callers show it directly.
/// </summary>
public sealed record ValidationNavigationResult(bool Success, string Message)
{
    public static ValidationNavigationResult Ok(string message) => new(true, message);

    public static ValidationNavigationResult Error(string message) => new(false, message);
}
