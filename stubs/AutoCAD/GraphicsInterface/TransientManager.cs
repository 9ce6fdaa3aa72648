// Stand-in for the CAD host's API: transient graphics (drawables shown on screen without being in the drawing).
// Stand-in for the CAD host's API: Autodesk.AutoCAD.GraphicsInterface.TransientManager, which draws
// non-persistent graphics over the drawing. Here it holds the transients added and not yet erased.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm = 1, Highlight = 2, DirectTopmost = 3, Main = 4, Contrast = 5 }

    /// <summary>Holds the transients that are shown; the host draws them over the view.</summary>
    public sealed class TransientManager
    {
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        private readonly List<object> _shown = new List<object>();

        /// <summary>What is shown now (for the stand-in host and tests).</summary>
        public IReadOnlyList<object> Transients => _shown;

        public bool AddTransient(object drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || _shown.Contains(drawable)) return false;
            _shown.Add(drawable);
            return true;
        }

        public bool EraseTransient(object drawable, IntegerCollection viewportNumbers) => _shown.Remove(drawable);
    public enum TransientDrawingMode { DirectShortTerm = 0 }

    public sealed class TransientManager
    {
        private readonly List<Drawable> _transients = new List<Drawable>();

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        /// <summary>Stand-in only: the transients shown now, in the order added.</summary>
        public IReadOnlyList<Drawable> Transients { get { lock (_transients) return _transients.ToArray(); } }

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            lock (_transients) { if (_transients.Contains(drawable)) return false; _transients.Add(drawable); }
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers)
        {
            lock (_transients) return _transients.Remove(drawable);
        }
    }
}
