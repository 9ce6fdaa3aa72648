// Stand-in for the host's API: the resident parameters of a placed parametric plant part
// (the script's named values, as text).
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Autodesk.ProcessPower.ACPUtils
{
    public sealed class ParametricParameter
    {
        public ParametricParameter(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public sealed class ParametricPart
    {
        public ParametricPart(ObjectId id)
        {
            Parameters = id.IsValid && id.GetObject(OpenMode.ForRead, true) is Part part ? part.Parameters : new List<ParametricParameter>();
        }
        public IReadOnlyList<ParametricParameter> Parameters { get; }
    }
}
