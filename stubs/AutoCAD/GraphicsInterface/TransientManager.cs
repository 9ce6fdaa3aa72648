// Stand-in for the CAD host's API: Autodesk.AutoCAD.GraphicsInterface.TransientManager, which draws
// non-persistent graphics over the drawing. Here it holds the transients added and not yet erased.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectShortTerm = 0, DirectTopmost = 3 }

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
