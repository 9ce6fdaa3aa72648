// Stand-in for the host's plant 3D object API (Autodesk.ProcessPower.PnP3dObjects): the symbol-based
// parts (equipment, supports) whose geometry is a block definition placed by their
// Ecs, and the subparts of connectors and equipment with their size properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    public abstract class SubPart
    {
        public PartSizeProperties? PartSizeProperties { get; set; }
        /// <summary>The subpart's placement (for a nozzle, relative to its equipment).</summary>
        public Matrix3d Ecs { get; set; } = Matrix3d.Identity;
    }

    /// <summary>A subpart drawn from a block symbol.</summary>
    public class BlockSubPart : SubPart
    {
        public ObjectId SymbolId { get; set; }
    }

    /// <summary>A fastener shape (gasket, bolt set, weld) with no block symbol of its own.</summary>
    public class FastenerSubPart : SubPart { }

    public class NozzleSubPart : BlockSubPart { }

    public class SubPartCollection : IEnumerable<SubPart>
    {
        private readonly List<SubPart> _items;
        internal SubPartCollection(IEnumerable<SubPart> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public SubPart this[int index] => _items[index];
        public IEnumerator<SubPart> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A part whose body is a block definition placed by its Ecs.</summary>
    public abstract class SymbolPart : Part
    {
        public ObjectId SymbolId { get => Get(ObjectId.Null); set => Set(value); }
        public Matrix3d Ecs { get => Get(Matrix3d.Identity); set => Set(value); }
        protected override IEnumerable<Port> Ports() => Enumerable.Empty<Port>();

        internal override IEnumerable<Point3d> ExtentPoints() => SymbolPoints(SymbolId, Ecs);

        internal static IEnumerable<Point3d> SymbolPoints(ObjectId symbolId, Matrix3d placement)
        {
            if (!(symbolId.Target is BlockTableRecord block)) yield break;
            foreach (var id in block)
                if (id.Target is Entity entity && entity.TryGetExtents(out var extents))
                {
                    extents.TransformBy(placement);
                    yield return extents.MinPoint;
                    yield return extents.MaxPoint;
                }
        }

        /// <summary>The native explosion: the symbol placed at the Ecs.</summary>
        public override void Explode(DBObjectCollection entitySet)
            => entitySet.Add(new BlockReference { BlockTableRecord = SymbolId, BlockTransform = Ecs, LayerId = LayerId });
    }

    public class Equipment : SymbolPart
    {
        public SubPartCollection AllSubParts => new SubPartCollection(Get(new List<SubPart>(), "SubParts"));
        public void AddNozzle(NozzleSubPart nozzle) { var list = new List<SubPart>(Get(new List<SubPart>(), "SubParts")) { nozzle }; Props["SubParts"] = list; }
        internal override IEnumerable<Point3d> ExtentPoints()
            => base.ExtentPoints().Concat(AllSubParts.OfType<NozzleSubPart>().SelectMany(n => SymbolPoints(n.SymbolId, Ecs * n.Ecs)));
    }

    public class Support : SymbolPart { }
}
