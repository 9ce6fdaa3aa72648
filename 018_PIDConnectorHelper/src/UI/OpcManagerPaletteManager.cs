/*
 * Keeps one AutoCAD palette set hosting one OpcManagerControl in static fields, building both on
 * first request and reusing them afterward. The control's close and title events hide and rename
 * the set, and its state is saved when the set changes state or is hidden. ResetForProjectChange
 * discards both, so the next GetOrCreate builds fresh ones.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.Windows;

namespace PIDConnectorHelper.UI;

public static class OpcManagerPaletteManager
{
    private static readonly Guid PaletteSetGuid = new Guid("20EF10E8-6F16-42C7-B6F5-28B3526089C4");
    private static readonly Size DefaultSize = new Size(1120, 760);
    private static readonly Size DefaultMinimumSize = new Size(640, 480);
    private static PaletteSet? _paletteSet;
    private static OpcManagerControl? _palette;

    /// <param name="showProjectTab">When true (project-change prompt), show Project tab immediately
    /// without loading both list grids.</param>
    public static OpcManagerControl GetOrCreate(bool showProjectTab = false)
    {
        // If either field is null, both the control and the set are rebuilt together.
        if (_paletteSet == null || _palette == null)
        {
            _palette = new OpcManagerControl();
            _palette.CloseRequested += new Action(Hide);
            _palette.TitleChanged += t =>
            {
                if (_paletteSet != null)
                    _paletteSet.Name = t;
            };

            _paletteSet = new PaletteSet("OPC Manager by GarmeVia", PaletteSetGuid)
            {
                MinimumSize = DefaultMinimumSize,
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
            };

            // A size already held by the set is kept, and only an empty size falls back to 1120 by
            // 760.
            if (_paletteSet.Size.IsEmpty)
                _paletteSet.Size = DefaultSize;

            _paletteSet.AddVisual("OPC Manager", _palette);
            _paletteSet.StateChanged += (_, _) => _palette?.SavePaletteState();
        }

        _paletteSet.Visible = true;
        // Otherwise loading is queued at application-idle priority, so the palette appears before
        // its grids fill.
        if (showProjectTab)
            _palette.ShowProjectTab();
        else
            _palette.Dispatcher.BeginInvoke(
                new Action(() => _palette.LoadAllOnStart()),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        return _palette;
    }

    public static void Hide()
    {
        if (_paletteSet != null)
        {
            _palette?.SavePaletteState();
            _paletteSet.Visible = false;
        }
    }

    public static void ResetForProjectChange()
    {
        var pal = _palette;
        var set = _paletteSet;
        // The fields are cleared before Shutdown and Dispose, so the title and close handlers find
        // null during teardown.
        _palette = null;
        _paletteSet = null;
        pal?.Shutdown();
        if (set != null)
        {
            set.Visible = false;
            set.Dispose();
        }
    }
}
