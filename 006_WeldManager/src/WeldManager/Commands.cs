/*
 * Entry points for the weld numbering commands. Each one checks the feature licence first and then
 * gets the active document's editor. It then prompts for an object on a pipeline, or for a yes/no
 * confirmation covering the whole drawing, and hands the work to WeldNumberLocker. Results and
 * exceptions both go to the command line, so a failing job prints a "Weld Manager:" message
 * instead of escaping the command. The settings command opens its WPF window only after the
 * licence check passes.
 */
using System;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DToolkit.Licensing;
using WeldManager.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace WeldManager
{
    /// <summary>
    /// The Weld Manager commands. 024's ToolkitCommands registers WELDMANAGER_LOCK/WM_LOCKWELDNUMBERS,
    /// WELDMANAGER_LOCKFROMPOINT, WELDMANAGER_LOCKALL, WELDMANAGER_CLEAR/WM_CLEARWELDNUMBERS and
    /// WELDMANAGER_DIAG/WM_WELDDIAG and forwards them here; the ribbon's WM_WELDSETTINGS is registered here.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Licence messages go to the active editor when there is one; with no document open the
        /// check still runs, but its message is dropped by the null-conditional call.
        /// </summary>
        internal static bool CheckLicense()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            return FeatureLicenseGuard.EnsureLicensed(msg => ed?.WriteMessage("\n" + msg));
        }

        public static void LockWeldNumbers() => RunOnSelection(WeldNumberLocker.Lock);

        /// <summary>
        /// The point prompt runs inside the job, after the pipeline object has been picked;
        /// cancelling it returns null, which Report treats as nothing to print.
        /// </summary>
        public static void LockWeldNumbersFromPoint() => RunOnSelection(id =>
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            PromptPointResult point = ed.GetPoint("\nPick the point to number from: ");
            return point.Status == PromptStatus.OK ? WeldNumberLocker.LockFromPoint(id, point.Value) : null;
        });

        public static void LockAllWeldNumbers()
        {
            if (!CheckLicense()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            PromptKeywordOptions options = new("\nNumber blank welds on every pipe line in the drawing? [Yes/No] <Yes>: ") { AllowNone = true };
            options.Keywords.Add("Yes");
            options.Keywords.Add("No");
            PromptResult answer = ed.GetKeywords(options);
            // Only a cancel or an explicit "No" stops the command; pressing Enter gives a None
            // status (AllowNone) and proceeds, which matches the <Yes> default in the prompt.
            if (answer.Status == PromptStatus.Cancel || answer.Status == PromptStatus.OK && answer.StringResult == "No") return;
            Report(ed, WeldNumberLocker.LockAllInDrawing);
        }

        public static void ClearWeldNumbers() => RunOnSelection(WeldNumberLocker.Clear);

        public static void DiagnoseWeldNumbers()
        {
            if (!CheckLicense()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            PromptEntityResult picked = ed.GetEntity("\nSelect an object on the pipeline: ");
            if (picked.Status != PromptStatus.OK) return;
            // Diagnose returns plain text rather than a WeldLockResult, so this command writes it
            // directly instead of going through Report, with the same catch-and-print handling.
            try { ed.WriteMessage("\n" + WeldNumberLocker.Diagnose(picked.ObjectId) + "\n"); }
            catch (System.Exception ex) { ed.WriteMessage("\nWeld Manager: " + ex.Message + "\n"); }
        }

        /// <summary>Ribbon "Numbering Settings...": weld series, automatic numbering and property mappings.</summary>
        [CommandMethod("WM_WELDSETTINGS", CommandFlags.Modal)]
        public static void ShowWeldSettings()
        {
            if (!CheckLicense()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            try { OpenSettingsWindow(); }
            catch (System.Exception ex) { ed?.WriteMessage("\nWeld Manager: " + ex.Message + "\n"); }
        }

        // Kept apart so that the licence check above runs before the window's (WPF) types load.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void OpenSettingsWindow() => UI.WeldSettingsWindow.ShowSettings();

        /// <summary>
        /// Shared path for the three pick-one-object commands: licence check, editor, a single
        /// entity pick, then the job run with the picked id inside Report.
        /// </summary>
        static void RunOnSelection(Func<Autodesk.AutoCAD.DatabaseServices.ObjectId, WeldLockResult> job)
        {
            if (!CheckLicense()) return;
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (ed == null) return;
            PromptEntityResult picked = ed.GetEntity("\nSelect an object on the pipeline: ");
            if (picked.Status != PromptStatus.OK) return;
            Report(ed, () => job(picked.ObjectId));
        }

        /// <summary>
        /// A null result means the job chose to do nothing (for example a cancelled point prompt)
        /// and prints nothing; any exception thrown by the job becomes one "Weld Manager:" line.
        /// </summary>
        static void Report(Editor ed, Func<WeldLockResult> job)
        {
            try
            {
                WeldLockResult result = job();
                if (result != null) ed.WriteMessage("\n" + result.Message + "\n");
            }
            catch (System.Exception ex) { ed.WriteMessage("\nWeld Manager: " + ex.Message + "\n"); }
        }
    }
}
