/*
 * Tracks, for each open drawing, which native Plant 3D pipes and inline fittings carry a saved
 * tray display companion, and keeps those companions in step with edits. A Watcher per document
 * listens to database and command events and collects the ids of touched sources or companions in
 * Pending. When an ordinary command ends, it queues the internal sync command once, and Sync then
 * refreshes, removes or reverts each companion. Attach and Restore create or strip companions
 * inside one transaction, with Suppress set so their own writes are not collected. Index rebuilds
 * the source/companion maps from model space, and it runs again after undo-type commands.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DCableBasket.Display;

internal static class PersistentTrayDisplay
{
    /// <summary>
    /// Filled lazily by Watch; an entry leaves only when its document is destroyed or Terminate
    /// runs, and each entry holds live event subscriptions until disposed.
    /// </summary>
    private static readonly Dictionary<Document, Watcher> Watchers = new();
    /// <summary>
    /// The GARMEVIA_CABLETRAY_ prefix of this name is also what Watcher uses to tell the plugin's
    /// own commands apart, so they neither queue a sync nor clear history suppression.
    /// </summary>
    internal const string SyncCommand = "GARMEVIA_CABLETRAY_SYNC_INTERNAL";
    private static bool initialized;

    /// <summary>
    /// Idempotent through the flag, so the close handler is subscribed at most once however often
    /// Watch calls this.
    /// </summary>
    internal static void Initialize()
    {
        if (initialized) return;
        initialized = true;
        ApplicationCore.DocumentManager.DocumentToBeDestroyed += Closing;
    }

    /// <summary>
    /// Disposes every watcher so none keeps its database and command handlers after the plugin
    /// stops.
    /// </summary>
    internal static void Terminate()
    {
        if (!initialized) return;
        initialized = false;
        ApplicationCore.DocumentManager.DocumentToBeDestroyed -= Closing;
        foreach (Watcher watcher in Watchers.Values) watcher.Dispose();
        Watchers.Clear();
    }

    /// <summary>
    /// Drops and unhooks the watcher of a drawing being destroyed so the dictionary holds no closed
    /// document.
    /// </summary>
    private static void Closing(object? sender, DocumentCollectionEventArgs e)
    {
        if (Watchers.Remove(e.Document, out Watcher? watcher)) watcher.Dispose();
    }

    /// <summary>
    /// Lets the next command end queue the sync command again; does nothing for a document that has
    /// no watcher.
    /// </summary>
    internal static void ReleaseQueued(Document doc)
    {
        if (Watchers.TryGetValue(doc, out Watcher? watcher)) watcher.Queued = false;
    }

    /// <summary>
    /// Index runs when the watcher is new (NeedsIndex starts true), after an undo-type command
    /// marked it stale, or when refresh is asked for.
    /// </summary>
    private static Watcher Watch(Document doc, bool refresh = false)
    {
        Initialize();
        if (!Watchers.TryGetValue(doc, out Watcher? watcher))
            Watchers.Add(doc, watcher = new Watcher(doc));
        if (watcher.NeedsIndex || refresh) watcher.Index();
        return watcher;
    }

    /// <summary>
    /// Turning capture on creates the watcher if needed; turning it off only flags an existing one
    /// and never creates it. A paused watcher still fills Pending, but Ended will not queue a sync.
    /// </summary>
    internal static void SetCapture(Document doc, bool active)
    {
        if (active)
            Watch(doc).CapturePaused = false;
        else if (Watchers.TryGetValue(doc, out Watcher? watcher))
            watcher.CapturePaused = true;
    }

    internal static void Attach(
        Document doc,
        IReadOnlyList<(ObjectId Source, TrayProfile Profile, Vector3d Opening)> plans,
        IReadOnlyList<TrayFittingPlan>? fittings = null)
    {
        // Attaches or updates companions for every plan in one transaction; any bad source throws
        // before Commit, so the transaction is rolled back and none of the plans is applied.
        Watcher watcher = Watch(doc);
        var displays = new List<(ObjectId Source, ObjectId Display)>();
        // Set for the whole transaction so Modified, Erased and Appended ignore these writes; the
        // finally clears it even when a plan throws.
        watcher.Suppress = true;
        try
        {
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            foreach ((ObjectId source, TrayProfile profile, Vector3d opening) in plans)
            {
                if (source.Database != doc.Database || source.IsErased) throw new InvalidOperationException("A selected source no longer belongs to the active drawing.");
                Pipe pipe = tr.GetObject(source, OpenMode.ForWrite) as Pipe ?? throw new InvalidDataException("Saved tray display requires a native Pipe.");
                displays.Add((source, PersistentTrayGeometry.AttachOrUpdate(tr, doc.Database, pipe, profile, opening)));
            }
            foreach (TrayFittingPlan fitting in fittings ?? [])
            {
                if (fitting.Source.Database != doc.Database || fitting.Source.IsErased) throw new InvalidOperationException("A selected fitting no longer belongs to the active drawing.");
                PipeInlineAsset inline = tr.GetObject(fitting.Source, OpenMode.ForWrite) as PipeInlineAsset ?? throw new InvalidDataException("Saved bend display requires a native elbow.");
                displays.Add((fitting.Source, TrayFittingGeometry.AttachOrUpdate(tr, doc.Database, inline, fitting)));
            }
            tr.Commit();
        }
        finally { watcher.Suppress = false; }
        // The maps change only after a successful commit, so a failed attach leaves them as they
        // were.
        foreach ((ObjectId source, ObjectId display) in displays) watcher.Remember(source, display);
        doc.Editor.Regen();
    }

    /// <summary>
    /// Strips saved displays from the selection and returns the native sources actually reverted.
    /// </summary>
    internal static ObjectId[] Restore(Document doc, IEnumerable<ObjectId> ids)
    {
        Watcher watcher = Watch(doc);
        var restored = new List<ObjectId>();
        var errors = new List<string>();
        watcher.Suppress = true;
        try
        {
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            // SourceFor maps a selected companion back to its source, and restored.Contains stops
            // a source from being reverted twice when it and its companion are both selected.
            foreach (ObjectId selected in ids.Distinct())
            {
                ObjectId source = SourceFor(tr, doc.Database, selected);
                // Pipes are tried first and fittings second; a source that is neither, or whose
                // Restore returns false, is skipped with only the messages it passed to errors.
                if (!source.IsNull && !restored.Contains(source) && tr.GetObject(source, OpenMode.ForWrite) is Pipe pipe
                    && PersistentTrayGeometry.Restore(tr, pipe, errors.Add))
                    restored.Add(source);
                else if (!source.IsNull && !restored.Contains(source) && tr.GetObject(source, OpenMode.ForWrite) is PipeInlineAsset inline
                    && TrayFittingGeometry.Restore(tr, inline, errors.Add))
                    restored.Add(source);
            }
            tr.Commit();
        }
        finally { watcher.Suppress = false; }
        // Forget removes both map entries and any pending id, so later edits to these parts no
        // longer trigger a sync.
        foreach (ObjectId id in restored) watcher.Forget(id);
        foreach (string error in errors) doc.Editor.WriteMessage("\n" + error);
        doc.Editor.Regen();
        return restored.ToArray();
    }

    /// <summary>
    /// Resolves any selected object to its native owner, or to ObjectId.Null for null, foreign,
    /// erased, non-entity or unpaired ids. A pipe resolves to itself whether or not it has
    /// metadata; a fitting does so only if it has source metadata.
    /// </summary>
    internal static ObjectId SourceFor(Transaction tr, Database db, ObjectId id)
    {
        if (id.IsNull || id.Database != db || id.IsErased) return ObjectId.Null;
        if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity) return ObjectId.Null;
        if (entity is Pipe) return id;
        if (entity is PipeInlineAsset fitting && TrayFittingMetadata.HasSourceMetadata(fitting, tr)) return id;
        // A companion counts only when the link is reciprocal: its source's record must name this
        // id back and carry the same pair token, so a copy whose link points at another pair
        // resolves to Null.
        if (entity is not null && TrayDisplayMetadata.TryReadCompanion(entity, tr, out ObjectId source)
            && !source.IsNull && source.IsValid && source.Database == db && !source.IsErased
            && tr.GetObject(source, OpenMode.ForRead) is Pipe formalSource
            && TrayDisplayMetadata.TryReadSource(formalSource, tr, out TrayDisplayRecord formal)
            && formal.CompanionId == id
            && TrayDisplayMetadata.ReadCompanionStrict(entity, tr).Item2 == formal.PairToken)
            return source;
        if (entity is not null && TrayFittingMetadata.HasCompanionMetadata(entity, tr))
        {
            (ObjectId fittingSource, string token) = TrayFittingMetadata.ReadCompanionStrict(entity, tr);
            if (!fittingSource.IsNull && fittingSource.IsValid && fittingSource.Database == db && !fittingSource.IsErased
                && tr.GetObject(fittingSource, OpenMode.ForRead) is PipeInlineAsset formalFitting
                && TrayFittingMetadata.TryReadSource(formalFitting, tr, out TrayFittingRecord formalFittingRecord)
                && formalFittingRecord.CompanionId == id
                && formalFittingRecord.State.PairToken == token)
                return fittingSource;
        }
        return ObjectId.Null;
    }

    /// <summary>
    /// Returns true when nothing was skipped. The queued path (all false) leaves unwatched drawings
    /// alone; all true forces a reindex and sweeps every known source plus any pending ids.
    /// </summary>
    internal static bool Sync(Document doc, bool all, bool report)
    {
        if (!all && !Watchers.ContainsKey(doc)) return true;
        Watcher watcher = Watch(doc, refresh: all);
        watcher.Queued = false;
        // After an undo-type command, the collected changes are discarded and nothing is synced
        // until a full sync or a later ordinary command clears the flag.
        if (watcher.HistorySuppressed && !all)
        {
            watcher.Pending.Clear();
            return true;
        }
        if (all) watcher.HistorySuppressed = false;
        IEnumerable<ObjectId> candidates = all
            ? watcher.Sources.Keys.Concat(watcher.Pending)
            : watcher.Pending;
        ObjectId[] ids = candidates.Distinct().ToArray();
        watcher.Pending.Clear();
        // Index errors still lead to the report below even when no ids are pending.
        if (ids.Length == 0 && watcher.IndexErrors.Count == 0)
        {
            if (report) doc.Editor.WriteMessage("\nNo saved CableTray displays need updating.");
            return true;
        }

        Stopwatch clock = Stopwatch.StartNew();
        int updated = 0, restored = 0;
        var failures = new List<string>(watcher.IndexErrors);
        foreach (ObjectId source in ids)
        {
            // Pending can hold companion ids, which Reverse maps to their source; ids not in
            // Reverse pass through unchanged, as sources or newly appended parts.
            ObjectId display = watcher.Reverse.GetValueOrDefault(source, source);
            if (display.IsNull || display.Database != doc.Database) continue;
            watcher.Suppress = true;
            try
            {
                using Transaction tr = doc.Database.TransactionManager.StartTransaction();
                // Opened with openErased so an erased source still reaches the removal branch;
                // fittings are checked before straight pipes.
                if (tr.GetObject(display, OpenMode.ForRead, openErased: true) is PipeInlineAsset inline && TrayFittingMetadata.HasSourceMetadata(inline, tr))
                {
                    TrayFittingRecord record = TrayFittingMetadata.ReadSourceStrict(inline, tr);
                    if (inline.IsErased)
                    {
                        if (TrayFittingGeometry.RemoveForErasedSource(tr, inline)) restored++;
                        tr.Commit(); watcher.Forget(display); continue;
                    }
                    // The companion is missing or erased, so the fitting is reverted to its native
                    // look and dropped from tracking instead of being rebuilt.
                    if (record.CompanionId.IsNull || record.CompanionId.IsErased)
                    {
                        TrayFittingGeometry.Restore(tr, inline, failures.Add);
                        tr.Commit(); watcher.Forget(display); restored++; continue;
                    }
                    TrayFittingState oldState = record.State;
                    PortCollection ports = inline.GetPorts(PortType.Static);
                    try
                    {
                        // The -1 default marks a missing port name; a name shared by two ports
                        // makes SingleOrDefault throw, which the general catch reports as a
                        // failure.
                        int firstIndex = Enumerable.Range(0, ports.Count)
                            .SingleOrDefault(i => ports[i].Name == oldState.FirstPort, -1);
                        if (ports.Count != 2 || firstIndex < 0)
                            throw new TrayDisplayReattachRequiredException("Native bend port identity changed; review and attach the affected route explicitly.");
                        // Rebuilds the bend frame. For example, a first port pointing (-1,0,0)
                        // gives entering (1,0,0), and a second port pointing (0,1,0) gives normal
                        // (0,0,1). A near-zero cross product means parallel ports, and then no
                        // plane exists.
                        Vector3d entering = -ports[firstIndex].Direction;
                        Vector3d newNormal = entering.CrossProduct(ports[1 - firstIndex].Direction);
                        if (entering.Length < 1e-8 || newNormal.Length < 1e-8)
                            throw new TrayDisplayReattachRequiredException("Native bend frame is no longer valid; review and attach the affected route explicitly.");
                        entering = entering.GetNormal();
                        newNormal = newNormal.GetNormal();
                        // Copies the saved shape with only X and Normal replaced, so
                        // BendNeedsReattach compares the old frame with the new one.
                        var newShape = oldState.Shape with
                        {
                            X = new TrayDisplayVector(entering.X, entering.Y, entering.Z),
                            Normal = new TrayDisplayVector(newNormal.X, newNormal.Y, newNormal.Z),
                        };
                        if (TraySyncOrientation.BendNeedsReattach(oldState.Shape, newShape))
                            throw new TrayDisplayReattachRequiredException("Native bend direction/plane changed. Use Attach Saved Display on the entire affected route to transport its opening again.");
                    }
                    finally { ports.Dispose(); }
                    // Remember replaces the old companion id in Reverse with the refreshed one, so
                    // later edits to the new block still resolve to this source.
                    ObjectId updatedDisplay = TrayFittingGeometry.Refresh(tr, doc.Database, inline);
                    tr.Commit(); watcher.Remember(display, updatedDisplay); updated++; continue;
                }
                // Anything that is neither a tracked fitting nor a pipe with source metadata, such
                // as a plain appended pipe, is skipped without being counted.
                if (tr.GetObject(display, OpenMode.ForRead, openErased: true) is not Pipe piped
                    || !TrayDisplayMetadata.HasSourceMetadata(piped, tr)) continue;
                TrayDisplayRecord old = TrayDisplayMetadata.ReadSourceStrict(piped, tr);
                if (piped.IsErased)
                {
                    if (PersistentTrayGeometry.RemoveForErasedSource(tr, piped)) restored++;
                    tr.Commit(); watcher.Forget(display); continue;
                }
                if (old.CompanionId.IsNull || old.CompanionId.IsErased)
                {
                    PersistentTrayGeometry.Restore(tr, piped, failures.Add);
                    tr.Commit(); watcher.Forget(display); restored++; continue;
                }
                PortCollection straightPorts = piped.GetPorts(PortType.Static);
                try
                {
                    if (straightPorts.Count != 2) throw new TrayDisplayReattachRequiredException("Native straight port count changed; review and attach the affected route explicitly.");
                    // Compares the axis stored at the last attach with the current port 0 to port
                    // 1 vector.
                    Vector3d oldAxis = old.AppliedEnd - old.AppliedStart;
                    Vector3d newAxis = straightPorts[1].Position - straightPorts[0].Position;
                    if (TraySyncOrientation.StraightNeedsReattach(
                        new TrayDisplayVector(oldAxis.X, oldAxis.Y, oldAxis.Z),
                        new TrayDisplayVector(newAxis.X, newAxis.Y, newAxis.Z)))
                        throw new TrayDisplayReattachRequiredException("Native straight direction changed. Use Attach Saved Display on the entire affected route to transport its opening again.");
                }
                finally { straightPorts.Dispose(); }
                // Rebuilds the companion with the saved profile and opening, so the straight keeps
                // its tray shape after a move or stretch.
                ObjectId newDisplay = PersistentTrayGeometry.AttachOrUpdate(tr, doc.Database, piped, old.Profile, old.Opening);
                tr.Commit(); watcher.Remember(display, newDisplay); updated++;
            }
            catch (Exception ex) when (ex is TrayDisplayIdentityChangedException or TrayDisplayReattachRequiredException)
            {
                try
                {
                    using Transaction tr = doc.Database.TransactionManager.StartTransaction();
                    DBObject native = tr.GetObject(display, OpenMode.ForWrite);
                    if (native is Pipe restoredPipe) PersistentTrayGeometry.Restore(tr, restoredPipe, failures.Add);
                    else if (native is PipeInlineAsset restoredFitting) TrayFittingGeometry.Restore(tr, restoredFitting, failures.Add);
                    else throw new InvalidDataException("The saved display's native source is no longer supported.");
                    tr.Commit(); watcher.Forget(display); restored++;
                    failures.Add($"{display.Handle}: {ex.Message} Native display restored.");
                }
                catch (Exception inner) { failures.Add($"{display.Handle}: {ex.Message} Restore failed: {inner.Message}"); }
            }
            catch (Exception ex) { failures.Add($"{display.Handle}: {ex.Message}"); }
            finally { watcher.Suppress = false; }
        }
        if (updated + restored > 0) doc.Editor.Regen();
        // The summary appears whenever something was skipped or reverted, even for a silent queued
        // sync. The skipped count includes index errors, but only the first eight messages are
        // printed.
        if (report || failures.Count > 0 || restored > 0)
        {
            doc.Editor.WriteMessage($"\nCableTray display: {updated} checked/refreshed, {restored} removed/restored, {failures.Count} skipped ({clock.ElapsedMilliseconds} ms).");
            foreach (string failure in failures.Take(8)) doc.Editor.WriteMessage("\n" + failure);
        }
        return failures.Count == 0;
    }

    /// <summary>
    /// Per-document state: the source/companion maps, the ids awaiting sync, and the flags that
    /// gate event capture.
    /// </summary>
    private sealed class Watcher : IDisposable
    {
        internal readonly Document Document;
        /// <summary>
        /// Suppress hides the plugin's own writes; Queued means the sync command has been sent but
        /// Sync has not run yet; HistorySuppressed and CapturePaused block queuing.
        /// </summary>
        internal bool Suppress, Queued, HistorySuppressed, CapturePaused;
        /// <summary>
        /// Counts undo-type commands that are still running; Changed and Appended ignore events
        /// while it is non-zero.
        /// </summary>
        private int historyDepth;
        /// <summary>
        /// Sources maps source to companion and Reverse maps companion to source; Remember and
        /// Forget keep them inverse. A Null companion appears only in Sources.
        /// </summary>
        internal readonly Dictionary<ObjectId, ObjectId> Sources = new();
        internal readonly Dictionary<ObjectId, ObjectId> Reverse = new();
        internal readonly HashSet<ObjectId> Pending = new();
        internal readonly List<string> IndexErrors = new();
        internal bool NeedsIndex = true;

        internal Watcher(Document doc)
        {
            Document = doc;
            doc.Database.ObjectModified += Modified;
            doc.Database.ObjectErased += Erased;
            doc.Database.ObjectAppended += Appended;
            doc.Database.ObjectUnappended += HistoryObject;
            doc.Database.ObjectReappended += HistoryObject;
            doc.CommandWillStart += Starting;
            doc.CommandEnded += Ended;
            doc.CommandCancelled += Ended;
            doc.CommandFailed += Ended;
        }

        /// <summary>
        /// Scans model space only and rebuilds the maps from scratch. Each unreadable or unpaired
        /// entry is recorded in IndexErrors and the scan continues; a pair met from both ends is
        /// remembered twice, which has the same result.
        /// </summary>
        internal void Index()
        {
            Sources.Clear(); Reverse.Clear(); IndexErrors.Clear();
            using OpenCloseTransaction tr = Document.Database.TransactionManager.StartOpenCloseTransaction();
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Document.Database), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                try
                {
                    if (entity is Pipe piped && TrayDisplayMetadata.HasSourceMetadata(piped, tr))
                    {
                        TrayDisplayRecord record = TrayDisplayMetadata.ReadSourceStrict(piped, tr);
                        Remember(id, record.CompanionId);
                    }
                    else if (entity is PipeInlineAsset inline && TrayFittingMetadata.HasSourceMetadata(inline, tr))
                    {
                        TrayFittingRecord record = TrayFittingMetadata.ReadSourceStrict(inline, tr);
                        Remember(id, record.CompanionId);
                    }
                    else if (entity is BlockReference block && TrayDisplayMetadata.HasCompanionMetadata(block, tr))
                    {
                        (ObjectId source, string token) = TrayDisplayMetadata.ReadCompanionStrict(block, tr);
                        // The erased source is opened too, so a companion whose pipe was erased
                        // stays mapped and Sync can remove it.
                        if (source.IsNull || !source.IsValid || source.Database != Document.Database
                            || tr.GetObject(source, OpenMode.ForRead, openErased: true) is not Pipe sourcePipe
                            || !TrayDisplayMetadata.TryReadSource(sourcePipe, tr, out TrayDisplayRecord record)
                            || record.CompanionId != id || record.PairToken != token)
                            throw new InvalidDataException("Saved tray block has no reciprocal native source. It may have been copied alone; restore/review it explicitly.");
                        Remember(source, id);
                    }
                    else if (entity is BlockReference fittingBlock && TrayFittingMetadata.HasCompanionMetadata(fittingBlock, tr))
                    {
                        (ObjectId source, string token) = TrayFittingMetadata.ReadCompanionStrict(fittingBlock, tr);
                        if (source.IsNull || !source.IsValid || source.Database != Document.Database
                            || tr.GetObject(source, OpenMode.ForRead, openErased: true) is not PipeInlineAsset sourceFitting
                            || !TrayFittingMetadata.TryReadSource(sourceFitting, tr, out TrayFittingRecord record)
                            || record.CompanionId != id || record.State.PairToken != token)
                            throw new InvalidDataException("Saved bend block has no reciprocal native source. Review copied-alone graphics explicitly.");
                        Remember(source, id);
                    }
                }
                catch (InvalidDataException ex) { IndexErrors.Add($"{id.Handle}: {ex.Message}"); }
            }
            NeedsIndex = false;
        }

        /// <summary>
        /// Drops the reverse entry of a replaced companion. For example, with Sources[A]=B,
        /// Remember(A,C) removes Reverse[B] and sets Reverse[C]=A, so B no longer resolves to A.
        /// </summary>
        internal void Remember(ObjectId source, ObjectId companion)
        {
            if (Sources.TryGetValue(source, out ObjectId old)) Reverse.Remove(old);
            Sources[source] = companion;
            if (!companion.IsNull) Reverse[companion] = source;
        }

        internal void Forget(ObjectId source)
        {
            if (Sources.Remove(source, out ObjectId companion)) Reverse.Remove(companion);
            Pending.Remove(source);
        }

        /// <summary>
        /// Collects any id known as a source or companion. Before the first index, every pipe,
        /// fitting and block reference is collected, because tracked ids are not known yet.
        /// </summary>
        private void Changed(DBObject obj)
        {
            if (Suppress || HistorySuppressed || historyDepth != 0) return;
            ObjectId id = obj.ObjectId;
            if (Sources.ContainsKey(id) || Reverse.ContainsKey(id)
                || (NeedsIndex && (obj is Pipe || obj is PipeInlineAsset || obj is BlockReference)))
                Pending.Add(id);
        }

        private void Modified(object? sender, ObjectEventArgs e) => Changed(e.DBObject);
        private void Erased(object? sender, ObjectErasedEventArgs e) => Changed(e.DBObject);
        /// <summary>
        /// A new pipe or fitting is collected only when something is tracked or an index is
        /// pending; Sync later skips it unless it carries source metadata.
        /// </summary>
        private void Appended(object? sender, ObjectEventArgs e)
        {
            if (!Suppress && !HistorySuppressed && historyDepth == 0 && (Sources.Count > 0 || NeedsIndex) && e.DBObject is Pipe or PipeInlineAsset)
                Pending.Add(e.DBObject.ObjectId);
        }
        /// <summary>
        /// Undo and redo can bring objects back or take them away, so the maps are marked stale
        /// unless the change is the plugin's own.
        /// </summary>
        private void HistoryObject(object? sender, ObjectEventArgs e) { if (!Suppress) NeedsIndex = true; }

        private static bool IsHistory(string name)
            => name is "U" or "UNDO" or "REDO" or "MREDO" or "OOPS";

        private void Starting(object? sender, CommandEventArgs e)
        {
            // Strips the leading underscore and dot prefixes from the command name before
            // comparing it, so prefixed forms of a command match.
            string name = e.GlobalCommandName.TrimStart('_', '.').ToUpperInvariant();
            if (IsHistory(name))
            {
                // Do not run synchronization until UNDO/REDO has settled.
                historyDepth++; HistorySuppressed = true; Pending.Clear();
            }
            else if (!name.StartsWith("GARMEVIA_CABLETRAY_", StringComparison.Ordinal) && historyDepth == 0)
                HistorySuppressed = false;
        }

        private void Ended(object? sender, CommandEventArgs e)
        {
            if (IsHistory(e.GlobalCommandName.TrimStart('_', '.').ToUpperInvariant()))
            {
                // Math.Max keeps the depth from going below zero when an end arrives with no
                // matching start; the maps are rebuilt on next use.
                historyDepth = Math.Max(0, historyDepth - 1); NeedsIndex = true; Pending.Clear();
            }
            // Edits to tracked parts made by any other command are synced once it ends: the
            // internal command is queued a single time until Sync releases it.
            else if (Pending.Count > 0 && !Queued && !CapturePaused && !HistorySuppressed
                && !e.GlobalCommandName.TrimStart('_', '.').ToUpperInvariant().StartsWith("GARMEVIA_CABLETRAY_", StringComparison.Ordinal))
            {
                Queued = true;
                // Queues the internal command to run after the current one; Queued stays true
                // until Sync or ReleaseQueued clears it, so it is sent only once per batch of
                // edits.
                Document.SendStringToExecute(SyncCommand + "\n", false, false, false);
            }
        }

        /// <summary>
        /// Unhooks every handler added in the constructor; the maps are left as they are.
        /// </summary>
        public void Dispose()
        {
            Database db = Document.Database;
            db.ObjectModified -= Modified; db.ObjectErased -= Erased;
            db.ObjectAppended -= Appended; db.ObjectUnappended -= HistoryObject; db.ObjectReappended -= HistoryObject;
            Document.CommandWillStart -= Starting; Document.CommandEnded -= Ended;
            Document.CommandCancelled -= Ended; Document.CommandFailed -= Ended;
        }
    }
}
