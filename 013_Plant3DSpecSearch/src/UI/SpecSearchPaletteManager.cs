/*
 * Keeps one Spec Browser palette set for the session: GetOrCreate builds the window and its
 * palette set when either is missing, shows it and refreshes the window if empty. The window's
 * close request only hides the set, keeping its state, while Terminate disposes both and clears
 * the fields so the next call builds fresh.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using AcWin = Autodesk.AutoCAD.Windows;

namespace Plant3DSpecSearch.UI;

public static class SpecSearchPaletteManager
{
    private static readonly Guid PaletteSetGuid = new("3567F57A-2DF5-42AE-8A44-F9B9E36F0C3B");
    private static readonly Size DefaultSize = new(1120, 800);
    private static readonly Size DefaultMinimumSize = new(760, 480);
    private static PaletteSet? _paletteSet;
    private static SpecSearchWindow? _palette;

    public static SpecSearchWindow GetOrCreate()
    {
        if (_paletteSet == null || _palette == null)
        {
            _palette = new SpecSearchWindow();
            _palette.CloseRequested += Hide;
            _paletteSet = new PaletteSet("Spec Browser by GarmeVia", PaletteSetGuid)
            {
                MinimumSize = DefaultMinimumSize,
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowPropertiesMenu
                        | PaletteSetStyles.ShowAutoHideButton
                        | PaletteSetStyles.ShowCloseButton
            };
            // The default size is set only when the new set reports an empty size, so a non-empty
            // size it already has is kept.
            if (_paletteSet.Size.IsEmpty)
                _paletteSet.Size = DefaultSize;
            _paletteSet.AddVisual("Spec Browser", _palette);
        }

        _paletteSet.Visible = true;
        _palette.RefreshIfEmpty();
        return _palette;
    }

    public static void Hide()
    {
        if (_paletteSet != null)
            _paletteSet.Visible = false;
    }

    public static void Terminate()
    {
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
