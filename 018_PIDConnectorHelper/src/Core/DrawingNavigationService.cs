/*
 * Brings one P&ID row into view in AutoCAD. It first makes sure the drawing file is local, then on
 * an Idle pass opens or reuses the document, finds the row's entity, measures its world extents
 * and queues a zoom and selection. The work is spread over several Idle passes:
 * OpenAndZoomToOpcAsync waits one pass for the open and lookup, QueueZoomAndSelect waits one or
 * two more before zooming, and SelectAndReselect zooms and selects once more on the pass after
 * that. Block references are measured by GetSymbolExtents and other entities by their own
 * GeometricExtents. The passes share state only through the variables their handlers capture.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PlantInstance;
using PIDConnectorHelper.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using PlantObjectResolver = Plant3DDataManager.Core.PlantObjectResolver;

namespace PIDConnectorHelper.Core
{
    public static class DrawingNavigationService
    {
        /// <summary>
        /// Factor applied to the target's width and height in view space before aspect fitting; a 2
        /// x 1 symbol becomes a 20 x 10 window.
        /// </summary>
        private const double ZoomContext = 10.0;

        /// <summary>
        /// Make sure the drawing is available locally, then open it and zoom
        /// to a row. The open and zoom run from the Idle event.
        /// </summary>
        public static async Task<NavigateResult> OpenAndZoomToOpcAsync(OpcItem opc)
        {
            // The download step runs before any Idle handler is attached, so a missing drawing
            // returns an error without touching AutoCAD state.
            DrawingFileResult dl = await DrawingFileService.EnsureDownloadedAsync(opc.DrawingPath);
            if (!dl.Success)
                return NavigateResult.Error(dl.ErrorMessage ?? "Drawing is not available locally.");

            // The TaskCompletionSource carries the Idle callback's result back to the awaiting
            // caller. The handler unsubscribes first so it runs only once, and exceptions are
            // turned into an error result, so every path sets the result exactly once.
            var tcs = new TaskCompletionSource<NavigateResult>();
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;
                try { tcs.SetResult(OpenAndZoomToOpc(opc)); }
                catch (System.Exception ex) { tcs.SetResult(NavigateResult.Error(ex.Message)); }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
            return await tcs.Task;
        }

        /// <summary>
        /// Runs on an Idle pass. It resolves the P&amp;ID DataLinksManager, opens and activates the
        /// document, leaves any active paper-space viewport, maps the row id to an ObjectId, reads
        /// extents under a document lock and queues the zoom. It returns Ok once the zoom is
        /// queued; the zoom itself runs later and its failures are ignored.
        /// </summary>
        private static NavigateResult OpenAndZoomToOpc(OpcItem opc)
        {
            DataLinksManager dlm =
                PlantApplication.CurrentProject?.ProjectParts["PnId"]?.DataLinksManager;
            if (dlm == null) return NavigateResult.Error("No Plant 3D P&ID project active.");

            // --- Open (or reuse) the document ---
            bool wasAlreadyOpen = IsAlreadyOpen(opc.DrawingPath);
            // wasAlreadyOpen has to be computed before this call, because EnsureOpen opens the
            // file and would otherwise make every drawing look already open.
            var doc = EnsureOpen(opc.DrawingPath);
            if (doc == null)
                return NavigateResult.Error("Could not open: " + System.IO.Path.GetFileName(opc.DrawingPath));

            // Make sure the target is the active document.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
            // Called after the document is made active, since it reads TILEMODE and CVPORT from
            // the application rather than from doc.
            DeactivateActivePaperSpaceViewport(doc);

            // A null id means the row has no object in this drawing.
            ObjectId targetId = PlantObjectResolver.FindObjectId(dlm, opc.RowId, doc);
            if (targetId.IsNull)
                return NavigateResult.Error($"'{opc.Tag}' was not found in {opc.DrawingName}.");

            // --- Resolve extents ---
            // Block references use the extents of their visible child entities;
            // everything else falls back to the entity's own GeometricExtents.
            Extents3d extents;
            // The document is locked for this read because the code runs from the Idle event
            // rather than inside a command.
            using (doc.LockDocument())
            {
                using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var ent = tr.GetObject(targetId, OpenMode.ForRead) as Entity;
                    if (ent == null)
                        return NavigateResult.Error($"'{opc.Tag}' is not a drawable entity.");

                    // Called while the transaction still has the entity open, so this call has to
                    // stay inside the using block.
                    ConnectorDirectionService.UpdateDirectionIcon(opc, ent);

                    // Symbol blocks can report garbage extents; be explicit.
                    Extents3d? symbolExtents = (ent is BlockReference br)
                        ? GetSymbolExtents(br, tr)
                        : null;

                    // default is only a placeholder. It is replaced by GeometricExtents whenever
                    // symbol extents are null, which happens for non-block entities, blocks with
                    // no measurable visible children, or a failed symbol read.
                    extents = symbolExtents ?? default;
                    if (!symbolExtents.HasValue)
                    {
                        try { extents = ent.GeometricExtents; }
                        catch { return NavigateResult.Error($"Could not read extents for '{opc.Tag}'."); }
                    }
                    // The early returns above leave through the using blocks without Commit, which
                    // only disposes the read transaction.
                    tr.Commit();
                }
            }

            // --- Zoom + select after pending paints ---
            // Newly opened docs need their view initialised before SetCurrentView.
            // Reused docs often already have a valid view, but selecting the target
            // still repaints the old view. Wait one idle pass for the view setup,
            // zoom, then select again on the next pass so the selected geometry is
            // what gets zoomed and painted.
            int idleWaits = wasAlreadyOpen ? 1 : 2;

            // A newly opened drawing waits two Idle passes before zooming; a reused one waits one.
            QueueZoomAndSelect(doc, targetId, extents, idleWaits);

            return NavigateResult.Ok();
        }

        /// <summary>
        /// Each Idle pass decrements remaining, and the handler acts only when it reaches zero.
        /// Math.Max keeps at least one pass, so 0 or a negative value still waits once. With
        /// idleWaits = 2, the first pass leaves remaining at 1 and returns; the second pass reaches
        /// 0, unsubscribes, reactivates doc in case another document became active meanwhile, then
        /// zooms and selects. Errors are swallowed.
        /// </summary>
        private static void QueueZoomAndSelect(
            Document doc, ObjectId id, Extents3d ext, int idleWaits)
        {
            int remaining = Math.Max(1, idleWaits);
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                remaining--;
                if (remaining > 0) return;

                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;

                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;

                    ZoomToExtents(doc.Editor, ext, ZoomContext);
                    SelectAndReselect(doc, id, ext);
                }
                catch { /* ignore */ }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
        }

        /// <summary>
        /// Select the object now, then zoom and select it again on the next
        /// idle pass so the highlight is painted in the settled viewport.
        /// </summary>
        private static void SelectAndReselect(Document doc, ObjectId id, Extents3d ext)
        {
            try
            {
                // This first selection happens in the same pass as the zoom that
                // QueueZoomAndSelect just made.
                doc.Editor.SetImpliedSelection(new[] { id });
                doc.Editor.UpdateScreen();
            }
            catch { /* ignore */ }

            // One more pass later, the zoom and selection are repeated on the view that has
            // settled by then.
            EventHandler onIdle = null;
            onIdle = (sender, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= onIdle;

                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;

                    ZoomToExtents(doc.Editor, ext, ZoomContext);
                    doc.Editor.SetImpliedSelection(new[] { id });
                    doc.Editor.UpdateScreen();
                }
                catch { /* ignore */ }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += onIdle;
        }

        // ---------------------------------------------------------------
        // Symbol bounds workaround
        // ---------------------------------------------------------------

        private static Extents3d? GetSymbolExtents(BlockReference br, Transaction tr)
        {
            // Builds world bounds from the block definition's entities. Each visible child that is
            // not an AttributeDefinition has the 8 corners of its extents moved by BlockTransform
            // and merged. Children whose extents throw are skipped. Returns null when the
            // definition cannot be read, no child gives extents, or anything throws, and the
            // caller then falls back to GeometricExtents. Example: a child box (0,0,0)-(1,1,0) in
            // a reference scaled by 2 at (10,5,0) gives (10,5,0)-(12,7,0).
            try
            {
                var blockDef = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)
                               as BlockTableRecord;
                if (blockDef == null) return null;

                Matrix3d xform = br.BlockTransform;
                Extents3d? result = null;

                foreach (ObjectId childId in blockDef)
                {
                    var child = tr.GetObject(childId, OpenMode.ForRead) as Entity;
                    if (child == null || child is AttributeDefinition || !child.Visible)
                        continue;

                    Extents3d childExtents;
                    try { childExtents = child.GeometricExtents; }
                    catch { continue; }

                    Point3d min = childExtents.MinPoint;
                    Point3d max = childExtents.MaxPoint;
                    // Transform all 8 corners into the drawing's world space.
                    foreach (double x in new[] { min.X, max.X })
                        foreach (double y in new[] { min.Y, max.Y })
                            foreach (double z in new[] { min.Z, max.Z })
                            {
                                Point3d wp = new Point3d(x, y, z).TransformBy(xform);
                                // Extents3d is a struct, so it is copied, grown and assigned back;
                                // calling AddPoint on result.Value would change only a temporary
                                // copy.
                                if (result.HasValue)
                                {
                                    Extents3d grown = result.Value;
                                    grown.AddPoint(wp);
                                    result = grown;
                                }
                                else
                                {
                                    result = new Extents3d(wp, wp);
                                }
                            }
                }
                return result;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // Document helpers
        // ---------------------------------------------------------------

        private static bool IsAlreadyOpen(string path)
        {
            // Compares each open document's Name with the full path, ignoring case; this is the
            // same test EnsureOpen uses to reuse a document.
            foreach (Document doc
                     in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (string.Equals(doc.Name, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the open document whose Name matches the path, otherwise opens the file, and
        /// returns null if the open throws.
        /// </summary>
        private static Document EnsureOpen(string path)
        {
            foreach (Document doc
                     in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (string.Equals(doc.Name, path, StringComparison.OrdinalIgnoreCase))
                    return doc;
            }

            try
            {
                // The false argument opens the drawing for editing rather than read-only.
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(
                    path, false);
            }
            catch { return null; }
        }

        /// <summary>
        /// If a layout is current (TILEMODE 0) and a floating viewport is active (CVPORT above 1),
        /// the editor is switched to paper space so the later view change applies to the layout. If
        /// reading or switching throws, CVPORT is set to 1 instead.
        /// </summary>
        private static void DeactivateActivePaperSpaceViewport(Document doc)
        {
            try
            {
                object tileModeValue = Application.GetSystemVariable("TILEMODE");
                object cvportValue = Application.GetSystemVariable("CVPORT");

                int tileMode = Convert.ToInt32(tileModeValue);
                int cvport = Convert.ToInt32(cvportValue);

                // TILEMODE 0 = paper space. CVPORT > 1 means an extra/user
                // paper-space viewport is active. The plain paper-space layout
                // viewport usually has CVPORT = 1.
                if (tileMode == 0 && cvport > 1)
                    doc.Editor.SwitchToPaperSpace();
            }
            catch
            {
                try { Application.SetSystemVariable("CVPORT", 1); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// The composed matrix (rotation by -ViewTwist, displacement to Target, PlaneToWorld of
        /// ViewDirection) maps display coordinates to world. Its inverse maps the world extents
        /// into the view's 2D space, where width and height are measured, multiplied and fitted to
        /// the aspect ratio. Example: 4 x 1 extents times 10 give 40 x 10; on a 1600 x 900 screen
        /// (aspect 1.78), 40/10 = 4 is wider than 1.78, so h becomes 40/1.78 ≈ 22.5.
        /// </summary>
        private static void ZoomToExtents(Editor ed, Extents3d worldExtents, double contextMultiplier)
        {
            using (ViewTableRecord view = ed.GetCurrentView())
            {
                var wcs2dcs = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target)
                            * Matrix3d.Displacement(view.Target - Point3d.Origin)
                            * Matrix3d.PlaneToWorld(view.ViewDirection);

                var ext2d  = wcs2dcs.Inverse();
                var worldCopy = new Extents3d(worldExtents.MinPoint, worldExtents.MaxPoint);
                worldCopy.TransformBy(ext2d);

                // A floor of 1.0 keeps a zero-size target, such as a point or an axis-aligned
                // line, from producing a zero width or height or a division by zero below.
                double w = Math.Max(worldCopy.MaxPoint.X - worldCopy.MinPoint.X, 1.0);
                double h = Math.Max(worldCopy.MaxPoint.Y - worldCopy.MinPoint.Y, 1.0);
                w *= contextMultiplier;
                h *= contextMultiplier;

                double viewAspect = view.Width / view.Height;
                try
                {
                    object scrObj = Application.GetSystemVariable("SCREENSIZE");
                    // When SCREENSIZE is a Point2d with positive pixel sizes, the screen's ratio
                    // replaces the view's stored Width/Height ratio.
                    if (scrObj is Point2d scr && scr.X > 0 && scr.Y > 0)
                        viewAspect = scr.X / scr.Y;
                }
                catch { /* ignore */ }
                // Only one dimension is enlarged, so the target always fits inside the window and
                // stays centred.
                if (w / h > viewAspect) h = w / viewAspect;
                else                    w = h * viewAspect;

                view.Width  = w;
                view.Height = h;
                view.CenterPoint = new Point2d(
                    (worldCopy.MinPoint.X + worldCopy.MaxPoint.X) / 2,
                    (worldCopy.MinPoint.Y + worldCopy.MaxPoint.Y) / 2);

                ed.SetCurrentView(view);
            }
        }

    }
}
