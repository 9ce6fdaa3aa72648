/*
 * Recolors Piping model drawings by one chosen property: Apply reads every Piping document's host
 * and xref databases through a PlantValueReader, resolves each object's value through
 * ColorSetLookup and stores the resulting DrawColor in _colors, which the single drawable overrule
 * reads while drawing. Database, document and DataLinks events do no reading themselves; they
 * queue ids, link ids or documents under _sync and hook Idle once, and ProcessPending drains those
 * queues on the main thread, rereads objects, updates _colors and requests regenerations.
 * _objects, the two row indexes and _dbs change only under _sync, and object entries change only
 * through TrackLocked and UntrackLocked. ResetState, used by Clear and by a failed Apply, removes
 * the overrule and unhooks every event before the tables are emptied.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AcAp = Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.ProcessPower.DataLinks;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    /// <summary>The recoloring engine. Implements <see cref="IColorRuleEngine" />.</summary>
    /// <remarks>
    /// One <see cref="ColorRuleOverrule" /> is shared across the host model and every xref database.
    /// </remarks>
    internal sealed class ColorRuleEngine : IColorRuleEngine
    {
        /// <summary>
        /// Registered once against every Drawable; its PlantColors points at _colors, and its
        /// Others configuration is replaced by UpdateOthersConfig whenever the tracked databases
        /// change.
        /// </summary>
        private readonly ColorRuleOverrule _overrule = new ColorRuleOverrule();
        /// <summary>
        /// Guards _objects, both row indexes, _dbs and the three pending queues; _colors is a
        /// concurrent dictionary so the overrule can read it without taking this lock.
        /// </summary>
        private readonly object _sync = new object();

        // Objects are also filed under the row ids whose values feed them, so a DataLinks change reported by row id
        // reaches every object it colors.
        // `_colors` is read on every draw callback.
        private readonly ConcurrentDictionary<ObjectId, DrawColor> _colors =
            new ConcurrentDictionary<ObjectId, DrawColor>();

        // All puts and removes go through TrackLocked/UntrackLocked so the secondary indexes stay in sync with _objects.
        private readonly Dictionary<ObjectId, Tracked> _objects = new Dictionary<ObjectId, Tracked>();
        /// <summary>
        /// Maps an object's own row id to the objects filed under it; only ids above zero are
        /// indexed, and a list is removed as soon as it becomes empty.
        /// </summary>
        private readonly Dictionary<int, List<ObjectId>> _byRow = new Dictionary<int, List<ObjectId>>();
        /// <summary>
        /// Same layout as _byRow, keyed by the row a value is read from, so an edit to that row
        /// also queues every object that shows the value.
        /// </summary>
        private readonly Dictionary<int, List<ObjectId>> _byValueRow = new Dictionary<int, List<ObjectId>>();
        /// <summary>
        /// Keyed by the unmanaged pointer of each Database, so an event's sender, an ObjectId's
        /// database and the overrule's per-database caches can all be matched with one key.
        /// </summary>
        private readonly Dictionary<IntPtr, WatchedDb> _dbs = new Dictionary<IntPtr, WatchedDb>();

        // Work discovered on AutoCAD callbacks, drained on Idle. All are guarded by `_sync`; the link PpObjectIds are
        // resolved on the UI thread because `DataLinksManager.MakeAcDbObjectId` is main-thread only.
        private readonly HashSet<ObjectId> _pendingIds = new HashSet<ObjectId>();
        /// <summary>
        /// DataLinks object ids from AfterCreateIn and AfterUpdateTransaction, waiting to be turned
        /// into ObjectIds inside ProcessPending.
        /// </summary>
        private readonly List<PpObjectId> _pendingLinks = new List<PpObjectId>();
        /// <summary>
        /// Documents just created or whose xref command ended; ProcessPending adds an untracked
        /// Piping document and rescans the xrefs of one that is already tracked.
        /// </summary>
        private readonly HashSet<Document> _pendingDocs = new HashSet<Document>();

        /// <summary>
        /// Static, so it is created at most once for every engine instance; its handlers only flip
        /// the static ColorRuleOverrule.Plotting flag.
        /// </summary>
        private static Autodesk.AutoCAD.PlottingServices.PlotReactorManager _plotReactor;

        /// <summary>
        /// _lookup, _dlm and _reader are set together in Apply and nulled in ResetState; callback
        /// code copies them into locals and does nothing when they are null.
        /// </summary>
        private ColorSetLookup _lookup;
        private DataLinksManager _dlm;
        private PlantValueReader _reader;
        /// <summary>
        /// These three flags make Register, HookDocumentEvents and HookIdle safe to call repeatedly
        /// and their counterparts safe to call when nothing is hooked.
        /// </summary>
        private bool _registered;
        private bool _docEventsHooked;
        private bool _idleHooked;

        /// <summary>Per-object logging from the engine. Enable with the environment variable <c>GARMEVIA_COLORRULES_VERBOSE=1</c>.</summary>
        public bool Verbose { get; set; } =
            string.Equals(Environment.GetEnvironmentVariable("GARMEVIA_COLORRULES_VERBOSE"), "1", StringComparison.Ordinal);

        /// <summary>
        /// True from a successful Apply until Clear or the next Apply resets the state.
        /// </summary>
        public bool IsActive
        {
            get { return ActiveSet != null; }
        }

        /// <summary>
        /// Holds the clone made in Apply rather than the caller's set.
        /// </summary>
        public ColorSet ActiveSet { get; private set; }

        /// <summary>
        /// Raised after Apply, on Clear when something was active, when a tracked document is about
        /// to close, and after idle processing changed what is tracked.
        /// </summary>
        public event EventHandler LegendChanged;

        /// <summary>
        /// Checks run in an order that protects the current state: the set and the DataLinks
        /// manager are validated and the display-tool conflict prompt is answered before ResetState
        /// runs, so an exception or a cancel up to that point leaves a previously applied set in
        /// force. Returns a one-line summary for the caller to show.
        /// </summary>
        public string Apply(ColorSet set, Document document)
        {
            if (set == null) throw new ArgumentNullException("set");
            if (string.IsNullOrWhiteSpace(set.PropertyName))
                throw new InvalidOperationException("Color set '" + set.Name + "' has no property to color by.");

            // PipingDataLinks yields null when no project with a Piping part is open, which ends
            // Apply before anything is reset.
            DataLinksManager dlm = (PlantValueReader.PipingDataLinks() ??
                throw new InvalidOperationException("No Plant 3D project with a Piping part is open."));

            Stopwatch timer = Stopwatch.StartNew();
            // A declined prompt gives null and is turned into OperationCanceledException; the
            // returned action is kept and run only after at least one drawing has been read.
            Action conflictsConfirmed =
                Plant3DToolkit.UI.DisplayToolConflict.Confirm(markConfigured: true) ?? throw new OperationCanceledException();

            // Drops every trace of the previous set without requesting regenerations; the applied
            // drawings are regenerated further down once the new colors are in place.
            ResetState(regen: false);
            ActiveSet = set.Clone();
            _lookup = new ColorSetLookup(ActiveSet);
            _dlm = dlm;
            // The reader is bound to the clone's property name and source; AddDatabase picks it up
            // from _reader.
            _reader = new PlantValueReader(dlm, ActiveSet.PropertyName, ActiveSet.PropertySource);

            List<string> notes = new List<string>();
            ReadStats stats = new ReadStats();

            // Only Piping drawings are colored; each one is added with its xref databases.
            PipingDrawingFilter classifier = new PipingDrawingFilter();
            List<Document> applied = new List<Document>();
            // Every open document is classified; non-Piping ones only leave a note, so P&ID, Ortho
            // and Iso drawings never get watched.
            foreach (Document doc in AcAp.Core.Application.DocumentManager)
            {
                string kind = classifier.Classify(doc);
                if (!PipingDrawingFilter.IsPiping(kind))
                {
                    notes.Add(DocName(doc) + ": " + kind + ", skipped.");
                    continue;
                }

                AddDocument(doc, stats, notes);
                applied.Add(doc);
            }

            // With nothing applied, the state set up above is reset again so no lookup, reader or
            // DataLinks manager outlives the failed call.
            if (applied.Count == 0)
            {
                ResetState(regen: false);
                throw new InvalidOperationException(
                    "No Piping (3D model) drawing is open. Color Rules do not recolor P&ID, Ortho or Iso drawings.");
            }

            // The overrule is configured before Register so the first draw after registration
            // already sees the color table.
            _overrule.IncludeInPlot = ActiveSet.IncludeInPlot;
            _overrule.PlantColors = _colors;
            // Runs after all databases are added because OthersConfig takes a snapshot of the
            // tracked database pointers.
            UpdateOthersConfig();

            conflictsConfirmed();
            Register();
            HookDocumentEvents();
            HookDataLinks();

            // Existing graphics only pick up the overrule after a regeneration, so one is
            // requested for each applied document.
            foreach (Document doc in applied) RegenScheduler.Request(doc);

            timer.Stop();

            // Colored counts objects whose value resolved to a color, WithValue those that had the
            // property at all; with 50 values and 13 unmatched the text reads "37 of 50".
            int colored = _colors.Count;
            string reason =
                "Color set '" + ActiveSet.Name + "' applied: " + colored + " of " + stats.WithValue +
                " objects with '" + ActiveSet.PropertyName + "' colored in " + _dbs.Count + " drawing(s) (" +
                timer.ElapsedMilliseconds + " ms).";
            if (ActiveSet.ColorOthers.Enabled)
                reason += " Non-Plant objects are colored too.";

            if (Verbose)
            {
                System.Text.StringBuilder log = new System.Text.StringBuilder();
                log.Append("\n[Color Rules] " + stats.Counts());
                log.Append("\n[Color Rules] Read timing: " + stats.Timing() + "; total " + timer.ElapsedMilliseconds + " ms.");
                foreach (string n in notes) log.Append("\n[Color Rules] ").Append(n);
                WriteToCommandLine(log.ToString());
            }
            else if (notes.Count > 0)
            {
                // Only notes starting with "Xref" are counted; per-database notes from AddDatabase
                // start with "Drawing" or two spaces and "xref", and the ordinal comparison does
                // not match those.
                int unresolved = notes.Count(n => n.StartsWith("Xref", StringComparison.Ordinal));
                if (unresolved > 0) reason += " " + unresolved + " unresolved xref(s) skipped.";
            }

            LegendChanged?.Invoke(this, EventArgs.Empty);
            return reason;
        }

        public void Clear()
        {
            // Taken before ResetState, which nulls ActiveSet and clears _registered.
            bool hadSet = ActiveSet != null || _registered;
            // Regenerating here lets the drawings that were colored redraw with their own colors.
            ResetState(regen: true);

            if (hadSet) LegendChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ResetState(bool regen)
        {
            // Gathered first because _dbs is emptied further down and the owners are needed for
            // the final regeneration.
            HashSet<Document> touched = new HashSet<Document>();

            lock (_sync)
            {
                foreach (WatchedDb w in _dbs.Values) touched.Add(w.Owner);
            }

            // The overrule is removed and cut off from the color table before the tables are
            // emptied.
            Unregister();
            _overrule.PlantColors = null;
            _overrule.Others = null;

            // Must run before _dlm is nulled at the end of this method, since the unhook goes
            // through _dlm.
            UnhookDataLinks();
            UnhookDocumentEvents();
            UnhookIdle();

            lock (_sync)
            {
                // Each database loses its event handlers before it leaves _dbs, so no further
                // events reach this engine.
                foreach (WatchedDb w in _dbs.Values) UnwatchDb(w);
                _dbs.Clear();
                _objects.Clear();
                _byRow.Clear();
                _byValueRow.Clear();
                _pendingIds.Clear();
                _pendingLinks.Clear();
                _pendingDocs.Clear();
            }

            // Cleared outside the lock, as the concurrent dictionary needs no outside locking.
            _colors.Clear();
            _overrule.ClearPieces();

            ActiveSet = null;
            _lookup = null;
            _reader = null;
            _dlm = null;

            if (regen)
            {
                // Only documents that are still open and had a tracked database are regenerated.
                foreach (Document doc in AcAp.Core.Application.DocumentManager)
                {
                    if (touched.Contains(doc)) RegenScheduler.Request(doc);
                }
            }
        }

        /// <summary>
        /// Delegates to DrawingValueScanner and uses none of the engine's state, so it works
        /// whether or not a set is applied.
        /// </summary>
        public ScanResult ScanDistinctValues(Document document, string propertyName,
            ColorPropertySource source = ColorPropertySource.Component)
        {
            return DrawingValueScanner.Scan(document, propertyName, source);
        }

        /// <summary>
        /// Sorts each tracked object into one bucket in a fixed order: an explicitly mapped value,
        /// a value the map does not color, an empty colored value, then any other colored value.
        /// With "CS" mapped explicitly, tracked values "CS", "cs" and an unmapped but resolving
        /// "SS" give CS = 2 (the dictionaries ignore case) and other values SS = 1.
        /// </summary>
        public ColorRuleLegend GetLegend()
        {
            // Set and lookup are copied into locals and checked together, so a half-reset state
            // yields the empty legend.
            ColorSet set = ActiveSet;
            ColorSetLookup lookup = _lookup;
            if (set == null || lookup == null) return ColorRuleLegend.Empty;

            Dictionary<string, int> explicitCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> otherCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> uncoloredCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int emptyCount = 0;
            int otherTotal = 0;
            int uncoloredTotal = 0;
            int drawingCount;
            int plantTotal = 0;

            lock (_sync)
            {
                drawingCount = _dbs.Count;
                foreach (Tracked t in _objects.Values)
                {
                    plantTotal++;
                    string raw = t.Value;
                    int c;

                    if (lookup.IsExplicit(raw)) { explicitCounts[raw] = explicitCounts.TryGetValue(raw, out c) ? c + 1 : 1; continue; }
                    if (lookup.Resolve(raw) == null)
                    {
                        // Carry the raw string: a whitespace-only value counts under a label of its own.
                        uncoloredTotal++;
                        string display = raw.Length == 0 ? "(empty)" : raw;
                        uncoloredCounts[display] = uncoloredCounts.TryGetValue(display, out c) ? c + 1 : 1;
                        continue;
                    }
                    // An empty value that did resolve to a color reaches this line and is counted
                    // for the "Empty values" item.
                    if (raw.Length == 0) { emptyCount++; continue; }

                    otherTotal++;
                    otherCounts[raw] = otherCounts.TryGetValue(raw, out c) ? c + 1 : 1;
                }
            }

            List<ColorLegendItem> items = new List<ColorLegendItem>();
            HashSet<string> explicitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Items follow the order of set.Values; entries without a color are skipped, and
            // values are trimmed and deduplicated case-insensitively, so a later " cs" entry after
            // "CS" adds nothing.
            foreach (ValueColor v in set.Values)
            {
                if (v?.Color == null) continue;
                string raw = (v.Value ?? "").Trim();
                if (!explicitNames.Add(raw)) continue;

                int count = explicitCounts.TryGetValue(raw, out int c) ? c : 0;
                items.Add(new ColorLegendItem(ColorLegendKind.Value,
                    raw.Length == 0 ? "(empty)" : raw, raw, v.Color, count));
            }

            // An explicitly-mapped empty value already has its own item; don't double up.
            if (set.EmptyValueColor != null && !explicitNames.Contains(""))
            {
                items.Add(new ColorLegendItem(ColorLegendKind.EmptyValues, "Empty values", null,
                    set.EmptyValueColor, emptyCount));
            }

            if (set.OtherValuesColor != null)
            {
                // Other and uncolored values are listed most frequent first.
                items.Add(new ColorLegendItem(ColorLegendKind.OtherValues, "Other values", null,
                    set.OtherValuesColor, otherTotal,
                    otherCounts.OrderByDescending(k => k.Value).Select(k => k.Key).ToList()));
            }

            // Plant objects whose value the map does not color.
            if (uncoloredTotal > 0)
            {
                items.Add(new ColorLegendItem(ColorLegendKind.Uncolored, "Not colored", null,
                    null,
                    uncoloredTotal,
                    uncoloredCounts.OrderByDescending(k => k.Value).Select(k => k.Key).ToList()));
            }

            // Non-Plant objects are not counted here, so this item is given -1 as its count.
            if (set.ColorOthers.Enabled)
            {
                items.Add(new ColorLegendItem(ColorLegendKind.NonPlant,
                    "Non-Plant objects (" + ClampTransparency(set.ColorOthers.TransparencyPercent) + " % transparent)",
                    null, set.ColorOthers.Color, -1));
            }

            // _colors.Count gives the colored objects and plantTotal every tracked object, colored
            // or not.
            return new ColorRuleLegend(set.Name, set.PropertyName, items, _colors.Count, plantTotal, drawingCount);
        }

        /// <summary>Adds a document's host model and all of its xref databases at once.</summary>
        private void AddDocument(Document doc, ReadStats stats, List<string> notes)
        {
            // Index 0 of the returned list is the host database and the rest are its xrefs; if the
            // list cannot be built, a note is left and nothing from this document is added.
            List<Database> dbs;
            try
            {
                dbs = PipingDrawingFilter.HostAndXrefDatabases(doc.Database, notes);
            }
            catch (Exception ex)
            {
                notes.Add(DocName(doc) + ": " + ex.Message);
                return;
            }

            for (int i = 0; i < dbs.Count; i++) AddDatabase(dbs[i], doc, i == 0, stats, notes);
        }

        /// <summary>
        /// Skips silently when no set is active or the database is already in _dbs, for example an
        /// xref reached a second time. The read happens outside the lock; registration, watching
        /// and tracking then happen in one locked block so indexes and handlers appear together. A
        /// failed read leaves a note and the database unwatched.
        /// </summary>
        private void AddDatabase(Database db, Document owner, bool isHost, ReadStats stats, List<string> notes)
        {
            PlantValueReader reader = _reader;
            if (reader == null) return;

            IntPtr ptr = db.UnmanagedObject;

            lock (_sync) { if (_dbs.ContainsKey(ptr)) return; }

            WatchedDb watched = new WatchedDb(db, owner, isHost);

            ReadStats dbStats = new ReadStats();
            List<PlantValue> read;
            try
            {
                read = reader.ReadModelSpace(db, dbStats);
            }
            catch (Exception ex)
            {
                notes.Add(watched.Name + ": read failed (" + ex.GetType().Name + ": " + ex.Message + ").");
                return;
            }

            stats.Add(dbStats);
            // The "Drawing" and indented "xref" prefixes keep these notes out of the
            // unresolved-xref count made in Apply.
            notes.Add((isHost ? "Drawing" : "  xref") + " " + watched.Name + ": " + dbStats.Counts() + "; " + dbStats.Timing() + ".");

            lock (_sync)
            {
                _dbs[ptr] = watched;
                WatchDb(watched);

                // The change flag from TrackLocked is ignored here because Apply regenerates each
                // whole document anyway.
                foreach (PlantValue pv in read) TrackLocked(pv.Id, pv.RowId, pv.ValueRowId, pv.Value, ptr);
            }
        }

        /// <summary>Drops every bookkeeping reference to a database before it is destroyed.</summary>
        private void ReleaseDatabase(IntPtr ptr)
        {
            // Unknown pointers return at once, so a second destroy notification for the same
            // database does nothing.
            lock (_sync)
            {
                WatchedDb w;
                if (!_dbs.TryGetValue(ptr, out w)) return;

                UnwatchDb(w);
                _dbs.Remove(ptr);

                // The matching ids are copied first because UntrackLocked removes entries from
                // _objects during the loop; the cached DbPtr is used since erased objects may no
                // longer report a database.
                foreach (ObjectId id in _objects.Where(k => (IntPtr)k.Value.DbPtr == ptr).Select(k => k.Key).ToList())
                    UntrackLocked(id);

                // Pending ids of this database are dropped, along with any whose database can no
                // longer be read at all.
                _pendingIds.RemoveWhere(id => (IntPtr)SafeDbPtr(id) == ptr || SafeDbPtr(id) == IntPtr.Zero);
            }

            _overrule.ReleaseDatabase(ptr);
            // Called after leaving the lock because UpdateOthersConfig takes _sync itself; it
            // rebuilds the tracked-pointer snapshot without this database.
            UpdateOthersConfig();
        }

        /// <summary>
        /// Rebuilds the non-Plant coloring from the active set; with the option off or no color
        /// chosen, Others is null. The percentage is clamped and turned into an alpha: 40 % gives
        /// round(255 × 60 / 100) = 153, while 0 % gives no transparency at all.
        /// </summary>
        private void UpdateOthersConfig()
        {
            ColorSet set = ActiveSet;
            if (set == null || !set.ColorOthers.Enabled || set.ColorOthers.Color == null)
            {
                _overrule.Others = null;
                return;
            }

            int pct = ClampTransparency(set.ColorOthers.TransparencyPercent);
            Autodesk.AutoCAD.Colors.Transparency? transparency = pct <= 0
                ? (Autodesk.AutoCAD.Colors.Transparency?)null
                : new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round(255 * (100 - pct) / 100.0));

            HashSet<IntPtr> tracked;
            // The overrule gets a copy of the pointers, so it never touches _dbs and must be given
            // a fresh snapshot after every change to _dbs.
            lock (_sync) { tracked = new HashSet<IntPtr>(_dbs.Keys); }

            _overrule.Others = new OthersConfig(DrawColor.From(set.ColorOthers.Color), transparency, tracked);
        }

        /// <summary>
        /// Keeps the percentage within 0 to 90: -5 becomes 0 and 95 becomes 90.
        /// </summary>
        private static int ClampTransparency(int pct)
        {
            return pct < 0 ? 0 : pct > 90 ? 90 : pct;
        }

        /// <returns>True when the object's resolved color changed.</returns>
        /// <remarks>Caller must hold <c>_sync</c>.</remarks>
        private bool TrackLocked(ObjectId id, int rowId, int valueRowId, string value, IntPtr dbPtr)
        {
            // An existing entry is updated in place, keeping the DbPtr from its first tracking; if
            // a row id changed, the object leaves the old list before joining the new one.
            Tracked t;
            if (_objects.TryGetValue(id, out t))
            {
                if (t.RowId != rowId) RemoveRow(t.RowId, id);
                if (t.ValueRowId != valueRowId) RemoveValueRow(t.ValueRowId, id);
                t.RowId = rowId;
                t.ValueRowId = valueRowId;
                t.Value = value;
            }
            else
            {
                _objects[id] = new Tracked(rowId, valueRowId, value, dbPtr);
            }

            // Row ids of zero or below are never indexed, so no DataLinks row event can reach such
            // an object.
            if (rowId > 0)
            {
                List<ObjectId> list;
                if (!_byRow.TryGetValue(rowId, out list)) _byRow[rowId] = list = new List<ObjectId>(1);
                // The Contains check keeps an object from appearing twice when it is re-tracked
                // under the same row.
                if (!list.Contains(id)) list.Add(id);
            }

            if (valueRowId > 0)
            {
                List<ObjectId> list;
                if (!_byValueRow.TryGetValue(valueRowId, out list)) _byValueRow[valueRowId] = list = new List<ObjectId>(1);
                if (!list.Contains(id)) list.Add(id);
            }

            DrawColor before;
            _colors.TryGetValue(id, out before);

            // Colors come from the current _lookup; with no lookup the object stays tracked but
            // uncolored.
            DrawColor after = _lookup?.Resolve(value);
            // Unmatched values stay out of the table, so the overrule leaves those objects alone.
            if (after != null) _colors[id] = after;
            else _colors.TryRemove(id, out _);

            // Compared by reference, so an equal color held in a different DrawColor instance
            // still counts as a change.
            return !ReferenceEquals(before, after);
        }

        /// <returns>True when the object carried a color.</returns>
        /// <remarks>Caller must hold <c>_sync</c>.</remarks>
        private bool UntrackLocked(ObjectId id)
        {
            // Removes the object from both row lists and _objects when tracked; the return value
            // reflects only whether _colors held an entry.
            Tracked t;
            if (_objects.TryGetValue(id, out t))
            {
                RemoveRow(t.RowId, id);
                RemoveValueRow(t.ValueRowId, id);
                _objects.Remove(id);
            }

            DrawColor c;
            return _colors.TryRemove(id, out c);
        }

        /// <summary>
        /// Ids of zero or below are skipped because TrackLocked never indexes them; an emptied list
        /// is removed so _byRow holds only rows that still reach objects.
        /// </summary>
        private void RemoveRow(int rowId, ObjectId id)
        {
            List<ObjectId> ids;
            if (rowId > 0 && _byRow.TryGetValue(rowId, out ids))
            {
                ids.Remove(id);
                if (ids.Count == 0) _byRow.Remove(rowId);
            }
        }

        /// <summary>
        /// Same rule as RemoveRow, applied to _byValueRow.
        /// </summary>
        private void RemoveValueRow(int rowId, ObjectId id)
        {
            List<ObjectId> ids;
            if (rowId > 0 && _byValueRow.TryGetValue(rowId, out ids))
            {
                ids.Remove(id);
                if (ids.Count == 0) _byValueRow.Remove(rowId);
            }
        }

        // Registration

        private void Register()
        {
            // The plot reactor is set up before the overrule is added; the overrule itself is
            // added only once, while the global Overruling switch is turned on at every call.
            HookPlot();

            if (!_registered)
            {
                Overrule.AddOverrule(RXObject.GetClass(typeof(Autodesk.AutoCAD.GraphicsInterface.Drawable)), _overrule, false);
                _overrule.SetCustomFilter();
                _registered = true;
            }

            Overrule.Overruling = true;
        }

        /// <summary>
        /// Removes only this overrule and leaves the global Overruling switch as it is; a failed
        /// removal still marks it unregistered.
        /// </summary>
        private void Unregister()
        {
            if (!_registered) return;

            try
            {
                Overrule.RemoveOverrule(RXObject.GetClass(typeof(Autodesk.AutoCAD.GraphicsInterface.Drawable)), _overrule);
            }
            catch
            {
                // Best-effort cleanup.
            }

            _registered = false;
        }

        /// <summary>
        /// Creation is attempted once; the handlers set the static Plotting flag for the duration
        /// of a plot.
        /// </summary>
        private static void HookPlot()
        {
            if (_plotReactor != null) return;

            try
            {
                _plotReactor = new Autodesk.AutoCAD.PlottingServices.PlotReactorManager();
                _plotReactor.BeginPlot += (_, __) => ColorRuleOverrule.Plotting = true;
                _plotReactor.EndPlot += (_, __) => ColorRuleOverrule.Plotting = false;
            }
            catch
            {
                // Plot awareness is not critical; colors still work if the plot reactor cannot be created.
                _plotReactor = null;
            }
        }

        // Live refresh

        private void WatchDb(WatchedDb w)
        {
            // AddDatabase watches a database only when it is not yet in _dbs, so these handlers
            // are attached at most once per database.
            Database db = w.Db;
            db.ObjectModified += OnObjectModified;
            db.ObjectErased += OnObjectErased;
            db.ObjectAppended += OnObjectAppended;
            db.ObjectUnappended += OnObjectUnappended;
            db.ObjectReappended += OnObjectReappended;
            db.DatabaseToBeDestroyed += OnDatabaseToBeDestroyed;

            // The host re-checks its xref tree at the end of each xref command.
            if (w.IsHost) db.XrefSubCommandEnd += OnXrefSubCommandEnd;
        }

        /// <summary>
        /// Mirrors WatchDb, including the host-only xref event, so no handler is left behind.
        /// </summary>
        private void UnwatchDb(WatchedDb w)
        {
            Database db = w.Db;
            try
            {
                db.ObjectModified -= OnObjectModified;
                db.ObjectErased -= OnObjectErased;
                db.ObjectAppended -= OnObjectAppended;
                db.ObjectUnappended -= OnObjectUnappended;
                db.ObjectReappended -= OnObjectReappended;
                db.DatabaseToBeDestroyed -= OnDatabaseToBeDestroyed;
                if (w.IsHost) db.XrefSubCommandEnd -= OnXrefSubCommandEnd;
            }
            catch
            {
                // The database may already be gone; nothing to release in that case.
            }
        }

        /// <summary>
        /// Every modified object has its overrule cache entry dropped; Plant objects are queued for
        /// a reread, while other objects matter only when non-Plant coloring is on.
        /// </summary>
        private void OnObjectModified(object sender, ObjectEventArgs e)
        {
            try
            {
                DBObject obj = e.DBObject;
                ObjectId id = obj.ObjectId;

                _overrule.Invalidate(id);

                if (PlantValueReader.IsPlantId(id))
                {
                    QueueId(id);
                }
                else if (_overrule.Others != null)
                {
                    // A change to block content is not seen through an insert's id, so the block entries of the whole
                    // database are invalidated.
                    Database db = sender as Database;
                    if (db != null && IsBlockContentChange(obj, db)) _overrule.InvalidateBlocks(db.UnmanagedObject);
                }
            }
            catch
            {
                // Refreshing is best-effort; a stale color is corrected by the next property edit or regeneration.
            }
        }

        /// <summary>
        /// A block definition or an entity owned by anything other than model space counts as block
        /// content. A database not in _dbs gives false; one whose ModelSpaceId could not be read
        /// keeps a null id, so each of its entities counts.
        /// </summary>
        private bool IsBlockContentChange(DBObject obj, Database db)
        {
            if (obj is BlockTableRecord) return true;
            if (!(obj is Entity)) return false;

            WatchedDb owner;
            lock (_sync) { _dbs.TryGetValue(db.UnmanagedObject, out owner); }
            return owner != null && obj.OwnerId != owner.ModelSpaceId;
        }

        /// <summary>
        /// The handler does not check whether the object was erased or unerased; ProcessPending
        /// decides that from the id.
        /// </summary>
        private void OnObjectErased(object sender, ObjectErasedEventArgs e)
        {
            try
            {
                ObjectId id = e.DBObject.ObjectId;
                _overrule.Invalidate(id);
                if (PlantValueReader.IsPlantId(id)) QueueId(id);
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// A newly appended Plant object is only queued; it is read and tracked when Idle arrives.
        /// </summary>
        private void OnObjectAppended(object sender, ObjectEventArgs e)
        {
            try
            {
                ObjectId id = e.DBObject.ObjectId;
                if (PlantValueReader.IsPlantId(id)) QueueId(id);
            }
            catch
            {
                // Best-effort.
            }
        }

        // Undo and redo of an append flip the object's visibility, so both are queued the way an erase is.
        private void OnObjectUnappended(object sender, ObjectEventArgs e)
        {
            OnObjectErasedLike(e);
        }

        private void OnObjectReappended(object sender, ObjectEventArgs e)
        {
            OnObjectErasedLike(e);
        }

        /// <summary>
        /// Shared by unappend and reappend: the cache entry is dropped and Plant objects are
        /// queued, exactly as for an erase.
        /// </summary>
        private void OnObjectErasedLike(ObjectEventArgs e)
        {
            try
            {
                ObjectId id = e.DBObject.ObjectId;
                _overrule.Invalidate(id);
                if (PlantValueReader.IsPlantId(id)) QueueId(id);
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// A sender that is not a Database is ignored.
        /// </summary>
        private void OnDatabaseToBeDestroyed(object sender, EventArgs e)
        {
            // Covers xref unloads as well as closing drawings.
            Database db = sender as Database;
            if (db != null)
            {
                try { ReleaseDatabase(db.UnmanagedObject); }
                catch { /* the database is already going away */ }
            }
        }

        /// <summary>
        /// Only host databases subscribe; the owning document is queued so ProcessPending runs
        /// RescanXrefs for it.
        /// </summary>
        private void OnXrefSubCommandEnd(object sender, XrefSubCommandEventArgs e)
        {
            Database db = sender as Database;
            if (db == null) return;

            lock (_sync)
            {
                WatchedDb owner;
                if (_dbs.TryGetValue(db.UnmanagedObject, out owner)) _pendingDocs.Add(owner.Owner);
            }

            HookIdle();
        }

        /// <summary>
        /// Queuing and hooking Idle are the only work done on the callback; duplicates collapse in
        /// the HashSet.
        /// </summary>
        private void QueueId(ObjectId id)
        {
            lock (_sync) { _pendingIds.Add(id); }
            HookIdle();
        }

        // DataLinks events

        private void HookDataLinks()
        {
            // _dlm is null until Apply sets it, so nothing is hooked before a set is active.
            if (_dlm == null) return;

            try { _dlm.DataLinkOperationOccurred += OnDataLinkOperation; }
            catch { /* live refresh from DataLinks is best-effort */ }
        }

        /// <summary>
        /// ResetState calls this before nulling _dlm, so the handler is removed from the same
        /// manager it was added to.
        /// </summary>
        private void UnhookDataLinks()
        {
            if (_dlm == null) return;

            try { _dlm.DataLinkOperationOccurred -= OnDataLinkOperation; }
            catch { }
        }

        /// <summary>
        /// Row events look up e.RowId in both indexes, since the changed row may be an object's own
        /// row or the row its value comes from. Object events store the DataLinks id for later
        /// resolution. Any other action returns before Idle is hooked.
        /// </summary>
        private void OnDataLinkOperation(object sender, DataLinkEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    // These report the affected row id; objects filed under it, by their own row or by the row their
                    // value comes from, are queued.
                    case DataLinkAction.CustomDatabaseValueChanged:
                    case DataLinkAction.ProjectFilesInserted:
                    case DataLinkAction.MtoDataChanged:
                        lock (_sync)
                        {
                            List<ObjectId> ids;
                            if (_byRow.TryGetValue(e.RowId, out ids))
                                foreach (ObjectId id in ids) _pendingIds.Add(id);
                            List<ObjectId> byValue;
                            if (_byValueRow.TryGetValue(e.RowId, out byValue))
                                foreach (ObjectId id in byValue) _pendingIds.Add(id);
                        }
                        break;

                    // These report the object itself; it is resolved to an ObjectId on Idle.
                    case DataLinkAction.AfterCreateIn:
                    case DataLinkAction.AfterUpdateTransaction:
                        lock (_sync) { _pendingLinks.Add(e.ObjectId); }
                        break;

                    default:
                        return;
                }

                HookIdle();
            }
            catch
            {
                // Best-effort.
            }
        }

        // Document events

        private void HookDocumentEvents()
        {
            // The document collection events stay hooked while a set is active and are removed in
            // ResetState.
            if (_docEventsHooked) return;

            DocumentCollection dm = AcAp.Core.Application.DocumentManager;
            dm.DocumentCreated += OnDocumentCreated;
            dm.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
            dm.DocumentDestroyed += OnDocumentDestroyed;

            _docEventsHooked = true;
        }

        private void UnhookDocumentEvents()
        {
            if (!_docEventsHooked) return;

            try
            {
                DocumentCollection dm = AcAp.Core.Application.DocumentManager;
                dm.DocumentCreated -= OnDocumentCreated;
                dm.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
                dm.DocumentDestroyed -= OnDocumentDestroyed;
            }
            catch
            {
                // Already torn down.
            }

            _docEventsHooked = false;
        }

        /// <summary>
        /// A new document is queued rather than read, since ProcessPending does the Piping check
        /// and the reading.
        /// </summary>
        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e.Document == null) return;
            lock (_sync) { _pendingDocs.Add(e.Document); }
            HookIdle();
        }

        /// <summary>
        /// The document's databases are released while the document still exists, and it is removed
        /// from _pendingDocs so ProcessPending will not add a closing drawing. Pointers are
        /// collected under the lock and released outside it, because ReleaseDatabase takes the lock
        /// itself and then calls the overrule.
        /// </summary>
        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            Document doc = e.Document;
            if (doc == null) return;

            try
            {
                // Drop the document's databases while the document is still alive.
                List<IntPtr> ptrs;
                lock (_sync)
                {
                    _pendingDocs.Remove(doc);
                    ptrs = _dbs.Values.Where(w => w.Owner == doc).Select(w => w.Ptr).ToList();
                }

                foreach (IntPtr ptr in ptrs) ReleaseDatabase(ptr);

                RegenScheduler.Forget(doc);
                LegendChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Runs after a document is gone; any failure in the overrule's cleanup is ignored.
        /// </summary>
        private void OnDocumentDestroyed(object sender, DocumentDestroyedEventArgs e)
        {
            try
            {
                // Drop overrule cache entries that are no longer reachable.
                _overrule.DisposeStale();
            }
            catch
            {
                // Best-effort.
            }
        }

        // Idle processing

        private void HookIdle()
        {
            // One subscription at a time; without an active set nothing is hooked, so queued work
            // waits until a set is applied.
            if (_idleHooked || ActiveSet == null) return;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            _idleHooked = true;
        }

        /// <summary>
        /// Safe to call when not hooked.
        /// </summary>
        private void UnhookIdle()
        {
            if (!_idleHooked) return;

            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _idleHooked = false;
        }

        /// <summary>
        /// Unhooks before processing, so each burst of events gets one pass; events raised during
        /// processing hook Idle again for a later pass. Errors are shown only in verbose mode.
        /// </summary>
        private void OnIdle(object sender, EventArgs e)
        {
            UnhookIdle();
            if (ActiveSet == null) return;

            try
            {
                ProcessPending();
            }
            catch (Exception ex)
            {
                if (Verbose) WriteToCommandLine("\n[Color Rules] Refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Drains the work queued by change events. Main thread only: it calls <see cref="PlantValueReader" /> and
        /// <c>DataLinksManager.MakeAcDbObjectId</c>.
        /// </summary>
        private void ProcessPending()
        {
            // Works in a fixed order: queued documents first, so newly added databases are in _dbs
            // before ids are matched to them; then DataLinks ids are resolved into _pendingIds;
            // then all pending ids are reread. Each queue is copied and cleared under the lock, so
            // events raised meanwhile wait for the next pass.
            List<Document> docs;
            List<PpObjectId> links;
            lock (_sync)
            {
                docs = _pendingDocs.ToList();
                _pendingDocs.Clear();

                links = _pendingLinks.ToList();
                _pendingLinks.Clear();
            }

            bool legendChanged = false;
            HashSet<Document> toRegenerate = new HashSet<Document>();
            List<string> notes = new List<string>();

            if (docs.Count > 0)
            {
                HashSet<Document> known = new HashSet<Document>();
                // Documents closed after being queued are no longer in the DocumentManager and are
                // skipped.
                foreach (Document doc in AcAp.Core.Application.DocumentManager) known.Add(doc);

                PipingDrawingFilter classifier = null;

                foreach (Document doc in docs.Where(known.Contains))
                {
                    bool host;
                    // A document counts as tracked when one of its watched databases is the host;
                    // otherwise it is treated as new.
                    lock (_sync) { host = _dbs.Values.Any(w => w.Owner == doc && w.IsHost); }

                    ReadStats stats = new ReadStats();
                    Stopwatch timer = Stopwatch.StartNew();

                    if (host)
                    {
                        // An already tracked drawing has its xref tree re-checked.
                        RescanXrefs(doc, stats, notes);
                    }
                    else
                    {
                        // Only Piping drawings are added.
                        if (classifier == null) classifier = new PipingDrawingFilter();
                        // A non-Piping document is dropped without a regeneration or legend
                        // update.
                        if (!PipingDrawingFilter.IsPiping(classifier.Classify(doc))) continue;

                        AddDocument(doc, stats, notes);
                    }

                    // Rebuilt after each document because adding or releasing databases changes
                    // the tracked-pointer snapshot.
                    UpdateOthersConfig();
                    toRegenerate.Add(doc);
                    legendChanged = true;

                    if (Verbose)
                        WriteToCommandLine("\n[Color Rules] " + DocName(doc) + ": " + stats.Counts() + " in " +
                                           timer.ElapsedMilliseconds + " ms (" + stats.Timing() + ").");
                }
            }

            if (links.Count > 0 && _dlm != null)
            {
                foreach (PpObjectId link in links)
                {
                    try
                    {
                        // Link ids that resolve to a null ObjectId are skipped.
                        ObjectId id = _dlm.MakeAcDbObjectId(link);
                        if (!id.IsNull) lock (_sync) { _pendingIds.Add(id); }
                    }
                    catch
                    {
                        // Not every DataLinks operation concerns an AutoCAD object.
                    }
                }
            }

            List<ObjectId> ids;
            lock (_sync)
            {
                ids = _pendingIds.ToList();
                _pendingIds.Clear();
            }

            PlantValueReader reader = _reader;
            if (ids.Count > 0 && reader != null)
            {
                Stopwatch timer = Stopwatch.StartNew();

                foreach (ObjectId id in ids)
                {
                    // For an erased object SafeDbPtr may give zero; the pointer cached at tracking
                    // time is then used, and an id that is neither readable nor tracked finds no
                    // WatchedDb and is skipped.
                    IntPtr dbPtr = SafeDbPtr(id);

                    WatchedDb w;
                    lock (_sync)
                    {
                        // An erased object has no database, so its cached pointer is used instead.
                        Tracked known;
                        if (dbPtr == IntPtr.Zero && _objects.TryGetValue(id, out known)) dbPtr = known.DbPtr;
                        _dbs.TryGetValue(dbPtr, out w);
                    }
                    if (w == null) continue;

                    bool changed;

                    // An invalid or erased id is untracked; the legend changes only if it was
                    // tracked before.
                    if (!id.IsValid || id.IsErased)
                    {
                        lock (_sync)
                        {
                            legendChanged |= _objects.ContainsKey(id);
                            changed = UntrackLocked(id);
                        }
                    }
                    else
                    {
                        // Read outside the lock.
                        int rowId, valueRowId;
                        string value;
                        // Three outcomes: a value is tracked, a failed read leaves everything as
                        // it is, and any other outcome untracks the object.
                        ReadOutcome outcome = reader.ReadObject(id, out rowId, out valueRowId, out value);

                        lock (_sync)
                        {
                            if (outcome == ReadOutcome.Value)
                            {
                                Tracked before;
                                // The legend changes for a new object or a value that differs
                                // ordinally, so a change from "cs" to "CS" alone counts.
                                legendChanged |= !_objects.TryGetValue(id, out before) || !string.Equals(before.Value, value, StringComparison.Ordinal);
                                changed = TrackLocked(id, rowId, valueRowId, value, dbPtr);
                            }
                            else if (outcome == ReadOutcome.Failed)
                            {
                                // An indeterminate read: keep the object's current state rather than dropping its
                                // color on what may only be a transient failure.
                                changed = false;
                            }
                            else
                            {
                                legendChanged |= _objects.ContainsKey(id);
                                changed = UntrackLocked(id);
                            }
                        }
                    }

                    // Only a changed color drops the cache entry and schedules the owning document
                    // for regeneration.
                    if (changed)
                    {
                        _overrule.Invalidate(id);
                        toRegenerate.Add(w.Owner);
                    }
                }

                if (Verbose)
                    WriteToCommandLine("\n[Color Rules] Refreshed " + ids.Count + " object(s) in " + timer.ElapsedMilliseconds +
                                       " ms; " + toRegenerate.Count + " drawing(s) to regenerate.");
            }

            // The HashSet makes each document's regeneration requested once per pass.
            foreach (Document doc in toRegenerate) RegenScheduler.Request(doc);

            if (legendChanged) LegendChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A failure listing the xref tree is ignored and the current state is kept. Xref databases
        /// of this document that are no longer listed are released; the host is never released
        /// here. Each listed xref from index 1 on is passed to AddDatabase, which skips those
        /// already tracked.
        /// </summary>
        private void RescanXrefs(Document doc, ReadStats stats, List<string> notes)
        {
            List<Database> current;
            try
            {
                current = PipingDrawingFilter.HostAndXrefDatabases(doc.Database, notes);
            }
            catch
            {
                return;
            }

            // Pointers are compared rather than Database objects, matching how _dbs is keyed.
            HashSet<IntPtr> currentPtrs = new HashSet<IntPtr>(current.Select(d => d.UnmanagedObject));

            List<IntPtr> removed;
            lock (_sync)
            {
                removed = _dbs.Values.Where(w => w.Owner == doc && !w.IsHost && !currentPtrs.Contains(w.Ptr)).Select(w => w.Ptr).ToList();
            }

            foreach (IntPtr ptr in removed) ReleaseDatabase(ptr);

            for (int i = 1; i < current.Count; i++) AddDatabase(current[i], doc, false, stats, notes);
        }

        /// <summary>
        /// Gives IntPtr.Zero when the id has no database or reading it throws, which callers treat
        /// as unknown.
        /// </summary>
        private static IntPtr SafeDbPtr(ObjectId id)
        {
            try { return id.Database?.UnmanagedObject ?? IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Falls back to "(document)" when the name cannot be read.
        /// </summary>
        private static string DocName(Document doc)
        {
            try { return System.IO.Path.GetFileName(doc.Name); }
            catch { return "(document)"; }
        }

        /// <summary>
        /// Writes diagnostics to the command window, safely.
        /// </summary>
        /// <remarks>
        /// With no active document the message is dropped, and a failing write is ignored.
        /// </remarks>
        private static void WriteToCommandLine(string text)
        {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage(text); }
            catch { /* diagnostics only */ }
        }

        /// <summary>
        /// A tracked object's value and the row ids it is filed under in <c>_byRow</c> and <c>_byValueRow</c>.
        /// </summary>
        private sealed class Tracked
        {
            /// <summary>
            /// RowId, ValueRowId and Value are rewritten in place by TrackLocked; DbPtr is fixed at
            /// creation.
            /// </summary>
            public int RowId;
            public int ValueRowId;
            public string Value;

            // Cached so removal never evaluates id.Database, which is null for an erased object.
            public readonly IntPtr DbPtr;

            public Tracked(int rowId, int valueRowId, string value, IntPtr dbPtr)
            {
                RowId = rowId;
                ValueRowId = valueRowId;
                Value = value;
                DbPtr = dbPtr;
            }
        }

        /// <summary>
        /// A watched database, the document that owns it and whether it is the host drawing rather than an xref.
        /// </summary>
        private sealed class WatchedDb
        {
            /// <summary>
            /// Ptr is captured once here, so the key stays usable while the database is being
            /// destroyed.
            /// </summary>
            public WatchedDb(Database db, Document owner, bool isHost)
            {
                Db = db;
                Ptr = db.UnmanagedObject;
                Owner = owner;
                IsHost = isHost;
                // When the model space id cannot be read it stays null, and IsBlockContentChange
                // then treats each entity of this database as block content.
                try { ModelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(db); } catch { }
            }

            public Database Db { get; }
            public IntPtr Ptr { get; }
            public Document Owner { get; }
            public bool IsHost { get; }

            public ObjectId ModelSpaceId { get; }

            /// <summary>
            /// Recomputed from Db on every read rather than stored.
            /// </summary>
            public string Name { get { return PipingDrawingFilter.Describe(Db); } }
        }
    }
}
