// Stand-in for the host's plant 3D object API (Autodesk.ProcessPower.PnP3dObjects): the symbol-based
// parts (equipment, supports, inline assets) whose geometry is a block definition placed by their
// Ecs, and the subparts of connectors and equipment with their size properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnP3dObjects
{
    /// <summary>A part's size properties: its type and named values.</summary>
    public class PartSizeProperties
    {
        private readonly Dictionary<string, object> _values;
        public PartSizeProperties(string type, IDictionary<string, object>? values = null)
        {
            Type = type;
            _values = new Dictionary<string, object>(values ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }
        public string Type { get; }
        public string[] PropNames => _values.Keys.ToArray();
        public object? PropValue(string name) => _values.TryGetValue(name, out var value) ? value : null;
    }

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

    public class InlineAsset : SymbolPart
    {
        public double InsulationDiameter { get => Get(0.0); set => Set(value); }

        /// <summary>The symbol first, then (when insulated) a Solid3d shell around the symbol, then a point at the origin.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            base.Explode(entitySet);
            if (InsulationDiameter > 0)
            {
                var shell = new Solid3d { LayerId = LayerId };
                shell.CreateBox(InsulationDiameter, InsulationDiameter, InsulationDiameter);
                shell.TransformBy(Ecs);
                entitySet.Add(shell);
            }
            entitySet.Add(new DBPoint(Point3d.Origin.TransformBy(Ecs)) { LayerId = LayerId });
        }
    }
}
