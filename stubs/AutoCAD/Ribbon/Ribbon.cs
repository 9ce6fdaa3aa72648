// Stand-in for the host's ribbon API (Autodesk.Windows, AdWindows): a plain object model that holds
// the tabs, panels and buttons the add-in builds. ComponentManager.Ribbon is the host's one ribbon.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// Holds an empty ribbon from the start, so it is not null here before any tab is added; in
        /// the host it stays null until the host has created its ribbon.
        /// </summary>
        public static RibbonControl? Ribbon { get; set; } = new RibbonControl();
        public static event EventHandler? ToolTipOpened;
        public static event EventHandler? ToolTipClosed;
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
        public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
    }

    public class RibbonTab
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
        public bool IsActive { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string? Text { get; set; }
        public string? Id { get; set; }
        public object? ToolTip { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public Uri? HelpSource { get; set; }
        public string? HelpTopic { get; set; }
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonButton : RibbonCommandItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public double MinWidth { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
    }
}
