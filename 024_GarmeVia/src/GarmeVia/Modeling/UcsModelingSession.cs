/*
 * Temporarily swaps the active viewport's user coordinate system for a movable modeling frame,
 * then puts the drawing back. The constructor saves the current UCS matrix, UCSFOLLOW, viewport
 * and named UCS, then installs a frame pivoted at the given point; the static Active slot allows
 * one session at a time. Frame changes happen only while the owning document and viewport stay
 * current. Dispose clears the slot and restores the saved state.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Text.Json;

namespace GarmeVia.Modeling;

internal sealed class UcsModelingSession : IDisposable
{
    internal static UcsModelingSession Active { get; private set; }
    internal Document Document { get; }
    internal Editor Editor => Document.Editor;
    internal ModelingFrame InitialFrame { get; }
    internal ModelingFrame Frame { get; private set; }
    /// <summary>
    /// Rises by one on each successful SetFrame call.
    /// </summary>
    internal long Revision { get; private set; }
    internal Action<char, bool> RotateDraft { get; set; }
    internal Action ResetDraft { get; set; }
    private readonly Matrix3d _originalUcs;
    private readonly object _originalFollow;
    private readonly ObjectId _viewportId;
    private readonly ObjectId _originalNamedUcs;
    private bool _disposed;

    internal UcsModelingSession(Document document, Point3d pivot)
    {
        if (Active != null) throw new InvalidOperationException("A UCS modeling command is already active.");
        Document = document;
        _originalUcs = document.Editor.CurrentUserCoordinateSystem;
        _originalFollow = Application.GetSystemVariable("UCSFOLLOW");
        _viewportId = document.Editor.ActiveViewportId;
        using (var tr = document.Database.TransactionManager.StartTransaction())
            _originalNamedUcs = ((ViewportTableRecord)tr.GetObject(_viewportId, OpenMode.ForRead)).UcsName;
        var current = _originalUcs.CoordinateSystem3d;
        // Keeps the current UCS axes but moves the origin to the pivot, e.g. the world UCS with
        // pivot (5,2,0) gives origin (5,2,0) and the world axes.
        InitialFrame = new ModelingFrame(P(pivot), V(current.Xaxis), V(current.Yaxis), V(current.Zaxis));
        Frame = InitialFrame;
        // If either step fails, Restore puts back the saved state before rethrowing, and Active
        // stays unset.
        try
        {
            Application.SetSystemVariable("UCSFOLLOW", 0);
            document.Editor.CurrentUserCoordinateSystem = Matrix(Frame);
            Active = this;
        }
        catch
        {
            Restore();
            throw;
        }
    }

    private bool IsOwnerDocument =>
        ReferenceEquals(Document, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);

    private bool IsOwnerViewport =>
        IsOwnerDocument && Editor.ActiveViewportId == _viewportId;

    internal bool IsCurrent => !_disposed && IsOwnerViewport;

    internal void SetFrame(ModelingFrame frame, bool refresh = true)
    {
        // Blocks changes after disposal or after the user switched drawing or viewport, so the
        // matrix is not written into another viewport.
        if (!IsCurrent) throw new InvalidOperationException("The active drawing or viewport changed.");
        Editor.CurrentUserCoordinateSystem = Matrix(frame);
        Frame = frame;
        Revision++;
        if (refresh) RefreshScreen();
    }

    /// <summary>
    /// Refresh is best effort: a failed screen update is swallowed.
    /// </summary>
    internal void RefreshScreen() { try { Editor.UpdateScreen(); } catch { } }
    internal void Rotate(char axis, bool negative)
    {
        // A set draft callback takes over the rotation, and the frame is left untouched.
        if (RotateDraft != null) { RotateDraft(axis, negative); return; }
        SetFrame(Frame.Rotate(axis, negative));
    }
    internal void Reset()
    {
        if (ResetDraft != null) { ResetDraft(); return; }
        // Returns to the initial axes but keeps the current origin.
        SetFrame(InitialFrame.At(Frame.Origin));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The slot is cleared only while it still points at this session.
        if (ReferenceEquals(Active, this)) Active = null;
        RotateDraft = null; ResetDraft = null;
        Restore();
    }

    private void Restore()
    {
        bool ownsDocument = IsOwnerDocument;
        bool ownsViewport = IsOwnerViewport;
        // An inactive owning document is locked before its database is written; the view is saved
        // only in the owning viewport, so resetting the UCS does not move it.
        using (ownsDocument ? null : Document.LockDocument())
        using (ViewTableRecord view = ownsViewport ? Editor.GetCurrentView() : null)
        try
        {
            if (ownsViewport) Editor.CurrentUserCoordinateSystem = _originalUcs;
            using (var tr = Document.Database.TransactionManager.StartTransaction())
            {
                var vp = (ViewportTableRecord)tr.GetObject(_viewportId, OpenMode.ForWrite);
                // Reuses the named UCS if it still exists, otherwise rebuilds one from the saved
                // origin and axes.
                if (!_originalNamedUcs.IsNull && !_originalNamedUcs.IsErased)
                    vp.SetUcs(_originalNamedUcs);
                else
                {
                    var cs = _originalUcs.CoordinateSystem3d;
                    vp.SetUcs(cs.Origin, cs.Xaxis, cs.Yaxis);
                }
                vp.UcsFollowMode = Convert.ToInt32(_originalFollow) != 0;
                tr.Commit();
                if (ownsViewport) Editor.UpdateTiledViewportsFromDatabase();
            }
        }
        finally
        {
            // Runs even if the transaction throws, but only touches the editor in the owning
            // viewport.
            if (ownsViewport)
            {
                Application.SetSystemVariable("UCSFOLLOW", _originalFollow);
                if (view != null) Editor.SetCurrentView(view);
            }
        }
    }

    internal static ModelingPoint P(Point3d p) => new(p.X, p.Y, p.Z);
    internal static ModelingPoint V(Vector3d v) => new(v.X, v.Y, v.Z);
    internal static Point3d P(ModelingPoint p) => new(p.X, p.Y, p.Z);
    internal static Vector3d V(ModelingPoint p) => new(p.X, p.Y, p.Z);
    /// <summary>
    /// Maps the world axes onto the frame, giving the UCS-to-world matrix the editor expects.
    /// </summary>
    internal static Matrix3d Matrix(ModelingFrame f) =>
        Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, P(f.Origin), V(f.X), V(f.Y), V(f.Z));
}

public static class UcsShortcutCommands
{
    [CommandMethod("RKUCS_SHORTCUTS", CommandFlags.NoHistory)]
    public static void Setup()
    {
        // Setup is scheduled only when the license check returns true.
        if (ToolkitLicense.EnsureLicensed()) UcsShortcutSetup.Schedule();
    }
}
