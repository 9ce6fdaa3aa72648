using System;
using System.IO;
using PIDConnectorHelper.Models;
using acad = Autodesk.AutoCAD.ApplicationServices;
using PlantApp = Autodesk.ProcessPower.PlantInstance;
using PlantObjectResolver = Plant3DDataManager.Core.PlantObjectResolver;

namespace PIDConnectorHelper.Core;

public static partial class ConnectorService
{
    /// <summary>
    /// Runs on the main thread after ConnectAsync's checks: opens both drawings, resolves the two
    /// connectors, connects them through Plant's off-page connection manager (the tagged connector
    /// is the original), saves both drawings and checks that Plant now reports the pair.
    /// </summary>
    private static ConnectResult DoConnect(OpcItem opc1, OpcItem opc2)
    {
        var project = PlantApp.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        if (project == null) return ConnectResult.Error("No PnId project active.");
        var dlm = project.DataLinksManager;

        var directionResult = ValidateDirectionPair(opc1, opc2);
        if (!directionResult.Success) return directionResult;

        var doc1 = EnsureOpen(opc1.DrawingPath);
        if (doc1 == null) return ConnectResult.Error($"Could not open: {Path.GetFileName(opc1.DrawingPath)}");
        var doc2 = EnsureOpen(opc2.DrawingPath);
        if (doc2 == null) return ConnectResult.Error($"Could not open: {Path.GetFileName(opc2.DrawingPath)}");

        var writableCheck = ValidateWritableDocuments((doc1, opc1.DrawingPath), (doc2, opc2.DrawingPath));
        if (!writableCheck.Success) return writableCheck;

        try
        {
            var id1 = PlantObjectResolver.FindObjectId(dlm, opc1.RowId, doc1);
            if (id1.IsNull) return ConnectResult.Error($"'{opc1.Tag}' not found in drawing.");
            var id2 = PlantObjectResolver.FindObjectId(dlm, opc2.RowId, doc2);
            if (id2.IsNull) return ConnectResult.Error($"'{opc2.Tag}' not found in drawing.");

            var (original, target) = GetConnectOrder(opc1, id1, opc2, id2);
            var mgr = new Autodesk.ProcessPower.PnIDObjects.OffpageConnectionManager(dlm);
            // From here on, Plant may have changed both drawings in memory. Every later failure
            // message tells the user to save or undo by hand instead of rolling back.
            mgr.Connect(original, target);

            var saveResult = SaveAffectedDocuments(doc1, doc2);
            if (!saveResult.Success) return saveResult;

            if (!AreConnected(dlm, opc1.RowId, opc2.RowId))
                return ConnectResult.Error("The drawings were saved, but Plant does not report the connectors as connected. " +
                    "Keep both drawings open and inspect them before saving or undoing further changes.");

            MarkConnected(opc1, opc2);
            UpdateDirectionIcon(opc1, id1, doc1);
            UpdateDirectionIcon(opc2, id2, doc2);
            return ConnectResult.Ok();
        }
        catch (Exception ex)
        {
            return ConnectResult.Error("Connect failed: " + ex.Message +
                " Keep both drawings open and use Save or Undo explicitly.");
        }
    }
}
