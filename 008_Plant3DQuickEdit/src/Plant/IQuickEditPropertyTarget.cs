using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// A row Quick Edit shows and writes: the picked object itself
/// (<see cref="PlantObjectData"/>) or an owner / linked object that
/// contributes acquired properties (<see cref="RelatedPlantObjectData"/>).
/// </summary>
public interface IQuickEditPropertyTarget
{
    ObjectId ObjectId { get; }
    int SourceRowId { get; }
    int RowId { get; }
    bool WritesByRowId { get; }
    bool CanWriteThroughOwnerObject { get; }
    bool CanWriteThroughLinkedWeldObject(string propertyName);
    string ClassName { get; }
    ClassScope Scope { get; }
    DataLinksManager Dlm { get; }
    Project Project { get; }

    string? GetProperty(string name);
    PropertyState? GetState(string name);
    void SetProperty(string name, string value);
    bool IsAcquired(string propName);
    bool IsOverridden(string propName);
    bool CanOverride(string propName);
    void MarkOverridden(string propName);
    IEnumerable<string> AllPropertyNames();
}
