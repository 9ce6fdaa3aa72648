/*
 * Implements the AutoCAD command handlers for extended Plant 3D tag assignment. ATX_ASSIGN takes
 * one object and sends it down one of three paths: P&ID line segments go to the native Assign Tag
 * dialog, queued on Idle. Objects whose tag lives on another row (a line group, or the class the
 * tag format is sourced from) get a dialog bound to that row. Every other object gets a dialog
 * bound to itself. The numbering commands sort their selection left to right in the current view
 * and pass each object to a number service, counting results. The diagnostic commands print rows,
 * format tokens, relationships and registry decisions. Most row lookups return -1 on a miss or on
 * any exception, and callers try strategies in a fixed order until one returns a non-negative row
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dTagUtil;
using AssigntagExtended.Config;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using PlantInstance = Autodesk.ProcessPower.PlantInstance;

namespace AssigntagExtended
{
    /// <summary>
    /// ATX_* command handlers.
    /// </summary>
    public class Commands
    {
        // True once the user has seen the Clear Number warning in this session.
        // Reset only when AutoCAD restarts (the assembly is reloaded).
        private static bool _clearNumberWarningShown;
        /// <summary>
        /// Returns true when the calling command is licensed.  When false the
        /// licence guard's message is written to the command line so the user
        /// knows why the command did nothing.
        /// Call this at the top of every command handler that should be gated.
        /// </summary>
        private static bool CheckLicense()
        {
            // The editor is null when no document is active; the callback then drops the guard's
            // message, but the guard's boolean result still decides.
            Editor? ed = AcApp.DocumentManager.MdiActiveDocument?.Editor;
            // Callers return at once on false, so this check must come before any prompt,
            // selection read or document change in a gated command.
            return Plant3DToolkit.Licensing.FeatureLicenseGuard.EnsureLicensed(
                msg => ed?.WriteMessage("\n" + msg));
        }

        /// <summary>
        /// UsePickSet lets SelectImplied read objects the user selected before starting the
        /// command. This command is gated by the takeover licence below rather than by
        /// CheckLicense.
        /// </summary>
        [CommandMethod("ATX_ASSIGN", CommandFlags.UsePickSet)]
        public static void AssignTagExtended()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            // An invalid takeover licence does not print a licence message here; the document is
            // handed to the native handler so the user still gets built-in Assign Tag behaviour.
            if (!TakeoverLicense.IsValid())
            {
                CommandTakeover.FallBackToNative(doc);
                return;
            }
            Editor editor = doc.Editor;

            ObjectId pickedId = ObjectId.Null;
            var sel = editor.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                // Only one object can be assigned per run; extra pre-selected objects are ignored
                // after the warning.
                var ids = sel.Value.GetObjectIds();
                if (ids.Length > 0) pickedId = ids[0];
                if (ids.Length > 1)
                    editor.WriteMessage("\nATX_ASSIGN: Multiple objects selected — using the first only.\n");
            }

            // pickedId is still Null when there was no implied selection or it held no ids, so the
            // user is prompted to pick one entity.
            if (pickedId == ObjectId.Null)
            {
                // Manual pick mode (works even without a selection).
                var pick = editor.GetEntity(new PromptEntityOptions(
                    "\nSelect a Plant 3D object to assign a tag to: "));
                // Cancel or Escape at the prompt ends the command silently.
                if (pick.Status != PromptStatus.OK) return;
                pickedId = pick.ObjectId;
            }

            // This command ignores the returned AssignObjectResult.
            AssignObject(pickedId, doc);
        }

        /// <summary>
        /// Internal result of the customized assign-tag routing/dialog flow.
        /// </summary>
        internal enum AssignObjectResult
        {
            /// <summary>
            /// Completed is returned whenever TryOpenRedirectedDialog reports the object as
            /// handled. That includes the cases where it only printed an error or queued the native
            /// dialog, because that method returns true for every case it took over.
            /// </summary>
            Completed,
            /// <summary>
            /// NativeQueued means the native dialog has only been scheduled on the Idle event; it
            /// has not run when this value is returned.
            /// </summary>
            NativeQueued,
            Failed
        }

        /// <summary>
        /// Used only between TryOpenRowDialog and its caller, so a line-group redirect can ask for
        /// the native piping dialog when the extended dialog requests a fallback.
        /// </summary>
        private enum RowDialogResult
        {
            Completed,
            NativeFallbackRequested,
            Failed
        }

        /// <summary>
        /// Routes and opens the customized assign-tag interface for a single
        /// object by ObjectId.
        /// </summary>
        internal static AssignObjectResult AssignObject(ObjectId pickedId, Document doc)
        {
            Editor editor = doc.Editor;

            // P&ID line segments are checked before the configuration is loaded and never reach
            // the extended dialog.
            if (IsPnIdLineSegment(pickedId))
            {
                QueueNativePnIdAssignTag(doc, editor, pickedId, "the selected object is a P&ID line segment");
                return AssignObjectResult.NativeQueued;
            }

            // The merged per-document configuration is loaded once and passed to whichever dialog
            // is opened below.
            ExtendedConfig config = ConfigStore.LoadMergedForDocument(doc);

            // 1) Tag stored on a related row? open the redirected dialog.
            if (TryOpenRedirectedDialog(pickedId, editor, doc, config))
                return AssignObjectResult.Completed;

            // 2) Otherwise open the AssignTagDialog bound to the picked
            //    entity itself.
            try
            {
                // The using declaration disposes the dialog when the try block exits, including
                // the early Failed return.
                using var dlg = new UI.AssignTagDialog(pickedId, config, doc);
                // The dialog constructor decides from pickedId whether the object is a Plant 3D
                // entity; otherwise the dialog is never shown.
                if (!dlg.IsValidPlant3DObject)
                {
                    editor.WriteMessage("\nATX_ASSIGN: Selected object is not a Plant 3D entity.\n");
                    return AssignObjectResult.Failed;
                }

                AcApp.ShowModalDialog(dlg);
                // Applied columns are reported even when the dialog also asked for the native
                // fallback.
                if (dlg.AppliedColumns.Count > 0)
                    editor.WriteMessage($"\nATX_ASSIGN: Updated {dlg.AppliedColumns.Count} column(s) on {dlg.ClassName}: {string.Join(", ", dlg.AppliedColumns)}\n");
                // A fallback flagged by the dialog is only reported as NativeQueued here; this
                // method queues nothing itself in that case.
                if (dlg.NativeFallbackRequested)
                    return AssignObjectResult.NativeQueued;
                return AssignObjectResult.Completed;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the dialog constructor, becomes Failed with
                // only its message shown.
                editor.WriteMessage("\nATX_ASSIGN failed: " + ex.Message + "\n");
                return AssignObjectResult.Failed;
            }
        }

        /// <summary>
        /// Both command names run the same handler.
        /// </summary>
        [CommandMethod("ATX_ASSIGNNEXT", CommandFlags.UsePickSet)]
        [CommandMethod("ATX_AUTONUMBER", CommandFlags.UsePickSet)]
        public static void AssignNextNumberLoop()
        {
            if (!CheckLicense()) return;

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            Editor editor = doc.Editor;
            // Counts only objects for which TryAssignNextNumber returned true; skipped and failed
            // objects are reported individually but not counted.
            int applied = 0;

            // The pick-first path processes the whole implied selection and returns; the
            // interactive selection prompt below runs only when nothing was pre-selected.
            var sel = editor.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                // Objects go to the number service one at a time in left-to-right view order, so
                // each call runs after the assignments for objects further left.
                foreach (ObjectId id in SortLeftToRight(doc, editor, sel.Value.GetObjectIds()))
                {
                    if (TryAssignNextNumber(id, editor)) applied++;
                }

                // The pick-first set is emptied so the next command does not reuse it. A failure
                // to clear it is ignored because it does not affect the assignments already made.
                try { editor.SetImpliedSelection(Array.Empty<ObjectId>()); } catch { }
                editor.WriteMessage($"\nATX_ASSIGNNEXT: finished. Assigned {applied} object(s).\n");
                return;
            }

            // AllowDuplicates = false keeps the same object from being added twice, so it cannot
            // be numbered twice in one run.
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Plant 3D objects for next tag number: ",
                MessageForRemoval = "\nRemove Plant 3D objects: ",
                AllowDuplicates = false
            };

            var result = editor.GetSelection(opts);
            // A cancelled prompt or an empty result both end with the same message.
            if (result.Status != PromptStatus.OK || result.Value is null)
            {
                editor.WriteMessage("\nATX_ASSIGNNEXT: no objects selected.\n");
                return;
            }

            foreach (ObjectId id in SortLeftToRight(doc, editor, result.Value.GetObjectIds()))
            {
                if (TryAssignNextNumber(id, editor)) applied++;
            }

            editor.WriteMessage($"\nATX_ASSIGNNEXT: finished. Assigned {applied} object(s).\n");
        }


        [CommandMethod("ATX_RENUMBER", CommandFlags.UsePickSet)]
        public static void RenumberLoop()
        {
            if (!CheckLicense()) return;

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            Editor editor = doc.Editor;
            ObjectId[] ids;
            // Records whether ids came from the pick-first set, so only that set is cleared at the
            // end.
            bool usedImpliedSelection = false;

            var sel = editor.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                ids = sel.Value.GetObjectIds();
                usedImpliedSelection = true;
            }
            else
            {
                var opts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect Plant 3D objects to renumber: ",
                    MessageForRemoval = "\nRemove Plant 3D objects: ",
                    AllowDuplicates = false
                };

                var result = editor.GetSelection(opts);
                if (result.Status != PromptStatus.OK || result.Value is null)
                {
                    editor.WriteMessage("\nATX_RENUMBER: no objects selected.\n");
                    return;
                }

                ids = result.Value.GetObjectIds();
            }

            // The count shown is the raw selection size, before any object is found not to be a
            // Plant 3D entity.
            DialogResult confirm = System.Windows.Forms.MessageBox.Show(
                $"Renumber {ids.Length} selected object(s)?\n\n" +
                "Each current tag number will be cleared and replaced with the next available number. " +
                "Objects are processed from left to right. If a new number cannot be assigned, " +
                "GarmeVia will restore the previous value.",
                "Assign Tag Extended - Renumber",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);

            // Any answer other than OK, including closing the box, cancels before any object is
            // touched.
            if (confirm != DialogResult.OK)
            {
                editor.WriteMessage("\nATX_RENUMBER: cancelled.\n");
                return;
            }

            int ok = 0;
            int failed = 0;
            // Every id ends up counted as either renumbered or failed, so the two totals add up to
            // the selection size.
            foreach (ObjectId id in SortLeftToRight(doc, editor, ids))
            {
                if (TryRenumber(id, editor)) ok++;
                else failed++;
            }

            // An interactive selection leaves no implied selection, so clearing is needed only on
            // the pick-first path.
            if (usedImpliedSelection)
            {
                try { editor.SetImpliedSelection(Array.Empty<ObjectId>()); } catch { }
            }

            editor.WriteMessage($"\nATX_RENUMBER: finished. Renumbered {ok}, failed {failed}.\n");
        }

        /// <summary>
        /// ATX_CLEARNUM is an alias for the same handler.
        /// </summary>
        [CommandMethod("ATX_CLEARNUMBER", CommandFlags.UsePickSet)]
        [CommandMethod("ATX_CLEARNUM", CommandFlags.UsePickSet)]
        public static void ClearNumberLoop()
        {
            if (!CheckLicense()) return;

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            Editor editor = doc.Editor;

            // Warn once per session (reset on AutoCAD restart).
            if (!_clearNumberWarningShown)
            {
                // The flag is set before the warning is shown, so a Cancel still counts as warned
                // and later runs in the same session go straight to selection.
                _clearNumberWarningShown = true;
                DialogResult warnResult = System.Windows.Forms.MessageBox.Show(
                    "Clear Number will empty the Number field used by the tag format on the selected Plant 3D objects. " +
                    "You can then use Assign Next to assign a new available number.",
                    "Assign Tag Extended - Clear Number",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning);

                if (warnResult != DialogResult.OK)
                {
                    editor.WriteMessage("\nATX_CLEARNUMBER: cancelled.\n");
                    return;
                }
            }

            // Counts objects where TryClearNumber returned true, including those whose number
            // field was already empty.
            int cleared = 0;

            // Same two-path structure as Assign Next: pick-first objects are processed and cleared
            // first, otherwise the user is prompted.
            var sel = editor.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                foreach (ObjectId id in SortLeftToRight(doc, editor, sel.Value.GetObjectIds()))
                {
                    if (TryClearNumber(id, editor)) cleared++;
                }

                try { editor.SetImpliedSelection(Array.Empty<ObjectId>()); } catch { }
                editor.WriteMessage($"\nATX_CLEARNUMBER: finished. Cleared {cleared} object(s).\n");
                return;
            }

            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect Plant 3D objects to clear tag number: ",
                MessageForRemoval = "\nRemove Plant 3D objects: ",
                AllowDuplicates = false
            };

            var result = editor.GetSelection(opts);
            if (result.Status != PromptStatus.OK || result.Value is null)
            {
                editor.WriteMessage("\nATX_CLEARNUMBER: no objects selected.\n");
                return;
            }

            foreach (ObjectId id in SortLeftToRight(doc, editor, result.Value.GetObjectIds()))
            {
                if (TryClearNumber(id, editor)) cleared++;
            }

            editor.WriteMessage($"\nATX_CLEARNUMBER: finished. Cleared {cleared} object(s).\n");
        }

        /// <summary>
        /// Orders ids by the view X of each entity's extents centre, then by view Y, then by
        /// original selection index, so equal positions keep selection order. Example: centres at
        /// view X 10 and 5 put the X=5 object first; two objects at X=5 compare Y, lower Y first.
        /// Zero or one id is returned as the same array.
        /// </summary>
        private static IReadOnlyList<ObjectId> SortLeftToRight(Document doc, Editor editor, ObjectId[] ids)
        {
            if (ids.Length <= 1) return ids;

            // The product maps view (display) coordinates to world: PlaneToWorld for the view
            // direction, moved to the target, then rotated by minus the twist about the view
            // direction. Its inverse maps world points into view coordinates, where X runs across
            // the screen as the user sees it.
            var view = editor.GetCurrentView();
            Matrix3d ucsToView = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
                                 Matrix3d.Displacement(view.Target - Point3d.Origin) *
                                 Matrix3d.PlaneToWorld(view.ViewDirection);
            Matrix3d worldToView = ucsToView.Inverse();

            var items = new List<(ObjectId Id, double X, double Y, int Index)>();
            // The open-close transaction is only used for reading extents; nothing is modified.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    // Objects that cannot be opened, are not entities, or throw on
                    // GeometricExtents keep MaxValue, so they sort after every measured object in
                    // selection order.
                    double x = double.MaxValue;
                    double y = double.MaxValue;

                    try
                    {
                        if (tr.GetObject(ids[i], OpenMode.ForRead) is Entity ent)
                        {
                            // The bounding-box centre is used. After the transform only X and Y
                            // are kept, so depth along the view direction does not affect order.
                            var ext = ent.GeometricExtents;
                            var center = new Point3d(
                                (ext.MinPoint.X + ext.MaxPoint.X) / 2.0,
                                (ext.MinPoint.Y + ext.MaxPoint.Y) / 2.0,
                                (ext.MinPoint.Z + ext.MaxPoint.Z) / 2.0);

                            var viewPoint = center.TransformBy(worldToView);
                            x = viewPoint.X;
                            y = viewPoint.Y;
                        }
                    }
                    catch
                    {
                    }

                    // The original index is the final tie-breaker that keeps the sort
                    // deterministic for coincident centres.
                    items.Add((ids[i], x, y, i));
                }

                // Committing a read-only transaction ends it normally. The list is built with
                // ToList before the transaction is disposed.
                tr.Commit();
                return items
                    .OrderBy(item => item.X)
                    .ThenBy(item => item.Y)
                    .ThenBy(item => item.Index)
                    .Select(item => item.Id)
                    .ToList();
            }
        }

        /// <summary>
        /// Wraps one call to the number service and turns its result into a command-line line. A
        /// failure is labelled PARTIAL when the service reports the Plant write was applied, and
        /// SKIPPED otherwise; both return false so the caller does not count them.
        /// </summary>
        private static bool TryAssignNextNumber(ObjectId objectId, Editor editor)
        {
            try
            {
                var result = Core.AutoAssignNextNumberService.Assign(objectId);

                if (!result.Success)
                {
                    string level = result.PlantWriteApplied ? "PARTIAL" : "SKIPPED";
                    editor.WriteMessage($"\nATX_ASSIGNNEXT {level}: {result.Message}\n");
                    return false;
                }

                // An empty or null WrittenColumns means the service wrote nothing, and the line
                // says "kept" instead of "assigned" while still counting as success.
                string action = result.WrittenColumns is null || result.WrittenColumns.Count == 0 ? "kept" : "assigned";
                editor.WriteMessage($"\nATX_ASSIGNNEXT: {result.ClassName}: {action} {result.ColumnName}='{result.ColumnValue}', tag='{result.AssembledTag}', " +
                    $"source='{result.CandidateSource}'.\n");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions are reported per object, so one bad object does not stop the loop in
                // the caller.
                editor.WriteMessage("\nATX_ASSIGNNEXT failed: " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// Clears one object through the same service; any failure or exception prints a message
        /// and returns false.
        /// </summary>
        private static bool TryClearNumber(ObjectId objectId, Editor editor)
        {
            try
            {
                var result = Core.AutoAssignNextNumberService.Clear(objectId);
                if (!result.Success)
                {
                    editor.WriteMessage("\nATX_CLEARNUMBER: " + result.Message + "\n");
                    return false;
                }

                // Success with nothing written is reported as "kept empty" and still counted as
                // cleared by the caller.
                string action = result.WrittenColumns is null || result.WrittenColumns.Count == 0
                    ? "kept empty"
                    : "cleared";
                editor.WriteMessage($"\nATX_CLEARNUMBER: {result.ClassName}: {action} {result.ColumnName}.\n");
                return true;
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nATX_CLEARNUMBER failed: " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// Renumbering, including any restore of the old value, happens inside the service; this
        /// wrapper only reports the service's message and assembled tag.
        /// </summary>
        private static bool TryRenumber(ObjectId objectId, Editor editor)
        {
            try
            {
                var result = Core.AutoAssignNextNumberService.Renumber(objectId);
                if (!result.Success)
                {
                    editor.WriteMessage("\nATX_RENUMBER: " + result.Message + "\n");
                    return false;
                }

                editor.WriteMessage($"\nATX_RENUMBER: {result.ClassName}: {result.Message}, " +
                    $"tag='{result.AssembledTag}'.\n");
                return true;
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\nATX_RENUMBER failed: " + ex.Message + "\n");
                return false;
            }
        }

        /// <summary>
        /// Opens the configuration dialog on the merged per-document configuration. The class list
        /// is scoped by the project part the document belongs to; when the resolver returns null, a
        /// null part key is passed to ScopeFromPartKey.
        /// </summary>
        [CommandMethod("ATX_CONFIG", CommandFlags.Modal)]
        public static void ConfigureExtraProperties()
        {
            if (!CheckLicense()) return;

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            var config = ConfigStore.LoadMergedForDocument(doc);
            var classScope = Plant.PlantClassProvider.ScopeFromPartKey(
                Core.PlantProjectPartResolver.ResolveForDocument(doc)?.PartKey);

            using var dlg = new UI.ConfigDialog(config, classScope);
            AcApp.ShowModalDialog(dlg);

            // Nothing is written unless the dialog sets SaveRequested; the saved object is the
            // dialog's UpdatedConfig, not the config that was passed in.
            if (dlg.SaveRequested)
            {
                ConfigStore.SaveForDocument(doc, dlg.UpdatedConfig);
                doc.Editor.WriteMessage("\nATX_CONFIG: configuration saved.\n");
            }
        }

        // ------------------------------------------------------------------
        // Tag Audit palettes, registered as session commands.
        // ------------------------------------------------------------------

        [CommandMethod("ATX_TAGAUDIT", CommandFlags.Session)]
        public static void ShowTagAudit()
        {
            // Session commands run in the application context rather than a document's, which
            // suits a palette that outlives any one command. Each run shows the palette and
            // refreshes its content.
            if (!CheckLicense()) return;
            UI.AuditPaletteManager.ShowTagAudit().Refresh();
        }

        [CommandMethod("ATX_PROJECTAUDIT", CommandFlags.Session)]
        public static void ShowProjectTagAudit()
        {
            if (!CheckLicense()) return;
            // Project Tag Audit is a P&ID concept; in a 3D drawing point the
            // user to Tag Audit instead.
            var docIsPiping = Core.PlantProjectPartResolver.ResolveForDocument(AcApp.DocumentManager.MdiActiveDocument)?.IsPiping ?? false;
            if (docIsPiping)
            {
                AcApp.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    "\nATX_PROJECTAUDIT: Project Tag Audit is only available in P&ID drawings. Use Tag Audit for the active 3D drawing.\n");
                return;
            }
            UI.AuditPaletteManager.ShowProjectAudit().Refresh();
        }

        /// <summary>
        /// Diagnostic for redirect issues: prints the picked object's PnP row,
        /// class, format-owner table, format tokens, common class prefix and
        /// related rows. Run ATX_DIAG_REDIRECT then pick the object whose
        /// redirect is failing.
        /// </summary>
        [CommandMethod("ATX_DIAG_REDIRECT", CommandFlags.UsePickSet)]
        public static void DiagnoseRedirect()
        {
            // Same licence gate and object selection as ATX_DIAG; with several pre-selected
            // objects only the first is examined, without a warning.
            if (!CheckLicense()) return;

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;

            ObjectId pickedId = ObjectId.Null;
            var sel = ed.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                var ids = sel.Value.GetObjectIds();
                if (ids.Length > 0) pickedId = ids[0];
            }
            if (pickedId == ObjectId.Null)
            {
                var pick = ed.GetEntity(new PromptEntityOptions(
                    "\nSelect a Plant 3D object to diagnose redirect: "));
                if (pick.Status != PromptStatus.OK) return;
                pickedId = pick.ObjectId;
            }

            var project = PlantInstance.PlantApplication.CurrentProject;
            // Without a current project or its parts collection nothing can be looked up, so the
            // command stops.
            if (project?.ProjectParts is null)
            {
                ed.WriteMessage("\nNo project.\n");
                return;
            }

            // The PnId part is tried before Piping. The first part whose data-links manager maps
            // the object to a row with a class and a table produces the report, and the method
            // returns.
            foreach (string partKey in new[] { "PnId", "Piping" })
            {
                Project? part = null;
                // Looking up a missing part may throw; that part is then skipped.
                try { part = project.ProjectParts[partKey]!; } catch { }
                if (part is null) continue;

                try
                {
                    var dlm = part.DataLinksManager!;
                    int rowId = dlm.FindAcPpRowId(pickedId);
                    // A negative row id means the object is not linked to this part.
                    if (rowId < 0) continue;
                    string cls = dlm.GetObjectClassname(rowId);
                    if (string.IsNullOrEmpty(cls)) continue;
                    var srcTable = dlm.GetPnPDatabase()!.Tables![cls];
                    if (srcTable is null) continue;

                    // The whole report is buffered and written once at the end, so an exception in
                    // an unguarded step discards the partial report and moves on to the next part.
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine($"\n=== ATX_DIAG_REDIRECT (part={partKey}) ===");
                    sb.AppendLine($"  pickedId  = {pickedId}");
                    sb.AppendLine($"  rowId     = {rowId}");
                    sb.AppendLine($"  className = '{cls}'");
                    sb.AppendLine($"  formatOwner = '{Plant.TagFormatReader.GetFormatOwnerTable(srcTable)?.Name ?? "(none)"}'");

                    var tokens = Plant.TagFormatReader.GetFormatTokens(part, srcTable);
                    sb.AppendLine($"  tokens ({tokens.Count}):");
                    foreach (var t in tokens)
                    {
                        if (t.IsPlaceholder)
                            sb.AppendLine($"    [PH] prefix='{t.Prefix ?? "(none)"}' col='{t.ColumnName}' " +
                                $"format='{t.FormatHint ?? "(none)"}' width={t.WidthHint}");
                        else
                            sb.AppendLine($"    [LIT] '{t.Text}'");
                    }

                    var prefix = Plant.TagFormatReader.GetCommonClassPrefix(tokens);
                    sb.AppendLine($"  GetCommonClassPrefix → '{prefix ?? "(null — no redirect)"}'");

                    // The three lookups used by the redirect path run only when a shared class
                    // prefix exists, so the output shows which strategy would find the target row.
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        // Direct chain
                        int directPnP = FindKnownGroupRowFromPrefix(part, dlm, rowId, cls, prefix);
                        sb.AppendLine($"  FindKnownGroupRowFromPrefix({prefix}) -> {directPnP}");
                        int direct  = FindRelatedRowByScanningRelationshipTables(dlm, rowId, prefix);
                        sb.AppendLine($"  FindRelatedRowByScanningRelationshipTables({prefix}) -> {direct}");
                        int viaPnp = FindRelatedRowViaPnpRelationships(dlm, rowId, prefix);
                        sb.AppendLine($"  FindRelatedRowViaPnpRelationships({prefix}) -> {viaPnp}");
                    }

                    sb.AppendLine($"  GetRelatedRowIds({rowId}):");
                    try
                    {
                        // This overload returns rows related by any relationship type, matching
                        // what FindRelatedRowOfClass walks during assignment.
                        var ids = dlm.GetRelatedRowIds(rowId);
                        if (ids is null || ids.Count == 0)
                        {
                            sb.AppendLine("    (none)");
                        }
                        else
                        {
                            foreach (int rid in ids)
                            {
                                string relClass = "(unknown)";
                                try { relClass = dlm.GetObjectClassname(rid); } catch { }
                                sb.AppendLine($"    rid={rid}  class='{relClass}'");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    THROW {ex.GetType().Name}: {ex.Message}");
                    }

                    sb.AppendLine("  Row columns + values:");
                    try
                    {
                        PnPRow[]? rows = null;
                        // A failed filter query leaves rows null and prints "could not read row"
                        // instead of aborting the report.
                        try { rows = srcTable.Select($"PnPID={rowId}"); }
                        catch { }
                        if (rows is not null && rows.Length > 0)
                        {
                            var row = rows[0];
                            foreach (var col in srcTable.AllColumns!)
                            {
                                try
                                {
                                    object v = row[col.Name!];
                                    // Null, DBNull and empty values are skipped so only populated
                                    // columns are listed.
                                    if (v is null || v == DBNull.Value) continue;
                                    string s = v.ToString() ?? string.Empty;
                                    if (string.IsNullOrEmpty(s)) continue;
                                    // Values over 80 characters are cut to 77 characters plus
                                    // "...", so a 100-character value prints as 80 characters.
                                    if (s.Length > 80) s = s.Substring(0, 77) + "...";
                                    sb.AppendLine($"    {col.Name,-30} = '{s}'");
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            sb.AppendLine("    (could not read row)");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    THROW {ex.GetType().Name}: {ex.Message}");
                    }

                    sb.AppendLine("  Tables matching *Pipe* / *Group* / *Line*:");
                    try
                    {
                        // The name filter is case-insensitive and shows each table's base table to
                        // help locate group classes.
                        foreach (var t in dlm.GetPnPDatabase()!.Tables!)
                        {
                            if (t.Name is null) continue;
                            if (t.Name.IndexOf("Group", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                t.Name.IndexOf("Pipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                t.Name.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                sb.AppendLine($"    '{t.Name}'  base='{t.BaseTable?.Name ?? "(none)"}'");
                            }
                        }
                    }
                    catch { }

                    sb.AppendLine("  AcquisitionDefinitions where TargetProperty.ClassName matches the class chain:");
                    // The unscoped class-chain overload is used here, unlike the scoped calls in
                    // the assignment path.
                    var chain = Plant.PlantClassProvider.GetClassChain(cls);
                    try
                    {
                        var defs = part.GetAcquisitionDefinitions();
                        foreach (var d in defs)
                        {
                            try
                            {
                                // Definition members are read through dynamic; a definition
                                // missing any of them throws and is skipped by the inner catch.
                                string targetCls = ((dynamic)d).TargetProperty?.ClassName ?? "?";
                                // Only definitions whose target class is the picked class or one
                                // of its ancestors are printed, matching the filter in
                                // FindRelatedRowFromAcquisitionDefinitions.
                                if (!chain.Contains(targetCls, StringComparer.OrdinalIgnoreCase)) continue;
                                string targetProp = ((dynamic)d).TargetProperty?.PropertyName ?? "?";
                                var src = ((dynamic)d).SourceProperty;
                                string srcCls = (string?)(src?.ClassName) ?? "?";
                                string srcProp = (string?)(src?.PropertyName) ?? "?";
                                var rel = ((dynamic)d).RelationshipConstraint;
                                string relType = (string?)(rel?.RelationshipTypeName) ?? "?";
                                string srcRole = (string?)(rel?.SourceRoleName) ?? "?";
                                string tgtRole = (string?)(rel?.TargetRoleName) ?? "?";
                                // Printed as target ← source, with the relationship type and roles
                                // on the next line.
                                sb.AppendLine($"    {targetCls}.{targetProp}  ←  {srcCls}.{srcProp}");
                                sb.AppendLine($"      relType='{relType}' srcRole='{srcRole}' tgtRole='{tgtRole}'");
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"    THROW {ex.GetType().Name}: {ex.Message}");
                    }

                    sb.AppendLine($"  PnPDatabase.SelectRowRelationships({rowId}):");
                    AppendPnpRelationshipDump(sb, dlm, rowId);

                    ed.WriteMessage(sb.ToString());
                    return;
                }
                catch
                {
                    continue;
                }
            }
            // Reached only when neither part produced a report, either because the object is not
            // linked or because every attempt threw.
            ed.WriteMessage("\nATX_DIAG_REDIRECT: not a Plant 3D entity.\n");
        }

        [CommandMethod("ATX_DIAG", CommandFlags.UsePickSet)]
        public static void DiagnoseTagRegistry()
        {
            // Same selection pattern as ATX_DIAG_REDIRECT: the first pre-selected object, or a
            // pick prompt.
            if (!CheckLicense()) return;

            Document? doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            Editor ed = doc.Editor;

            ObjectId pickedId = ObjectId.Null;
            var sel = ed.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null)
            {
                var ids = sel.Value.GetObjectIds();
                if (ids.Length > 0) pickedId = ids[0];
            }
            if (pickedId == ObjectId.Null)
            {
                var pick = ed.GetEntity(new PromptEntityOptions(
                    "\nSelect a Plant 3D object to diagnose: "));
                if (pick.Status != PromptStatus.OK) return;
                pickedId = pick.ObjectId;
            }

            Project? project = null;
            DataLinksManager? dlm = null;
            PnPTable? table = null;
            int rowId = -1;
            string className = string.Empty;

            var currentProject = PlantInstance.PlantApplication.CurrentProject;
            if (currentProject?.ProjectParts is not null)
            {
                // Unlike the redirect diagnostic, the first matching part's manager, table, row
                // and class are kept and the loop breaks; the report is built afterwards.
                foreach (string pk in new[] { "PnId", "Piping" })
                {
                    Project? part = null;
                    try { part = currentProject.ProjectParts[pk]!; } catch { }
                    if (part is null) continue;
                    try
                    {
                        var m = part.DataLinksManager!;
                        int r = m.FindAcPpRowId(pickedId);
                        if (r < 0) continue;
                        string c = m.GetObjectClassname(r);
                        if (string.IsNullOrEmpty(c)) continue;
                        var t = m.GetPnPDatabase()!.Tables![c];
                        if (t is null) continue;
                        // All five values are set together, so when table is non-null, project is
                        // non-null too.
                        project = part; dlm = m; table = t; rowId = r; className = c;
                        break;
                    }
                    catch { continue; }
                }
            }

            // Both null cases mean no part resolved the object to a class table.
            if (table is null || dlm is null)
            {
                ed.WriteMessage("\nATX_DIAG: selected object is not a Plant 3D entity.\n");
                return;
            }

            // Format tokens come from the class table's tag format; placeholders are the column
            // names those tokens refer to.
            var tokens = Plant.TagFormatReader.GetFormatTokens(project!, table);
            var placeholders = Plant.TagFormatReader.GetPlaceholderColumns(tokens);
            ed.WriteMessage($"\nATX_DIAG: {className} (rowId={rowId})\n");
            ed.WriteMessage($"  Tag-format columns: {string.Join(", ", placeholders)}\n");

            if (placeholders.Count == 0)
            {
                ed.WriteMessage("  No tag-format placeholders — nothing to diagnose.\n");
                return;
            }

            // The last placeholder column is treated as the number column. Example: placeholders
            // Area, Number make "Number" the target.
            string targetColumn = placeholders[^1];

            ed.WriteMessage("\n" + Plant.TagAutoGenerateDiagnostics.BuildReport(project!, table, className, targetColumn));

            // Also fetch the rendered tag and show registry decisions
            var liveValues = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var rows = table.Select($"PnPID={rowId}");
                if (rows is not null && rows.Length > 0)
                {
                    foreach (string col in placeholders)
                    {
                        try
                        {
                            object v = rows[0]![col];
                            liveValues[col] = (v is null or DBNull) ? null : v.ToString();
                        }
                        catch { liveValues[col] = null; }
                    }
                }
            }
            catch { }
            // The target column is set to empty after reading, so Render receives every other
            // column's live value and an empty number.
            liveValues[targetColumn] = string.Empty;

            string knockout = Plant.TagFormatReader.Render(tokens, liveValues);
            // The rendered string and target column are handed to the registry diagnostic together
            // with the row id, and the report it returns is printed.
            string registryReport = Plant.TagCandidateResolver.DiagnoseRegistry(dlm, className, targetColumn, rowId, knockout);
            ed.WriteMessage("\n" + registryReport + "\n");
        }

        /// <summary>
        /// Opens AssignTagDialog on the row that actually stores the picked
        /// entity's tag (its line group, or the class the tag format is
        /// sourced from). Returns false when no redirect applies.
        /// </summary>
        private static bool TryOpenRedirectedDialog(
            ObjectId pickedId,
            Editor editor,
            Document doc,
            Config.ExtendedConfig config)
        {
            // A null context means the object does not belong to a resolved project part, so no
            // redirect applies and the caller opens the dialog on the picked entity.
            var partContext = Core.PlantProjectPartResolver.ResolveForObject(pickedId);
            if (partContext is null) return false;

            // Return convention: true means the object was handled here (a dialog shown, the
            // native dialog queued, or an error printed), and false means the caller should open
            // the dialog on the picked entity.
            try
            {
                Project project = partContext.Project;
                DataLinksManager dlm = partContext.DataLinksManager;
                string partKey = partContext.PartKey;
                var classScope = Plant.PlantClassProvider.ScopeFromPartKey(partKey);

                int pickedRowId = dlm.FindAcPpRowId(pickedId);
                if (pickedRowId < 0) return false;
                string pickedClass = dlm.GetObjectClassname(pickedRowId);
                if (string.IsNullOrEmpty(pickedClass)) return false;

                var pickedTable = dlm.GetPnPDatabase()!.Tables![pickedClass];
                if (pickedTable is null) return false;

                // An empty chain is replaced by the class itself so the line-segment test below
                // still sees the picked class.
                var pickedChain = Plant.PlantClassProvider.GetClassChain(classScope, pickedClass);
                if (pickedChain.Count == 0) pickedChain = new[] { pickedClass };

                // Line segments never fall through to the caller. In P&ID they are queued for the
                // native dialog. In Piping, their line-group row gets the dialog. When the row
                // cannot be found, only a message is printed.
                if (IsLineSegmentClass(pickedClass, pickedChain))
                {
                    if (!partContext.IsPiping)
                    {
                        QueueNativePnIdAssignTag(doc, editor, pickedId, $"{pickedClass} is a P&ID line segment");
                        return true;
                    }

                    int groupRow = ResolveLineGroupRow(project, dlm, pickedId, pickedRowId, pickedClass, partKey);
                    if (groupRow >= 0)
                    {
                        // The picked 3D object is passed as the write gateway, so TryOpenRowDialog
                        // must confirm it may write to the group row. A Failed result has already
                        // printed its own message and still returns true.
                        if (TryOpenRowDialog(groupRow, project, dlm, editor, doc, config, partKey, "line segment " + pickedClass, "line group", pickedId) == RowDialogResult.NativeFallbackRequested)
                        {
                            QueueNativePipingAssignTag(doc, editor, pickedId, "the line-group tag could not be routed safely through the selected 3D line");
                        }
                        return true;
                    }

                    editor.WriteMessage($"\nATX_ASSIGN: Selected object is a line segment ({pickedClass}), but its line-group row could not be resolved safely.\n");
                    return true;
                }

                // The common class prefix of the format tokens names the class the tag is taken
                // from; null or empty means the tag belongs to the picked row itself.
                string? sharedClass = Plant.TagFormatReader.GetCommonClassPrefix(
                    Plant.TagFormatReader.GetFormatTokens(project, pickedTable));
                if (string.IsNullOrEmpty(sharedClass)) return false;

                // Line segments have already returned above, so this reduces to whether the shared
                // class is a line group; such objects keep their own dialog.
                if (IsLineGroupClass(sharedClass) && !IsLineSegmentClass(pickedClass, pickedChain))
                    return false;

                // Tries acquisition definitions first, then the line-group strategies when the
                // shared class is PipeLineGroup or SignalLineGroup; other shared classes only use
                // acquisition definitions here.
                int targetRow = FindKnownGroupRowFromPrefix(project, dlm, pickedRowId, pickedClass, sharedClass);
                if (targetRow >= 0)
                {
                    // Unlike the line-segment path, no write gateway is passed and the dialog
                    // result is not inspected.
                    TryOpenRowDialog(targetRow, project, dlm, editor, doc, config, partKey, pickedClass, sharedClass);
                    return true;
                }

                // Otherwise look for a related taggable entity of the shared class.
                var related = Plant.PlantClassProvider.FindRelatedTaggableEntities(dlm, pickedId);
                Plant.PlantClassProvider.RelatedEntity? match = null;
                foreach (var r in related)
                {
                    // A related entity matches when its class equals the shared class or the
                    // shared class is in its chain; the first match wins.
                    if (string.Equals(r.ClassName, sharedClass, StringComparison.OrdinalIgnoreCase) ||
                        Plant.PlantClassProvider.GetClassChain(classScope, r.ClassName)
                            .Contains(sharedClass, StringComparer.OrdinalIgnoreCase))
                    {
                        match = r;
                        break;
                    }
                }

                if (match is not null)
                {
                    editor.WriteMessage(
                        $"\nATX_ASSIGN: tag for {pickedClass} is sourced from {sharedClass} — " +
                        $"redirecting to the related {match.ClassName} entity.\n");

                    using var rdlg = new UI.AssignTagDialog(match.ObjectId, config, doc);
                    AcApp.ShowModalDialog(rdlg);
                    ReportApplied(editor, rdlg);
                    return true;
                }

                // The last resort walks the row's related rows from the data-links manager and
                // opens a row-bound dialog on the first of the shared class.
                int sharedRow = FindRelatedRowOfClass(dlm, pickedRowId, sharedClass, partKey);
                if (sharedRow < 0) return false;

                var sharedClassName = dlm.GetObjectClassname(sharedRow);
                if (string.IsNullOrEmpty(sharedClassName)) return false;

                var sharedTable = dlm.GetPnPDatabase()!.Tables![sharedClassName];
                if (sharedTable is null) return false;

                editor.WriteMessage(
                    $"\nATX_ASSIGN: tag for {pickedClass} is sourced from {sharedClass} — " +
                    $"redirecting to the {sharedClassName} row (rowId={sharedRow}).\n");

                using var dlg = new UI.AssignTagDialog(
                    sharedRow, project, dlm, sharedTable, sharedClassName, config, doc,
                    partKey: partKey);

                AcApp.ShowModalDialog(dlg);
                ReportApplied(editor, dlg);
                return true;
            }
            catch
            {
                // Fall through — caller will open dialog with picked object.
            }

            // Any exception in the steps above is caught and ends here, so the caller opens the
            // dialog on the picked entity.
            return false;
        }

        private static RowDialogResult TryOpenRowDialog(
            int rowId,
            Project project,
            DataLinksManager dlm,
            Editor editor,
            Document doc,
            Config.ExtendedConfig config,
            string partKey,
            string sourceDescription,
            string targetDescription,
            ObjectId writeGatewayObjectId = default)
        {
            // Each lookup step below prints a message naming the target and row id, then returns
            // Failed, so callers need not report errors themselves.
            if (rowId < 0) return RowDialogResult.Failed;

            string className;
            try
            {
                className = dlm.GetObjectClassname(rowId);
            }
            catch (Exception ex)
            {
                editor.WriteMessage(
                    $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId}, " +
                    $"but class lookup failed: {ex.Message}\n");
                return RowDialogResult.Failed;
            }

            if (string.IsNullOrEmpty(className))
            {
                editor.WriteMessage(
                    $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId}, " +
                    "but Plant returned no class name for that row.\n");
                return RowDialogResult.Failed;
            }

            PnPTable? table = null;
            try
            {
                table = dlm.GetPnPDatabase()!.Tables![className];
            }
            catch (Exception ex)
            {
                editor.WriteMessage(
                    $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId} ({className}), " +
                    $"but table lookup failed: {ex.Message}\n");
                return RowDialogResult.Failed;
            }

            if (table is null)
            {
                editor.WriteMessage(
                    $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId} ({className}), " +
                    "but the class table was not found.\n");
                return RowDialogResult.Failed;
            }

            // The default writeGatewayObjectId is a null id, which skips the gateway check and
            // passes ObjectId.Null to the dialog.
            ObjectId writeGatewayId = ObjectId.Null;
            if (!writeGatewayObjectId.IsNull)
            {
                // A supplied gateway must be accepted for this row by CanUseAsLineGroupGateway;
                // otherwise the dialog is not opened and the reason is printed.
                if (!Plant.TagAssigner.CanUseAsLineGroupGateway(dlm, writeGatewayObjectId, rowId, out string gatewayReason))
                {
                    editor.WriteMessage(
                        $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId} ({className}), " +
                        $"but the selected drawing object is not a safe write gateway: {gatewayReason}\n");
                    return RowDialogResult.Failed;
                }

                writeGatewayId = writeGatewayObjectId;
            }

            editor.WriteMessage(
                $"\nATX_ASSIGN: tag for {sourceDescription} is stored on {targetDescription} " +
                $"({className}, rowId={rowId}) - redirecting.\n");

            try
            {
                using var dlg = new UI.AssignTagDialog(
                    rowId, project, dlm, table, className, config, doc,
                    partKey: partKey, writeGatewayObjectId: writeGatewayId);
                AcApp.ShowModalDialog(dlg);
                ReportApplied(editor, dlg);
                // NativeFallbackRequested is passed on so the line-segment caller can queue the
                // native piping dialog.
                return dlg.NativeFallbackRequested
                    ? RowDialogResult.NativeFallbackRequested
                    : RowDialogResult.Completed;
            }
            catch (Exception ex)
            {
                editor.WriteMessage(
                    $"\nATX_ASSIGN: resolved {targetDescription} rowId={rowId} ({className}), " +
                    $"but opening the dialog failed: {ex.Message}\n");
                return RowDialogResult.Failed;
            }
        }

        internal static void QueueNativePnIdAssignTag(Document doc, Editor editor, ObjectId pickedId, string reason)
        {
            QueueNativeAssignTag(doc, editor, pickedId, reason, isPiping: false);
        }

        internal static void QueueNativePipingAssignTag(Document doc, Editor editor, ObjectId pickedId, string reason)
        {
            QueueNativeAssignTag(doc, editor, pickedId, reason, isPiping: true);
        }

        /// <summary>
        /// Prints the reason, then defers the native dialog to the next Idle event, so it runs
        /// after the calling command has returned. That is why AssignObject reports NativeQueued
        /// before anything has opened.
        /// </summary>
        private static void QueueNativeAssignTag(Document doc, Editor editor, ObjectId pickedId, string reason, bool isPiping)
        {
            editor.WriteMessage($"\nATX_ASSIGN: {reason}. Opening Plant 3D's native Assign Tag dialog instead.\n");

            void Invoke(object? sender, EventArgs args)
            {
                // The handler unsubscribes first, so it runs once even if the native call throws.
                AcApp.Idle -= Invoke;
                try
                {
                    // If the document closed or the object was erased, nulled or belongs to
                    // another database before Idle fired, nothing happens.
                    if (doc.IsDisposed || pickedId.IsNull || pickedId.IsErased || pickedId.Database != doc.Database)
                        return;

                    // Idle handlers run outside a command, so the document is made active and
                    // locked before its pick-first set is cleared and the screen refreshed.
                    AcApp.DocumentManager.MdiActiveDocument = doc;
                    using (doc.LockDocument())
                    {
                        editor.SetImpliedSelection(Array.Empty<ObjectId>());
                        editor.UpdateScreen();
                    }

                    // The flag set at queue time chooses between the native piping and P&ID
                    // routines; a false return means the bypass did not start.
                    bool started = isPiping
                        ? CommandTakeover.RunNativePipingAssignTag(doc, pickedId)
                        : CommandTakeover.RunNativePnIdAssignTag(doc, pickedId);

                    if (!started)
                        editor.WriteMessage("\nATX_ASSIGN: Could not start the native Assign Tag bypass.\n");
                }
                catch (Exception ex)
                {
                    // Writing the failure message is itself guarded so an exception cannot escape
                    // the Idle handler.
                    try { editor.WriteMessage("\nATX_ASSIGN: Native Assign Tag fallback failed: " + ex.Message + "\n"); }
                    catch { }
                }
            }

            AcApp.Idle += Invoke;
        }

        /// <summary>
        /// True only for objects of a non-Piping part whose class or class chain is in the
        /// line-segment list; an unresolved object or any exception gives false.
        /// </summary>
        internal static bool IsPnIdLineSegment(ObjectId objectId)
        {
            var partContext = Core.PlantProjectPartResolver.ResolveForObject(objectId);
            if (partContext is null || partContext.IsPiping) return false;

            try
            {
                int rowId = partContext.DataLinksManager.FindAcPpRowId(objectId);
                if (rowId < 0) return false;

                string className = partContext.DataLinksManager.GetObjectClassname(rowId);
                if (string.IsNullOrWhiteSpace(className)) return false;

                var scope = Plant.PlantClassProvider.ScopeFromPartKey(partContext.PartKey);
                var chain = Plant.PlantClassProvider.GetClassChain(scope, className);
                if (chain.Count == 0) chain = new[] { className };

                return IsLineSegmentClass(className, chain);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns -1 for classes that are not line segments. Otherwise it tries, in order: the
        /// line-group id encoded in a Piping object id; the named signal or pipe line-group
        /// relationship chosen by the class chain; then related rows of PipeLineGroup,
        /// SignalLineGroup and P3dLineGroup.
        /// </summary>
        private static int FindLineGroupRow(
            DataLinksManager dlm,
            ObjectId pickedId,
            int rowId,
            string className,
            string partKey)
        {
            var classScope = Plant.PlantClassProvider.ScopeFromPartKey(partKey);
            var chain = Plant.PlantClassProvider.GetClassChain(classScope, className);
            if (!IsLineSegmentClass(className, chain))
                return -1;

            // Piping object ids encode their LineGroup row directly; use the
            // relationship-based paths for everything else.
            if (string.Equals(partKey, "Piping", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The decoded id is accepted only if that row is a P3dLineGroup; a negative or
                    // wrong-class id falls through to the relationship paths.
                    int idLineGroup = PnP3dTagFormat.lineGroupIdFromObjId(pickedId);
                    if (IsRowOfClass(dlm, idLineGroup, "P3dLineGroup", partKey))
                        return idLineGroup;
                }
                catch
                {
                }
            }

            if (chain.Contains("SignalLines", StringComparer.OrdinalIgnoreCase))
            {
                // Signal lines are tried against SignalLineGroupRelationship with SignalLine and
                // SignalLineGroup as role names.
                int signalViaRelationship = FindRelatedRowByNamedRelationship(
                    dlm,
                    rowId,
                    "SignalLineGroupRelationship",
                    "SignalLine",
                    "SignalLineGroup");
                if (signalViaRelationship >= 0)
                    return signalViaRelationship;
            }

            if (chain.Contains("PipeLines", StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("Line", StringComparer.OrdinalIgnoreCase) ||
                chain.Contains("Lines", StringComparer.OrdinalIgnoreCase))
            {
                // Pipe-like chains use PipeLineGroupRelationship; a chain with both signal and
                // pipe classes reaches this only if the signal lookup failed.
                int pipeViaRelationship = FindRelatedRowByNamedRelationship(
                    dlm,
                    rowId,
                    "PipeLineGroupRelationship",
                    "PipeLine",
                    "PipeLineGroup");
                if (pipeViaRelationship >= 0)
                    return pipeViaRelationship;
            }

            int directRow = FindRelatedRowOfClass(dlm, rowId, "PipeLineGroup", partKey);
            if (directRow >= 0)
                return directRow;

            int signalRow = FindRelatedRowOfClass(dlm, rowId, "SignalLineGroup", partKey);
            if (signalRow >= 0)
                return signalRow;

            return FindRelatedRowOfClass(dlm, rowId, "P3dLineGroup", partKey);
        }

        private static int ResolveLineGroupRow(
            Project project,
            DataLinksManager dlm,
            ObjectId pickedId,
            int rowId,
            string className,
            string partKey)
        {
            // Broadens FindLineGroupRow with more fallbacks tried in order, returning the first
            // non-negative row: known PipeLineGroup and SignalLineGroup lookups, then P3dLineGroup
            // via PnP relationships, table scanning and finally a Tag value match.
            int lineGroupRow = FindLineGroupRow(dlm, pickedId, rowId, className, partKey);
            if (lineGroupRow >= 0)
                return lineGroupRow;

            int knownPipeGroup = FindKnownGroupRowFromPrefix(project, dlm, rowId, className, "PipeLineGroup");
            if (knownPipeGroup >= 0)
                return knownPipeGroup;

            int knownSignalGroup = FindKnownGroupRowFromPrefix(project, dlm, rowId, className, "SignalLineGroup");
            if (knownSignalGroup >= 0)
                return knownSignalGroup;

            int viaPnp = FindRelatedRowViaPnpRelationships(dlm, rowId, "P3dLineGroup");
            if (viaPnp >= 0)
                return viaPnp;

            int viaScan = FindRelatedRowByScanningRelationshipTables(dlm, rowId, "P3dLineGroup");
            if (viaScan >= 0)
                return viaScan;

            return FindGroupRowByMatchingTag(dlm, rowId, className, "P3dLineGroup");
        }

        private static bool IsLineSegmentClass(string className, IReadOnlyList<string> chain)
        {
            // Names compared without regard to case; the class qualifies when it or any ancestor
            // in its chain is listed. Example: a class whose chain contains "Pipes" counts as a
            // line segment.
            string[] lineSegmentClasses =
            {
                "Line", "Lines",
                "PipeLine", "PipeLines", "PipeLineSegment", "PipeLineSegments",
                "SignalLine", "SignalLines", "Primary", "Secondary",
                "Pipe", "Pipes", "PipeSegment", "PipeSegments",
                "P3dLineSegment", "P3dLineSegments"
            };

            if (lineSegmentClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
                return true;

            return chain.Any(c => lineSegmentClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
        }

        private static bool IsLineGroupClass(string className)
        {
            // Same test as IsLineSegmentClass for group classes, but the chain is looked up
            // without a part scope.
            string[] lineGroupClasses =
            {
                "PipeLineGroup", "PipeLineGroups",
                "SignalLineGroup", "SignalLineGroups",
                "P3dLineGroup", "P3dLineGroups",
                "LineGroup", "LineGroups"
            };

            if (lineGroupClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
                return true;

            var chain = Plant.PlantClassProvider.GetClassChain(className);
            return chain.Any(c => lineGroupClasses.Contains(c, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks first in a table named after the relationship type, using role names as columns.
        /// Next, unless the caller waives it, it requires the type to be registered in
        /// PnPRelationshipTypes. Last, it asks the data-links manager for rows related through that
        /// type and roles.
        /// </summary>
        private static int FindRelatedRowByNamedRelationship(
            DataLinksManager dlm,
            int rowId,
            string relationshipType,
            string sourceRole,
            string targetRole,
            bool requireRegisteredRelationship = true)
        {
            int viaTable = FindRelatedRowInRelationshipTable(dlm, rowId, relationshipType, sourceRole, targetRole);
            if (viaTable >= 0)
                return viaTable;

            // Acquisition-definition callers pass false, because their relationship names come
            // from project definitions.
            if (requireRegisteredRelationship && !RelationshipTypeExists(dlm, relationshipType))
                return -1;

            try
            {
                var ids = dlm.GetRelatedRowIds(relationshipType, sourceRole, rowId, targetRole);
                if (ids is null || ids.Count == 0)
                    return -1;

                // Returns the first id the collection yields; any further related rows are
                // ignored.
                foreach (int id in ids)
                    return id;
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Acquisition definitions are tried first for any shared class. Only PipeLineGroup and
        /// SignalLineGroup get the further strategies, in this order: PnP relationships, the named
        /// relationship, scanning relationship tables, and a Tag match. Any other class returns -1
        /// when the definitions find nothing.
        /// </summary>
        private static int FindKnownGroupRowFromPrefix(
            Project project,
            DataLinksManager dlm,
            int rowId,
            string className,
            string sharedClass)
        {
            int acquisitionRow = FindRelatedRowFromAcquisitionDefinitions(project, dlm, rowId, className, sharedClass);
            if (acquisitionRow >= 0)
                return acquisitionRow;

            if (string.Equals(sharedClass, "PipeLineGroup", StringComparison.OrdinalIgnoreCase))
            {
                int direct = FindRelatedRowViaPnpRelationships(dlm, rowId, "PipeLineGroup");
                if (direct >= 0) return direct;

                int relationship = FindRelatedRowByNamedRelationship(
                    dlm,
                    rowId,
                    "PipeLineGroupRelationship",
                    "PipeLine",
                    "PipeLineGroup");
                if (relationship >= 0) return relationship;

                int scanned = FindRelatedRowByScanningRelationshipTables(dlm, rowId, "PipeLineGroup");
                if (scanned >= 0) return scanned;

                return FindGroupRowByMatchingTag(dlm, rowId, className, "PipeLineGroup");
            }

            if (string.Equals(sharedClass, "SignalLineGroup", StringComparison.OrdinalIgnoreCase))
            {
                int direct = FindRelatedRowViaPnpRelationships(dlm, rowId, "SignalLineGroup");
                if (direct >= 0) return direct;

                int relationship = FindRelatedRowByNamedRelationship(
                    dlm,
                    rowId,
                    "SignalLineGroupRelationship",
                    "SignalLine",
                    "SignalLineGroup");
                if (relationship >= 0) return relationship;

                int scanned = FindRelatedRowByScanningRelationshipTables(dlm, rowId, "SignalLineGroup");
                if (scanned >= 0) return scanned;

                return FindGroupRowByMatchingTag(dlm, rowId, className, "SignalLineGroup");
            }

            return -1;
        }

        /// <summary>
        /// Walk PnPRelationship records globally via
        /// PnPDatabase.SelectRowRelationships(rowId), then per relationship type.
        /// </summary>
        private static int FindRelatedRowViaPnpRelationships(
            DataLinksManager dlm, int sourceRowId, string targetClassName)
        {
            // Any exception, including one from enumerating relationship types, ends the search
            // with -1.
            try
            {
                var pnpDb = dlm.GetPnPDatabase();
                if (pnpDb is null) return -1;

                // Primary: PnPDatabase.SelectRowRelationships(rowId) — one-arg signature.
                var rels = pnpDb.SelectRowRelationships(sourceRowId);
                int via = FindTargetInRelationships(dlm, rels, sourceRowId, targetClassName);
                if (via >= 0) return via;

                // Fallback: for each registered relationship type, ask it for
                // instances where sourceRowId participates in either role.
                foreach (var relType in pnpDb.RelationshipTypes)
                {
                    PnPRelationship[]? instances = null;
                    // A relationship type that cannot answer SelectHasRowId is skipped and the
                    // loop continues with the next type.
                    try { instances = relType.SelectHasRowId(sourceRowId); }
                    catch { }

                    via = FindTargetInRelationships(dlm, instances, sourceRowId, targetClassName);
                    if (via >= 0) return via;
                }
            }
            catch
            {
            }
            return -1;
        }

        private static int FindTargetInRelationships(
            DataLinksManager dlm,
            PnPRelationship[]? relationships,
            int sourceRowId,
            string targetClassName)
        {
            // Checks every role of every relationship and returns the first row, other than the
            // source, whose class or chain contains the target class.
            if (relationships is null || relationships.Length == 0) return -1;

            foreach (var rel in relationships)
            {
                PnPRelationshipType? relType = null;
                try { relType = rel.RelationshipType; }
                catch { }
                if (relType is null) continue;

                foreach (var role in relType.RoleTypes)
                {
                    int v = ReadRelationshipRoleValue(rel, role.Name);
                    if (v < 0 || v == sourceRowId) continue;
                    // No part key is passed, so IsRowOfClass uses the scope ScopeFromPartKey gives
                    // for null.
                    if (IsRowOfClass(dlm, v, targetClassName)) return v;
                }
            }
            return -1;
        }

        /// <summary>
        /// The role name is used as the relationship's indexer key; a missing role or any exception
        /// reads as -1, which callers treat as no row.
        /// </summary>
        private static int ReadRelationshipRoleValue(PnPRelationship rel, string? roleName)
        {
            try { return rel[roleName]; }
            catch { return -1; }
        }

        /// <summary>
        /// Diagnostic: dump every PnPRelationship where the given row
        /// participates, with relType name and per-role rowIds + classnames.
        /// </summary>
        private static void AppendPnpRelationshipDump(
            System.Text.StringBuilder sb, DataLinksManager dlm, int rowId)
        {
            try
            {
                var rels = dlm.GetPnPDatabase()!.SelectRowRelationships(rowId);
                if (rels is null || rels.Length == 0)
                {
                    sb.AppendLine("    (none)");
                    return;
                }

                // At most 25 relationships are printed; the truncation marker appears only when a
                // 26th exists, because shown reaches 25 on that iteration.
                int shown = 0;
                foreach (var rel in rels)
                {
                    if (shown++ >= 25) { sb.AppendLine("    ... truncated ..."); break; }
                    var relType = rel.RelationshipType;
                    sb.AppendLine($"    rel='{relType.Name}' id={rel.RelationshipId}");
                    foreach (var role in relType.RoleTypes)
                    {
                        int v = ReadRelationshipRoleValue(rel, role.Name);
                        string relClass = "(unknown)";
                        // Class lookup is skipped for negative role values and errors leave
                        // "(unknown)", so one bad role does not end the dump.
                        try { if (v >= 0) relClass = dlm.GetObjectClassname(v); } catch { }
                        sb.AppendLine($"      role='{role.Name}' relatedTable='{role.RelatedTable}' " +
                                      $"rowId={v} class='{relClass}'");
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"    THROW {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Scan relationship-like tables for a record whose row-id column
        /// holds <paramref name="sourceRowId"/> and another row-id column
        /// points at a row of <paramref name="targetClassName"/>.
        /// </summary>
        private static int FindRelatedRowByScanningRelationshipTables(
            DataLinksManager dlm, int sourceRowId, string targetClassName)
        {
            // For each table that looks like a relationship table, each row-id column is queried
            // for the source row. Every other row-id column of the matching records is then
            // checked for a row of the target class. Example: RoleA=42 finds a record with
            // RoleB=77, and if row 77 is a PipeLineGroup the result is 77.
            try
            {
                var pnpDb = dlm.GetPnPDatabase();
                if (pnpDb is null) return -1;

                foreach (var table in pnpDb.Tables!)
                {
                    if (table is null || string.IsNullOrEmpty(table.Name)) continue;

                    // Heuristic: any table whose name contains "Relationship" or
                    // which looks like a relationship record table.
                    if (!LooksLikeRelationshipTable(table)) continue;

                    // Find the column(s) whose value equals sourceRowId.
                    foreach (var col in table.AllColumns!)
                    {
                        if (!CanHoldRowId(col)) continue;

                        PnPRow[]? candidates = null;
                        try
                        {
                            // An unsupported filter on this column skips only this column.
                            candidates = table.Select($"{col.Name}={sourceRowId}");
                        }
                        catch { continue; }

                        if (candidates is null || candidates.Length == 0) continue;

                        foreach (var rec in candidates)
                        {
                            foreach (var other in table.AllColumns!)
                            {
                                if (string.Equals(other.Name, col.Name, StringComparison.OrdinalIgnoreCase)) continue;
                                if (!CanHoldRowId(other)) continue;
                                int p = ReadInt(rec, other.Name!);
                                // Empty or unreadable values (-1) and self-references are ignored.
                                if (p < 0 || p == sourceRowId) continue;
                                if (IsRowOfClass(dlm, p, targetClassName)) return p;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        private static bool LooksLikeRelationshipTable(PnPTable table)
        {
            // A name containing "Relationship" is enough. Otherwise the table needs PnPGuid,
            // PnPTimestamp and at least two other columns CanHoldRowId accepts; PnPID does not
            // count because CanHoldRowId rejects it.
            if (table.Name!.IndexOf("Relationship", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Many Plant relationship tables look like:
            //   [PnPGuid][PnPTimestamp][PnPID][ObjectSfTableX][ObjectSfID][RoleA][RoleB]
            bool hasGuid = false, hasTimestamp = false;
            int rowIdLikeColumns = 0;
            try
            {
                foreach (var col in table.AllColumns!)
                {
                    if (string.Equals(col.Name, "PnPGuid", StringComparison.OrdinalIgnoreCase)) hasGuid = true;
                    else if (string.Equals(col.Name, "PnPTimestamp", StringComparison.OrdinalIgnoreCase)) hasTimestamp = true;
                    else if (CanHoldRowId(col)) rowIdLikeColumns++;
                }
            }
            catch { return false; }

            // A failure to enumerate columns makes the table count as not relationship-like.
            return hasGuid && hasTimestamp && rowIdLikeColumns >= 2;
        }

        private static bool CanHoldRowId(PnPColumn column)
        {
            if (column is null || string.IsNullOrEmpty(column.Name)) return false;
            // Skip PnPID itself and known timestamp/blob columns.
            if (string.Equals(column.Name, "PnPID", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(column.Name, "PnPTimestamp", StringComparison.OrdinalIgnoreCase)) return false;

            // Figure out the column type without referencing a specific enum.
            try
            {
                // The column type is read by reflection from a DataType or Type property. A type
                // name containing "Int" is accepted and "String" is rejected. A missing type name,
                // or any reflection error, allows a read attempt.
                var columnType = column.GetType();
                var typeName = columnType.GetProperty("DataType")?.GetValue(column)?.ToString()
                   ?? columnType.GetProperty("Type")?.GetValue(column)?.ToString()
                   ?? string.Empty;
                // "Int64" / "Int32" etc. accept rowId values.
                return typeName.IndexOf("Int", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.IsNullOrEmpty(typeName);
            }
            catch
            {
                return true; // unknown → allow read attempt
            }
        }

        /// <summary>
        /// Null and DBNull give -1, and values that cannot convert, such as text or numbers beyond
        /// Int32, also give -1 through the catch.
        /// </summary>
        private static int ReadInt(PnPRow row, string columnName)
        {
            try
            {
                object v = row[columnName];
                if (v is null || v == DBNull.Value) return -1;
                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Fallback that matches by value: reads the source row's Tag and returns the PnPID of the
        /// first group-table row with the same Tag. A blank tag, a missing table or Tag column, or
        /// no match gives -1.
        /// </summary>
        private static int FindGroupRowByMatchingTag(
            DataLinksManager dlm,
            int sourceRowId,
            string sourceClassName,
            string groupClassName)
        {
            try
            {
                var db = dlm.GetPnPDatabase();
                var sourceTable = db?.Tables[sourceClassName];
                var groupTable  = db?.Tables[groupClassName];
                if (sourceTable is null || groupTable is null) return -1;

                string? tagValue = ReadStringColumn(sourceTable, sourceRowId, "Tag");
                if (string.IsNullOrWhiteSpace(tagValue)) return -1;

                // The group table must have a Tag column to match against.
                bool tagExists = false;
                foreach (var c in groupTable.AllColumns!) if (string.Equals(c.Name, "Tag", StringComparison.OrdinalIgnoreCase)) { tagExists = true; break; }
                if (!tagExists) return -1;

                // Single quotes are doubled before the tag goes into the filter string.
                var matches = groupTable.Select($"Tag='{EscapePnpFilterValue(tagValue!)}'");
                if (matches is null || matches.Length == 0) return -1;

                // With several groups sharing the same tag, the first row returned is used.
                object? pid = matches[0]["PnPID"];
                if (pid is null || pid == DBNull.Value) return -1;
                return Convert.ToInt32(pid, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns null for a missing row, null, DBNull or an empty string, so callers only need
        /// one blank check.
        /// </summary>
        private static string? ReadStringColumn(PnPTable table, int rowId, string columnName)
        {
            try
            {
                var rows = table.Select($"PnPID={rowId}");
                if (rows is null || rows.Length == 0) return null;

                object? v = rows[0][columnName];
                if (v is null || v == DBNull.Value) return null;
                string s = v.ToString() ?? string.Empty;
                return s.Length == 0 ? null : s;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted filter value; for example 12'-A becomes
        /// 12''-A.
        /// </summary>
        private static string EscapePnpFilterValue(string value) => value.Replace("'", "''");

        /// <summary>
        /// Finds acquisition definitions whose source class is exactly sourceClassName and whose
        /// target class is in the picked class's chain. Each definition's relationship is then
        /// followed from the picked row.
        /// </summary>
        private static int FindRelatedRowFromAcquisitionDefinitions(
            Project project,
            DataLinksManager dlm,
            int rowId,
            string className,
            string sourceClassName)
        {
            var chain = Plant.PlantClassProvider.GetClassChain(className);
            if (chain.Count == 0)
                chain = new[] { className };

            try
            {
                foreach (var definition in project.GetAcquisitionDefinitions())
                {
                    // Definitions whose source is not an object property are skipped.
                    var source = definition.SourceProperty as PnPObjectProperty;
                    if (source is null ||
                        !string.Equals(source.ClassName, sourceClassName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var target = definition.TargetProperty;
                    if (!chain.Contains(target.ClassName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    var relationship = definition.RelationshipConstraint;
                    if (relationship is null)
                        continue;

                    // The picked row is on the definition's target side, so the target role is
                    // passed as the search's source role and the source role as the role to read.
                    int related = FindRelatedRowByNamedRelationship(
                        dlm,
                        rowId,
                        relationship.RelationshipTypeName,
                        relationship.TargetRoleName,
                        relationship.SourceRoleName,
                        requireRegisteredRelationship: false);
                    if (related >= 0)
                        return related;
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Treats the relationship type name as a table name and the role names as its columns;
        /// only the first matching record is read.
        /// </summary>
        private static int FindRelatedRowInRelationshipTable(
            DataLinksManager dlm,
            int rowId,
            string relationshipType,
            string sourceRole,
            string targetRole)
        {
            try
            {
                var table = dlm.GetPnPDatabase()?.Tables[relationshipType];
                if (table is null) return -1;

                var rows = table.Select($"{sourceRole}={rowId}");
                if (rows is null || rows.Length == 0) return -1;

                object? v = rows[0][targetRole];
                if (v is null || v == DBNull.Value) return -1;
                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The type name is looked up in the PnPRelationshipTypes table with quotes doubled; a
        /// missing table, a missing match or any exception all give false.
        /// </summary>
        private static bool RelationshipTypeExists(DataLinksManager dlm, string relationshipType)
        {
            try
            {
                var table = dlm.GetPnPDatabase()?.Tables["PnPRelationshipTypes"];
                var rows = table?.Select($"RelationshipTypeName='{relationshipType.Replace("'", "''")}'");
                return rows is not null && rows.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Negative ids return false without a database call; otherwise the row's class must equal
        /// className or have it in its scoped chain.
        /// </summary>
        private static bool IsRowOfClass(DataLinksManager dlm, int rowId, string className, string? partKey = null)
        {
            if (rowId < 0) return false;
            try
            {
                var scope = Plant.PlantClassProvider.ScopeFromPartKey(partKey);
                string actual = dlm.GetObjectClassname(rowId);
                if (string.Equals(actual, className, StringComparison.OrdinalIgnoreCase))
                    return true;

                var chain = Plant.PlantClassProvider.GetClassChain(scope, actual);
                return chain.Contains(className, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks every row related to rowId, skipping rowId itself, and returns the first whose
        /// class or scoped chain contains the target class. A bad related row is skipped; an
        /// unavailable relationship list gives -1.
        /// </summary>
        private static int FindRelatedRowOfClass(
            DataLinksManager dlm, int rowId, string targetClassName, string? partKey = null)
        {
            var scope = Plant.PlantClassProvider.ScopeFromPartKey(partKey);

            try
            {
                var ids = dlm.GetRelatedRowIds(rowId);
                if (ids is null) return -1;

                foreach (int relatedRowId in ids)
                {
                    if (relatedRowId == rowId) continue;
                    try
                    {
                        string className = dlm.GetObjectClassname(relatedRowId);
                        if (string.IsNullOrEmpty(className)) continue;
                        if (string.Equals(className, targetClassName, StringComparison.OrdinalIgnoreCase))
                            return relatedRowId;

                        var chain = Plant.PlantClassProvider.GetClassChain(scope, className);
                        if (chain.Contains(targetClassName, StringComparer.OrdinalIgnoreCase))
                            return relatedRowId;
                    }
                    catch { /* ignore one bad relationship */ }
                }
            }
            catch { /* relationship data unavailable */ }

            return -1;
        }

        private static void ReportApplied(Editor editor, UI.AssignTagDialog dlg)
        {
            // Prints nothing when the dialog applied no columns.
            if (dlg.AppliedColumns.Count > 0)
                editor.WriteMessage($"\nATX_ASSIGN: Updated {dlg.AppliedColumns.Count} column(s) on {dlg.ClassName}: {string.Join(", ", dlg.AppliedColumns)}\n");
        }

        [CommandMethod("ATX_TAKEOVER", CommandFlags.Modal)]
        public static void ToggleTakeover()
        {
            if (!CheckLicense()) return;

            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc is null) return;

            // The flag is flipped on the merged configuration and saved for the document before
            // the takeovers are applied or restored.
            var merged = ConfigStore.LoadMergedForDocument(doc);
            merged.TakeoverAssignTag = !merged.TakeoverAssignTag;
            ConfigStore.SaveForDocument(doc, merged);

            // Enabling applies both the command takeover and the creation tag-prompt takeover;
            // disabling restores both, so the two always switch together.
            if (merged.TakeoverAssignTag)
            {
                CommandTakeover.Apply(doc);
                CreationTagPromptTakeover.Apply();
                doc.Editor.WriteMessage(
                    "\nATX_TAKEOVER: ENABLED. P&ID ASSIGNTAG and 3D PLANTTAG now open the extended dialog. " +
                    "Component tag-at-insert prompts are also redirected where the Plant 3D SDK exposes that callback. Run ATX_TAKEOVER again to restore it.\n");
            }
            else
            {
                CommandTakeover.Restore(doc);
                CreationTagPromptTakeover.Restore();
                doc.Editor.WriteMessage("\nATX_TAKEOVER: DISABLED. ASSIGNTAG restored to the native handler.\n");
            }
        }
    }
}
