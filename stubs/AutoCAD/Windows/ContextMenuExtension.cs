// Stand-in for the host's API: a context menu extension (title, items, Popup before it opens) and its menu items.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    public class MenuItem
    {
        public MenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler? Click;
        /// <summary>Stand-in: the user picked the item.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class ContextMenuExtension : IDisposable
    {
        public string Title { get; set; } = "";
        public List<MenuItem> MenuItems { get; } = new List<MenuItem>();
        public event EventHandler? Popup;
        /// <summary>Stand-in: the host is about to show the menu.</summary>
        public void RaisePopup() => Popup?.Invoke(this, EventArgs.Empty);
        public void Dispose() { }
    }
}
