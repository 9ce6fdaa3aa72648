using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace Plant3DQuickEdit.UI
{
    /// <summary>
    /// Manages the lifetime of the single Quick Edit palette.
    /// </summary>
    public static class PaletteManager
    {
        /// <summary>
        /// A fixed GUID lets AutoCAD restore this palette set's saved dock position and size across
        /// sessions; changing it loses that state.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("3F8A2D1C-74B6-4E9A-BC05-D12F67A3E891");

        /// <summary>
        /// Both fields are set together on creation and cleared together on reset; the code relies
        /// on _palette being non-null whenever _paletteSet is.
        /// </summary>
        private static PaletteSet? _paletteSet;
        private static QuickEditPalette? _palette;

        // ------------------------------------------------------------------ //
        //  Public API
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Returns the palette, creating it on first call, and makes it visible.
        /// </summary>
        public static QuickEditPalette GetOrCreate()
        {
            // Creation is keyed on the palette set, so repeated calls only re-show the one
            // existing instance.
            if (_paletteSet is null)
            {
                _palette = new QuickEditPalette();

                _paletteSet = new PaletteSet("Quick Edit by GarmeVia", PaletteSetGuid);

                _paletteSet.Add("Quick Edit", _palette);

                _paletteSet.MinimumSize = new System.Drawing.Size(220, 200);

                // Only apply the default size when no size has been set yet.
                if (_paletteSet.Size.IsEmpty)
                    _paletteSet.Size = new System.Drawing.Size(300, 520);

                _paletteSet.DockEnabled = DockSides.Right | DockSides.Left;

                _paletteSet.Style =
                    PaletteSetStyles.ShowPropertiesMenu |
                    PaletteSetStyles.ShowAutoHideButton |
                    PaletteSetStyles.ShowCloseButton;

                // Commit the pending edit whenever the palette set changes state,
                // so the value is applied to all selected objects.
                _paletteSet.StateChanged += (_, _) =>
                {
                    // Exceptions are discarded because this runs from a palette-set event, where a
                    // throw would escape into AutoCAD.
                    try { _palette?.TryCommitPendingEdit(commitFocusedEditor: true, commitFocusedComboEditor: true); }
                    catch { }
                };
            }

            _paletteSet.Visible = true;
            // Reapplied on every show, not only on creation, so the pick-add setting is current
            // each time the panel appears.
            _palette!.ApplyPickAddPreference();
            return _palette;
        }

        /// <summary>
        /// Returns the palette instance without creating it; null before first GetOrCreate().
        /// </summary>
        public static QuickEditPalette? GetExisting() => _palette;

        /// <summary>Shows the palette if it already exists.</summary>
        public static void Show()
        {
            if (_paletteSet is not null)
            {
                _paletteSet.Visible = true;
                _palette?.ApplyPickAddPreference();
            }
        }

        /// <summary>True if the palette exists and is currently visible.</summary>
        public static bool IsVisible
            => _paletteSet is not null && _paletteSet.Visible;

        /// <summary>
        /// Destroys the existing palette (if any) and clears the static cache
        /// so the palette is rebuilt on the next GetOrCreate().
        /// </summary>
        public static void ResetForProjectChange()
        {
            var oldPalette    = _palette;
            var oldPaletteSet = _paletteSet;

            // Statics are cleared before disposal, so a click handled during teardown finds no
            // palette rather than a disposed one.
            _palette    = null;
            _paletteSet = null;

            // Tracked selection is dropped before the old palette goes away, so nothing carries
            // the previous project's objects into the rebuilt panel.
            SelectionMonitor.ResetTrackedSelection();

            oldPalette?.Dispose();

            if (oldPaletteSet is not null)
            {
                // Hidden before disposal so the docked panel leaves the screen before its controls
                // are released.
                oldPaletteSet.Visible = false;
                oldPaletteSet.Dispose();
            }
        }
    }
}
