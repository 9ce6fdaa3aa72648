using System;
using Autodesk.AutoCAD.Windows;
using Plant3DPidPaletteBuilder.Core;
using Size = System.Drawing.Size;

namespace Plant3DPidPaletteBuilder.UI
{
    /// <summary>
    /// Owns the Symbol Browser palette set: created on first Show, shown again on later calls, and
    /// torn down by Terminate when the module ends.
    /// </summary>
    public static class SymbolBrowserPaletteManager
    {
        /// <summary>A fixed Guid lets the host restore the set's dock position and size.</summary>
        private static readonly Guid PaletteSetGuid = new Guid("6C1B0E54-2F8D-4A7B-9C3E-5D2A8F14B7C9");
        private static PaletteSet? _paletteSet;
        private static SymbolBrowserControl? _browser;

        /// <summary>
        /// Shows the browser; a style name (from the pick command) is selected once the catalog is
        /// loaded, otherwise an empty browser queues a refresh.
        /// </summary>
        public static void Show(string? styleName)
        {
            if (_paletteSet == null || _browser == null)
            {
                _browser = new SymbolBrowserControl();
                _paletteSet = new PaletteSet("P&ID Symbol Browser", PaletteSetGuid)
                {
                    MinimumSize = new Size(300, 420),
                    DockEnabled = DockSides.Left | DockSides.Right,
                    Style = PaletteSetStyles.ShowPropertiesMenu
                          | PaletteSetStyles.ShowAutoHideButton
                          | PaletteSetStyles.ShowCloseButton
                };
                // A size restored from the saved state is kept.
                if (_paletteSet.Size.IsEmpty) _paletteSet.Size = new Size(380, 760);
                _paletteSet.AddVisual("Symbols", _browser);
            }
            _paletteSet.Visible = true;
            if (styleName != null) _browser.SelectStyle(styleName);
            else _browser.RequestRefreshIfEmpty();
        }

        /// <summary>Cancels a queued insertion, releases the temporary tool and disposes the palette.</summary>
        public static void Terminate()
        {
            SymbolBrowserInsertion.Terminate();
            _browser?.Dispose();
            _browser = null;
            if (_paletteSet != null)
            {
                _paletteSet.Visible = false;
                _paletteSet.Dispose();
                _paletteSet = null;
            }
        }
    }
}
