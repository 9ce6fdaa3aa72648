using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

namespace Plant3DColorRules.Engine
{
    /// <summary>
    /// Specialized display props are only drawn on a regen. A request regenerates right away when
    /// its document is the active one and the regen can be issued; otherwise it is remembered and
    /// executed on the next idle point while its document is active (idle hook, hooked only while
    /// work is pending).
    /// </summary>
    internal static class RegenScheduler
    {
        /// <summary>
        /// Documents are held until regenerated, closed or forgotten; a set keeps one request per
        /// document.
        /// </summary>
        private static readonly HashSet<Document> Pending = new();
        private static bool _idleHooked;

        public static void Request(Document? doc)
        {
            if (doc == null)
                return;
            DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // A document that is not active is never regenerated right away, even when a regen
            // could be issued.
            if (doc == dm.MdiActiveDocument && TryRegenNow(doc))
                return;
            Pending.Add(doc);
            HookIdle();
        }

        public static void Forget(Document? doc)
        {
            Pending.Remove(doc!);
        }

        // In document context the editor regenerates directly and REGEN3 is queued; in application
        // context both are sent as commands, but only while the editor is quiescent.
        private static bool TryRegenNow(Document doc)
        {
            try
            {
                if (!Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.IsApplicationContext)
                {
                    doc.Editor.Regen();
                    // REGEN3 is queued as a command because it cannot be called directly; the
                    // direct Regen alone is not enough to redraw the 3D display.
                    doc.SendStringToExecute("_.REGEN3 ", true, false, false);
                    return true;
                }
                // In application context a command sent while another runs could interrupt it, so
                // the request waits for the next idle.
                if (!doc.Editor.IsQuiescent)
                    return false;
                doc.SendStringToExecute("_.REGEN _.REGEN3 ", true, false, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void HookIdle()
        {
            if (_idleHooked)
                return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
            _idleHooked = true;
        }

        private static void OnIdle(object? sender, System.EventArgs e)
        {
            try
            {
                DocumentCollection dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                HashSet<Document> open = new();
                foreach (Document d in dm)
                    open.Add(d);
                // Closed documents are dropped first so a pending entry cannot keep the idle hook
                // alive for good.
                Pending.RemoveWhere(d => !open.Contains(d));
                Document? active = dm.MdiActiveDocument;
                if (active != null && Pending.Contains(active) && TryRegenNow(active))
                    Pending.Remove(active);
            }
            catch
            {
            }
            // The hook is removed once nothing is pending, so idle events cost nothing between
            // requests; it is still removed when the regen threw and the set is empty.
            if (Pending.Count == 0 && _idleHooked)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                _idleHooked = false;
            }
        }
    }
}
