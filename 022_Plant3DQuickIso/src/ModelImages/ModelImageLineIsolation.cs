/*
 * Hides every model-space entity outside a given set while the object is alive, so that only one
 * line's parts are drawn, and can zoom the current view to fit those parts. The constructor
 * registers the overrule on all drawables and turns global overruling on. IsApplicable picks the
 * entities to hide, and the empty draw overrides make them draw nothing. Dispose unregisters the
 * overrule and restores the overruling flag saved at construction, so instances must be disposed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace Plant3DQuickIso.ModelImages
{
    internal sealed class ModelImageLineIsolation : DrawableOverrule
    {
        private readonly Document _document;
        private readonly ObjectId _modelSpace;
        /// <summary>
        /// Ids of the entities that keep drawing normally; Zoom also takes its extents from these.
        /// </summary>
        private readonly HashSet<ObjectId> _visible;
        private readonly RXClass _drawableClass = RXObject.GetClass(typeof(Drawable));
        /// <summary>
        /// Global overruling state before construction, put back by Dispose.
        /// </summary>
        private readonly bool _overruling;

        internal ModelImageLineIsolation(Document document, IReadOnlyList<ObjectId> visible)
        {
            _document = document;
            _modelSpace = SymbolUtilityServices.GetBlockModelSpaceId(document.Database);
            _visible = new HashSet<ObjectId>(visible);
            // Without a custom filter the IsApplicable override would not be consulted, and the
            // overrule would apply to every drawable.
            SetCustomFilter();
            _overruling = Overrule.Overruling;
            Overrule.AddOverrule(_drawableClass, this, false);
            // If overruling cannot be switched on, the registration is undone so a failed
            // constructor leaves no overrule behind.
            try { Overrule.Overruling = true; }
            catch
            {
                Overrule.RemoveOverrule(_drawableClass, this);
                throw;
            }
        }

        public override bool IsApplicable(RXObject subject)
        {
            var entity = subject as Entity;
            return entity != null && entity.OwnerId == _modelSpace && !_visible.Contains(entity.ObjectId);
        }

        /// <summary>
        /// Returning true without drawing anything, together with the empty ViewportDraw, leaves
        /// the matched entity blank.
        /// </summary>
        public override bool WorldDraw(Drawable drawable, WorldDraw draw) { return true; }
        public override void ViewportDraw(Drawable drawable, ViewportDraw draw) { }

        internal void Zoom()
        {
            using (var view = _document.Editor.GetCurrentView())
            {
                // Maps the view's own coordinate system to world coordinates; its inverse takes
                // world extents into that system, so X and Y line up with the screen.
                var viewing = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) *
                              Matrix3d.Displacement(view.Target - Point3d.Origin) *
                              Matrix3d.PlaneToWorld(view.ViewDirection);
                var inverse = viewing.Inverse();
                Extents3d? bounds = null;
                using (var transaction = _document.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in _visible)
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        // Entities with no geometric extents are skipped rather than stopping the
                        // zoom.
                        if (entity == null || entity.Bounds == null) continue;
                        Extents3d extents = entity.Bounds.Value;
                        extents.TransformBy(inverse);
                        if (bounds == null)
                        {
                            bounds = extents;
                            continue;
                        }
                        Extents3d grown = bounds.Value;
                        grown.AddExtents(extents);
                        bounds = grown;
                    }
                }
                if (bounds == null) throw new InvalidOperationException("The line has no model extents to zoom to.");

                Extents3d value = bounds.Value;
                view.PerspectiveEnabled = false;
                double shape = view.Width / view.Height;
                double width = value.MaxPoint.X - value.MinPoint.X;
                double height = value.MaxPoint.Y - value.MinPoint.Y;
                // Fits the taller of the height or the aspect-scaled width, never less than 1
                // unit, plus 20% margin; e.g. an 800×400 view (shape 2) and bounds 10×3 give
                // max(3, 5) × 1.2 = 6 high and 12 wide.
                view.Height = Math.Max(Math.Max(height, width / shape), 1.0) * 1.2;
                view.Width = view.Height * shape;
                // The centre is given in the view's own coordinates, matching the transformed
                // extents.
                view.CenterPoint = new Point2d((value.MinPoint.X + value.MaxPoint.X) / 2,
                    (value.MinPoint.Y + value.MaxPoint.Y) / 2);
                _document.Editor.SetCurrentView(view);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { Overrule.RemoveOverrule(_drawableClass, this); }
                finally { Overrule.Overruling = _overruling; }
            }
            base.Dispose(disposing);
        }
    }
}
