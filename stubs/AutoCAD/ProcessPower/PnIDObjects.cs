// Stand-in for the host's API (Autodesk.ProcessPower.PnIDObjects): a P&ID asset is a block
// reference with the plant object's data behind it.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.PnIDObjects
{
    public class Asset : BlockReference
    {
        public Asset() { }
        public Asset(Point3d position, ObjectId blockTableRecord) : base(position, blockTableRecord) { }
        /// <summary>The object's graphical style (a style of the drawing's PNP_STYLES dictionary).</summary>
        public ObjectId StyleId { get => Get(ObjectId.Null); set => Set(value); }
    }
}
