/*
 * Keeps one AutoCAD PaletteSet hosting one DataManagerWindow in pipeline-group mode; both are held
 * in static fields and created together by the first GetOrCreate. Later calls reuse them, show the
 * set, sync the window's docked layout and refresh it for the active document. The window's close
 * request hides the set instead of disposing it, and the window's title changes become the set's
 * name. ResetForProjectChange clears both fields before shutting the old window down and disposing
 * the set, so the next GetOrCreate builds a fresh pair.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.ProcessPower;
using Plant3DDataManager.Core;

namespace Plant3DDataManager.UI;

// Non-modal dockable host of the Data Manager window in piping pipeline-group mode (Pipeline
// Manager). Each show refreshes the palette for the active document.
public static class PipingPipelineGroupPaletteManager
{
    /// <summary>
    /// A fixed identity for the palette set, which lets AutoCAD restore its size, dock and position
    /// between sessions.
    /// </summary>
    private static readonly Guid PaletteSetGuid = new("4D2A7C61-93E0-4F1B-A5C8-2E7B9D04F6A1");
    // Size is the first-open floating size, independent of MinimumSize.
    private static readonly Size DefaultSize = new(1_200, 840);
    private static readonly Size DefaultMinimumSize = new(720, 360);
    private static PaletteSet? _paletteSet;
    private static DataManagerWindow? _palette;

    public static DataManagerWindow GetOrCreate()
    {
        // If either field is null, as after ResetForProjectChange, there is no usable pair, so
        // both are rebuilt.
        if (_paletteSet == null || _palette is null)
        {
            _palette = new DataManagerWindow(Models.DataManagerMode.PipingPipelineGroups);
            _palette.CloseRequested += Hide;
            _palette.TitleChanged += title =>
            {
                if (_paletteSet != null) _paletteSet.Name = title;
            };
            _paletteSet = new PaletteSet("Pipeline Manager by GarmeVia", PaletteSetGuid)
            {
                MinimumSize = DefaultMinimumSize,
                DockEnabled = DockSides.Top | DockSides.Left | DockSides.Right | DockSides.Bottom,
                Style = PaletteSetStyles.ShowAutoHideButton
                    | PaletteSetStyles.ShowCloseButton
                    | PaletteSetStyles.ShowPropertiesMenu
            };
            // The default is applied only when the set has no size, so a size AutoCAD restored for
            // this GUID is not overwritten.
            if (_paletteSet.Size.IsEmpty) _paletteSet.Size = DefaultSize;
            _paletteSet.AddVisual("Pipeline Manager", _palette);
            // Each state change, such as docking, floating or hiding, saves the window's state and
            // works out the docked layout again.
            _paletteSet.StateChanged += (_, _) =>
            {
                _palette?.SavePaletteState();
                UpdateNavigationPaneForDockState();
            };
        }
        _paletteSet.Visible = true;
        UpdateNavigationPaneForDockState();
        _palette.RefreshForActiveDocument();
        return _palette;
    }

    public static void Hide()
    {
        if (_paletteSet == null) return;
        _palette?.SavePaletteState();
        _paletteSet.Visible = false;
    }

    public static void ResetForProjectChange()
    {
        DataManagerWindow? palette = _palette;
        PaletteSet? paletteSet = _paletteSet;
        // The fields are cleared before teardown, so the next GetOrCreate never picks up the set
        // being disposed here.
        _palette = null;
        _paletteSet = null;

        palette?.Shutdown(false);
        if (paletteSet != null)
        {
            paletteSet.Visible = false;
            paletteSet.Dispose();
        }
    }

    private static void UpdateNavigationPaneForDockState()
    {
        if (_paletteSet == null || _palette is null) return;
        bool isDocked = _paletteSet.Dock != DockSides.None;
        // The docked flag is captured now, but the window change is posted through its dispatcher,
        // so it runs after the current palette call returns.
        _palette.Dispatcher.BeginInvoke(() => _palette.SetPaletteDocked(isDocked));
    }
}
