/*
 * Holds a single palette set that hosts one MacroBatchRunWindow in static fields, creating both on
 * the first GetOrCreate and reusing them afterwards. Each GetOrCreate refreshes the window's
 * drawings and shows the set. Hide only hides it. ResetForProjectChange drops and disposes it, so
 * the next GetOrCreate builds a fresh pair.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.Windows;

namespace Plant3DUtilities.UI
{
    public static class MacroBatchRunPaletteManager
    {
        private static readonly Guid PaletteSetGuid = new("4F70D140-BA67-42F9-8A8B-73796BBF7B1A");
        private static readonly Size DefaultSize = new(1120, 840);
        private static readonly Size DefaultMinimumSize = new(840, 620);

        private static PaletteSet _paletteSet;
        private static MacroBatchRunWindow _palette;

        public static MacroBatchRunWindow GetOrCreate()
        {
            // If either field is null, both are rebuilt together.
            if (_paletteSet == null || _palette == null)
            {
                _palette = new MacroBatchRunWindow();
                _paletteSet = new PaletteSet("Macro Batch Run", PaletteSetGuid)
                {
                    MinimumSize = DefaultMinimumSize,
                    DockEnabled = DockSides.Left | DockSides.Right,
                    Style =
                        PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                };

                // The default size is applied only when the set reports an empty size.
                if (_paletteSet.Size.IsEmpty)
                {
                    _paletteSet.Size = DefaultSize;
                }

                _paletteSet.AddVisual("Macro Batch", _palette);
            }

            _palette.RefreshDrawings();
            _paletteSet.Visible = true;
            return _palette;
        }

        public static void Hide()
        {
            if (_paletteSet != null)
            {
                _paletteSet.Visible = false;
            }
        }

        public static void ResetForProjectChange()
        {
            // The fields are cleared before disposing, so later calls never reach the disposed set
            // and GetOrCreate creates a new one.
            var paletteSet = _paletteSet;
            _palette = null;
            _paletteSet = null;

            if (paletteSet != null)
            {
                paletteSet.Visible = false;
                paletteSet.Dispose();
            }
        }
    }
}
