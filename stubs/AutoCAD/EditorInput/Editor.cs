// Stand-in for the CAD host's API: Editor and jigs; every prompt is answered by the next input line (Autodesk.AutoCAD.StandIn.HostIO).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.EditorInput
{
    public class PointMonitorEventArgs : EventArgs
    {
        public PointMonitorEventArgs(Point3d point) { Context = new InputPointContext(point); }
        internal PointMonitorEventArgs(Point3d point, Database database) { Context = new InputPointContext(point, database); }
        public InputPointContext Context { get; }
        public void AppendToolTipText(string text) => ToolTipText += text;
        public string ToolTipText { get; private set; } = "";
    }
    public class InputPointContext
    {
        internal InputPointContext(Point3d p) { ComputedPoint = RawPoint = p; }
        public Point3d ComputedPoint { get; }
        public Point3d RawPoint { get; }
        /// <summary>
        /// This stub always returns an empty array, whereas AutoCAD returns the entities under the
        /// cursor aperture.
        /// </summary>
        public FullSubentityPath[] GetPickedEntities() => Array.Empty<FullSubentityPath>();

        /// <summary>The entities the point snapped to (a plant part's port or a point on a pipe), in the current space.</summary>
        internal InputPointContext(Point3d p, Database? database) : this(p)
        {
            if (database == null || !(database.CurrentSpaceId.Target is BlockTableRecord space)) return;
            var hits = new List<FullSubentityPath>();
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                if (id.Target is ProcessPower.PnP3dObjects.Part part && part.GetPorts(ProcessPower.PnP3dObjects.PortType.All).Any(port => port.Position.IsEqualTo(p)))
                { hits.Add(new FullSubentityPath(new[] { id })); ObjectSnapMask |= ObjectSnapMasks.End; }
                else if (id.Target is ProcessPower.PnP3dObjects.Pipe pipe && OnSegment(pipe.StartPoint, pipe.EndPoint, p))
                { hits.Add(new FullSubentityPath(new[] { id })); ObjectSnapMask |= ObjectSnapMasks.Near; }
            }
            _keyPointEntities = hits.ToArray();
            if (_keyPointEntities.Length > 0) ObjectSnappedPoint = p;
        }
        private readonly FullSubentityPath[] _keyPointEntities = Array.Empty<FullSubentityPath>();
        private static bool OnSegment(Point3d a, Point3d b, Point3d p)
        {
            var axis = b - a;
            if (axis.IsZeroLength()) return false;
            var t = (p - a).DotProduct(axis.GetNormal());
            return t >= 0 && t <= axis.Length && (a + axis.GetNormal() * t).IsEqualTo(p);
        }
        public bool PointComputed => true;
        public ObjectSnapMasks ObjectSnapMask { get; }
        public Point3d ObjectSnappedPoint { get; } 
        public FullSubentityPath[] GetKeyPointEntities() => _keyPointEntities;
    }
    [Flags]
    public enum ObjectSnapMasks { None = 0, End = 0x1, Middle = 0x2, Center = 0x4, Node = 0x8, Near = 0x200 }
    public struct FullSubentityPath
    {
        private readonly ObjectId[]? _ids;
        public FullSubentityPath(ObjectId[] objectIds) { _ids = objectIds; }
        public ObjectId[] GetObjectIds() => _ids ?? Array.Empty<ObjectId>();
    }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public sealed class Editor
    {
        private readonly Func<Database> _database;
        private ObjectId[] _implied = Array.Empty<ObjectId>();
        private ViewTableRecord? _view;
        internal Editor(Func<Database> database) { _database = database; }
        public Database Database => _database();
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>
        /// This stub always reports quiescent, whereas AutoCAD reports false while a command is
        /// active.
        /// </summary>
        public bool IsQuiescent => true;
        public bool IsQuiescentForTransparentCommand => true;
        public bool IsDragging { get; private set; }
        public ObjectId ActiveViewportId => Database.ViewportTableId.Target is ViewportTable t ? t.FirstId : ObjectId.Null;
        public ObjectId CurrentViewportObjectId => ActiveViewportId;
        public bool UseCommandLineInterface => true;
        public event PointMonitorEventHandler? PointMonitor;
        public event EventHandler? EnteringQuiescentState;
        public event EventHandler? LeavingQuiescentState;
        public event SelectionAddedEventHandler? SelectionAdded;
        public event PromptSelectionResultEventHandler? PromptedForSelection;

        public static List<string> ExecutedCommands { get; } = new List<string>();

        public void WriteMessage(string message) => HostIO.Write(message);
        public void WriteMessage(string message, params object[] parameter) => HostIO.Write(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));

        private static string? Ask(string message)
        {
            HostIO.Write(message);
            var line = HostIO.NextLine();
            if (line == null || string.Equals(line.Trim(), "*cancel*", StringComparison.OrdinalIgnoreCase)) { HostIO.Write("*Cancel*\n"); return null; }
            HostIO.Write("\n");
            return line.Trim();
        }

        internal static bool TryPoint(string text, Point3d? basePoint, out Point3d point)
        {
            point = Point3d.Origin; var rel = text.StartsWith("@"); if (rel) text = text.Substring(1);
            var parts = text.Split(','); if (parts.Length < 2 || parts.Length > 3) return false;
            var n = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
            point = new Point3d(n[0], n[1], n[2]);
            if (rel) point = (basePoint ?? Point3d.Origin) + point.GetAsVector();
            return true;
        }

        // A shared loop: null = cancel; "" = none/default; keyword -> Keyword; otherwise the parser decides, re-prompting on invalid input.
        internal T Run<T>(PromptOptions o, bool allowNone, bool arbitrary, Func<PromptStatus, string, T> make, Func<string, T?> parse) where T : PromptResult
        {
            while (true)
            {
                var line = Ask(o.FullMessage());
                if (line == null) return make(PromptStatus.Cancel, "");
                if (line.Length == 0)
                {
                    if (o.Keywords.Default.Length > 0) return make(PromptStatus.Keyword, o.Keywords.Default);
                    var def = DefaultFor(o); if (def != null) return def as T ?? make(PromptStatus.None, "");
                    if (allowNone || o is PromptStringOptions) return make(PromptStatus.None, "");
                    HostIO.Write("Requires a value.\n"); continue;
                }
                var kw = o.Keywords.Match(line);
                if (kw != null) return make(PromptStatus.Keyword, kw.GlobalName);
                var value = parse(line);
                if (value != null) return value;
                if (arbitrary) return make(PromptStatus.Keyword, line);
                HostIO.Write("Invalid input.\n");
            }
        }
        private static PromptResult? DefaultFor(PromptOptions o) => o switch
        {
            PromptIntegerOptions i when i.UseDefaultValue => new PromptIntegerResult(PromptStatus.OK, "", i.DefaultValue),
            PromptDoubleOptions d when d.UseDefaultValue => new PromptDoubleResult(PromptStatus.OK, "", d.DefaultValue),
            PromptAngleOptions a when a.UseDefaultValue => new PromptDoubleResult(PromptStatus.OK, "", a.DefaultValue),
            PromptStringOptions s when s.UseDefaultValue => new PromptResult(PromptStatus.OK, s.DefaultValue),
            _ => null,
        };

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions o)
            => Run(o, o.AllowNone, o.AllowArbitraryInput, (s, t) => new PromptPointResult(s, t, Point3d.Origin),
                line => TryPoint(line, o.UseBasePoint ? o.BasePoint : (Point3d?)null, out var p) ? new PromptPointResult(PromptStatus.OK, "", p) : null);
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetCorner(new PromptCornerOptions(message, basePoint));
        public PromptPointResult GetCorner(PromptCornerOptions o)
            => Run(o, o.AllowNone, o.AllowArbitraryInput, (s, t) => new PromptPointResult(s, t, Point3d.Origin),
                line => TryPoint(line, o.BasePoint, out var p) ? new PromptPointResult(PromptStatus.OK, "", p) : null);

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions o)
        {
            var line = Ask(o.FullMessage());
            if (line == null) return new PromptResult(PromptStatus.Cancel, "");
            if (line.Length == 0 && o.UseDefaultValue) return new PromptResult(PromptStatus.OK, o.DefaultValue);
            if (!o.AllowSpaces && line.Contains(' ')) line = line.Substring(0, line.IndexOf(' '));
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords) { var o = new PromptKeywordOptions(message); foreach (var k in globalKeywords) o.Keywords.Add(k); return GetKeywords(o); }
        public PromptResult GetKeywords(PromptKeywordOptions o)
        {
            while (true)
            {
                var line = Ask(o.FullMessage());
                if (line == null) return new PromptResult(PromptStatus.Cancel, "");
                if (line.Length == 0)
                {
                    if (o.Keywords.Default.Length > 0) return new PromptResult(PromptStatus.OK, o.Keywords.Default);
                    if (o.AllowNone) return new PromptResult(PromptStatus.None, "");
                    HostIO.Write("Requires a keyword.\n"); continue;
                }
                var kw = o.Keywords.Match(line);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw.GlobalName);
                if (o.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, line);
                HostIO.Write("Invalid option keyword.\n");
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
            => Run(o, o.AllowNone, o.AllowArbitraryInput, (s, t) => new PromptIntegerResult(s, t, 0), line =>
                int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= o.LowerLimit && v <= o.UpperLimit && (o.AllowZero || v != 0) && (o.AllowNegative || v >= 0)
                    ? new PromptIntegerResult(PromptStatus.OK, "", v) : null);

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions o)
            => Run(o, o.AllowNone, o.AllowArbitraryInput, (s, t) => new PromptDoubleResult(s, t, 0), line =>
                double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && (o.AllowZero || v != 0) && (o.AllowNegative || v >= 0)
                    ? new PromptDoubleResult(PromptStatus.OK, "", v) : null);

        public PromptDoubleResult GetDistance(string message) => GetDistance(new PromptDistanceOptions(message));
        public PromptDoubleResult GetDistance(PromptDistanceOptions o) => GetDouble(o);

        public PromptDoubleResult GetAngle(string message) => GetAngle(new PromptAngleOptions(message));
        public PromptDoubleResult GetAngle(PromptAngleOptions o)
            => Run(o, o.AllowNone, o.AllowArbitraryInput, (s, t) => new PromptDoubleResult(s, t, 0), line =>
                double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var deg) && (o.AllowZero || deg != 0)
                    ? new PromptDoubleResult(PromptStatus.OK, "", deg * Math.PI / 180.0) : null);

        /// <summary>
        /// This stub resolves a typed handle rather than a cursor pick; an unparsable, unknown or
        /// erased handle gives null, and the prompt then treats the input as invalid.
        /// </summary>
        internal ObjectId? ParseHandle(string text)
        {
            if (!Handle.TryParse(text, out var h)) return null;
            return Database.TryGetObjectId(h, out var id) && !id.IsErased ? id : (ObjectId?)null;
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            while (true)
            {
                var r = Run(o, o.AllowNone, false, (s, t) => new PromptEntityResult(s, t, ObjectId.Null, Point3d.Origin), line =>
                {
                    var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    var id = ParseHandle(parts[0]); if (id == null || !(id.Value.Target is Entity e)) return null;
                    // When no point follows the handle, this stub invents the pick point from the
                    // centre of the entity's extents, or the origin without extents; AutoCAD
                    // returns the actual cursor position.
                    var picked = parts.Length > 1 && TryPoint(parts[1], null, out var p) ? p : (e.TryGetExtents(out var x) ? x.MinPoint + (x.MaxPoint - x.MinPoint) * 0.5 : Point3d.Origin);
                    return new PromptEntityResult(PromptStatus.OK, "", id.Value, picked);
                });
                if (r.Status == PromptStatus.OK && !o.Allows(r.ObjectId.Target!.GetType())) { HostIO.Write((o.RejectMessage.Length > 0 ? o.RejectMessage : "Object not allowed.") + "\n"); continue; }
                return r;
            }
        }
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions o)
        {
            var r = GetEntity(o); return new PromptNestedEntityResult(r.Status, r.StringResult, r.ObjectId, r.PickedPoint);
        }
        public PromptNestedEntityResult GetNestedEntity(string message) => GetNestedEntity(new PromptNestedEntityOptions(message));

        private IEnumerable<Entity> SpaceEntities()
        {
            var db = Database; var spaceId = db.TileMode || db.CurrentSpaceId.IsNull ? SymbolUtilityServices.GetBlockModelSpaceId(db) : db.CurrentSpaceId;
            if (spaceId.Target is BlockTableRecord btr) foreach (var id in btr) if (id.Target is Entity e && !e.IsErased) yield return e;
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter? filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o) => GetSelection(o, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions o, SelectionFilter? filter)
        {
            var msg = o.MessageForAdding; if (o.Keywords.Count > 0 && !msg.Contains("[")) msg = msg.TrimEnd().TrimEnd(':') + " " + o.Keywords.GetDisplayString(false) + ": ";
            while (true)
            {
                var line = Ask(msg);
                if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                var ids = new List<ObjectId>(); var bad = new List<string>();
                foreach (var token in line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(token, "all", StringComparison.OrdinalIgnoreCase)) { ids.AddRange(SpaceEntities().Select(e => e.ObjectId)); continue; }
                    if (o.RaiseKeyword(token, ids)) continue;
                    var id = ParseHandle(token); if (id != null && id.Value.Target is Entity) ids.Add(id.Value); else bad.Add(token);
                }
                if (bad.Count > 0) HostIO.Write("Not found: " + string.Join(" ", bad) + "\n");
                if (filter != null) ids = ids.Where(id => id.Target is Entity e && filter.Accepts(e)).ToList();
                if (o.SingleOnly && ids.Count > 1) ids = ids.Take(1).ToList();
                if (ids.Count == 0) return new PromptSelectionResult(PromptStatus.Error, null);
                var set = new ObjectIdSelectionSet(ids);
                SelectionAdded?.Invoke(this, new SelectionAddedEventArgs(set));
                return new PromptSelectionResult(PromptStatus.OK, set);
            }
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter? filter)
        {
            var ids = new List<ObjectId>();
            foreach (var ms in new[] { SymbolUtilityServices.GetBlockModelSpaceId(Database) }.Concat(((BlockTable)Database.BlockTableId.Target!).Select(id => id.Target).OfType<BlockTableRecord>().Where(b => b.IsLayout && !SymbolUtilityServices.IsBlockModelSpaceName(b.Name)).Select(b => b.ObjectId)))
                if (ms.Target is BlockTableRecord btr) foreach (var id in btr) if (id.Target is Entity e && !e.IsErased && (filter == null || filter.Accepts(e))) ids.Add(id);
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new ObjectIdSelectionSet(ids));
        }
        public PromptSelectionResult SelectImplied()
        {
            var ids = _implied.Where(id => id.IsValid && !id.IsErased).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new ObjectIdSelectionSet(ids));
        }
        /// <summary>
        /// This stub returns the implied selection, whereas AutoCAD returns the previous selection
        /// set.
        /// </summary>
        public PromptSelectionResult SelectPrevious() => SelectImplied();
        public PromptSelectionResult SelectLast() { var last = SpaceEntities().LastOrDefault(); return last == null ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new ObjectIdSelectionSet(new[] { last.ObjectId })); }
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2) => SelectWindow(pt1, pt2, null);
        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2, SelectionFilter? filter) => SelectBox(pt1, pt2, filter, false);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectBox(pt1, pt2, null, true);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter? filter) => SelectBox(pt1, pt2, filter, true);
        /// <summary>
        /// This stub tests only each entity's extents box in X and Y, ignoring Z and the current
        /// view; AutoCAD tests the displayed geometry and only objects visible on screen.
        /// </summary>
        private PromptSelectionResult SelectBox(Point3d a, Point3d b, SelectionFilter? filter, bool crossing)
        {
            double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
            var ids = SpaceEntities().Where(e => (filter == null || filter.Accepts(e)) && e.TryGetExtents(out var x) &&
                (crossing ? x.MinPoint.X <= x1 && x.MaxPoint.X >= x0 && x.MinPoint.Y <= y1 && x.MaxPoint.Y >= y0
                          : x.MinPoint.X >= x0 && x.MaxPoint.X <= x1 && x.MinPoint.Y >= y0 && x.MaxPoint.Y <= y1)).Select(e => e.ObjectId).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new ObjectIdSelectionSet(ids));
        }
        public void SetImpliedSelection(ObjectId[] selectedObjects) => _implied = selectedObjects?.ToArray() ?? Array.Empty<ObjectId>();
        public void SetImpliedSelection(SelectionSet? selectionSet) => _implied = selectionSet?.GetObjectIds() ?? Array.Empty<ObjectId>();
        public void ClearImpliedSelection() => _implied = Array.Empty<ObjectId>();

        /// <summary>
        /// This stub calls the jig's Sampler once and returns the last prompt's result, whereas
        /// AutoCAD samples repeatedly as the cursor moves.
        /// </summary>
        public PromptResult Drag(Jig jig)
        {
            IsDragging = true;
            try
            {
                var prompts = new JigPrompts(this);
                jig.Sampler(prompts);
                var last = prompts.Last ?? new PromptResult(PromptStatus.Cancel, "");
                if (last.Status == PromptStatus.OK) jig.Refresh();
                return last;
            }
            finally { IsDragging = false; }
        }

        public ViewTableRecord GetCurrentView()
        {
            var v = new ViewTableRecord();
            if (_view != null) foreach (var kv in _view.Props) v.Props[kv.Key] = kv.Value;
            return v;
        }
        public void SetCurrentView(ViewTableRecord value) { _view = new ViewTableRecord(); foreach (var kv in value.Props) _view.Props[kv.Key] = kv.Value; }
        /// <summary>
        /// Regen, UpdateScreen and the tiled-viewport updates do nothing in this stub; in AutoCAD
        /// they refresh the display or sync viewport data.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsFromDatabase() { }
        public void UpdateTiledViewportsInDatabase() { }
        public void SwitchToModelSpace() { Database.TileMode = true; }
        public void SwitchToPaperSpace() { Database.TileMode = false; }
        /// <summary>
        /// This stub ignores the seed point and traces nothing, whereas AutoCAD returns the
        /// boundary objects found around the seed point.
        /// </summary>
        public void TraceBoundary(Point3d seedPoint, bool detectIslands) { }
        /// <summary>
        /// This stub copies coordinates straight between screen and world, so (12.7, 3.2, 0)
        /// becomes screen point (12, 3); AutoCAD transforms through the viewport's current view.
        /// </summary>
        public Point3d PointToWorld(System.Drawing.Point pt) => new Point3d(pt.X, pt.Y, 0);
        public System.Drawing.Point PointToScreen(Point3d pt, int viewportNumber) => new System.Drawing.Point((int)pt.X, (int)pt.Y);

        public void Command(params object[] parameter)
        {
            var text = string.Join(" ", parameter.Select(p => p is ObjectId id ? id.Handle.ToString() : p is Point3d pt ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", pt.X, pt.Y, pt.Z) : Convert.ToString(p, CultureInfo.InvariantCulture)));
            lock (ExecutedCommands) ExecutedCommands.Add(text);
            HostCommands.Run(this, parameter);
        }
        /// <summary>
        /// This stub runs the command synchronously and returns an already completed task, whereas
        /// AutoCAD queues the command to run asynchronously.
        /// </summary>
        public Task CommandAsync(params object[] parameter) { Command(parameter); return Task.CompletedTask; }
        internal void RaisePointMonitor(Point3d p) => PointMonitor?.Invoke(this, new PointMonitorEventArgs(p));
        /// <summary>Raised as the cursor reaches a point during a jig, with the object snap found there.</summary>
        internal void RaisePointMonitorWithSnap(Point3d p) => PointMonitor?.Invoke(this, new PointMonitorEventArgs(p, Database));
    }

    public class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(SelectionSet added) { AddedObjects = added; }
        public SelectionSet AddedObjects { get; }
        /// <summary>
        /// This stub ignores the index, so nothing is removed; in AutoCAD it drops that object from
        /// the selection being added.
        /// </summary>
        public void Remove(int index) { }
    }
    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);
    public class PromptSelectionResultEventArgs : EventArgs { public PromptSelectionResult? Result { get; set; } }
    public delegate void PromptSelectionResultEventHandler(object sender, PromptSelectionResultEventArgs e);
}
