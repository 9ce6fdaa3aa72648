using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DSpecSearch.Core;

/// <summary>
/// Gives a part placed from Spec Bar the spec of the piping it was connected to, when the project's
/// Run and Quick Access inheritance toggle (ConnectedSpecPreference) is on.
/// </summary>
internal static class ConnectedSpecInheritance
{
    /// <summary>The spec of a connected part; empty when it is not a plant part.</summary>
    public static string ReadTargetSpec(ObjectId id)
    {
        using var transaction = id.Database.TransactionManager.StartOpenCloseTransaction();
        return transaction.GetObject(id, OpenMode.ForRead) is Part part ? part.PartSizeProperties.Spec ?? "" : "";
    }

    /// <summary>Writes the target spec onto the inserted part's row and returns the message for the user.</summary>
    public static string Apply(ObjectId inserted, string sourceSpec, string targetSpec)
    {
        if (string.Equals(sourceSpec, targetSpec, StringComparison.OrdinalIgnoreCase))
            return "The connected spec " + targetSpec + " is the source spec.";
        ConnectedSpecPreference.Refresh();
        if (!ConnectedSpecPreference.Current)
            return "Connected spec inheritance is off. Source spec " + sourceSpec + " retained.";
        var dataLinks = PlantApplication.CurrentProject?.ProjectParts["Piping"]?.DataLinksManager
            ?? throw new InvalidOperationException("No active Plant 3D Piping project part was found.");
        int rowId = dataLinks.FindAcPpRowId(inserted);
        if (rowId <= 0)
            return "The inserted part is not linked to the project. Source spec " + sourceSpec + " retained.";
        dataLinks.SetProperties(rowId, new StringCollection { "Spec" }, new StringCollection { targetSpec });
        return "Connected spec " + targetSpec + " assigned in place of " + sourceSpec + ".";
    }
}
