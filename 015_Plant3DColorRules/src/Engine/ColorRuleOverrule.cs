/*
 * A drawable overrule recolors Plant objects from a map of ObjectId to DrawColor, and can also
 * recolor non-Plant entities in chosen databases with an "Others" color. A Plant object that has
 * its own color and is not open for write is exploded once into cached pieces, and each piece is
 * colored and drawn. That object's color is pushed onto a per-thread stack so that anything drawn
 * inside it inherits the color through SetAttributes. Block references drawn as Others are
 * exploded the same way into a second cache. Invalidated piece lists are parked in a bag and are
 * disposed only when DisposeStale or ClearPieces runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Colors = Autodesk.AutoCAD.Colors;

namespace Plant3DColorRules.Engine
{
    /// <summary>
    /// Others color and optional transparency, limited to databases whose unmanaged pointers are in
    /// DbPtrs.
    /// </summary>
    internal sealed class OthersConfig
    {
        public OthersConfig(DrawColor color, Colors.Transparency? transparency, HashSet<nint> dbPtrs)
        {
            Color = color;
            Transparency = transparency;
            DbPtrs = dbPtrs;
        }

        public DrawColor Color { get; }
        public Colors.Transparency? Transparency { get; }
        public HashSet<nint> DbPtrs { get; }

        public void ApplyTo(SubEntityTraits traits)
        {
            Color.ApplyTo(traits);
            // Transparency is set only when one is configured, so otherwise the traits keep their
            // own.
            if (Transparency is Colors.Transparency t) traits.Transparency = t;
        }
    }

    internal sealed class ColorRuleOverrule : DrawableOverrule
    {
        /// <summary>
        /// Exploded pieces of Plant objects, keyed by object id. A null value records a failed
        /// explode, so it is not retried until the key is removed.
        /// </summary>
        private readonly ConcurrentDictionary<ObjectId, List<Entity>> _plantPieces = new();
        /// <summary>
        /// Exploded pieces of block references drawn in the Others color, including clones of their
        /// visible attributes.
        /// </summary>
        private readonly ConcurrentDictionary<ObjectId, List<Entity>> _blockPieces = new();
        /// <summary>
        /// Lists removed from a cache wait here, so removal never disposes entities inside the
        /// removing call.
        /// </summary>
        private readonly ConcurrentBag<List<Entity>> _stale = new();
        /// <summary>
        /// Per block table record id, whether it comes from an external or overlay reference;
        /// failed lookups are cached as false.
        /// </summary>
        private readonly ConcurrentDictionary<ObjectId, bool> _xrefBlock = new();

        /// <summary>
        /// Replaced as a whole. Readers copy the reference into a local first so that one call sees
        /// a single map.
        /// </summary>
        public volatile ConcurrentDictionary<ObjectId, DrawColor> PlantColors;
        public volatile OthersConfig Others;
        public volatile bool IncludeInPlot;

        // True only while a plot runs; SetAttributes checks it instead of querying
        // the draw context.
        public static volatile bool Plotting;

        /// <summary>
        /// Per-thread stack holding the colors of the Plant objects currently being drawn; the top
        /// color is inherited by whatever they draw.
        /// </summary>
        [ThreadStatic]
        private static Stack<DrawColor> _parentColors;
        /// <summary>
        /// Per-thread depth, above zero while a Plant object from an Others database draws, so its
        /// parts are not treated as Others.
        /// </summary>
        [ThreadStatic]
        private static int _insidePlant;

        public int CachedPieceObjects => _plantPieces.Count + _blockPieces.Count;
        /// <summary>
        /// Incremented with Interlocked; FirstExplodeError keeps only the first failure's class,
        /// exception type and message.
        /// </summary>
        public int ExplodeFailures;
        public string FirstExplodeError;

        /// <summary>
        /// Removing the id from both caches makes the next draw explode the object again.
        /// </summary>
        public void Invalidate(ObjectId id)
        {
            if (_plantPieces.TryRemove(id, out List<Entity> pieces) && pieces != null)
                _stale.Add(pieces);
            if (_blockPieces.TryRemove(id, out List<Entity> blockPieces) && blockPieces != null)
                _stale.Add(blockPieces);
        }

        // Drop the cached block pieces of that database so they get rebuilt.
        public void InvalidateBlocks(nint dbPtr)
        {
            // Only block pieces of the given database are dropped, but the xref lookup is cleared
            // for every database.
            foreach (ObjectId id in _blockPieces.Keys)
            {
                if (DbPtr(id) != dbPtr) continue;
                if (_blockPieces.TryRemove(id, out List<Entity> pieces) && pieces != null)
                    _stale.Add(pieces);
            }
            _xrefBlock.Clear();
        }

        /// <summary>
        /// Drops both piece caches and the xref entries of one database, queuing the piece lists
        /// for disposal.
        /// </summary>
        public void ReleaseDatabase(nint dbPtr)
        {
            foreach (var cache in new[] { _plantPieces, _blockPieces })
            {
                foreach (ObjectId id in cache.Keys)
                {
                    if (DbPtr(id) != dbPtr) continue;
                    if (cache.TryRemove(id, out List<Entity> pieces) && pieces != null)
                        _stale.Add(pieces);
                }
            }
            foreach (ObjectId id in _xrefBlock.Keys)
                if (DbPtr(id) == dbPtr) _xrefBlock.TryRemove(id, out _);
        }

        public void DisposeStale()
        {
            while (_stale.TryTake(out List<Entity> list)) DisposeAll(list);
        }

        /// <summary>
        /// Disposes queued and cached pieces right away and resets the failure counter and message.
        /// </summary>
        public void ClearPieces()
        {
            DisposeStale();
            foreach (var cache in new[] { _plantPieces, _blockPieces })
            {
                foreach (List<Entity> list in cache.Values)
                    if (list != null) DisposeAll(list);
                cache.Clear();
            }
            _xrefBlock.Clear();
            ExplodeFailures = 0;
            FirstExplodeError = null;
        }

        private static nint DbPtr(ObjectId id)
        {
            // Yields zero when the id has no database or reading it throws, so such ids only match
            // a zero pointer.
            try { return id.Database?.UnmanagedObject ?? IntPtr.Zero; } catch { return IntPtr.Zero; }
        }

        private static void DisposeAll(List<Entity> list)
        {
            // Dispose errors are swallowed so one bad piece does not stop the rest from being
            // disposed.
            foreach (Entity e in list) { try { e.Dispose(); } catch { } }
        }

        // Explode happens once per object and is cached until the object changes.
        private List<Entity> PiecesFor(Entity ent, bool block)
        {
            var cache = block ? _blockPieces : _plantPieces;
            // The stored list, or null after a failure, is reused until Invalidate,
            // InvalidateBlocks, ReleaseDatabase or ClearPieces removes the key.
            return cache.GetOrAdd(ent.ObjectId, _ =>
            {
                try
                {
                    var list = new List<Entity>();
                    ExplodeInto(ent, list, 0, block);
                    if (block && ent is BlockReference br) AddAttributes(br, list);
                    return list;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref ExplodeFailures);
                    // Later failures only raise the count.
                    if (FirstExplodeError == null)
                        FirstExplodeError = SafeClassName(ent) + ": " + ex.GetType().Name + ": " + ex.Message;
                    return null;
                }
            });
        }

        private static string SafeClassName(Entity ent)
        {
            try { return ent.GetRXClass().Name; } catch { return ent.GetType().Name; }
        }

        /// <summary>
        /// Points are dropped from Plant pieces, attribute definitions from block pieces, and
        /// non-entity objects are disposed.
        /// </summary>
        private static void ExplodeInto(Entity ent, List<Entity> result, int depth, bool block)
        {
            using (var col = new DBObjectCollection())
            {
                ent.Explode(col);
                foreach (DBObject obj in col)
                {
                    // A nested reference at depth 0 to 5 is flattened further and then disposed.
                    // From depth 6 on it falls to the Entity branch and is kept whole.
                    if (obj is BlockReference nested && depth < 6)
                    {
                        ExplodeInto(nested, result, depth + 1, block);
                        nested.Dispose();
                    }
                    else if (obj is DBPoint && !block)
                    {
                        obj.Dispose();
                    }
                    else if (obj is AttributeDefinition && block)
                    {
                        obj.Dispose();
                    }
                    else if (obj is Entity e)
                    {
                        result.Add(e);
                    }
                    else
                    {
                        obj.Dispose();
                    }
                }
            }
        }

        // Block explode strips attributes, so the cache adds the visible ones as clones.
        private static void AddAttributes(BlockReference br, List<Entity> result)
        {
            // Skipped for objects without a database or without attributes. The cache list owns
            // the clones, and hidden attributes are left out.
            if (br.Database == null || br.AttributeCollection.Count == 0) return;
            using (OpenCloseTransaction tr = br.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is AttributeReference ar && !ar.Invisible)
                        result.Add((Entity)ar.Clone());
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Returns null for non-entities, for ids that cannot be read or are null, and when no map
        /// is set.
        /// </summary>
        private DrawColor OwnColor(Drawable d)
        {
            var map = PlantColors;
            if (map == null || d is not Entity ent) return null;
            ObjectId id;
            try { id = ent.ObjectId; } catch { return null; }
            if (id.IsNull) return null;
            return map.TryGetValue(id, out DrawColor c) ? c : null;
        }

        private static DrawColor ParentColor()
        {
            var stack = _parentColors;
            return stack != null && stack.Count > 0 ? stack.Peek() : null;
        }

        /// <summary>
        /// False when the database cannot be read or is null, which is the case for exploded
        /// pieces.
        /// </summary>
        private static bool InEligibleDb(Entity ent, OthersConfig o)
        {
            Database db;
            try { db = ent.Database; } catch { return false; }
            return db != null && o.DbPtrs.Contains(db.UnmanagedObject);
        }

        private static bool IsPlantEntity(Entity ent)
        {
            try { return PlantValueReader.IsPlantClass(ent.GetRXClass()); } catch { return false; }
        }

        private bool IsXrefInsert(BlockReference br)
        {
            ObjectId blockId = br.BlockTableRecord;
            // Each block table record is opened at most once; later calls answer from the cache.
            if (_xrefBlock.TryGetValue(blockId, out bool known)) return known;
            try
            {
                using (OpenCloseTransaction tr = blockId.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
                    known = btr.IsFromExternalReference || btr.IsFromOverlayReference;
                    tr.Commit();
                }
            }
            catch { known = false; }
            _xrefBlock[blockId] = known;
            return known;
        }

        /// <summary>
        /// An Other is a non-Plant entity in an eligible database, not drawn inside a Plant object
        /// or under a parent color, and not an xref insert.
        /// </summary>
        private bool IsOther(Drawable d, OthersConfig o)
        {
            if (d is not Entity ent || !InEligibleDb(ent, o) || IsPlantEntity(ent)) return false;
            if (_insidePlant > 0 || ParentColor() != null) return false;
            if (ent is BlockReference br && IsXrefInsert(br)) return false;
            return true;
        }

        // Plant objects in an Others database: what they draw must not pick up the
        // Others color.
        private bool PlantInOthersDb(Drawable d)
        {
            OthersConfig o = Others;
            return o != null && d is Entity ent && InEligibleDb(ent, o) && IsPlantEntity(ent);
        }

        // Skip the overrule during a plot unless the user asked to include it.
        private bool SkipForPlot(Context context)
        {
            if (IncludeInPlot) return false;
            try { return context != null && context.IsPlotGeneration; } catch { return false; }
        }

        /// <summary>
        /// Answers the same for every subject: the overrule is active whenever either the color map
        /// or the Others config is set.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return PlantColors != null || Others != null;
        }

        /// <summary>
        /// Precedence is own color, then the inherited parent color, then Others. While Plotting is
        /// set without IncludeInPlot, only the base traits apply.
        /// </summary>
        public override int SetAttributes(Drawable drawable, DrawableTraits traits)
        {
            int result = base.SetAttributes(drawable, traits);
            if (Plotting && !IncludeInPlot) return result;
            try
            {
                DrawColor own = OwnColor(drawable);
                if (own != null) own.ApplyTo(traits);
                else
                {
                    DrawColor parent = ParentColor();
                    if (parent != null) parent.ApplyTo(traits);
                    else if (Others is OthersConfig o && IsOther(drawable, o)) o.ApplyTo(traits);
                }
            }
            catch { /* never let a traits query break the pass */ }
            return result;
        }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            if (SkipForPlot(wd.Context)) return base.WorldDraw(drawable, wd);
            if (!PlantInOthersDb(drawable)) return WorldDrawCore(drawable, wd);
            // The counter keeps IsOther false for everything drawn inside this Plant object; the
            // finally block restores it even if drawing throws.
            _insidePlant++;
            try { return WorldDrawCore(drawable, wd); }
            finally { _insidePlant--; }
        }

        private bool WorldDrawCore(Drawable drawable, WorldDraw wd)
        {
            DrawColor own = OwnColor(drawable);

            // An entity open for write takes the normal path instead of the cached pieces.
            if (own != null && drawable is Entity ent && !ent.IsWriteEnabled)
            {
                List<Entity> pieces = PiecesFor(ent, false);
                if (pieces != null)
                {
                    // Pieces have no database id, so OwnColor returns null for them and
                    // SetAttributes falls back to this pushed color.
                    var stack = _parentColors ??= new Stack<DrawColor>();
                    stack.Push(own);
                    try
                    {
                        // The color is applied again on every draw, so a changed map takes effect
                        // without exploding the object again.
                        foreach (Entity p in pieces) { own.ApplyTo(p); wd.Geometry.Draw(p); }
                    }
                    finally { stack.Pop(); }
                    // True means the pieces replaced the base drawing entirely.
                    return true;
                }
                // Not explodable (proxy, …) → plain draw
            }

            DrawColor active = own ?? ParentColor();
            if (active == null) return OthersWorldDraw(drawable, wd);

            active.ApplyTo(wd.SubEntityTraits);
            // Under a parent color only: the parent is already on the stack, so nothing is pushed.
            if (own == null) return base.WorldDraw(drawable, wd);

            // Own color but no pieces, for example after a failed explode: the color is pushed so
            // that what the base draws inherits it.
            var s = _parentColors ??= new Stack<DrawColor>();
            s.Push(own);
            try { return base.WorldDraw(drawable, wd); }
            finally { s.Pop(); }
        }

        // "Others": block references are drawn from their exploded pieces in the Others
        // color; everything else just gets the color in its traits.
        private bool OthersWorldDraw(Drawable drawable, WorldDraw wd)
        {
            // Anything that is not an Other is drawn unchanged.
            OthersConfig o = Others;
            if (o == null || !IsOther(drawable, o)) return base.WorldDraw(drawable, wd);

            // Only database-resident block references that are not open for write use cached
            // pieces.
            if (drawable is BlockReference br &&
                !br.ObjectId.IsNull && !br.IsWriteEnabled)
            {
                List<Entity> pieces = PiecesFor(br, true);
                if (pieces != null)
                {
                    foreach (Entity p in pieces)
                    {
                        // Color and transparency go onto each piece itself: pieces have no
                        // database, so IsOther and SetAttributes leave them alone.
                        o.Color.ApplyTo(p);
                        if (o.Transparency is Colors.Transparency tr) p.Transparency = tr;
                        wd.Geometry.Draw(p);
                    }
                    return true;
                }
            }

            // Non-block Others, or blocks whose explode failed, get the Others color through their
            // traits.
            o.ApplyTo(wd.SubEntityTraits);
            return base.WorldDraw(drawable, wd);
        }

        /// <summary>
        /// Mirrors WorldDraw but never explodes; colors only reach the traits.
        /// </summary>
        public override void ViewportDraw(Drawable drawable, ViewportDraw vd)
        {
            if (SkipForPlot(vd.Context)) { base.ViewportDraw(drawable, vd); return; }
            if (!PlantInOthersDb(drawable)) { ViewportDrawCore(drawable, vd); return; }
            _insidePlant++;
            try { ViewportDrawCore(drawable, vd); }
            finally { _insidePlant--; }
        }

        private void ViewportDrawCore(Drawable drawable, ViewportDraw vd)
        {
            DrawColor own = OwnColor(drawable);
            DrawColor active = own ?? ParentColor();
            if (active == null)
            {
                // Without an own or parent color, only an Other gets recolored before the normal
                // draw.
                if (Others is OthersConfig o && IsOther(drawable, o)) o.ApplyTo(vd.SubEntityTraits);
                base.ViewportDraw(drawable, vd);
                return;
            }
            active.ApplyTo(vd.SubEntityTraits);
            if (own == null) { base.ViewportDraw(drawable, vd); return; }

            // Pushed so that nested drawing inherits this object's color, as in the world-draw
            // path.
            var s = _parentColors ??= new Stack<DrawColor>();
            s.Push(own);
            try { base.ViewportDraw(drawable, vd); }
            finally { s.Pop(); }
        }
    }
}
