// Stand-in for the host's ribbon API (Autodesk.Windows, AdWindows): command items, split/list buttons with their
// menu items, separators, row panels and rich tooltips, held as plain objects. ComponentManager's tooltip events
// are raised by whoever shows a ribbon tooltip (nobody does in the stand-in host).
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    [Flags]
    public enum RibbonItemResizeStyles { None = 0, HideText = 1, ResizeWidth = 2, Collapse = 4, NoResize = 8 }

    public enum RibbonSplitButtonListStyle { List = 0, Icon = 1, Descriptive = 2 }

    /// <summary>An item that runs a command: the handler, its parameter and its images.</summary>
    public class RibbonCommandItem : RibbonItem
    {
        public ICommand? CommandHandler { get; set; }
        public object? CommandParameter { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
    }

    /// <summary>A button that drops down a list of items; Current is the item shown on the button.</summary>
    public class RibbonListButton : RibbonButton
    {
        public enum RibbonListButtonSynchronizeOption { SynchronizeWithText = 0, SynchronizeWithImage = 1, SynchronizeWithAll = 2, Image = 4, Text = 8 }

        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
        public RibbonItem? Current { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; }
        public RibbonListButtonSynchronizeOption SynchronizeOption { get; set; }
    }

    public class RibbonSplitButton : RibbonListButton
    {
        public bool IsSplit { get; set; }
        public RibbonSplitButtonListStyle ListStyle { get; set; }
    }

    public class RibbonMenuItem : RibbonButton { }

    public class RibbonSeparator : RibbonItem { }

    /// <summary>A stack of items in rows, split by RibbonRowBreak items.</summary>
    public class RibbonRowPanel : RibbonItem
    {
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonToolTip
    {
        public string? Title { get; set; }
        public object? Content { get; set; }
        public object? ExpandedContent { get; set; }
        public string? Command { get; set; }
        public bool IsHelpEnabled { get; set; }
        public Uri? HelpSource { get; set; }
        public string? HelpTopic { get; set; }
    }
}

namespace Autodesk.Internal.Windows
{
    /// <summary>The tooltip window the ribbon opens; Content holds the item's RibbonToolTip.</summary>
    public class ToolTip
    {
        public object? Content { get; set; }
    }
}
