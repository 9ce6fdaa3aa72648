using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// Application-wide message pump filter that fires on any left, right or middle
    /// mouse-button press that lands OUTSIDE the palette control tree.
    ///
    /// It fires when the user clicks directly in the AutoCAD drawing area -- without
    /// touching the keyboard and without the focus transfer that would cause WinForms
    /// commit events to fire.
    ///
    /// WM_LBUTTONDOWN (0x0201) — left button pressed (client area)
    /// WM_RBUTTONDOWN (0x0204) — right button pressed (context-menu, viewport navigation)
    /// WM_MBUTTONDOWN (0x0207) — middle button pressed (pan, three-button zoom)
    /// WM_NCLBUTTONDOWN (0x00A1) — left click on non-client area (title bar, borders)
    /// WM_NCRBUTTONDOWN (0x00A4) — right click on non-client area
    ///
    /// Thread safety: IMessageFilter.PreFilterMessage is always called on AutoCAD's
    /// main UI thread, so no locks are needed here.
    /// </summary>
    public sealed class GlobalClickCommitFilter : IMessageFilter
    {
        /// <summary>
        /// Only button-down messages are matched, so a commit happens at the moment the press
        /// starts, before the drawing area acts on it; button-up and move messages pass straight
        /// through.
        /// </summary>
        private const int WM_LBUTTONDOWN   = 0x0201;
        private const int WM_RBUTTONDOWN   = 0x0204;
        private const int WM_MBUTTONDOWN   = 0x0207;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCRBUTTONDOWN = 0x00A4;

        // Last known HWND of the palette.
        private nint _cachedPaletteHandle = 0;

        /// <summary>
        /// user32.dll IsChild — standard P/Invoke, no COM involvement.
        /// Returns true when hWnd is a descendant of hWndParent.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsChild(nint hWndParent, nint hWnd);

        /// <summary>
        /// Runs for every message the application pumps, so the non-matching path must stay cheap
        /// and return at once.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_LBUTTONDOWN:
                case WM_RBUTTONDOWN:
                case WM_MBUTTONDOWN:
                case WM_NCLBUTTONDOWN:
                case WM_NCRBUTTONDOWN:
                    break; // matched — continue processing
                default:
                    return false;
            }

            // Any failure here would otherwise surface inside the message loop, so the whole
            // lookup and commit is guarded.
            try
            {
                // Reading the existing palette never creates one; before the first open, clicks
                // are simply ignored.
                var palette = PaletteManager.GetExisting();
                if (palette is null || !palette.IsHandleCreated)
                    return false;

                // Refresh cached handle in case the palette was recreated
                var paletteHandle = palette.Handle;
                // Palette handles change when the palette is rebuilt for a new project, so the
                // handle is re-read on every matching click.
                if (paletteHandle != _cachedPaletteHandle)
                    _cachedPaletteHandle = paletteHandle;

                // If the click originated inside the palette's control tree,
                // let the commit button's own Click handler handle it.
                if (IsChild(_cachedPaletteHandle, m.HWnd))
                    return false;

                // Mouse-down landed outside the palette — commit immediately.
                palette.TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true);
            }
            catch
            {
                // Never let an exception propagate into the message loop.
            }

            // Always return false — never swallow the message; AutoCAD must still
            // receive the click so it handles the drawing action normally.
            return false;
        }
    }
}
