// Stand-in for the CAD host's API: transient graphics (drawables shown on screen without being in the drawing).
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
    }
}
