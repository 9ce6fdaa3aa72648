// Stand-in for the CAD host's API: the XCLIP spatial filter of a block reference (stored as
// ACAD_FILTER/SPATIAL in the reference's extension dictionary).
namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public sealed class SpatialFilterDefinition
    {
        public SpatialFilterDefinition(bool enabled) { Enabled = enabled; }
        public bool Enabled { get; }
    }

    public class SpatialFilter : DBObject
    {
        public SpatialFilterDefinition Definition { get => new SpatialFilterDefinition(Get(true, "Enabled")); set => Props["Enabled"] = value.Enabled; }
    }
}
