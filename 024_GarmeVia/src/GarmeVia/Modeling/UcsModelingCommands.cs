/*
 * Provides AutoCAD commands that draw a 3D polyline vertex by vertex, against a working frame that
 * follows the last vertex and can be turned in quarter turns about its own axes. DrawPolyline
 * takes the first point, opens a UcsModelingSession, and builds a UcsPolylineDraft holding the
 * accepted vertices and the current frame. It then drives a UcsPolylineJig in a loop: the jig
 * samples the cursor and draws the preview, and the loop applies keywords or accepts points.
 * Rotation requests come either as jig keywords or through transparent helper commands, which
 * reach the running draft via UcsModelingSession.Active; both paths keep the session frame, the
 * draft frame and the preview pointer in step. On Enter the vertices become an ordinary Polyline3d
 * appended to the current space.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace GarmeVia.Modeling
{
    public static class UcsModelingCommands
    {
        /// <summary>
        /// Drawing commands run modal, only in model space and outside the block editor.
        /// </summary>
        private const CommandFlags DrawingFlags = CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoBlockEditor;
        /// <summary>
        /// Transparent is what lets the helper commands be entered while the RKUCSPLINE jig prompt
        /// is still waiting for input.
        /// </summary>
        private const CommandFlags HelperFlags = CommandFlags.Transparent | CommandFlags.NoHistory | DrawingFlags;

        [CommandMethod("RKUCSPLINE", DrawingFlags)]
        public static void DrawWorkingPolyline() => DrawPolyline();

        [CommandMethod("RKUCS3DPOLY", DrawingFlags)]
        public static void DrawPolyline()
        {
            Run(document =>
            {
                // Captures the viewport so later checks can tell whether the user switched drawing
                // or viewport while a prompt was open.
                var context = document.Editor.ActiveViewportId;
                if (!IsContext(document, context)) { ChangedContext(); return; }
                var start = document.Editor.GetPoint("\nFirst 3D polyline point: ");
                if (!IsContext(document, context)) { ChangedContext(); return; }
                if (start.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates, so they are mapped to world through the
                // current UCS matrix before any frame math is done.
                var firstUcs = start.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                bool close;
                Point3dCollection points;
                // The session lives only for this command body, and every exit path through the
                // lambda disposes it.
                using var session = new UcsModelingSession(document, firstUcs);
                var draft = new UcsPolylineDraft(session.InitialFrame, UcsModelingSession.P(firstUcs));
                var jig = new UcsPolylineJig(session, draft);
                // The session invokes this callback on rotation, from either keywords or helper
                // commands. The pointer is captured before the change so RotatePreview can carry
                // it into the new orientation.
                session.RotateDraft = (axis, negative) =>
                {
                    var before = draft.Frame; var old = jig.Pointer;
                    session.SetFrame(before.Rotate(axis, negative), false); draft.Rotate(axis, negative);
                    jig.RotatePreview(before, draft.Frame, old); session.RefreshScreen();
                };
                // Restores the initial axes but keeps the origin at the current last vertex,
                // mirroring UcsPolylineDraft.Reset.
                session.ResetDraft = () =>
                {
                    var before = draft.Frame; var old = jig.Pointer;
                    session.SetFrame(session.InitialFrame.At(before.Origin), false); draft.Reset();
                    jig.RotatePreview(before, draft.Frame, old); session.RefreshScreen();
                };
                close = false;
                while (true)
                {
                    // Clears the previous keyword and presets the status to Cancel, so a drag that
                    // ends without the sampler capturing a result counts as cancellation.
                    jig.BeginInput();
                    var result = document.Editor.Drag(jig);
                    // The sampler cancels when the session stops being current, so this check
                    // tells that case apart from a user cancel.
                    if (!session.IsCurrent) { ChangedContext(); return; }
                    if (jig.Keyword is not null)
                    {
                        if (ApplyRotation(session, jig.Keyword)) continue;
                        if (jig.Keyword == "Undo")
                        {
                            if (!draft.Undo()) document.Editor.WriteMessage("\nThere is no previous segment to undo.");
                            // The frame is pushed back to the session even when nothing was
                            // undone; the origin then stays on the remaining last vertex.
                            session.SetFrame(draft.Frame, true); continue;
                        }
                        if (jig.Keyword == "Close")
                        {
                            // Closing needs at least three vertices, since a closed polyline of
                            // two vertices would just retrace one segment.
                            if (draft.Points.Count < 3) { document.Editor.WriteMessage("\nAt least three vertices are required to close."); continue; }
                            close = true; break;
                        }
                        if (jig.Keyword == "Length")
                        {
                            if (!session.IsCurrent) { ChangedContext(); return; }
                            var request = new PromptDoubleOptions("\nSegment length along preview direction: "){ AllowNegative = false, AllowZero = false };
                            var length = document.Editor.GetDouble(request);
                            if (!session.IsCurrent) { ChangedContext(); return; }
                            if (length.Status != PromptStatus.OK) return;
                            // The segment runs from the last vertex toward the preview pointer.
                            // For example, origin (0,0,0), pointer (3,4,0) and length 10 give the
                            // new vertex (6,8,0).
                            var direction = jig.Pointer - draft.Frame.Origin;
                            // When the pointer sits on the last vertex there is no direction, so
                            // the frame's X axis is used instead.
                            if (direction.Length <= 1e-9) direction = draft.Frame.X;
                            if (!draft.Accept(draft.Frame.Origin + direction.Unit() * length.Value)) continue;
                            session.SetFrame(draft.Frame, true); continue;
                        }
                    }
                    // Enter yields None because the prompt accepts a null response; it ends the
                    // loop and keeps the draft.
                    if (jig.InputStatus == PromptStatus.None) break;
                    // Esc, and a sample rejected as non-finite (status Error), both discard the
                    // whole draft.
                    if (result.Status != PromptStatus.OK || jig.InputStatus != PromptStatus.OK)
                    { document.Editor.WriteMessage("\nUCS polyline draft cancelled."); return; }
                    if (draft.Accept(jig.Pointer)) session.SetFrame(draft.Frame, true);
                    else document.Editor.WriteMessage("\nSpecify a finite point different from the previous vertex.");
                }
                // A draft with only the first point produces no entity.
                if (draft.Points.Count < 2) return;
                points = new(draft.Points.Select(UcsModelingSession.P).ToArray());
                // SimplePoly gives straight segments; close joins the last vertex back to the
                // first.
                using var polyline = new Polyline3d(Poly3dType.SimplePoly, points, close);
                Append(document, polyline);
                document.Editor.WriteMessage("\nCreated an ordinary AutoCAD 3D polyline.");
            });
        }

        [CommandMethod("RKUCS_X", HelperFlags)] public static void RotateX() => Helper('X');
        [CommandMethod("RKUCS_Y", HelperFlags)] public static void RotateY() => Helper('Y');
        [CommandMethod("RKUCS_Z", HelperFlags)] public static void RotateZ() => Helper('Z');
        [CommandMethod("RKUCS_XNEG", HelperFlags)] public static void RotateXNegative() => Helper('X', true);
        [CommandMethod("RKUCS_YNEG", HelperFlags)] public static void RotateYNegative() => Helper('Y', true);
        [CommandMethod("RKUCS_ZNEG", HelperFlags)] public static void RotateZNegative() => Helper('Z', true);
        [CommandMethod("RKUCS_RESET", HelperFlags)] public static void Reset() => Helper('R');

        /// <summary>
        /// 'R' selects reset; any other axis character is passed to session.Rotate with the
        /// negative flag.
        /// </summary>
        private static void Helper(char axis, bool negative = false)
        {
            if (!ToolkitLicense.EnsureLicensed()) return;
            var session = UcsModelingSession.Active;
            // Active is null unless a drawing command currently owns a session, so the helpers do
            // nothing on their own.
            if (session is null) { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nStart RKUCSPLINE to rotate the 3D polyline working plane."); return; }
            if (!session.IsCurrent) { ChangedContext(); return; }
            try
            {
                // Failures are reported on the session's editor and not rethrown, so a failed
                // rotation leaves the running prompt in place.
                if (axis == 'R') session.Reset(); else session.Rotate(axis, negative);
            }
            catch (System.Exception ex) { session.Editor.WriteMessage("\nUCS rotation failed: " + ex.Message); }
        }

        private static void ChangedContext() => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nUCS modeling cancelled: the active drawing or viewport changed.");
        /// <summary>
        /// Compares document identity by reference and the active viewport by ObjectId.
        /// </summary>
        private static bool IsContext(Document document, ObjectId viewport) => ReferenceEquals(document, Application.DocumentManager.MdiActiveDocument) && document.Editor.ActiveViewportId == viewport;

        private static bool ApplyRotation(UcsModelingSession session, string keyword)
        {
            if (keyword == "Reset") { session.Reset(); return true; }
            // The axis is the keyword's first letter, and any longer keyword is a negative
            // variant, so "Ynegative" becomes Rotate('Y', true).
            if (keyword == "X" || keyword == "Y" || keyword == "Z" || keyword == "Xnegative" ||
                keyword == "Ynegative" || keyword == "Znegative")
            { session.Rotate(keyword[0], keyword.Length > 1); return true; }
            return false;
        }

        private static void Run(Action<Document> body)
        {
            if (!ToolkitLicense.EnsureLicensed()) return;
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            // TileMode is false on a layout tab, so drawing is refused there.
            if (!document.Database.TileMode)
            { document.Editor.WriteMessage("\nUse the Model tab for UCS modeling."); return; }
            // Exceptions from the body, such as those from ModelingPoint.Unit or ModelingFrame.At,
            // end the command with a message instead of propagating to AutoCAD.
            try { body(document); }
            catch (System.Exception exception)
            { document.Editor.WriteMessage("\nUCS modeling cancelled: " + exception.Message); }
        }

        private static void Append(Document document, Entity entity)
        {
            using var tx = document.Database.TransactionManager.StartTransaction();
            // Run only calls its body while the Model tab is active, so the current space opened
            // here is model space.
            var ms = (BlockTableRecord)tx.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite);
            // Gives the new entity the database's current layer, color and similar defaults before
            // it is appended.
            entity.SetDatabaseDefaults(document.Database);
            ms.AppendEntity(entity);
            tx.AddNewlyCreatedDBObject(entity, true);
            tx.Commit();
        }
    }

    internal readonly record struct ModelingPoint(double X, double Y, double Z)
    {
        /// <summary>
        /// Length can overflow to infinity even when every component is finite, which is why Unit
        /// checks both.
        /// </summary>
        internal bool IsFinite => Finite(X) && Finite(Y) && Finite(Z);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        public static ModelingPoint operator +(ModelingPoint a, ModelingPoint b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static ModelingPoint operator -(ModelingPoint a, ModelingPoint b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static ModelingPoint operator -(ModelingPoint a) => new(-a.X, -a.Y, -a.Z);
        public static ModelingPoint operator *(ModelingPoint a, double n) => new(a.X * n, a.Y * n, a.Z * n);
        /// <summary>
        /// Scales by the reciprocal length, so (3,4,0) becomes (0.6,0.8,0). Near-zero or non-finite
        /// vectors throw instead of producing NaN.
        /// </summary>
        internal ModelingPoint Unit()
        { if (Length <= 1e-12 || !Finite(Length) || !IsFinite) throw new InvalidOperationException("The direction must be finite and nonzero."); return this * (1 / Length); }
        internal double Dot(ModelingPoint b) => X * b.X + Y * b.Y + Z * b.Z;
        internal ModelingPoint Cross(ModelingPoint b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    }

    internal sealed record ModelingFrame(ModelingPoint Origin, ModelingPoint X, ModelingPoint Y, ModelingPoint Z)
    {
        internal ModelingFrame At(ModelingPoint origin)
        { if (!origin.IsFinite) throw new InvalidOperationException("The point must be finite."); return this with { Origin = origin }; }
        /// <summary>
        /// Each step is a quarter turn about the named axis: for 'Z', X=(1,0,0), Y=(0,1,0) become
        /// X=(0,1,0), Y=(-1,0,0). A negative turn applies three quarter turns, a net -90 degrees.
        /// Since axes are only swapped and negated, perpendicular unit axes stay perpendicular unit
        /// axes.
        /// </summary>
        internal ModelingFrame Rotate(char axis, bool negative = false)
        {
            var frame = this;
            for (int i = 0; i < (negative ? 3 : 1); i++)
                frame = char.ToUpperInvariant(axis) switch
                {
                    'X' => frame with { Y = frame.Z, Z = -frame.Y },
                    'Y' => frame with { X = -frame.Z, Z = frame.X },
                    'Z' => frame with { X = frame.Y, Y = -frame.X },
                    _ => throw new ArgumentOutOfRangeException(nameof(axis))
                };
            return frame;
        }
        internal ModelingPoint ToWorld(ModelingPoint local) => Origin + X * local.X + Y * local.Y + Z * local.Z;
        /// <summary>
        /// Projects onto each axis with dot products, which inverts ToWorld when the axes are
        /// perpendicular unit vectors.
        /// </summary>
        internal ModelingPoint ToLocal(ModelingPoint world) { var d = world - Origin; return new(d.Dot(X), d.Dot(Y), d.Dot(Z)); }
    }

    internal sealed class UcsPolylineDraft
    {
        /// <summary>
        /// Keeps the starting orientation so Reset can restore it at whatever vertex is current.
        /// </summary>
        private readonly ModelingFrame _initial;
        private readonly List<ModelingPoint> _points = new();
        internal IReadOnlyList<ModelingPoint> Points => _points;
        internal ModelingFrame Frame { get; private set; }
        /// <summary>
        /// The frame origin always sits on the last vertex; Accept and Undo move it there while
        /// keeping the current orientation.
        /// </summary>
        internal UcsPolylineDraft(ModelingFrame initial, ModelingPoint first) { _initial = initial; Frame = initial.At(first); _points.Add(first); }
        internal void Rotate(char axis, bool negative = false) => Frame = Frame.Rotate(axis, negative);
        internal void Reset() => Frame = _initial.At(_points[^1]);
        internal bool Accept(ModelingPoint point)
        {
            var distance = (point - _points[^1]).Length;
            // Rejects non-finite points and points within 1e-9 of the last vertex, which would
            // make a zero-length segment.
            if (!point.IsFinite || !ModelingPoint.Finite(distance) || distance <= 1e-9) return false;
            _points.Add(point); Frame = Frame.At(point); return true;
        }
        /// <summary>
        /// The first vertex can never be undone; with only one point this returns false and changes
        /// nothing.
        /// </summary>
        internal bool Undo()
        { if (_points.Count < 2) return false; _points.RemoveAt(_points.Count - 1); Frame = Frame.At(_points[^1]); return true; }
    }

    internal abstract class UcsModelingJig : DrawJig
    {
        protected readonly UcsModelingSession Session;
        internal string? Keyword { get; private set; }
        internal PromptStatus InputStatus { get; private set; }
        /// <summary>
        /// -1 never matches a session revision, so the first sample always reports a change.
        /// </summary>
        protected long SampleRevision = -1;
        protected UcsModelingJig(UcsModelingSession session) => Session = session;
        internal void BeginInput() { Keyword = null; InputStatus = PromptStatus.Cancel; }
        protected static void RotationKeywords(JigPromptOptions options)
        {
            foreach (var keyword in new[] { "X", "Y", "Z", "Xnegative", "Ynegative", "Znegative", "Reset" })
                options.Keywords.Add(keyword);
        }
        /// <summary>
        /// Only OK counts as a usable point; a keyword or a null response still records its status
        /// for the command loop.
        /// </summary>
        protected bool Capture(PromptResult result)
        { InputStatus = result.Status; Keyword = result.Status == PromptStatus.Keyword ? result.StringResult : null; return result.Status == PromptStatus.OK; }
        /// <summary>
        /// Marks the result as Error before cancelling, so the command loop reports it as a
        /// cancelled draft rather than an Enter.
        /// </summary>
        protected SamplerStatus RejectSample() { InputStatus = PromptStatus.Error; return SamplerStatus.Cancel; }
        protected void Axes(WorldDraw draw, double length)
        {
            var frame = Session.Frame;
            var origin = UcsModelingSession.P(frame.Origin);
            var axes = new[] { frame.X, frame.Y, frame.Z };
            for (int i = 0; i < axes.Length; i++)
            {
                // Colors are AutoCAD color indexes 1, 3 and 5 (red, green, blue) for the X, Y and
                // Z axes.
                draw.SubEntityTraits.Color = i == 0 ? (short)1 : i == 1 ? (short)3 : (short)5;
                draw.Geometry.WorldLine(origin, UcsModelingSession.P(frame.Origin + axes[i] * length));
            }
        }
    }

    internal sealed class UcsPolylineJig : UcsModelingJig
    {
        private readonly UcsPolylineDraft _draft;
        internal ModelingPoint Pointer { get; private set; }
        internal UcsPolylineJig(UcsModelingSession session, UcsPolylineDraft draft) : base(session)
        { _draft = draft; Pointer = draft.Frame.Origin + draft.Frame.X; }
        /// <summary>
        /// Keeps the pointer fixed relative to the frame: with an identity frame, pointer at
        /// origin+(2,0,0) and a Z quarter turn, it moves to origin+(0,2,0).
        /// </summary>
        internal void RotatePreview(ModelingFrame before, ModelingFrame after, ModelingPoint previousPointer)
            => Pointer = after.ToWorld(before.ToLocal(previousPointer));
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // The session is checked before and after AcquirePoint because the drawing or viewport
            // can change while the prompt waits.
            if (!Session.IsCurrent) { BeginInput(); return SamplerStatus.Cancel; }
            // The base point draws AutoCAD's rubber band from the last vertex. Ortho mode, 3D
            // coordinates and an empty Enter are all accepted.
            var options = new JigPromptPointOptions("\nNext point or [X/Y/Z/Xnegative/Ynegative/Znegative/Reset/Undo/Close/Length]; Enter finishes, Esc cancels draft: ") { BasePoint = UcsModelingSession.P(_draft.Frame.Origin), UseBasePoint = true, UserInputControls = UserInputControls.GovernedByOrthoMode | UserInputControls.NullResponseAccepted | UserInputControls.NoDwgLimitsChecking | UserInputControls.Accept3dCoordinates };
            RotationKeywords(options);
            foreach (var keyword in new[] { "Undo", "Close", "Length" }) options.Keywords.Add(keyword);
            var result = prompts.AcquirePoint(options);
            if (!Session.IsCurrent) { BeginInput(); return SamplerStatus.Cancel; }
            if (!Capture(result)) return SamplerStatus.Cancel;
            var candidate = UcsModelingSession.P(result.Value);
            // Rejects cursor points that are non-finite or so far away that the distance from the
            // last vertex overflows.
            if (!candidate.IsFinite || !ModelingPoint.Finite((candidate - _draft.Frame.Origin).Length)) return RejectSample();
            // A session revision change forces OK even when the cursor has not moved, so a
            // rotation done between samples is redrawn; otherwise NoChange skips the redraw.
            var unchanged = Pointer == candidate && SampleRevision == Session.Revision;
            Pointer = candidate; SampleRevision = Session.Revision;
            return unchanged ? SamplerStatus.NoChange : SamplerStatus.OK;
        }
        protected override bool WorldDraw(WorldDraw draw)
        {
            draw.SubEntityTraits.Color = 7;
            for (int i = 1; i < _draft.Points.Count; i++) draw.Geometry.WorldLine(UcsModelingSession.P(_draft.Points[i - 1]), UcsModelingSession.P(_draft.Points[i]));
            draw.Geometry.WorldLine(UcsModelingSession.P(_draft.Frame.Origin), UcsModelingSession.P(Pointer));
            // Axis glyphs are a quarter of the rubber band's length but never shorter than one
            // unit: 20 units gives 5, and 2 units gives 1.
            Axes(draw, Math.Max(1, (Pointer - _draft.Frame.Origin).Length * 0.25));
            return true;
        }
    }
}
