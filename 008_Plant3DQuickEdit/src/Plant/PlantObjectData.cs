/*
 * Hold one picked Plant object's DataLinks properties for the QuickEdit form, along with related
 * owner or linked objects that feed it acquired values. Both classes wrap a name-keyed
 * PropertyState dictionary handed in by the loader and read and mutate it in place, so form edits
 * change that shared dictionary. The row ids and write-routing members tell the writer whether to
 * persist by row id, through the owner object, or through a linked weld object. After the user
 * overrides an acquired value, MarkOverridden flips that property's flags so later checks see it
 * as a local edit.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DQuickEdit.Plant;

/// <summary>
/// Lightweight DataLinks property-set facade for any supported
/// Plant-classed object - Plant 3D or PnID. Owns the live
/// Properties dictionary and exposes accessors used by the QuickEdit form.
///
/// One PlantObjectData per picked Autodesk.AutoCAD.DatabaseServices.ObjectId.
/// </summary>
public class PlantObjectData : IQuickEditPropertyTarget
{
    public Autodesk.AutoCAD.DatabaseServices.ObjectId ObjectId { get; }
    public int SourceRowId { get; }
    public int RowId { get; }
    /// <summary>
    /// Row-id writes apply when the resolved row differs from the object's own row, or when there
    /// is no drawing object at all; for example, SourceRowId 10 and RowId 12 give true, while 10
    /// and 10 with a valid id give false.
    /// </summary>
    public bool WritesByRowId => RowId != SourceRowId || ObjectId.IsNull;
    /// <summary>
    /// All three conditions must hold: a real ObjectId, row-id routing, and a class that
    /// ColumnPolicy treats as a line group.
    /// </summary>
    public bool CanWriteThroughOwnerObject
        => !ObjectId.IsNull
           && WritesByRowId
           && ColumnPolicy.IsLineGroupClass(ClassName);
    /// <summary>
    /// The resolver is consulted only under row-id routing; otherwise the short-circuit returns
    /// false without calling it.
    /// </summary>
    public bool CanWriteThroughLinkedWeldObject(string propertyName)
        => WritesByRowId
           && LinkedWeldObjectResolver.CanWrite(
               Dlm, ObjectId, SourceRowId, RowId, ClassName, propertyName);
    public string ClassName { get; }
    public ClassScope Scope { get; }

    public DataLinksManager Dlm { get; }
    public Project Project { get; }

    /// <summary>
    /// The constructor stores the caller's dictionary itself, so its key comparer decides whether
    /// the lookups below are case-sensitive.
    /// </summary>
    public Dictionary<string, PropertyState> Properties { get; }

    public bool IsAcquired(string propName)
        => Properties.TryGetValue(propName, out var p) && p.IsAcquired;

    public bool IsOverridden(string propName)
        => Properties.TryGetValue(propName, out var p) && p.IsOverridden;

    public bool CanOverride(string propName)
        => Properties.TryGetValue(propName, out var p) && p.CanOverrideAcquisition;

    /// <summary>
    /// Unknown names are ignored; clearing CanOverrideAcquisition makes CanOverride return false
    /// for this property from then on.
    /// </summary>
    public void MarkOverridden(string propName)
    {
        if (Properties.TryGetValue(propName, out var p))
        {
            p.IsAcquired                = false;
            p.IsOverridden              = true;
            p.CanOverrideAcquisition    = false;
        }
    }

    /// <summary>
    /// Owner / linked objects related to this one. The form shows their
    /// acquired-property tabs alongside the primary's so the user can see
    /// (and override) values that flowed in via DataLinks ACQUISITION.
    /// </summary>
    public List<RelatedPlantObjectData> RelatedTargets { get; } = new();

    public PlantObjectData(Autodesk.AutoCAD.DatabaseServices.ObjectId id,
                           int sourceRowId,
                           int rowId,
                           string className,
                           ClassScope scope,
                           DataLinksManager dlm,
                           Project project,
                           Dictionary<string, PropertyState> properties)
    {
        ObjectId = id;
        SourceRowId = sourceRowId;
        RowId = rowId;
        ClassName = className;
        Scope = scope;
        Dlm = dlm;
        Project = project;
        Properties = properties;
    }

    public string? GetProperty(string name)
        => Properties.TryGetValue(name, out var p) ? p.Value : null;

    public PropertyState? GetState(string name)
        => Properties.TryGetValue(name, out var p) ? p : null;

    /// <summary>
    /// An existing entry keeps its acquisition flags, read-only reason and value list, and only its
    /// Value changes; an unknown name gets a fresh state that is not acquired, is editable and has
    /// no list.
    /// </summary>
    public void SetProperty(string name, string value)
    {
        if (Properties.TryGetValue(name, out var p))
        {
            p.Value = value;
        }
        else
        {
            Properties[name] = new PropertyState { Name = name, Value = value };
        }
    }

    public IEnumerable<string> AllPropertyNames() => Properties.Keys;
}

/// <summary>
/// Owner / linked object that contributes acquired properties to a
/// PlantObjectData. Acts as a write target so the form can persist back
/// to *its* row (which is the source of the value) when the user overrides
/// an acquired property.
/// </summary>
public sealed class RelatedPlantObjectData : IQuickEditPropertyTarget
{
    public ObjectId ObjectId { get; }
    public int SourceRowId { get; }
    public int RowId { get; }
    /// <summary>
    /// Related objects are always written through their own row, whatever their ObjectId holds.
    /// </summary>
    public bool WritesByRowId => true;
    /// <summary>
    /// Unlike the primary, this skips the ObjectId and row checks and depends only on the class
    /// being a line group.
    /// </summary>
    public bool CanWriteThroughOwnerObject => ColumnPolicy.IsLineGroupClass(ClassName);
    /// <summary>
    /// Writing through a linked weld object is never offered for related targets.
    /// </summary>
    public bool CanWriteThroughLinkedWeldObject(string propertyName) => false;
    public string ClassName { get; }
    public ClassScope Scope { get; }
    public string Header { get; }

    public DataLinksManager Dlm { get; }
    public Project Project { get; }

    public Dictionary<string, PropertyState> Properties { get; }

    public RelatedPlantObjectData(ObjectId ownerObjectId,
                                  int sourceRowId,
                                  int rowId,
                                  string className,
                                  ClassScope scope,
                                  string header,
                                  DataLinksManager dlm,
                                  Project project,
                                  Dictionary<string, PropertyState> properties)
    {
        ObjectId = ownerObjectId;
        SourceRowId = sourceRowId;
        RowId = rowId;
        ClassName = className;
        Scope = scope;
        Header = header;
        Dlm = dlm;
        Project = project;
        Properties = properties;
    }

    public bool IsAcquired(string propName)
        => Properties.TryGetValue(propName, out var p) && p.IsAcquired;

    public bool IsOverridden(string propName)
        => Properties.TryGetValue(propName, out var p) && p.IsOverridden;

    public bool CanOverride(string propName)
        => Properties.TryGetValue(propName, out var p) && p.CanOverrideAcquisition;

    public void MarkOverridden(string propName)
    {
        if (Properties.TryGetValue(propName, out var p))
        {
            p.IsAcquired             = false;
            p.IsOverridden           = true;
            p.CanOverrideAcquisition = false;
        }
    }

    public string? GetProperty(string name)
        => Properties.TryGetValue(name, out var p) ? p.Value : null;

    public PropertyState? GetState(string name)
        => Properties.TryGetValue(name, out var p) ? p : null;

    /// <summary>
    /// Same rule as the primary: existing state keeps its flags and metadata, and only unknown
    /// names create a new default entry.
    /// </summary>
    public void SetProperty(string name, string value)
    {
        if (Properties.TryGetValue(name, out var p))
            p.Value = value;
        else
            Properties[name] = new PropertyState { Name = name, Value = value };
    }

    public IEnumerable<string> AllPropertyNames() => Properties.Keys;
}
