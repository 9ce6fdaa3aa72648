// Stand-in for the host's ribbon API (Autodesk.Windows): a plain object model that holds the tabs,
// panels and buttons the add-in builds; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host's ribbon; the stand-in host has one from the start.</summary>
        public static RibbonControl? Ribbon { get; set; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonItem
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
        public object? ToolTip { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonPanelSource : RibbonItem
    {
        public string? Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonButton : RibbonItem
    {
        public ICommand? CommandHandler { get; set; }
        public Orientation Orientation { get; set; }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }
}
