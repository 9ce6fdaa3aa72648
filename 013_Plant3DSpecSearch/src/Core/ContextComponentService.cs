/*
 * Captures a picked Plant 3D piping part as a ContextComponent and later checks whether that
 * snapshot still matches the drawing. Pick prompts for a Part and reads its data-link row id,
 * properties, spec, class type and static ports, then asks ContextPortSelection for a default
 * port. IsCurrent reloads the entity from the stored handle and compares the project folder,
 * drawing name, row id, spec, type and the selected port's nominal diameter with the snapshot. A
 * component with no selected port never counts as current.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DSpecSearch.Context;
using System;
using System.Linq;
using Exception = System.Exception;
using Part = Autodesk.ProcessPower.PnP3dObjects.Part;

namespace Plant3DSpecSearch.Core;

public static class ContextComponentService
{
    /// <summary>
    /// Each failed check returns false with the generic reason set on entry; an exception replaces
    /// that reason with its message.
    /// </summary>
    public static bool IsCurrent(ContextComponent component, Document document, out string reason)
    {
        reason = "The selected context is no longer current. Pick the component again.";
        try
        {
            var project = PlantApplication.CurrentProject; if (!string.Equals(project?.ProjectFolderPath, component.ProjectPath, StringComparison.OrdinalIgnoreCase) || !string.Equals(document.Name, component.DrawingPath, StringComparison.OrdinalIgnoreCase) || component.SelectedPort is null) return false;
            // The handle is parsed as base 16, so a non-hex value throws and is reported through
            // the catch.
            var entityId = document.Database.GetObjectId(false, new Handle(Convert.ToInt64(component.Handle, 16)), 0);
            // Checking the row id as well catches a handle that now resolves to a different linked
            // component.
            if (entityId.IsNull || entityId.IsErased || project.ProjectParts["Piping"].DataLinksManager.FindAcPpRowId(entityId) != component.RowId) return false;
            using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (transaction.GetObject(entityId, OpenMode.ForRead) is not Part part) return false;
                var size = part.PartSizeProperties;
                if (!string.Equals(size.Spec, component.Spec, StringComparison.OrdinalIgnoreCase) || !string.Equals(size.Type, component.ClassName, StringComparison.OrdinalIgnoreCase)) return false;
                // Only the port whose name matches the stored selection is compared; if no port
                // has that name, the method falls through to false.
                var ports = part.GetPorts(PortType.Static);
                for (var p = 0; p < ports.Count; p++)
                {
                    if (!string.Equals(ports[p].Name, component.SelectedPort.Name, StringComparison.Ordinal)) continue;
                    var nominal = size.Port(ports[p].Name).NominalDiameter;
                    // The value uses exact double equality and the unit is compared by its enum
                    // text, so resizing a port from 2 in to 3 in makes the snapshot stale.
                    if (nominal.Value != component.SelectedPort.NominalValue || !string.Equals(nominal.Units.ToString(), component.SelectedPort.NominalUnit, StringComparison.Ordinal)) return false;
                    reason = "The picked component and selected connection are current.";
                    return true;
                }
            }
        }
        catch (Exception exception) { reason = "The picked component cannot be verified: " + exception.Message; return false; }
        return false;
    }

    /// <summary>
    /// Returns null when the prompt is cancelled; throws when there is no piping project, the
    /// object is not a linked Part, or it has no static ports.
    /// </summary>
    public static ContextComponent? Pick(Document document)
    {
        var project = PlantApplication.CurrentProject;
        if (project?.ProjectParts is not { } parts || parts["Piping"] is not Project piping) throw new InvalidOperationException("No active Plant 3D piping project.");
        var options = new PromptEntityOptions("\nPick a pipe, fitting or piping component: "); options.SetRejectMessage("\nSelect a Plant 3D piping component."); options.AddAllowedClass(typeof(Part), false);
        var result = document.Editor.GetEntity(options); if (result.Status != PromptStatus.OK) return null;
        using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        if (transaction.GetObject(result.ObjectId, OpenMode.ForRead) is not Part part) throw new InvalidOperationException("Selected object is not a supported piping component.");
        // A row id of zero or less means the entity has no link in this project's data.
        var rowId = piping.DataLinksManager.FindAcPpRowId(result.ObjectId); if (rowId <= 0) throw new InvalidOperationException("Selected component is not linked to this Plant project.");
        // Keys merge case-insensitively and the last value wins, so "Size" and "SIZE" become one
        // entry.
        var properties = piping.DataLinksManager.GetAllProperties(rowId, true).GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Key, p => p.Last().Value, StringComparer.OrdinalIgnoreCase);
        var size = part.PartSizeProperties;
        // The handle is stored in string form, which IsCurrent parses back as base 16.
        var component = new ContextComponent { ProjectPath = project.ProjectFolderPath, DrawingPath = document.Name, Handle = result.ObjectId.Handle.ToString(), RowId = rowId, ClassName = size.Type, Spec = size.Spec, Properties = properties };
        var ports = part.GetPorts(PortType.Static);
        for (var p = 0; p < ports.Count; p++) { var nd = size.Port(ports[p].Name).NominalDiameter; component.Ports.Add(new ContextPort { Name = ports[p].Name, NominalValue = nd.Value, NominalUnit = nd.Units.ToString() }); }
        if (component.Ports.Count == 0) throw new InvalidOperationException("The component has no readable static connection ports.");
        // SelectedPort stays null when the ports differ in size or a unit is unrecognized, and
        // IsCurrent then returns false.
        component.SelectedPort = ContextPortSelection.SelectDefault(component.Ports, (leftUnit, leftValue, rightUnit, rightValue) => new NominalDiameter(leftUnit, leftValue).Equals(new NominalDiameter(rightUnit, rightValue)));
        return component;
    }
}
