using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using System;
using System.Drawing;

namespace Plant3DUtilities.UI;

public static class UpdateBlockAttributesPaletteManager
{
    /// <summary>
    /// The fixed Guid lets AutoCAD keep the panel's size, dock position and visibility between
    /// sessions.
    /// </summary>
    private static readonly Guid PaletteSetGuid = new("6B275B8D-76ED-43E3-A925-36483F83387F");
    private static readonly Size DefaultSize = new(1200, 760);
    private static readonly Size DefaultMinimumSize = new(700, 560);
    private static PaletteSet? _paletteSet;
    private static UpdateBlockAttributesWindow? _palette;

    /// <summary>
    /// Gets the palette host for the current drawing, creating and initializing it on the first use.
    /// </summary>
    public static UpdateBlockAttributesWindow GetOrCreate(Document? activeDocument, UpdateBlocksPage page = UpdateBlocksPage.UpdateAttributes)
    {
        // Either field being null triggers a full rebuild, so the palette and its set are always
        // created together.
        if (_paletteSet is null || _palette is null)
        {
            _palette = new UpdateBlockAttributesWindow(activeDocument);
            var pages = _palette.CreatePalettePages();
            _paletteSet = new PaletteSet("Update Blocks", PaletteSetGuid)
            {
                MinimumSize = DefaultMinimumSize,
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowPropertiesMenu
                    | PaletteSetStyles.ShowAutoHideButton
                    | PaletteSetStyles.ShowCloseButton,
            };

            // Apply the default size only when no size has been stored yet.
            if (_paletteSet.Size.IsEmpty)
            {
                _paletteSet.Size = DefaultSize;
            }

            // Tabs are added in the order that Activate indexes by, so UpdateBlocksPage values
            // must match these positions, 0 to 2.
            _paletteSet.AddVisual("Update Attributes", pages[0]);
            _paletteSet.AddVisual("Replace Definition", pages[1]);
            _paletteSet.AddVisual("Excel Batch Edit", pages[2]);
        }
        else if (!_palette.IsForDocument(activeDocument))
        {
            // A reused palette is only rebound when the active drawing changes, which keeps its
            // state for the same drawing.
            _palette.ActivateForDocument(activeDocument);
        }

        // The set is made visible before Activate selects the requested tab.
        _paletteSet.Visible = true;
        _paletteSet.Activate((int)page);
        return _palette;
    }

    /// <summary>
    /// Hides the palette while preserving it for quick reopening.
    /// </summary>
    public static void Hide()
    {
        if (_paletteSet is not null)
        {
            _paletteSet.Visible = false;
        }
    }

    /// <summary>
    /// Shows the palette if it has already been created.
    /// </summary>
    public static void Show()
    {
        if (_paletteSet is not null)
        {
            _paletteSet.Visible = true;
        }
    }

    /// <summary>
    /// Hides and disposes the palette set so the next open can be rebuilt for a different project.
    /// </summary>
    public static void ResetForProjectChange()
    {
        // The set is copied to a local and both fields are cleared before disposal, so GetOrCreate
        // sees null afterwards and builds a fresh palette and set, even if disposal throws.
        var paletteSet = _paletteSet;
        _palette = null;
        _paletteSet = null;
        if (paletteSet is not null)
        {
            paletteSet.Visible = false;
            paletteSet.Dispose();
        }
    }
}
