/*
 * Keeps clip-box state for each open drawing and switches a display overrule on and off so that
 * model views are clipped or isolated to a world-aligned box. Public commands (select, draw, edit
 * a face, zoom, restore) check that the Model tab is in use, build or change a ClipBox, and then
 * pass it through Apply or SetBox into the current drawing's Session. Refresh then redraws the box
 * overlay, asks ClipRegenScheduler for a regen and raises Changed for listeners. Database,
 * document, system-variable and plot events clear cached bounds and queue a deferred refresh that
 * runs on the next idle tick with no command in progress. Initialize must run before events are
 * wired; every command path calls it through CanUse.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Drawable = Autodesk.AutoCAD.GraphicsInterface.Drawable;
using Plant3DToolkit.UI;
using Plant3DClipper.Models;
namespace Plant3DClipper.Core;
/// <summary>Coordinates document-specific clipping state, the box overlay and redraws.</summary>
public static class ClipperService {
    /// <summary>
    /// State for one drawing: the box is kept even while clipping is off, so Restore and RestoreAll
    /// keep the user's box, and Message is the text shown through Status.
    /// </summary>
    private sealed class Session {
        internal ClipBox Box;
        internal bool Active;
        internal bool Show = true;
        /// <summary>
        /// Cache of geometric extents by object id, filled lazily by BoundsFor and cleared in full
        /// by any append, modify, erase or xref change in the same database.
        /// </summary>
        internal readonly ConcurrentDictionary<ObjectId, Extents3d> Bounds = new();
internal string Message = "Select components or draw an isolation box.";
    }
    /// <summary>
    /// Keyed by Database, not Document; an entry is added the first time Current is read for the
    /// active drawing, and that also hooks the database events.
    /// </summary>
    private static readonly ConcurrentDictionary<Database, Session> Sessions = new();
    /// <summary>
    /// One overrule instance serves all drawings; it is registered on the first Apply and removed
    /// by UnregisterIfIdle once no session is active.
    /// </summary>
    private static readonly ClipDisplayOverrule Display = new();
    private static ClipBoxOverlay _overlay;
    private static PlotReactorManager _plot;
    private static bool _initialized;
    private static bool _registered;
    private static bool _refreshQueued;
    private static bool _activationQueued;
    /// <summary>
    /// Volatile because ActiveBox reads it from the display path while the plot reactor sets it.
    /// </summary>
    internal static volatile bool Plotting;
    public static event Action Changed;
    public static event Action FaceEdited;
    private static Document Document => Application.DocumentManager.MdiActiveDocument;
    /// <summary>
    /// Even a read-only query such as Status or IsActive creates a session, with its event hooks,
    /// for the active drawing.
    /// </summary>
    private static Session Current => Document is null ? null : Sessions.GetOrAdd(Document.Database, CreateSession);
    /// <summary>
    /// Hands callers Box.Clone() rather than the stored instance, so callers build their changes on
    /// the result and pass them back through SetBox or Apply.
    /// </summary>
    public static ClipBox CurrentBox => Current?.Box?.Clone();
    public static bool IsActive => Current?.Active ?? false;
    /// <summary>
    /// Spans every open drawing, unlike IsActive, which reads only the active one.
    /// </summary>
    public static bool HasActiveClipping => Sessions.Values.Any(s => s.Active);
    public static bool ShowBox => Current?.Show ?? true;
    public static string Status => Current?.Message ?? "Open a model drawing to use Clipper.";

    /// <summary>
    /// Every handler added here must be removed in Unwatch, which is called when the document
    /// closes and on Shutdown.
    /// </summary>
    private static Session CreateSession(Database database) {
        database.ObjectModified += ObjectChanged;
        database.ObjectAppended += ObjectChanged;
        database.ObjectErased += ObjectErased;
        database.XrefSubCommandEnd += XrefChanged;
        return new Session();
    }
    /// <summary>
    /// Looks up the session without creating one, so entities from untracked databases get null. On
    /// a cache miss it reads GeometricExtents and stores them. A throw gives null and is not
    /// cached, so the read is retried on the next call.
    /// </summary>
    internal static Extents3d? BoundsFor(Entity entity) {
        if (!Sessions.TryGetValue(entity.Database, out Session session))
            return null;
        if (session.Bounds.TryGetValue(entity.ObjectId, out Extents3d bounds))
            return bounds;
        try {
            Extents3d value = entity.GeometricExtents;
            session.Bounds[entity.ObjectId] = value;
            return value;
        } catch { return null; }
    }
    /// <summary>
    /// Any change clears the whole cache, not just the changed id.
    /// </summary>
    private static void ObjectChanged(object sender, ObjectEventArgs e) {
        if (sender is Database database && Sessions.TryGetValue(database, out Session session))
            session.Bounds.Clear();
    }
    private static void ObjectErased(object sender, ObjectErasedEventArgs e) {
        if (sender is Database database && Sessions.TryGetValue(database, out Session session))
            session.Bounds.Clear();
    }

    private static void Unwatch(Database database) {
        database.ObjectModified -= ObjectChanged;
        database.ObjectAppended -= ObjectChanged;
        database.ObjectErased -= ObjectErased;
        database.XrefSubCommandEnd -= XrefChanged;
    }
    /// <summary>
    /// Xref reloads and similar changes alter geometry without per-object events the cache can rely
    /// on, so the cache is cleared; a redraw is queued only while clipping is on.
    /// </summary>
    private static void XrefChanged(object sender, XrefSubCommandEventArgs e) {
        if (sender is not Database database || !Sessions.TryGetValue(database, out Session session))
            return;
        session.Bounds.Clear();
        if (session.Active)
            QueueRefresh();
    }

    /// <summary>
    /// Gives no box while plotting or when TileMode is off, so plots and layouts draw unclipped.
    /// The stored box is returned, not a clone.
    /// </summary>
    internal static ClipBox ActiveBox(Database database) {
        try {
            if (Plotting || !database.TileMode)
                return null;
            return Sessions.TryGetValue(database, out Session session) && session.Active ? session.Box : null;
        } catch { return null; }
    }
    /// <summary>
    /// Safe to call repeatedly; CanUse and SetShowBox call it so that commands work before any
    /// explicit start-up.
    /// </summary>
    public static void Initialize() {
        if (_initialized)
            return;
        DocumentCollection documents = Application.DocumentManager;
        documents.DocumentActivated += DocumentActivated;
        documents.DocumentToBeDestroyed += DocumentClosing;
        Application.SystemVariableChanged += SystemVariableChanged;
        _overlay = new ClipBoxOverlay();
        _plot = new PlotReactorManager();
        _plot.BeginPlot += BeginPlot;
        _plot.EndPlot += EndPlot;
        _initialized = true;
    }

    /// <summary>
    /// Side effect: when the Model tab is not current, the session message is replaced and Changed
    /// is raised so the UI shows why nothing happened.
    /// </summary>
    private static bool CanUse() {
        Initialize();
        var doc = Document;
        if (doc is null)
            return false;
        // Both are required: TileMode on, and a current viewport number other than 1.
        bool modelTab = doc.Database.TileMode
            && Convert.ToInt32(Application.GetSystemVariable("CVPORT")) != 1;
        if (!modelTab) {
            Current.Message = "Clipper is available in model space. Switch to the Model tab.";
            Changed?.Invoke();
            return false;
        }
        return true;
    }
    /// <summary>
    /// Stores the box without turning clipping on; a refused CanUse returns quietly before
    /// validation, so an invalid box only throws on the Model tab.
    /// </summary>
    public static void SetBox(ClipBox box) {
        if (!CanUse())
            return;
        if (!box.Validate())
            throw new ArgumentException("Box bounds must be finite with positive width, depth and height; check appearance values.", nameof(box));
        Current.Box = box.Clone(); Refresh();
    }
    /// <summary>
    /// Order matters: the conflict check may cancel before anything changes, the overrule is
    /// registered before ready() runs, and ClipFailures is zeroed before Refresh so that the count
    /// read afterwards covers only drawing done during this Refresh.
    /// </summary>
    public static bool Apply(ClipBox box) {
        if (!CanUse())
            return false;
        if (!box.Validate())
            throw new ArgumentException("Box bounds must be finite with positive width, depth and height; check appearance values.", nameof(box));
        // Confirm returns an action to run once the user accepts, or null to cancel, in which case
        // no session state has been touched.
        if (DisplayToolConflict.Confirm(false) is not { } ready)
            return false;
        Session session = Current;
        // Overruling is switched on globally here and is not switched off by UnregisterIfIdle or
        // Shutdown.
        if (!_registered) {
            Overrule.AddOverrule(RXObject.GetClass(typeof(Drawable)), Display, true);
            _registered = true;
            Overrule.Overruling = true;
        }
        ready();
        session.Box = box.Clone();
        session.Active = true;
        Display.ClipFailures = 0;
        session.Message = box.ExactClipping ? "Face clipping active. Custom Plant graphics may remain whole; no cut caps." : "Isolation active: intersecting native objects stay whole; blocks and references are clipped at faces.";
        Refresh();
        // Replaces the message set above when the overrule reports drawing calls that could not be
        // face-clipped.
        if (Display.ClipFailures > 0) {
            session.Message = $"Isolation active. Face clipping was unavailable in {Display.ClipFailures} drawing calls; those objects remain whole.";
            Changed?.Invoke();
        }
        return true;
    }
    /// <summary>
    /// Turns off and hides every active session but keeps each box, then removes the overrule,
    /// since no session is active now, and requests a regen for every open document that has a
    /// session.
    /// </summary>
    public static void RestoreAll() {
        foreach (Session session in Sessions.Values) {
            if (session.Active) {
                session.Active = false;
                session.Show = false;
                session.Message = "Clipping turned off for Color Rules. Your box and saved views are retained.";
            }
        }
        UnregisterIfIdle();
        UpdateOverlay();
        foreach (Document document in Application.DocumentManager) {
            if (Sessions.ContainsKey(document.Database))
                ClipRegenScheduler.Request(document);
        }
        Changed?.Invoke();
    }
    /// <summary>
    /// Affects only the active drawing; the overrule stays registered if another drawing is still
    /// clipping.
    /// </summary>
    public static void Restore() {
        Session session = Current;
        if (session is null)
            return;
        session.Active = false; session.Show = false; session.Message = "Full model restored. Your box and saved views are retained.";
        UnregisterIfIdle(); Refresh();
    }
    public static void SetShowBox(bool show) {
        Initialize();
        Session session = Current;
        if (session is null)
            return;
        session.Show = show; Refresh();
    }
    /// <summary>
    /// Uses the pickfirst set if there is one, otherwise prompts. Objects whose extents cannot be
    /// read are counted and skipped instead of ending the command.
    /// </summary>
    public static bool FromSelection() {
        if (!CanUse() || Document is not { } document)
            return false;
        PromptSelectionResult selected = document.Editor.SelectImplied();
        if (selected.Status != PromptStatus.OK || selected.Value.Count == 0)
            selected = document.Editor.GetSelection(new PromptSelectionOptions {
                MessageForAdding = "\nSelect model objects to bound: "
            });
        if (selected.Status != PromptStatus.OK)
            return false;
        Extents3d? bounds = null;
        var unreadable = 0;
        using (var trans = document.Database.TransactionManager.StartOpenCloseTransaction()) {
            foreach (var id in selected.Value.GetObjectIds()) {
                try {
                    if (trans.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                    Extents3d extents = entity.GeometricExtents;
                    // The nullable holds a struct, so AddExtents is applied to a copy, which is
                    // then stored back.
                    if (bounds.HasValue) { var current = bounds.GetValueOrDefault(); current.AddExtents(extents); bounds = current; } else bounds = extents;
                } catch { unreadable++; }
            }
        }
        if (!bounds.HasValue) {
            Current.Message = "The selection has no readable geometry bounds. Draw a box instead."; Changed?.Invoke();
            return false;
        }
        Extents3d extentsValue = bounds.GetValueOrDefault();
        var horizontal = Math.Max(extentsValue.MaxPoint.X - extentsValue.MinPoint.X, extentsValue.MaxPoint.Y - extentsValue.MinPoint.Y);
        var vertical = extentsValue.MaxPoint.Z - extentsValue.MinPoint.Z;
        // Margin is 2% of the largest span, e.g. extents 100 by 40 by 10 give horizontal 100,
        // vertical 10, so margin 2 and each face moves out by 2.
        double margin = Math.Max(horizontal, vertical) * .02;
        // A selection with zero size in every direction would give a zero margin, which would
        // leave a box with no width, depth or height; a margin of 1 is used instead.
        if (margin <= 0) margin = 1;
        // Starts from the current box so that its other settings carry over and only the bounds
        // are replaced.
        ClipBox box = CurrentBox ?? new ClipBox();
        box.MinX = extentsValue.MinPoint.X - margin;
        box.MinY = extentsValue.MinPoint.Y - margin;
        box.MinZ = extentsValue.MinPoint.Z - margin;
        box.MaxX = extentsValue.MaxPoint.X + margin;
        box.MaxY = extentsValue.MaxPoint.Y + margin;
        box.MaxZ = extentsValue.MaxPoint.Z + margin;
        if (!Apply(box))
            return false;
        Current.Show = true;
        Refresh();
        if (unreadable > 0)
            document.Editor.WriteMessage($"\nClipper: skipped {unreadable} selected objects without readable bounds.");
        return true;
    }
    /// <summary>
    /// Two phases: the footprint is dragged until its width and depth are positive, then the height
    /// is dragged or typed. Any cancel returns false, and the finally block restores the overlay on
    /// every exit.
    /// </summary>
    public static bool DrawBox() {
        if (!CanUse() || Document is not { } document)
            return false;
        try {
            _overlay?.Clear();
            PromptPointResult first = document.Editor.GetPoint("\nSpecify first box corner at its base elevation (world-aligned box): ");
            if (first.Status != PromptStatus.OK)
                return false;
            ViewTableRecord view = document.Editor.GetCurrentView();
            using (view) {
                ClipBoxDrawJig drag = new(first.Value, CurrentBox ?? new ClipBox(), ClipFaceJig.WorldToView(view));
                while (true) {
                    if (document.Editor.Drag(drag).Status != PromptStatus.OK)
                        return false;
                    if (drag.HasFootprint)
                        break;
                    document.Editor.WriteMessage("\nThe footprint needs positive width and depth. Specify another corner.");
                }
                drag.BeginHeight();
                ClipBox result;
                while (true) {
                    // When the jig cannot drag height, or the user asks for a number during the
                    // drag, the height is typed instead.
                    bool numeric = !drag.CanDragHeight;
                    if (!numeric) {
                        PromptResult dragged = document.Editor.Drag(drag);
                        numeric = drag.NumericHeightRequested;
                        if (!numeric && dragged.Status != PromptStatus.OK)
                            return false;
                    }
                    if (numeric) {
                        // The preview outline stays visible while the prompt waits for the typed
                        // height.
                        _overlay?.ShowOutline(drag.PreviewBox);
                        PromptDoubleOptions prompt = new("\nEnter box height (positive = up, negative = down): ") { AllowZero = false, AllowNegative = true, AllowNone = false };
                        PromptDoubleResult typed = document.Editor.GetDouble(prompt);
                        if (typed.Status != PromptStatus.OK)
                            return false;
                        _overlay?.Clear();
                        drag.SetHeight(typed.Value);
                    }
                    if (drag.Result is { } complete) {
                        result = complete;
                        break;
                    }
                    // A rejected height is reset to zero before the loop prompts again.
                    drag.SetHeight(0);
                    document.Editor.WriteMessage("\nThe box needs a finite, nonzero height. Try again.");
                }
                // The user can switch drawings during the prompts; the box is applied only if the
                // same document is still active.
                if (!Commands.SameDocument(document, Document))
                    return false;
                if (!Apply(result))
                    return false;
                Current.Show = true;
                Refresh();
                return true;
            }
        } finally { UpdateOverlay(); }
    }
    /// <summary>
    /// Faces are indexed 0 to 5 in the order of names. A keyword maps through IndexOf, and a picked
    /// point chooses a face centre.
    /// </summary>
    public static void EditBox() {
        if (!CanUse() || CurrentBox is not { } box || Document is not { } document)
            return;
        try {
            _overlay?.Show(box, true);
            using ViewTableRecord view = document.Editor.GetCurrentView();
            Matrix3d worldToView = ClipFaceJig.WorldToView(view);
            PromptPointOptions prompt = new("\nPick a yellow face-center marker or choose [Left/Right/Front/Back/Bottom/Top]: ");
            string[] names = ["Left", "Right", "Front", "Back", "Bottom", "Top"];
            foreach (string name in names) prompt.Keywords.Add(name);
            PromptPointResult selected = document.Editor.GetPoint(prompt);
            int face;
            if (selected.Status == PromptStatus.Keyword) face = Array.IndexOf(names, selected.StringResult);
            else if (selected.Status == PromptStatus.OK) {
                Point3d pick = selected.Value.TransformBy(worldToView);
                Point3d[] centers = ClipFaceJig.Centers(box);
                // Distance is measured in view X and Y only, so the centre nearest on screen wins,
                // whatever its depth.
                face = Enumerable.Range(0, centers.Length).OrderBy(i => {
                    Point3d center = centers[i].TransformBy(worldToView);
                    return new Point2d(center.X, center.Y).GetDistanceTo(new Point2d(pick.X, pick.Y));
                }).First();
            } else return;
            if (face < 0) return;
            EditFace(face);
        } finally { UpdateOverlay(); }
    }
    /// <summary>
    /// Faces 0 and 1 move along X, 2 and 3 along Y, 4 and 5 along Z. Changes go through Apply while
    /// clipping is on and through SetBox otherwise, and FaceEdited fires only when one of them has
    /// run.
    /// </summary>
    internal static void EditFace(int face, Point3d? anchor = null) {
        if (!CanUse() || face < 0 || face > 5 || CurrentBox is not { } box || Document is not { } document)
            return;
        try {
            using ViewTableRecord view = document.Editor.GetCurrentView();
            Matrix3d worldToView = ClipFaceJig.WorldToView(view);
            Vector3d axis = (face < 2 ? Vector3d.XAxis : face < 4 ? Vector3d.YAxis : Vector3d.ZAxis).TransformBy(worldToView);
            // When ProjectTravel returns null for this axis in view space, dragging is skipped and
            // the offset is typed.
            bool numeric = ClipFaceMath.ProjectTravel(0, 0, axis.X, axis.Y) is null;
            ClipBox result;
            if (!numeric) {
                _overlay?.Clear();
                ClipFaceJig drag = new(box, face, worldToView, anchor);
                PromptResult dragged = document.Editor.Drag(drag);
                numeric = drag.NumericDistanceRequested;
                if (!numeric && dragged.Status != PromptStatus.OK) return;
                // A drag that ends without a valid sample leaves the box unchanged.
                if (!numeric && !drag.ValidSample) return;
                result = drag.Result;
            } else result = box;
            if (numeric) {
                _overlay?.Show(box, false);
                PromptDoubleOptions prompt = new("\nFace offset along world axis (positive/negative): ") { AllowNegative = true, AllowZero = true, AllowNone = false };
                PromptDoubleResult typed = document.Editor.GetDouble(prompt);
                if (typed.Status != PromptStatus.OK) return;
                // The typed offset is applied to the box as it was before the drag, not to any
                // dragged result.
                var measured = ClipFaceMath.MoveFace(box, face, typed.Value);
                if (measured is null) { document.Editor.WriteMessage("\nInvalid face offset. The previous box is retained."); return; }
                result = measured;
            }
            if (!Commands.SameDocument(document, Document))
                return;
            if (IsActive) {
                if (!Apply(result))
                    return;
            } else SetBox(result);
            FaceEdited?.Invoke();
        } finally { UpdateOverlay(); }
    }
    /// <summary>
    /// Fits the view to the box: all eight corners are mapped into view coordinates and the view is
    /// sized and centred on them.
    /// </summary>
    public static void Zoom() {
        if (!CanUse() || CurrentBox is not { } box || Document is not { } document)
            return;
        using ViewTableRecord view = document.Editor.GetCurrentView();
        // View-to-world is built from the view direction, moved to the target and rotated by the
        // negative twist; its inverse maps world points into the view plane.
        Matrix3d viewToWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
        viewToWorld = Matrix3d.Displacement(view.Target - Point3d.Origin) * viewToWorld;
        viewToWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * viewToWorld;
        Matrix3d viewTransform = viewToWorld.Inverse();
        Extents3d viewExtents = new();
        foreach (double x in new[] { box.MinX, box.MaxX })
            foreach (double y in new[] { box.MinY, box.MaxY })
                foreach (double z in new[] { box.MinZ, box.MaxZ })
                    viewExtents.AddPoint(new Point3d(x, y, z).TransformBy(viewTransform));
        double ratio = view.Width / view.Height;
        // Keeps the current aspect ratio with a 15% margin, e.g. ratio 2 and extents 100 wide by
        // 30 tall give height max(30, 50) × 1.15 = 57.5 and width 115.
        view.Height = Math.Max(viewExtents.MaxPoint.Y - viewExtents.MinPoint.Y, (viewExtents.MaxPoint.X - viewExtents.MinPoint.X) / ratio) * 1.15;
        view.Width = view.Height * ratio;
        view.CenterPoint = new Point2d((viewExtents.MinPoint.X + viewExtents.MaxPoint.X) / 2, (viewExtents.MinPoint.Y + viewExtents.MaxPoint.Y) / 2);
        document.Editor.SetCurrentView(view);
    }
    /// <summary>
    /// Acts on the active drawing only; deferred callers come through QueueRefresh instead.
    /// </summary>
    private static void Refresh() {
        UpdateOverlay();
        ClipRegenScheduler.Request(Document);
        Changed?.Invoke();
    }
    /// <summary>
    /// Clears first, so the box disappears while plotting, in layouts, when Show is off or when no
    /// box exists. A failed draw leaves clipping in place and only changes the message.
    /// </summary>
    private static void UpdateOverlay() {
        _overlay?.Clear();
        if (Plotting || Document is not { Database: { TileMode: true } } || Current is not { Show: true, Box: { } box })
            return;
        try {
            _overlay?.Show(box, false);
        } catch { Current.Message = "Box overlay unavailable. Isolation and numeric box controls remain available."; }
    }
    /// <summary>
    /// Several triggers before the next idle tick add only one Idle handler.
    /// </summary>
    private static void QueueRefresh() {
        if (_refreshQueued)
            return;
        _refreshQueued = true;
        Application.Idle += RefreshOnIdle;
    }
    /// <summary>
    /// Stays subscribed while there is no usable document or a command is running, and retries on
    /// each idle tick until those conditions pass.
    /// </summary>
    private static void RefreshOnIdle(object sender, EventArgs e) {
        if (Document is not { } document || document.Database is not { } database
            || document.Database.IsDisposed || !string.IsNullOrEmpty(document.CommandInProgress))
            return;
        Application.Idle -= RefreshOnIdle;
        _refreshQueued = false;
        // After a document switch the newly active drawing's bounds are cleared before it is
        // redrawn.
        if (_activationQueued) {
            _activationQueued = false;
            if (Sessions.TryGetValue(database, out Session session))
                session.Bounds.Clear();
        }
        if (_initialized)
            Refresh();
    }
    private static void SystemVariableChanged(object sender, SystemVariableChangedEventArgs e) {
        if (e.Changed && (e.Name.Equals("TILEMODE", StringComparison.OrdinalIgnoreCase)
            || e.Name.Equals("CVPORT", StringComparison.OrdinalIgnoreCase)))
            QueueRefresh();
    }
    private static void DocumentActivated(object sender, DocumentCollectionEventArgs e) {
        _activationQueued = true;
        QueueRefresh();
    }
    /// <summary>
    /// The session is dropped and unhooked only while the database is not yet disposed, and the
    /// overrule is removed if the closing drawing was the last one clipping.
    /// </summary>
    private static void DocumentClosing(object sender, DocumentCollectionEventArgs e) {
        Document document = e.Document;
        if (document is null)
            return;
        ClipRegenScheduler.Forget(document);
        Database database = document.Database;
        if (database is not null && !database.IsDisposed && Sessions.TryRemove(database, out _))
            Unwatch(database);
        _overlay?.Clear();
        UnregisterIfIdle();
    }
    /// <summary>
    /// The overlay is cleared at once; after the plot, EndPlot's queued refresh draws it again.
    /// </summary>
    private static void BeginPlot(object sender, BeginPlotEventArgs e) { Plotting = true; _overlay?.Clear(); }

    private static void EndPlot(object sender, EndPlotEventArgs e) {
        Plotting = false; QueueRefresh();
    }

    /// <summary>
    /// Removes the overrule only when no drawing is clipping, so it never removes clipping that
    /// another document is still using.
    /// </summary>
    private static void UnregisterIfIdle() {
        if (!_registered || Sessions.Values.Any(session => session.Active))
            return;
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(Drawable)), Display);
        _registered = false;
    }
    /// <summary>
    /// Undoes Initialize. Sessions are cleared before UnregisterIfIdle, so the Any check finds none
    /// and a registered overrule is always removed.
    /// </summary>
    public static void Shutdown() {
        if (!_initialized)
            return;
        Application.DocumentManager.DocumentActivated -= DocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
        Application.SystemVariableChanged -= SystemVariableChanged;
        Application.Idle -= RefreshOnIdle;
        _refreshQueued = false;
        _activationQueued = false;
        ClipRegenScheduler.Shutdown();
        foreach (Database database in Sessions.Keys)
            Unwatch(database);
        Sessions.Clear();
        UnregisterIfIdle();
        _overlay?.Dispose(); _overlay = null;
        if (_plot is not null) {
            _plot.BeginPlot -= BeginPlot;
            _plot.EndPlot -= EndPlot;
            _plot = null;
        }
        Plotting = false;
        _initialized = false;
    }
}
