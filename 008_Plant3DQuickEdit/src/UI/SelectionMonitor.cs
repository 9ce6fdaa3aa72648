using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// Watches AutoCAD's Idle event; when the selection changes, diffs
    /// SelectImplied() against the last-loaded handles and, on a real change,
    /// schedules a reload on the UI thread via <see cref="Control.BeginInvoke"/>.
    /// </summary>
    public static class SelectionMonitor
    {
        /// <summary>
        /// Idle fires many times a second; polls closer together than this are dropped so
        /// SelectImplied is not called on every tick.
        /// </summary>
        private const int MinimumIdleIntervalMs = 150;

        private static readonly Stopwatch _throttleTimer = Stopwatch.StartNew();
        private static HashSet<long> _loadedHandles = new();

        // Guards against overlapping reloads when the selection changes faster than
        // BeginInvoke can run (e.g. holding an arrow key). Cleared by ForceUpdate.
        private static bool _reloadPending;

        public static void Start()
        {
            Application.Idle += OnIdle;
            Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            Application.DocumentManager.DocumentCreated += OnDocumentCreated;
            foreach (Document doc in Application.DocumentManager)
                AttachCommandHook(doc);
        }

        public static void Stop()
        {
            Application.Idle -= OnIdle;
            Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
            foreach (Document doc in Application.DocumentManager)
                DetachCommandHook(doc);
        }

        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            TryCommitPaletteEdit();
            _loadedHandles.Clear();   // new document = new selection baseline
            _reloadPending = false;
            Plant3DQuickEdit.Config.ConfigStore.Invalidate();
        }

        private static void OnDocumentCreated(object? sender, DocumentCollectionEventArgs e) =>
            AttachCommandHook(e.Document);

        private static void AttachCommandHook(Document? doc)
        {
            if (doc == null) return;
            try { doc.CommandWillStart += OnCommandWillStart; } catch { }
        }

        private static void DetachCommandHook(Document? doc)
        {
            if (doc == null) return;
            try { doc.CommandWillStart -= OnCommandWillStart; } catch { }
        }

        private static void OnCommandWillStart(object? sender, CommandEventArgs e) =>
            TryCommitPaletteEdit();

        private static void OnIdle(object? sender, EventArgs e)
        {
            // The timer restarts even when a later guard returns early, so a skipped poll still
            // uses up the 150 ms window.
            if (_throttleTimer.ElapsedMilliseconds < MinimumIdleIntervalMs) return;
            _throttleTimer.Restart();

            if (!PaletteManager.IsVisible) return; // do not run SelectImplied when closed
            // CMDNAMES is non-empty while any command runs; reading the selection mid-command
            // would reload the palette under the user's prompt.
            if (IsCommandActive()) return;
            var palette = PaletteManager.GetExisting();
            if (palette != null && palette.IsSelectionQuickEditFocusing) return;  // don't interrupt a Tab-based edit
            if (Plant3DQuickEdit.Config.SettingsManager.GetManualReload()) return;
            // Set just before a reload is queued and cleared in DoReload's finally block, so at
            // most one reload is queued at a time.
            if (_reloadPending) return; // a previous reload is still in flight

            TryDetectAndScheduleReload();
        }

        /// <summary>
        /// Public entry point for a manual refresh: clears the cached selection
        /// and checks the current selection right away.
        /// </summary>
        public static void ForceUpdate()
        {
            // Emptying the baseline makes SetEquals fail for any non-empty selection, so the
            // current selection always reloads.
            _loadedHandles.Clear();
            _reloadPending = false;
            _throttleTimer.Restart();
            TryDetectAndScheduleReload();
        }

        /// <summary>
        /// Replaces the baseline with a new set so a selection loaded by hand is not reloaded again
        /// on the next idle poll.
        /// </summary>
        public static void NotifyManualLoad(IEnumerable<long> handleValues) =>
            _loadedHandles = new HashSet<long>(handleValues);

        public static void ResetTrackedSelection()
        {
            _loadedHandles.Clear();
            _reloadPending = false;
        }

        private static void TryDetectAndScheduleReload()
        {
            try
            {
                Document? doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;

                // Any pending palette edit is committed before the selection is read, so a reload
                // cannot throw away typed values.
                TryCommitPaletteEditForSelectionPoll();
                PromptSelectionResult psr = doc.Editor.SelectImplied();
                if (psr.Status != PromptStatus.OK || psr.Value == null) return;

                ObjectId[] ids = psr.Value.GetObjectIds();
                // An empty selection keeps the old baseline and palette contents; clearing the
                // selection does not clear the palette.
                if (ids.Length == 0) return;

                // Handles, unlike ObjectIds, are compared as plain longs, so the same objects
                // selected in a different order still match.
                var newHandles = new HashSet<long>(ids.Select(id => id.Handle.Value));
                if (newHandles.SetEquals(_loadedHandles)) return;  // exact same selection - skip

                _reloadPending = true;

                // Capture the reference AFTER SelectImplied so it reflects the new selection.
                ObjectId[] capturedIds = ids;
                HashSet<long> capturedHandles = newHandles;
                Database capturedDb = doc.Database;

                QuickEditPalette? palette = PaletteManager.GetExisting();
                if (palette != null)
                {
                    // The reload is queued on the palette's UI thread and runs after this Idle
                    // handler returns, which is why _reloadPending must stop further polls until
                    // it finishes.
                    palette.BeginInvoke(new Action(() => DoReload(capturedIds, capturedHandles, capturedDb)));
                }
                else
                {
                    // With no palette there is no control to marshal through, so the reload runs
                    // inline and creates the palette itself.
                    DoReload(capturedIds, capturedHandles, capturedDb);
                }
            }
            catch { /* Idle handler must not throw */ }
        }

        private static void DoReload(ObjectId[] ids, HashSet<long> newHandles, Database db)
        {
            try
            {
                List<Plant.PlantObjectData> objects;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    objects = Plant.PlantObjectLoader.Load(ids);
                    tr.Commit();
                }

                // Selections with no plant objects still update the baseline, so the same
                // non-plant selection is not reloaded on every poll.
                if (objects.Count == 0)
                {
                    _loadedHandles = newHandles;
                    return;
                }

                QuickEditPalette palette = PaletteManager.GetExisting() ?? PaletteManager.GetOrCreate();
                palette.LoadObjects(objects, db);

                // The baseline is updated only after LoadObjects succeeds; if it throws, the next
                // poll retries the same selection.
                _loadedHandles = newHandles;
            }
            catch { /* swallow - the UI will just be left as it was */ }
            finally
            {
                _reloadPending = false;
            }
        }

        private static void TryCommitPaletteEdit()
        {
            try
            {
                // Before a command starts or the document changes, a focused combo editor is
                // committed too; the selection poll passes false for that.
                PaletteManager.GetExisting()?.TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true);
            }
            catch { }
        }

        private static void TryCommitPaletteEditForSelectionPoll()
        {
            try
            {
                PaletteManager.GetExisting()?.TryCommitPendingEdit(true, false);
            }
            catch { }
        }

        private static bool IsCommandActive()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(Convert.ToString(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES")));
            }
            catch { return false; }
        }
    }
}
