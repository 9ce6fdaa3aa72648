/*
 * Puts a "Utilities" panel with Export DWG, an Update Blocks split button and Settings onto a
 * ribbon tab, building it only when the application next goes idle after AddRibbon is called.
 * Build reuses a tab whose id is TabId or creates one, and it skips everything if a panel with
 * PanelId already exists, so repeated AddRibbon calls don't stack duplicate panels. Each item is
 * wired to a command name through RelayCommand. The icons are vector drawings produced by the
 * nested IconFactory rather than loaded from files.
 */
using System;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Plant3DUtilities.Ribbon;

public static class RibbonSetup
{
    /// <summary>
    /// GetOrCreateToolkitTab looks tabs up by this id, so an existing tab with the same id is
    /// reused instead of a second one being added.
    /// </summary>
    private const string TabId = "GarmeVia_Tab";
    private const string PanelId = "Plant3DUtilities_Panel";

    /// <summary>
    /// Only subscribes; no ribbon objects are touched until the Idle event fires.
    /// </summary>
    public static void AddRibbon()
    {
        Application.Idle += Idle;
    }

    private static void Idle(object sender, EventArgs e)
    {
        // Detaching before building makes Build run once per AddRibbon call rather than on every
        // idle tick.
        Application.Idle -= Idle;
        Build();
    }

    private static void Build()
    {
        var ribbon = ComponentManager.Ribbon;
        // The Idle handler is already detached at this point, so returning here means nothing is
        // built until AddRibbon is called again.
        if (ribbon is null)
            return;

        // Any tab may already hold the panel, so every tab is scanned; one match ends Build before
        // anything is created.
        foreach (RibbonTab tab in ribbon.Tabs)
        {
            foreach (var panel in tab.Panels)
            {
                if (panel.Source?.Id == PanelId)
                    return;
            }
        }

        var rkTab = GetOrCreateToolkitTab(ribbon);

        var panelSource = new RibbonPanelSource
        {
            Title = "Utilities",
            Id = PanelId
        };

        panelSource.Items.Add(CreateButton(
            text: "Export\nDWG",
            tooltip: "Export one or more P&ID or Plant 3D drawings to standard AutoCAD DWG.\n\nPlant intelligence is removed from the exported copies; the source drawings are not changed.",
            command: "P3DEXPORTACAD",
            icon: "export",
            size: RibbonItemSize.Large));

        panelSource.Items.Add(CreateUpdateBlocksMenu());

        panelSource.Items.Add(CreateButton(
            text: "Settings",
            tooltip: "Open the Plant3D Utilities settings window.\n\nExport, import, view, and edit config files for all plugins.",
            command: "P3DUTIL_SETTINGS",
            icon: "settings",
            size: RibbonItemSize.Large));

        // Runs after all three items are added, so the split button gets help attached as a single
        // item; its inner menu items are not visited by this loop.
        foreach (var item in panelSource.Items)
            Plant3DToolkit.UI.RibbonContextHelp.Attach(item);

        rkTab.Panels.Add(new RibbonPanel { Source = panelSource });
    }

    /// <summary>
    /// With IsSynchronizedWithCurrentItem and the Image|Text sync option, the button face takes its
    /// text and icon from whichever menu item is current. It therefore starts as "Update
    /// Attributes" and changes when another entry is chosen.
    /// </summary>
    private static RibbonSplitButton CreateUpdateBlocksMenu()
    {
        var button = new RibbonSplitButton
        {
            Text = "Update\nBlocks",
            Id = "Plant3DUtilities_update-blocks_menu",
            ToolTip = "Update Blocks\n\nChoose an attribute update, block-definition replacement, or Excel batch-edit workflow.",
            ShowText = true,
            ShowImage = true,
            Image = IconFactory.Create("attributes", 16),
            LargeImage = IconFactory.Create("attributes", 32),
            Size = RibbonItemSize.Large,
            Orientation = Orientation.Vertical,
            MinWidth = 76,
            IsSplit = true,
            IsSynchronizedWithCurrentItem = true,
            SynchronizeOption = RibbonListButton.RibbonListButtonSynchronizeOption.Image |
                                RibbonListButton.RibbonListButtonSynchronizeOption.Text,
            ListStyle = RibbonSplitButtonListStyle.List
        };

        var updateAttributes = CreateMenuItem(
            text: "Update Attributes",
            tooltip: "Copy selected attribute values from one source block to matching blocks across selected drawings.",
            command: "P3DUPDATEBLOCKATTRIBUTES");

        button.Items.Add(updateAttributes);
        button.Items.Add(CreateMenuItem(
            text: "Replace Block Definition",
            tooltip: "Replace an existing block definition from a source DWG while keeping the target inserts and their attributes.",
            command: "P3DREPLACEBLOCKDEFINITION"));
        button.Items.Add(CreateMenuItem(
            text: "Batch Edit via Excel",
            tooltip: "Export drawing-specific attribute values to Excel, edit them, and import the changes across multiple drawings.",
            command: "P3DBATCHEDITBLOCKATTRIBUTES"));
        // Set after the items are added so the current item is one already in the list.
        button.Current = updateAttributes;

        return button;
    }

    private static RibbonMenuItem CreateMenuItem(string text, string tooltip, string command)
    {
        // The id embeds the command name, for example
        // "Plant3DUtilities_attributes_P3DUPDATEBLOCKATTRIBUTES_menuitem", so the three entries
        // get distinct ids. All three share the attributes icon.
        return new RibbonMenuItem
        {
            Text = text,
            Id = $"Plant3DUtilities_attributes_{command}_menuitem",
            CommandHandler = new RelayCommand(command + " "),
            ToolTip = tooltip,
            ShowText = true,
            ShowImage = true,
            Image = IconFactory.Create("attributes", 16),
            LargeImage = IconFactory.Create("attributes", 32)
        };
    }

    private static RibbonTab GetOrCreateToolkitTab(RibbonControl ribbon)
    {
        var existing = ribbon.FindTab(TabId);
        // A tab created earlier under TabId, by this or any other code, is returned as is, so its
        // title is left unchanged.
        if (existing is not null)
            return existing;

        var tab = new RibbonTab
        {
            Title = "GarmeVia",
            Id = TabId
        };

        ribbon.Tabs.Add(tab);
        return tab;
    }

    private static RibbonButton CreateButton(
        string text,
        string tooltip,
        string command,
        string icon,
        RibbonItemSize size)
    {
        // The small image follows the requested size (32 for Large, otherwise 16), while
        // LargeImage is always drawn at 32.
        var image = IconFactory.Create(icon, size == RibbonItemSize.Large ? 32 : 16);

        // Large buttons get a minimum width of 76 and other sizes 58. The id combines icon key and
        // command, for example "Plant3DUtilities_export_P3DEXPORTACAD".
        return new RibbonButton
        {
            Text = text,
            Id = $"Plant3DUtilities_{icon}_{command}",
            CommandHandler = new RelayCommand(command + " "),
            ToolTip = tooltip,
            ShowText = true,
            ShowImage = true,
            Image = image,
            LargeImage = IconFactory.Create(icon, 32),
            Size = size,
            Orientation = Orientation.Vertical,
            MinWidth = size == RibbonItemSize.Large ? 76 : 58
        };
    }

    /// <summary>
    /// Builds icons in code so that no image resources are needed. Each call draws a new image, so
    /// the same key requested twice yields two separate objects.
    /// </summary>
    private static class IconFactory
    {
        /// <summary>
        /// Every icon shares a light rounded tile with a coloured header band, then adds a glyph
        /// picked by key. All coordinates are fractions of size; at 32 the tile spans 1 to 31 and
        /// the band is 7.04 high. Any key not listed falls to the default accent disc.
        /// </summary>
        public static ImageSource Create(string key, int size)
        {
            var drawing = new DrawingGroup();
            using (var ctx = drawing.Open())
            {
                var accent = BrushFor(key);
                var dark = new SolidColorBrush(Color.FromRgb(34, 41, 51));
                var field = new SolidColorBrush(Color.FromRgb(246, 248, 251));
                // Stroke width scales with size but never drops below 1.2: 16 gives 16/18 ≈ 0.89,
                // so 1.2 is used, and 32 gives ≈ 1.78.
                var strokePen = new Pen(dark, Math.Max(1.2, size / 18.0));

                ctx.DrawRoundedRectangle(
                    field,
                    new Pen(new SolidColorBrush(Color.FromRgb(190, 199, 211)), 1),
                    new Rect(1, 1, size - 2, size - 2),
                    size * 0.16,
                    size * 0.16);
                ctx.DrawRectangle(accent, null, new Rect(1, 1, size - 2, size * 0.22));

                switch (key)
                {
                    case "settings":
                        // FormattableString.Invariant keeps '.' as the decimal separator in the
                        // path string. Under a culture that writes decimals with commas, the
                        // coordinates would merge with the comma separators and Geometry.Parse
                        // would misread them.
                        ctx.DrawGeometry(null, strokePen, Geometry.Parse(FormattableString.Invariant($"M {size * 0.50},{size * 0.26} L {size * 0.66},{size * 0.26} L {size * 0.72},{size * 0.42} L {size * 0.56},{size * 0.42} Z")));
                        ctx.DrawEllipse(null, strokePen, new Point(size * 0.50, size * 0.58), size * 0.13, size * 0.13);
                        ctx.DrawLine(strokePen, new Point(size * 0.50, size * 0.44), new Point(size * 0.50, size * 0.52));
                        ctx.DrawLine(strokePen, new Point(size * 0.50, size * 0.64), new Point(size * 0.50, size * 0.74));
                        break;
                    case "xrefs":
                        ctx.DrawRectangle(null, strokePen, new Rect(size * 0.22, size * 0.34, size * 0.28, size * 0.28));
                        ctx.DrawRectangle(null, strokePen, new Rect(size * 0.44, size * 0.42, size * 0.28, size * 0.28));
                        ctx.DrawLine(strokePen, new Point(size * 0.22, size * 0.34), new Point(size * 0.40, size * 0.34));
                        ctx.DrawLine(strokePen, new Point(size * 0.72, size * 0.70), new Point(size * 0.54, size * 0.70));
                        break;
                    case "purge":
                        ctx.DrawGeometry(null, strokePen, Geometry.Parse(FormattableString.Invariant($"M {size * 0.30},{size * 0.36} L {size * 0.50},{size * 0.36} L {size * 0.50},{size * 0.68} L {size * 0.30},{size * 0.68} Z")));
                        ctx.DrawLine(strokePen, new Point(size * 0.36, size * 0.68), new Point(size * 0.36, size * 0.78));
                        ctx.DrawLine(strokePen, new Point(size * 0.44, size * 0.68), new Point(size * 0.44, size * 0.78));
                        ctx.DrawLine(strokePen, new Point(size * 0.28, size * 0.46), new Point(size * 0.70, size * 0.46));
                        break;
                    case "export":
                        ctx.DrawRectangle(null, strokePen, new Rect(size * 0.26, size * 0.28, size * 0.42, size * 0.50));
                        ctx.DrawLine(strokePen, new Point(size * 0.34, size * 0.40), new Point(size * 0.60, size * 0.40));
                        ctx.DrawLine(strokePen, new Point(size * 0.34, size * 0.52), new Point(size * 0.60, size * 0.52));
                        // The arrow shaft uses its own thicker pen of at least 2: 16 gives 2 and
                        // 32 gives 32/9 ≈ 3.56.
                        ctx.DrawLine(new Pen(accent, Math.Max(2, size / 9.0)), new Point(size * 0.72, size * 0.54), new Point(size * 0.50, size * 0.54));
                        ctx.DrawGeometry(accent, null, Geometry.Parse(FormattableString.Invariant($"M {size * 0.70},{size * 0.42} L {size * 0.86},{size * 0.54} L {size * 0.70},{size * 0.66} Z")));
                        break;
                    case "attributes":
                        ctx.DrawRectangle(null, strokePen, new Rect(size * 0.22, size * 0.30, size * 0.56, size * 0.44));
                        ctx.DrawLine(strokePen, new Point(size * 0.30, size * 0.42), new Point(size * 0.70, size * 0.42));
                        ctx.DrawLine(strokePen, new Point(size * 0.30, size * 0.54), new Point(size * 0.58, size * 0.54));
                        ctx.DrawLine(strokePen, new Point(size * 0.30, size * 0.66), new Point(size * 0.64, size * 0.66));
                        // A closed seven-point outline in the accent colour forms an arrow
                        // pointing right; its tip is at 0.90 of size.
                        ctx.DrawGeometry(accent, null, Geometry.Parse(FormattableString.Invariant($"M {size * 0.63},{size * 0.50} L {size * 0.82},{size * 0.50} L {size * 0.82},{size * 0.59} L {size * 0.90},{size * 0.45} L {size * 0.82},{size * 0.31} L {size * 0.82},{size * 0.40} L {size * 0.63},{size * 0.40} Z")));
                        break;
                    case "macro":
                        ctx.DrawRectangle(null, strokePen, new Rect(size * 0.20, size * 0.30, size * 0.60, size * 0.42));
                        ctx.DrawLine(strokePen, new Point(size * 0.28, size * 0.42), new Point(size * 0.42, size * 0.52));
                        ctx.DrawLine(strokePen, new Point(size * 0.42, size * 0.52), new Point(size * 0.28, size * 0.62));
                        ctx.DrawLine(strokePen, new Point(size * 0.50, size * 0.62), new Point(size * 0.70, size * 0.62));
                        ctx.DrawGeometry(accent, null, Geometry.Parse(FormattableString.Invariant($"M {size * 0.64},{size * 0.20} L {size * 0.84},{size * 0.32} L {size * 0.64},{size * 0.44} Z")));
                        break;
                    default:
                        // Any key without a case, for example a misspelt one, still gets a
                        // recognisable icon: the accent disc on the standard tile.
                        ctx.DrawEllipse(accent, null, new Point(size * 0.5, size * 0.52), size * 0.18, size * 0.18);
                        break;
                }
            }

            // Freezing the drawing and the image makes both read-only. WPF can then use them from
            // any thread and skip change tracking.
            drawing.Freeze();
            var image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Keys not listed get the same blue as "attributes", so the default disc icon matches that
        /// colour.
        /// </summary>
        private static Brush BrushFor(string key)
        {
            var color = key switch
            {
                "settings" => Color.FromRgb(83, 109, 135),
                "xrefs" => Color.FromRgb(158, 119, 56),
                "purge" => Color.FromRgb(168, 60, 60),
                "export" => Color.FromRgb(46, 132, 106),
                "attributes" => Color.FromRgb(42, 114, 178),
                "macro" => Color.FromRgb(26, 107, 181),
                _ => Color.FromRgb(42, 114, 178)
            };

            var brush = new SolidColorBrush(color);
            // Frozen for the same reason as the finished image, since the brush becomes part of
            // the frozen drawing.
            brush.Freeze();
            return brush;
        }
    }
}
