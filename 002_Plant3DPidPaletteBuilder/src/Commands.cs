/*
 * Registers AutoCAD commands that open a symbol browser palette and a modeless palette builder
 * window, each gated by a license check that reports failures to the active editor. The pick and
 * selection commands read graphical style names from P&ID objects inside an open-close
 * transaction, then pass them to the browser or the builder. A single builder window is kept in a
 * static field, so repeated commands add styles to the existing window and reactivate it; the
 * field clears when the window closes. On unload, Plugin.Terminate shuts down the window and then
 * the browser palette manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.UI;
using Plant3DToolkit.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DPidPaletteBuilder
{
    public static class Commands
    {
        /// <summary>
        /// Holds the only builder window; null when none is open, and reset to null by the Closed
        /// handler attached in OpenBuilder.
        /// </summary>
        private static PaletteBuilderWindow? _window;
        /// <summary>
        /// Raised with a command name each time a tool is shown; the builder reports
        /// "RKPIPALLETTEBUILDER" whether it was created or only reactivated.
        /// </summary>
        public static event Action<string>? AdminToolOpened;

        [CommandMethod("RKPIDBROWSER", CommandFlags.Session)]
        [CommandMethod("RKSYMBOLBROWSER", CommandFlags.Session)]
        public static void ShowSymbolBrowser()
        {
            if (!CheckLicense()) return;
            SymbolBrowserPaletteManager.Show(null);
            AdminToolOpened?.Invoke("RKPIDBROWSER");
        }

        [CommandMethod("RKPIDBROWSERINSERT", CommandFlags.Modal)]
        public static void InsertBrowserSymbol()
        {
            // On a license failure the pending insertion is cancelled rather than left queued for
            // a later run.
            if (!CheckLicense()) { SymbolBrowserInsertion.CancelPending(); return; }
            SymbolBrowserInsertion.ExecutePending();
        }

        [CommandMethod("RKPIDBROWSERPICK", CommandFlags.Modal)]
        public static void FindBrowserSymbol()
        {
            if (!CheckLicense()) return;
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            try
            {
                SymbolBrowserInsertion.RequireDrawing(SymbolBrowserInsertion.CurrentProjectPath());
                PromptEntityResult selected = document.Editor.GetEntity("\nSelect a P&ID object to find in Symbol Browser: ");
                if (selected.Status != PromptStatus.OK) return;
                using Transaction transaction = document.TransactionManager.StartOpenCloseTransaction();
                DBObject item = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false);
                // The style id is read by reflection, trying "StyleId" and then "StyleID", so any
                // object type exposing either property works; other objects yield null and hit the
                // throw below.
                object? idValue = (item.GetType().GetProperty("StyleId")
                    ?? item.GetType().GetProperty("StyleID"))?.GetValue(item);
                if (idValue is not ObjectId styleId || styleId.IsNull)
                    throw new InvalidOperationException("This object has no supported P&ID graphical style.");
                string styleName = Autodesk.ProcessPower.PnIDObjects.PnIDStyleUtils.GetStyleNameFromId(styleId);
                // The transaction only reads, so committing before the empty-name check changes
                // nothing in the drawing.
                transaction.Commit();
                if (string.IsNullOrWhiteSpace(styleName))
                    throw new InvalidOperationException("The object's graphical style could not be resolved.");
                SymbolBrowserPaletteManager.Show(styleName);
                AdminToolOpened?.Invoke("RKPIDBROWSER");
            }
            catch (System.Exception ex)
            {
                // Failures, including those from RequireDrawing and the reflection lookup, are
                // reported on the command line instead of escaping the command.
                document.Editor.WriteMessage($"\nSymbol Browser: {ex.Message}\n");
            }
        }

        internal static bool EnsureBrowserLicense() => CheckLicense();

        [CommandMethod("RKPIPALLETTEBUILDER", CommandFlags.Session)]
        [CommandMethod("RKP3DPIDPALETTE", CommandFlags.Session)]
        public static void ShowBuilder()
        {
            if (!CheckLicense()) return;
            OpenBuilder(null);
        }

        [CommandMethod("RKPIDPALETTEFROMSELECTION", CommandFlags.Modal)]
        public static void FromSelection()
        {
            if (!CheckLicense()) return;
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document is null) return;
            var options = new PromptSelectionOptions { MessageForAdding = "\nSelect existing P&ID objects to add to the Palette Builder:" };
            PromptSelectionResult selection = document.Editor.GetSelection(options);
            if (selection.Status != PromptStatus.OK) return;
            using Transaction transaction = document.TransactionManager.StartOpenCloseTransaction();
            HashSet<string> styles = PidSelectionStyles.StyleNames(transaction, selection.Value);
            transaction.Commit();
            // An empty set means no selected object had a resolvable graphical style, so the
            // builder is not opened.
            if (styles.Count == 0)
            {
                document.Editor.WriteMessage("\nNo supported P&ID objects with Graphical Styles were found in the selection.\n");
                return;
            }
            OpenBuilder(styles);
        }

        /// <summary>
        /// With null, a new window starts with no preselection; an existing window skips
        /// AddSelection and is only restored and focused.
        /// </summary>
        internal static void OpenBuilder(IEnumerable<string>? styleNames = null)
        {
            if (_window is not null)
            {
                if (styleNames is not null) _window.AddSelection(styleNames);
                if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
                _window.Activate();
                AdminToolOpened?.Invoke("RKPIPALLETTEBUILDER");
                return;
            }
            _window = new PaletteBuilderWindow(styleNames);
            // Clearing the field on close lets the next call create a fresh window instead of
            // activating a closed one.
            _window.Closed += (_, _) => _window = null;
            Application.ShowModelessWindow(_window);
            AdminToolOpened?.Invoke("RKPIPALLETTEBUILDER");
        }

        public static void Terminate()
        {
            // The finally block makes the browser manager terminate even if shutting down the
            // window throws.
            try { _window?.Shutdown(); }
            finally { SymbolBrowserPaletteManager.Terminate(); }
        }

        private static bool CheckLicense()
        {
            // With no active document the editor is null and license messages are dropped
            // silently.
            Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            return FeatureLicenseGuard.EnsureLicensed(message => editor?.WriteMessage($"\n{message}"));
        }
    }

    public sealed class Plugin : IExtensionApplication
    {
        public void Initialize() { }
        public void Terminate() { Commands.Terminate(); }
    }
}
