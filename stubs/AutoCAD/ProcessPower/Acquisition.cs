// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): project autogen
// counters and acquisition definitions (a property of one class acquired from a property of a
// related class), as Project reads them.
namespace Autodesk.ProcessPower.ProjectManager
{
    public class AutogenProperty
    {
        public string Key { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public int LastUsed { get; set; }
        public int Increment { get; set; } = 1;
    }
}

namespace Autodesk.ProcessPower.ProjectManager.Acquisition
{
    public class PnPObjectProperty
    {
        public PnPObjectProperty(string className, string propertyName) { ClassName = className; PropertyName = propertyName; }
        public string ClassName { get; }
        public string PropertyName { get; }
    }

    public class RelationshipConstraint
    {
        public RelationshipConstraint(string relationshipTypeName, string sourceRoleName, string targetRoleName)
        {
            RelationshipTypeName = relationshipTypeName; SourceRoleName = sourceRoleName; TargetRoleName = targetRoleName;
        }
        public string RelationshipTypeName { get; }
        public string SourceRoleName { get; }
        public string TargetRoleName { get; }
    }

    public class AcquisitionDefinition
    {
        public AcquisitionDefinition(PnPObjectProperty targetProperty, object sourceProperty, RelationshipConstraint? relationshipConstraint)
        {
            TargetProperty = targetProperty; SourceProperty = sourceProperty; RelationshipConstraint = relationshipConstraint;
        }
        public PnPObjectProperty TargetProperty { get; }
        /// <summary>A PnPObjectProperty (the source may be of another kind in the host).</summary>
        public object SourceProperty { get; }
        public RelationshipConstraint? RelationshipConstraint { get; }
    }
}
