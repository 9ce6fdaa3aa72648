/*
 * Keeps one static docking palette set that hosts the validator window. It is created on first
 * request and reused afterwards. GetOrCreate builds or shows it and picks an initial load or a
 * source refresh. OpenSavedView reads a stored entry and routes it through GetOrCreate.
 * ResetForProjectChange drops both references so the next request builds new instances.
 */
using System;
using System.Drawing;
using System.Windows;
using Autodesk.AutoCAD.Windows;
using Plant3DDataValidator.Core;
using Size = System.Drawing.Size;

namespace Plant3DDataValidator.UI
{
    public static class DataValidatorPaletteManager
    {
        private static PaletteSet _paletteSet;
        private static DataValidatorWindow _palette;
        /// <summary>
        /// A fixed GUID lets AutoCAD persist and restore this palette set's size and dock state
        /// between sessions.
        /// </summary>
        private static readonly Guid PaletteSetGuid = new Guid("4E232FD9-A9E2-4E49-8895-7FD32D3C4B7A");
        private static readonly Size DefaultSize = new Size(1200, 840);
        private static readonly Size DefaultMinimumSize = new Size(760, 540);

        public static DataValidatorWindow GetOrCreate()
        {
            bool createdNewPalette = false;
            // This is captured before Visible is set to true below, because that assignment would
            // hide whether the palette had been hidden.
            bool wasVisible = _paletteSet?.Visible == true;

            if (_paletteSet == null || _palette == null)
            {
                _palette = new DataValidatorWindow();
                createdNewPalette = true;

                _paletteSet = new PaletteSet("Plant3D Data Validator", PaletteSetGuid)
                {
                    MinimumSize = DefaultMinimumSize,
                    DockEnabled = DockSides.Left | DockSides.Right,
                    Style = PaletteSetStyles.ShowPropertiesMenu
                          | PaletteSetStyles.ShowCloseButton
                          | PaletteSetStyles.ShowAutoHideButton
                };

                // Any non-empty size already on the set is kept; only an empty size gets the 1200
                // by 840 default.
                if (_paletteSet.Size.IsEmpty)
                {
                    _paletteSet.Size = DefaultSize;
                }

                _paletteSet.AddVisual("Validator", _palette);
            }

            _paletteSet.Visible = true;

            // A new window gets the full initial load, and an existing window shown again after
            // being hidden refreshes its sources. An already visible palette reloads nothing, so
            // repeated commands leave it untouched.
            if (createdNewPalette)
            {
                _palette.StartInitialLoad();
            }
            else if (!wasVisible)
            {
                _palette.RefreshSources();
            }

            return _palette;
        }

        public static void OpenSavedView(string filePath, ValidatorViewOrigin origin)
        {
            ValidatorViewEntry entry = ValidatorSelectionStore.LoadEntry(filePath, origin);
            // A null entry means the file is missing or could not be read, and the palette is not
            // opened in that case.
            if (entry == null)
            {
                System.Windows.MessageBox.Show(
                    "The selected validator view no longer exists or could not be read. Refresh the Data Validator ribbon menu and try again.",
                    "Validator View",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }

            GetOrCreate().OpenValidatorView(entry);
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
            DataValidatorWindow oldPalette = _palette;
            PaletteSet oldPaletteSet = _paletteSet;
            // The fields are cleared before shutdown and disposal, so a later GetOrCreate builds
            // new instances instead of reusing the disposed ones.
            _palette = null;
            _paletteSet = null;

            oldPalette?.Shutdown();

            if (oldPaletteSet != null)
            {
                oldPaletteSet.Visible = false;
                oldPaletteSet.Dispose();
            }
        }
    }
}
