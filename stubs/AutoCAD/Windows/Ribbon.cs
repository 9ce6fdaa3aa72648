// Stand-in for the host's API (Autodesk.Windows ribbon): a plain object model that holds the tabs,
// panels and buttons an add-in builds; a button's CommandHandler runs when Execute is called on it.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>The host's ribbon; null until the host has made it.</summary>
        public static RibbonControl? Ribbon { get; set; }
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab? FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string? Title { get; set; }
        public string? Id { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonItem
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
        public object? ToolTip { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonButton : RibbonItem
    {
        public ICommand? CommandHandler { get; set; }
        public Orientation Orientation { get; set; }
    }
}
