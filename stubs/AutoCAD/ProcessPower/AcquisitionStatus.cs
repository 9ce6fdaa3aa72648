// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): the acquisition
// state of one property of one row (Project.GetAcquisitionStatus / SetAcquisitionStatus).
namespace Autodesk.ProcessPower.ProjectManager
{
    public enum AcquisitionStatus
    {
        /// <summary>The value is acquired from the related row.</summary>
        Acquired = 0,
        /// <summary>The acquired value is overridden on this row.</summary>
        AcquiredOverride = 1,
        INHERITANCE_OVERRIDE = AcquiredOverride,
        /// <summary>The value was overridden and is no longer acquired.</summary>
        Overridden = 2,
        /// <summary>The property is not acquired, or its acquisition cannot be overridden.</summary>
        NotOverridable = 3,
        NOT_OVERRIDABLE = NotOverridable,
    }
}
