// Stand-in for the CAD host's API: jigs (EntityJig, DrawJig); each acquisition reads one input line, as one click of the real drag.
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
    public enum DragStatus { Normal = 0, Cancel = -5002, Other = -5003, Modeless = 5027, NoChange = 1 }

    public abstract class JigPromptOptions : PromptOptions
    {
        protected JigPromptOptions() : base("") { }
        protected JigPromptOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
        /// <summary>
        /// Cursor is stored but never used in this stub; the host changes the drag cursor to match.
        /// </summary>
        public CursorType Cursor { get; set; }
        internal bool AllowNone => (UserInputControls & UserInputControls.NullResponseAccepted) != 0;
        internal bool Arbitrary => (UserInputControls & UserInputControls.AcceptOtherInputString) != 0;
    }
    public abstract class JigPromptGeometryOptions : JigPromptOptions
    {
        protected JigPromptGeometryOptions() { }
        protected JigPromptGeometryOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) : base(message) { }
        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
    }
    public class JigPromptAngleOptions : JigPromptGeometryOptions
    {
        public JigPromptAngleOptions() { }
        public JigPromptAngleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }
    public class JigPromptDistanceOptions : JigPromptGeometryOptions
    {
        public JigPromptDistanceOptions() { }
        public JigPromptDistanceOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }
    public class JigPromptStringOptions : JigPromptOptions
    {
        public JigPromptStringOptions() { }
        public JigPromptStringOptions(string message) : base(message) { }
        public string DefaultValue { get; set; } = "";
    }

    public sealed class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }
        internal PromptResult? Last { get; private set; }
        private T Keep<T>(T r) where T : PromptResult { Last = r; return r; }

        public PromptPointResult AcquirePoint() => AcquirePoint(new JigPromptPointOptions("Specify point: "));
        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));
        public PromptPointResult AcquirePoint(JigPromptPointOptions o)
        {
            var result = Keep(_editor.Run(o, o.AllowNone, o.Arbitrary, (s, t) => new PromptPointResult(s, t, o.UseBasePoint ? o.BasePoint : Point3d.Origin),
                line => Editor.TryPoint(line, o.UseBasePoint ? o.BasePoint : (Point3d?)null, out var p) ? new PromptPointResult(PromptStatus.OK, "", p) : null));
            // The cursor reached the point: the host raises PointMonitor there before the jig samples it.
            if (result.Status == PromptStatus.OK) _editor.RaisePointMonitorWithSnap(result.Value);
            return result;
        }

        public PromptDoubleResult AcquireAngle() => AcquireAngle(new JigPromptAngleOptions("Specify angle: "));
        public PromptDoubleResult AcquireAngle(string message) => AcquireAngle(new JigPromptAngleOptions(message));
        public PromptDoubleResult AcquireAngle(JigPromptAngleOptions o)
            => Keep(_editor.Run(o, o.AllowNone, o.Arbitrary, (s, t) => new PromptDoubleResult(s, t, o.DefaultValue), line =>
            {
                // A typed number is always read as degrees counterclockwise from the X axis here,
                // while the host follows the drawing's angle units and base angle settings.
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var deg)) return new PromptDoubleResult(PromptStatus.OK, "", deg * Math.PI / 180.0);
                if (o.UseBasePoint && Editor.TryPoint(line, o.BasePoint, out var p)) { var v = p - o.BasePoint; var a = Math.Atan2(v.Y, v.X); return new PromptDoubleResult(PromptStatus.OK, "", a < 0 ? a + 2 * Math.PI : a); }
                return null;
            }));

        public PromptDoubleResult AcquireDistance() => AcquireDistance(new JigPromptDistanceOptions("Specify distance: "));
        public PromptDoubleResult AcquireDistance(string message) => AcquireDistance(new JigPromptDistanceOptions(message));
        public PromptDoubleResult AcquireDistance(JigPromptDistanceOptions o)
            => Keep(_editor.Run(o, o.AllowNone, o.Arbitrary, (s, t) => new PromptDoubleResult(s, t, o.DefaultValue), line =>
            {
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new PromptDoubleResult(PromptStatus.OK, "", d);
                if (o.UseBasePoint && Editor.TryPoint(line, o.BasePoint, out var p)) return new PromptDoubleResult(PromptStatus.OK, "", p.DistanceTo(o.BasePoint));
                return null;
            }));

        public PromptResult AcquireString() => AcquireString(new JigPromptStringOptions("Enter text: "));
        public PromptResult AcquireString(string message) => AcquireString(new JigPromptStringOptions(message));
        public PromptResult AcquireString(JigPromptStringOptions o)
            => Keep(_editor.Run(o, true, true, (s, t) => new PromptResult(s == PromptStatus.None && o.DefaultValue.Length > 0 ? PromptStatus.OK : s, s == PromptStatus.None ? o.DefaultValue : t), line => new PromptResult(PromptStatus.OK, line)));
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        internal abstract void Refresh();
        public Autodesk.AutoCAD.GraphicsInterface.WorldDraw? LastDraw { get; protected set; }
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        public Entity Entity { get; }
        protected Entity GetEntity() => Entity;
        protected abstract bool Update();
        internal override void Refresh() => Update();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw);
        protected virtual void ViewportDraw(Autodesk.AutoCAD.GraphicsInterface.ViewportDraw draw) { }
        internal override void Refresh() { var wd = new Autodesk.AutoCAD.GraphicsInterface.WorldDraw(); WorldDraw(wd); LastDraw = wd; }
    }
}
