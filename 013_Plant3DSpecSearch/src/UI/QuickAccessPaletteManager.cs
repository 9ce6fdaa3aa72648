/*
 * Keeps a single Spec Bar palette set alive for the session: GetOrCreate builds the palette and
 * its dockable palette set on first use or after a teardown, then shows it and asks the palette to
 * refresh. Terminate cancels queued insertions, disposes both objects and clears the fields, so
 * the next GetOrCreate starts over.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Plant3DSpecSearch.Core;
using Plant3DSpecSearch.Models;
using AcRuntime = Autodesk.AutoCAD.Runtime;
using AcWin = Autodesk.AutoCAD.Windows;

namespace Plant3DSpecSearch.UI;

public static class QuickAccessPaletteManager
{
    private static readonly Guid PaletteSetGuid = new("3F65D138-3C2F-4A37-BFCB-7600FA370A09");
    private static PaletteSet? _paletteSet;
    private static QuickAccessPalette? _palette;

    public static QuickAccessPalette GetOrCreate()
    {
        // Both fields are rebuilt together when either is null, so one is never reused without the
        // other.
        if (_paletteSet == null || _palette == null)
        {
            _palette = new QuickAccessPalette();
            // KeepFocus false keeps the palette from holding keyboard focus after it is used.
            _paletteSet = new PaletteSet("Spec Bar by GarmeVia", PaletteSetGuid)
            {
                MinimumSize = new Size(270, 540),
                Size = new Size(350, 780),
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowPropertiesMenu
                    | PaletteSetStyles.ShowAutoHideButton
                    | PaletteSetStyles.ShowCloseButton,
                KeepFocus = false
            };
            _paletteSet.AddVisual("Spec Bar", _palette);
        }

        _paletteSet.Visible = true;
        _palette.RefreshIfNeeded();
        return _palette;
    }

    public static void Terminate()
    {
        QuickAccessPlacementService.CancelQueued("Insertion cancelled: the Spec Bar palette context is closing.");
        _palette?.Dispose();
        _palette = null;
        _paletteSet?.Dispose();
        _paletteSet = null;
    }

    public static void ResetForProjectChange()
    {
        Terminate();
    }
}
