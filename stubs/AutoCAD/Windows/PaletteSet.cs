// Stand-in for the host's palette API (Autodesk.AutoCAD.Windows): a PaletteSet holds its tabs (name
// and content) and its state; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000,
        Top = 0x4000,
        Bottom = 0x8000
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2,
        ShowAutoHideButton = 0x4,
        ShowCloseButton = 0x8,
        NameEditable = 0x10,
        ShowTabForSingle = 0x40,
        UsePaletteNameAsTitleForSingle = 0x80,
        Snappable = 0x20
    }

    public class Palette
    {
        internal Palette(string name, object content) { Name = name; Content = content; }
        public string Name { get; set; }
        /// <summary>Stand-in only: the control or visual shown on the tab.</summary>
        public object Content { get; }
    }

    public class PaletteSet : IDisposable
    {
        private readonly List<Palette> _palettes = new List<Palette>();

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }

        public string Name { get; set; }
        public Guid Id { get; }
        public bool Visible { get; set; }
        public Size Size { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public PaletteSetStyles Style { get; set; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];
        /// <summary>Stand-in only: the tab last activated.</summary>
        public int ActiveIndex { get; private set; } = -1;
        public bool IsDisposed { get; private set; }

        public Palette Add(string name, System.Windows.Forms.Control control) => AddPalette(name, control);
        public Palette AddVisual(string name, System.Windows.Media.Visual visual) => AddPalette(name, visual);
        public Palette AddVisual(string name, System.Windows.Media.Visual visual, bool bResizeContentToPaletteSize) => AddPalette(name, visual);

        public void Activate(int index)
        {
            if (index < 0 || index >= _palettes.Count) throw new ArgumentOutOfRangeException(nameof(index));
            ActiveIndex = index;
        }

        public void Dispose() { IsDisposed = true; Visible = false; }

        private Palette AddPalette(string name, object content)
        {
            var palette = new Palette(name, content);
            _palettes.Add(palette);
            return palette;
        }
    }
}
