// Stand-in for the host's API: a context menu extension (title, items, Popup before it opens) and its menu items.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public class MenuItem
    {
        public MenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public event EventHandler? Click;
    }

    public class ContextMenuExtension
    {
        public string Title { get; set; } = "";
        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
        public event EventHandler? Popup;
    }
}
