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
        /// <summary>The acquired value is set (overridden) on this row.</summary>
        OptionSet = Overridden,
        /// <summary>The value is acquired, not set on this row.</summary>
        UnOptionSet = Acquired,
        /// <summary>The property is locked on this row.</summary>
        Locked = 4,
        /// <summary>The value is the class's default value.</summary>
        DefaultValue = 5,
        /// <summary>The value is set at schema level.</summary>
        SchemaLevelSet = 6,
        /// <summary>The value is set at class level.</summary>
        ClassLevelSet = 7,
        /// <summary>The acquired value is overridden (013's name).</summary>
        Override = AcquiredOverride,
        /// <summary>Not acquired (013's name).</summary>
        None = NotOverridable,
    }
}
