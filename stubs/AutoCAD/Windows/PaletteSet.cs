// Stand-in for the host's API: Autodesk.AutoCAD.Windows.PaletteSet, a dockable window holding an
// add-in's palettes. Here a plain object that holds the palettes and the state the add-in sets;
// it shows nothing (a test hosts a palette control in a form of its own).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2, ShowAutoHideButton = 0x4, ShowCloseButton = 0x8, NameEditable = 0x10,
        ShowTabForSingle = 0x40, UsePaletteNameAsTitleForSingle = 0x80, Snappable = 0x100,
    }

    public enum StateEventIndex { Hide = 0, Show = 1, ThemeChange = 2 }

    public class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState) { NewState = newState; }
        public StateEventIndex NewState { get; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSet : IDisposable
    {
        private readonly List<KeyValuePair<string, Control>> _palettes = new List<KeyValuePair<string, Control>>();
        private bool _visible;

        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }

        public string Name { get; set; }
        public Guid Id { get; }
        public Size MinimumSize { get; set; }
        public Size Size { get; set; }
        public DockSides DockEnabled { get; set; }
        public PaletteSetStyles Style { get; set; }
        public int Count => _palettes.Count;
        public bool IsDisposed { get; private set; }

        /// <summary>Setting it raises StateChanged (Show or Hide) when it changes.</summary>
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public event PaletteSetStateEventHandler? StateChanged;

        /// <summary>Adds a palette; returns its index.</summary>
        public int Add(string name, Control control)
        {
            _palettes.Add(new KeyValuePair<string, Control>(name, control));
            return _palettes.Count - 1;
        }

        public void Dispose() { IsDisposed = true; }

        // Held as object: a field of a WPF type would stop the type loading under Mono, where WPF does not run.
        private readonly List<KeyValuePair<string, object>> _visuals = new List<KeyValuePair<string, object>>();

        /// <summary>Adds a WPF palette; returns its index among all palettes added.</summary>
        public int AddVisual(string name, System.Windows.Media.Visual visual)
        {
            _visuals.Add(new KeyValuePair<string, object>(name, visual));
            return _palettes.Count + _visuals.Count - 1;
        }

        public int AddVisual(string name, System.Windows.Media.Visual visual, bool bResizeContentToPaletteSize) => AddVisual(name, visual);

        /// <summary>Stand-in only: the palette last activated; -1 before any.</summary>
        public int ActiveIndex { get; private set; } = -1;

        /// <summary>Makes the palette at index (in the order added) the active tab.</summary>
        public void Activate(int index)
        {
            if (index < 0 || index >= _palettes.Count + _visuals.Count) throw new ArgumentOutOfRangeException(nameof(index));
            ActiveIndex = index;
        }

        /// <summary>The side the palette set is docked to; None while it floats.</summary>
        /// <summary>Whether the palette set keeps the keyboard focus while the cursor is in the drawing.</summary>
        public bool KeepFocus { get; set; }

        /// <summary>The side the palette set is docked to; None floats it.</summary>
        public DockSides Dock { get; set; }
    }
}
