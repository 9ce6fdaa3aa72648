/*
 * Links and unlinks P&ID off-page connectors that sit on two different drawings, and clears the
 * line number on a connector's line. All of it works through the PnId project's DataLinksManager
 * and PnP database. Each public async entry point first checks its OpcItem inputs and makes sure
 * every affected drawing is downloaded and not read-only. It then passes a Do* worker to
 * RunOnMainThreadAsync, so the drawing edits run from AutoCAD's Idle event. The workers open the
 * drawings, check writability again, make the change, save, and query the database again before
 * they change the in-memory OpcItem state. Line rows, group rows and labels are found by several
 * overlapping relationship lookups that swallow their exceptions, so a failed lookup shows up as
 * an empty result rather than a thrown error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using PIDConnectorHelper.Models;
using acad = Autodesk.AutoCAD.ApplicationServices;
using db = Autodesk.AutoCAD.DatabaseServices;
using rt = Autodesk.AutoCAD.Runtime;
using PlantApp = Autodesk.ProcessPower.PlantInstance;
using PnPDataObjects = Autodesk.ProcessPower.DataObjects;
using PlantObjectResolver = Plant3DDataManager.Core.PlantObjectResolver;

namespace PIDConnectorHelper.Core;

public static partial class ConnectorService
{
    /// <summary>
    /// Matches the two placeholder forms a tag format can contain and captures the field name of
    /// each. A "{Name,options}" placeholder fills the curly group. A "#(+Prefix.Name^options)"
    /// placeholder fills the hash group, and its prefix and caret part are optional. For the format
    /// "{Service}-#(Size^x)", GetTagFormatColumns gets the tokens Service and Size.
    /// </summary>
    private static readonly Regex TagPlaceholderRegex = new Regex(
        @"\{(?<curly>[^,{}]+)(?:,[^{}]*)?\}|#\(\+?(?<prefix>(?:[A-Za-z_][A-Za-z0-9_]*)?\.)?(?<hash>[A-Za-z_][A-Za-z0-9_]*)(?:\^[^)]*)?\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Updates LineNumber in place for each connector and prefers a line group label over the plain
    /// line label. When neither is found, LineNumber keeps its old value. It does nothing at all
    /// when no project has a PnId part.
    /// </summary>
    public static void RefreshLineNumbersFromProject(IEnumerable<OpcItem> opcs)
    {
        var project = PlantApp.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        if (project == null) return;

        var dlm = project.DataLinksManager;

        foreach (var opc in opcs)
        {
            // The list starts with the line row, followed by the rows related to it. It is empty
            // when the connector has no LineOffPageConnector relationship, and such a connector is
            // skipped.
            var lineRows = ResolveLineRowsForConnector(dlm, opc.RowId);
            if (lineRows.Count == 0) continue;

            // When a group row exists but has no label, this still returns true. The plain line
            // label is then used instead.
            if (TryResolveLineGroupLabel(dlm, lineRows, out string groupedLineNumber)
                && !string.IsNullOrWhiteSpace(groupedLineNumber))
            {
                opc.LineNumber = groupedLineNumber;
                continue;
            }

            string lineNumber = ResolveLineLabel(dlm, lineRows);
            if (!string.IsNullOrWhiteSpace(lineNumber))
                opc.LineNumber = lineNumber;
        }
    }

    /// <summary>
    /// The checks run from cheapest to most expensive: same drawing, already connected, line tag
    /// mismatch, and only then the file download and read-only checks. A rejected pair therefore
    /// never touches a drawing.
    /// </summary>
    public static async Task<ConnectResult> ConnectAsync(OpcItem opc1, OpcItem opc2)
    {
        if (string.Equals(opc1.DrawingPath, opc2.DrawingPath, StringComparison.OrdinalIgnoreCase))
            return ConnectResult.Error("Both connectors are on the same drawing — select connectors from different drawings.");

        if (opc1.IsConnected || opc2.IsConnected)
            return ConnectResult.Error("One or both connectors are already connected. Disconnect first or select two unconnected connectors.");

        var tagResult = ValidateTaggedLinePair(opc1, opc2);
        if (!tagResult.Success)
            return tagResult;

        var preparation = await PrepareDrawingFilesAsync(new[] { opc1.DrawingPath, opc2.DrawingPath }, "connecting");
        if (!preparation.Success) return preparation;

        // This placeholder only gives the captured variable a value before the lambda runs; the
        // Idle callback overwrites it. If DoConnect throws, the exception comes back through the
        // await instead.
        var result = ConnectResult.Error("Operation did not run.");
        await RunOnMainThreadAsync(() =>
        {
            result = DoConnect(opc1, opc2);
        });
        return result;
    }

    /// <summary>
    /// Both the connector's own drawing and the drawing of its counterpart must be ready. An empty
    /// ConnectedToDrawingPath is simply dropped by PrepareDrawingFilesAsync.
    /// </summary>
    public static async Task<ConnectResult> DisconnectAsync(OpcItem opc)
    {
        if (!opc.IsConnected)
            return ConnectResult.Error("Connector is not connected.");

        var preparation = await PrepareDrawingFilesAsync(
            new[] { opc.DrawingPath, opc.ConnectedToDrawingPath }, "disconnecting");
        if (!preparation.Success) return preparation;

        var result = ConnectResult.Error("Operation did not run.");
        await RunOnMainThreadAsync(() =>
        {
            result = DoDisconnect(opc);
        });
        return result;
    }

    public static async Task<ConnectResult> ClearLineNumberAsync(OpcItem opc)
    {
        // A connector with no tagged line number has nothing to clear, so this returns success
        // without downloading or opening any drawing.
        if (!opc.HasTaggedLineNumber)
            return ConnectResult.Ok();

        var preparation = await PrepareDrawingFilesAsync(
            new[] { opc.DrawingPath }, "clearing the line number");
        if (!preparation.Success) return preparation;

        var result = ConnectResult.Error("Operation did not run.");
        await RunOnMainThreadAsync(() =>
        {
            result = DoClearLineNumber(opc);
        });
        return result;
    }

    /// <summary>
    /// Runs on the main thread. It opens both drawings and checks that both are writable before the
    /// relationship is changed. It saves both, then asks the database again, and resets the OpcItem
    /// only after Plant no longer reports a connection.
    /// </summary>
    private static ConnectResult DoDisconnect(OpcItem opc)
    {
        var project = PlantApp.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        if (project == null) return ConnectResult.Error("No PnId project active.");
        var dlm = project.DataLinksManager;

        var doc = EnsureOpen(opc.DrawingPath);
        if (doc == null) return ConnectResult.Error($"Could not open: {Path.GetFileName(opc.DrawingPath)}");
        // The counterpart drawing is opened only when it has a path that differs from the
        // connector's own drawing. When the paths are equal, a single document covers both sides.
        acad::Document? counterDoc = null;
        if (!string.IsNullOrWhiteSpace(opc.ConnectedToDrawingPath)
            && !string.Equals(opc.DrawingPath, opc.ConnectedToDrawingPath, StringComparison.OrdinalIgnoreCase))
        {
            counterDoc = EnsureOpen(opc.ConnectedToDrawingPath!);
            if (counterDoc == null)
                return ConnectResult.Error($"Could not open connected drawing: {Path.GetFileName(opc.ConnectedToDrawingPath!)}");
        }

        var writableCheck = counterDoc == null
            ? ValidateWritableDocuments((doc, opc.DrawingPath))
            : ValidateWritableDocuments((doc, opc.DrawingPath), (counterDoc, opc.ConnectedToDrawingPath!));
        if (!writableCheck.Success) return writableCheck;

        try
        {
            // Plant's Disconnect is called on one row of the pair. GetDisconnectSide picks the
            // counterpart row when this connector is not the connection target.
            var (rowId, tag, targetDoc) = GetDisconnectSide(opc, doc, counterDoc);
            if (targetDoc == null)
                return ConnectResult.Error("Could not resolve the off-page connector side to disconnect.");

            var rowIdObj = PlantObjectResolver.FindObjectId(dlm, rowId, targetDoc);
            if (rowIdObj.IsNull) return ConnectResult.Error($"'{tag}' not found in drawing.");

            var mgr = new Autodesk.ProcessPower.PnIDObjects.OffpageConnectionManager(dlm);
            mgr.Disconnect(rowIdObj);

            var saveResult = counterDoc == null
                ? SaveAffectedDocuments(doc)
                : SaveAffectedDocuments(doc, counterDoc);
            if (!saveResult.Success) return saveResult;

            // This check runs after the save because only the database state shows whether
            // Disconnect really removed the ConnectorsRelationship.
            if (IsConnected(dlm, opc.RowId))
                return ConnectResult.Error("The drawings were saved, but Plant still reports the connector as connected. " +
                    "Keep both drawings open and inspect them before saving or undoing further changes.");

            ClearConnection(opc);
            return ConnectResult.Ok();
        }
        catch (Exception ex)
        {
            // Nothing is saved on this path, so the message tells the user from a fresh
            // IsConnected query whether the relationship still exists.
            var suffix = IsConnected(dlm, opc.RowId)
                ? " Plant still reports the connector as connected."
                : " Plant reports that the relationship may be removed, but the drawings were not saved by this operation.";
            return ConnectResult.Error("Disconnect failed: " + ex.Message + suffix +
                " Keep both drawings open and use Save or Undo explicitly.");
        }
    }

    /// <summary>
    /// Blanks the line tag fields of the connector's line and of that line's group rows in the
    /// connector's own drawing. Then it saves and reads the label again. It succeeds only when no
    /// line number can still be resolved for the connector.
    /// </summary>
    private static ConnectResult DoClearLineNumber(OpcItem opc)
    {
        var project = PlantApp.PlantApplication.CurrentProject?.ProjectParts["PnId"];
        if (project == null) return ConnectResult.Error("No PnId project active.");
        var dlm = project.DataLinksManager;

        var doc = EnsureOpen(opc.DrawingPath);
        if (doc == null) return ConnectResult.Error($"Could not open: {Path.GetFileName(opc.DrawingPath)}");
        var writableCheck = ValidateWritableDocuments((doc, opc.DrawingPath));
        if (!writableCheck.Success) return writableCheck;

        var lineRows = ResolveLineRowsForConnector(dlm, opc.RowId);
        if (lineRows.Count == 0)
            return ConnectResult.Error($"Could not find the line row connected to '{opc.Tag}'.");

        // Only the line row (listed first) and its group rows are targets. Group rows are added
        // before the line row. Distinct keeps the first occurrence, so group tags are cleared
        // first. The connector's own row is never a target.
        var targetRows = new List<long>();
        foreach (var lineRowId in lineRows.Take(1))
        {
            if (lineRowId <= 0 || lineRowId == opc.RowId) continue;
            targetRows.AddRange(ResolveLineGroupRows(dlm, (int)lineRowId));
        }

        targetRows.AddRange(lineRows.Take(1).Where(rowId => rowId > 0 && rowId != opc.RowId));
        targetRows = targetRows.Distinct().ToList();

        int clearedCount = 0;
        var failures = new List<string>();
        foreach (var targetRowId in targetRows)
        {
            // This check repeats the filters used when the list was built, so that neither a
            // non-positive row id nor the connector's own row is ever written.
            if (targetRowId <= 0 || targetRowId == opc.RowId) continue;
            ConnectResult fieldResult = ClearLineTagFields(dlm, doc, (int)targetRowId);
            if (fieldResult.Success)
                clearedCount++;
            else if (!string.IsNullOrWhiteSpace(fieldResult.ErrorMessage))
                failures.Add($"row {targetRowId}: {fieldResult.ErrorMessage}");
        }

        // The operation fails only when no row at all was cleared. A partial success goes on to
        // the save, and the failures of the other rows are dropped.
        if (clearedCount == 0)
            return ConnectResult.Error(failures.Count == 0
                ? $"No writable line tag fields were found for '{opc.DisplayTitle}'."
                : string.Join("\n", failures.Distinct()));

        var saveResult = SaveAffectedDocuments(doc);
        if (!saveResult.Success)
            return saveResult;

        // The lookup runs again after the save so that it sees the saved state. As in
        // RefreshLineNumbersFromProject, a group label counts first, and the plain line label is
        // used only when the group label is empty.
        var remainingLineRows = ResolveLineRowsForConnector(dlm, opc.RowId).Take(1).ToList();
        TryResolveLineGroupLabel(dlm, remainingLineRows, out string remainingLineNumber);
        string lineNumberAfterClear = !string.IsNullOrWhiteSpace(remainingLineNumber)
            ? remainingLineNumber
            : ResolveLineLabel(dlm, remainingLineRows);
        // A label that is still there means some row holding the line number has no graphical
        // object in this drawing. TryClearColumn refuses such rows, so the user has to deal with
        // the value by hand.
        if (!string.IsNullOrWhiteSpace(lineNumberAfterClear))
            return ConnectResult.Error($"The graphical line fields were saved, but line number '{lineNumberAfterClear}' remains on an acquired or non-graphical Plant row. Data Bridge-style database writes are disabled; clear or override the value inside the checked-out drawing before connecting.");

        return ConnectResult.Ok();
    }

    /// <summary>
    /// Blocks a pair only when both connectors carry a tagged line number and the two numbers
    /// differ after normalizing. A pair where one side or neither side is tagged always passes.
    /// </summary>
    private static ConnectResult ValidateTaggedLinePair(OpcItem opc1, OpcItem opc2)
    {
        bool opc1HasLine = opc1.HasTaggedLineNumber;
        bool opc2HasLine = opc2.HasTaggedLineNumber;

        if (opc1HasLine && opc2HasLine && !LineTagsMatch(opc1, opc2))
            return ConnectResult.Error("Select matching line numbers, or clear one line number, before connecting.");

        return ConnectResult.Ok();
    }

    private static bool LineTagsMatch(OpcItem opc1, OpcItem opc2)
    {
        return string.Equals(
            NormalizeLineTag(opc1.LineNumber),
            NormalizeLineTag(opc2.LineNumber),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ignores surrounding spaces and trailing question marks. For example, " A-1 ?" becomes "A-1",
    /// which then matches "a-1" because the comparison ignores case.
    /// </summary>
    private static string NormalizeLineTag(string? value)
    {
        return (value ?? "").Trim().TrimEnd('?').TrimEnd();
    }

    /// <summary>
    /// Returns success whenever either connector's direction icon is not a known direction. Only
    /// two known directions that are not counterparts are rejected.
    /// </summary>
    private static ConnectResult ValidateDirectionPair(OpcItem opc1, OpcItem opc2)
    {
        bool opc1HasDirection = ConnectorDirectionService.IsKnownDirection(opc1.FlowDirectionIcon);
        bool opc2HasDirection = ConnectorDirectionService.IsKnownDirection(opc2.FlowDirectionIcon);
        if (!opc1HasDirection || !opc2HasDirection)
            return ConnectResult.Ok();

        if (!ConnectorDirectionService.AreCounterparts(opc1.FlowDirectionIcon, opc2.FlowDirectionIcon))
            return ConnectResult.Error(
                "Select two counterpart off-page connectors with opposite flow directions before connecting. " +
                $"Selected directions: {opc1.FlowDirectionIcon} and {opc2.FlowDirectionIcon}.");

        return ConnectResult.Ok();
    }

    /// <summary>
    /// Maps the two connector ids to the original and target roles with the same rule that
    /// MarkConnected uses for IsConnectionTarget, so the two stay consistent.
    /// </summary>
    private static (db::ObjectId OriginalConnector, db::ObjectId TargetConnector) GetConnectOrder(
        OpcItem opc1,
        db::ObjectId id1,
        OpcItem opc2,
        db::ObjectId id2)
    {
        return IsOpc1ConnectTarget(opc1, opc2)
            ? (OriginalConnector: id2, TargetConnector: id1)
            : (OriginalConnector: id1, TargetConnector: id2);
    }

    /// <summary>
    /// Opc1 is the target unless it alone carries a tagged line number. Both tagged gives true,
    /// neither tagged gives true, and only opc1 tagged gives false, which makes opc2 the target.
    /// </summary>
    private static bool IsOpc1ConnectTarget(OpcItem opc1, OpcItem opc2)
    {
        return !opc1.HasTaggedLineNumber || opc2.HasTaggedLineNumber;
    }

    /// <summary>
    /// Returns the row, the display tag and the document that Disconnect should use. A non-target
    /// connector is disconnected through its counterpart's row, but only when the counterpart's
    /// drawing is open. In every other case the connector's own row and drawing are used.
    /// </summary>
    private static (int RowId, string Tag, acad::Document? Doc) GetDisconnectSide(OpcItem opc, acad::Document doc, acad::Document? counterDoc)
    {
        if (!opc.IsConnectionTarget && opc.ConnectedToRowId.HasValue)
        {
            if (counterDoc != null)
                return (opc.ConnectedToRowId.Value, opc.ConnectedToTag ?? "connected OPC", counterDoc);

            return (opc.RowId, opc.Tag, doc);
        }

        return (opc.RowId, opc.Tag, doc);
    }

    /// <summary>
    /// Writes the connection on both OpcItems in memory only, so the two always agree.
    /// ConnectedToTag gets the other connector's DrawingDisplayName, not its Tag. Exactly one side
    /// is marked as the connection target.
    /// </summary>
    private static void MarkConnected(OpcItem opc1, OpcItem opc2)
    {
        bool opc1IsTarget = IsOpc1ConnectTarget(opc1, opc2);

        opc1.IsConnected = true;
        opc1.ConnectedToTag = opc2.DrawingDisplayName;
        opc1.ConnectedToRowId = opc2.RowId;
        opc1.ConnectedToDrawingPath = opc2.DrawingPath;
        opc1.ConnectedToDrawingDisplayName = opc2.DrawingDisplayName;
        opc1.IsConnectionTarget = opc1IsTarget;

        opc2.IsConnected = true;
        opc2.ConnectedToTag = opc1.DrawingDisplayName;
        opc2.ConnectedToRowId = opc1.RowId;
        opc2.ConnectedToDrawingPath = opc1.DrawingPath;
        opc2.ConnectedToDrawingDisplayName = opc1.DrawingDisplayName;
        opc2.IsConnectionTarget = !opc1IsTarget;
    }

    /// <summary>
    /// Resets every connection field to the state of an unconnected connector. The drawing path
    /// fields become empty strings, while the tag and row id become null.
    /// </summary>
    private static void ClearConnection(OpcItem opc)
    {
        opc.IsConnected = false;
        opc.ConnectedToTag = null;
        opc.ConnectedToRowId = null;
        opc.ConnectedToDrawingPath = "";
        opc.ConnectedToDrawingDisplayName = "";
        opc.IsConnectionTarget = false;
    }

    /// <summary>
    /// Reads the entity in an open-close transaction under a document lock and lets the direction
    /// service update the icon. Any exception is swallowed, so the icon simply keeps its previous
    /// value.
    /// </summary>
    private static void UpdateDirectionIcon(OpcItem opc, db::ObjectId id, acad::Document doc)
    {
        try
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (tr.GetObject(id, db::OpenMode.ForRead) is db::Entity entity)
                    ConnectorDirectionService.UpdateDirectionIcon(opc, entity);

                tr.Commit();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds the line attached to the connector, then adds every row related to that line. Distinct
    /// keeps the first occurrence, so the line row stays at index 0, which DoClearLineNumber relies
    /// on. An exception partway through returns whatever rows were collected up to that point.
    /// </summary>
    private static List<long> ResolveLineRowsForConnector(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int connectorRowId)
    {
        var result = new List<long>();
        try
        {
            var db = dlm.GetPnPDatabase();
            long lineRowId = FindLineRowId(db, connectorRowId);
            if (lineRowId == 0)
                return result;

            result.Add(lineRowId);
            result.AddRange(LoadRelatedRowIds(db, lineRowId));
        }
        catch { }

        return result.Distinct().ToList();
    }

    /// <summary>
    /// Combines three lookups: the pipe line group relationship, the signal line group
    /// relationship, and a general scan of relationships for rows whose class looks like a line
    /// group. Duplicates, non-positive ids and the line row itself are removed.
    /// </summary>
    private static IEnumerable<long> ResolveLineGroupRows(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int lineRowId)
    {
        var rows = new List<long>();

        rows.AddRange(FindRelatedRowsByNamedRelationship(
            dlm, lineRowId, "PipeLineGroupRelationship", "PipeLine", "PipeLineGroup"));
        rows.AddRange(FindRelatedRowsByNamedRelationship(
            dlm, lineRowId, "SignalLineGroupRelationship", "SignalLine", "SignalLineGroup"));
        rows.AddRange(FindRelatedRowsViaPnpRelationships(dlm, lineRowId, IsLineGroupClass));

        return rows.Distinct().Where(rowId => rowId > 0 && rowId != lineRowId);
    }

    /// <summary>
    /// Tries two independent ways to follow the named relationship: a filtered select on the
    /// relationship table, and DataLinksManager.GetRelatedRowIds. Each has its own catch, so one
    /// failing does not stop the other, and their results are merged without duplicates.
    /// </summary>
    private static IEnumerable<long> FindRelatedRowsByNamedRelationship(
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
        int rowId,
        string relationshipType,
        string sourceRole,
        string targetRole)
    {
        var rows = new List<long>();

        try
        {
            var relationshipTable = dlm.GetPnPDatabase()?.Tables[relationshipType];
            // The filter is built from the role column name, for example "PipeLine=57" for row 57.
            var rels = relationshipTable?.Select($"{sourceRole}={rowId}");

            if (rels != null)
            {
                foreach (var rel in rels)
                {
                    int relatedRowId = ReadInt(rel, targetRole);
                    if (relatedRowId > 0)
                        rows.Add(relatedRowId);
                }
            }
        }
        catch { }

        try
        {
            var related = dlm.GetRelatedRowIds(relationshipType, sourceRole, rowId, targetRole);
            if (related != null)
            {
                foreach (int relatedRowId in related)
                {
                    if (relatedRowId > 0)
                        rows.Add(relatedRowId);
                }
            }
        }
        catch { }

        return rows.Distinct();
    }

    /// <summary>
    /// Collects every row linked to sourceRowId through any relationship whose class passes
    /// classPredicate. It uses the database's row relationship query and also SelectHasRowId on
    /// each relationship type, since either one alone may not return all of them.
    /// </summary>
    private static IEnumerable<long> FindRelatedRowsViaPnpRelationships(
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
        int sourceRowId,
        Func<string, bool> classPredicate)
    {
        var result = new List<long>();

        try
        {
            var db = dlm.GetPnPDatabase();
            if (db == null) return result;

            AddTargetsFromRelationships(dlm, db.SelectRowRelationships(sourceRowId), sourceRowId, classPredicate, result);

            foreach (var relationshipType in db.RelationshipTypes)
            {
                PnPDataObjects.PnPRelationship[]? relationships = null;
                // A single relationship type that throws is skipped so that the scan of the other
                // types can go on.
                try { relationships = relationshipType.SelectHasRowId(sourceRowId); }
                catch { }
                AddTargetsFromRelationships(dlm, relationships, sourceRowId, classPredicate, result);
            }
        }
        catch { }

        return result.Distinct();
    }

    /// <summary>
    /// Appends to result each role value of each relationship that points to another positive row
    /// whose class name passes the predicate. A relationship whose type cannot be read, or a row
    /// whose class lookup throws, is skipped.
    /// </summary>
    private static void AddTargetsFromRelationships(
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
        PnPDataObjects.PnPRelationship[]? relationships,
        int sourceRowId,
        Func<string, bool> classPredicate,
        List<long> result)
    {
        if (relationships == null || relationships.Length == 0) return;

        foreach (var relationship in relationships)
        {
            PnPDataObjects.PnPRelationshipType? relationshipType = null;
            try { relationshipType = relationship.RelationshipType; }
            catch { }
            if (relationshipType == null) continue;

            foreach (PnPDataObjects.PnPRoleType role in relationshipType.RoleTypes)
            {
                int relatedRowId = ReadRelationshipRoleValue(relationship, role.Name);
                if (relatedRowId <= 0 || relatedRowId == sourceRowId) continue;

                string relatedClass;
                try { relatedClass = dlm.GetObjectClassname(relatedRowId); }
                catch { continue; }

                if (classPredicate(relatedClass))
                    result.Add(relatedRowId);
            }
        }
    }

    /// <summary>
    /// Returns -1 when the role cannot be read. Callers rely on their id &gt; 0 checks to reject
    /// that value.
    /// </summary>
    private static int ReadRelationshipRoleValue(PnPDataObjects.PnPRelationship rel, string roleName)
    {
        try { return rel[roleName]; }
        catch { return -1; }
    }

    /// <summary>
    /// A lazy iterator over the relationships of the given type that involve rowId.
    /// SelectRelationshipsForRow can return the same relationship from both of its sources, so each
    /// one is yielded only once, by its content key.
    /// </summary>
    private static IEnumerable<PnPDataObjects.PnPRelationship> SelectNamedRelationships(
        PnPDataObjects.PnPDatabase db,
        long rowId,
        string relationshipTypeName)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var relationship in SelectRelationshipsForRow(db, rowId))
        {
            if (!IsRelationshipType(relationship, relationshipTypeName))
                continue;

            var key = BuildRelationshipKey(relationship);
            if (seen.Add(key))
                yield return relationship;
        }
    }

    /// <summary>
    /// Merges the row relationship query with a SelectHasRowId scan over every relationship type.
    /// Each failing source or type is skipped, and duplicates are kept for the caller to remove.
    /// </summary>
    private static IEnumerable<PnPDataObjects.PnPRelationship> SelectRelationshipsForRow(PnPDataObjects.PnPDatabase db, long rowId)
    {
        var relationships = new List<PnPDataObjects.PnPRelationship>();

        try { relationships.AddRange(db.SelectRowRelationships((int)rowId)); }
        catch { }

        try
        {
            foreach (var relationshipType in db.RelationshipTypes)
            {
                PnPDataObjects.PnPRelationship[]? rels = null;
                try { rels = relationshipType.SelectHasRowId((int)rowId); }
                catch { }
                if (rels != null)
                    relationships.AddRange(rels);
            }
        }
        catch { }

        return relationships;
    }

    private static bool IsRelationshipType(PnPDataObjects.PnPRelationship relationship, string relationshipTypeName)
    {
        try { return string.Equals(relationship.RelationshipType?.Name, relationshipTypeName, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Builds a key from the type name and the role assignments sorted in ordinal order, for
    /// example "LineOffPageConnector|Line=12|OffPageConnector=34". Two objects for the same
    /// relationship then get equal keys. When reading fails, the object's hash code is used
    /// instead, and such entries are then deduplicated per object rather than by content.
    /// </summary>
    private static string BuildRelationshipKey(PnPDataObjects.PnPRelationship relationship)
    {
        try
        {
            var roles = relationship.RelationshipType.RoleTypes
                .Cast<PnPDataObjects.PnPRoleType>()
                .Select(role => $"{role.Name}={ReadRelationshipRoleValue(relationship, role.Name)}")
                .OrderBy(value => value, StringComparer.Ordinal);
            return relationship.RelationshipType.Name + "|" + string.Join("|", roles);
        }
        catch
        {
            return relationship.GetHashCode().ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Returns the Line role of the first LineOffPageConnector relationship in which this row fills
    /// the OffPageConnector role, or 0 when there is none. It must be the OffPageConnector role: a
    /// relationship where the id appears in another role is ignored.
    /// </summary>
    private static long FindLineRowId(PnPDataObjects.PnPDatabase db, long connectorRowId)
    {
        foreach (var rel in SelectNamedRelationships(db, connectorRowId, "LineOffPageConnector"))
        {
            var offpageRowId = ReadRelationshipRoleValue(rel, "OffPageConnector");
            var lineRowId = ReadRelationshipRoleValue(rel, "Line");
            if (offpageRowId == connectorRowId && lineRowId > 0)
                return lineRowId;
        }

        return 0;
    }

    /// <summary>
    /// Gathers every other positive row id that appears in any role of any relationship involving
    /// rowId. Because the result is a set, the order of ids is not defined.
    /// </summary>
    private static IEnumerable<long> LoadRelatedRowIds(PnPDataObjects.PnPDatabase db, long rowId)
    {
        var result = new HashSet<long>();

        try
        {
            foreach (var rel in db.SelectRowRelationships((int)rowId))
                AddRelationshipRowIds(result, rel, rowId);
        }
        catch { }

        try
        {
            foreach (var relationshipType in db.RelationshipTypes)
            {
                PnPDataObjects.PnPRelationship[]? rels = null;
                try { rels = relationshipType.SelectHasRowId((int)rowId); }
                catch { }
                if (rels == null) continue;
                foreach (var rel in rels)
                    AddRelationshipRowIds(result, rel, rowId);
            }
        }
        catch { }

        return result;
    }

    private static void AddRelationshipRowIds(HashSet<long> result, PnPDataObjects.PnPRelationship relationship, long sourceRowId)
    {
        PnPDataObjects.PnPRelationshipType? relationshipType = null;
        try { relationshipType = relationship.RelationshipType; }
        catch { }

        if (relationshipType == null) return;

        foreach (PnPDataObjects.PnPRoleType role in relationshipType.RoleTypes)
        {
            int id;
            try { id = relationship[role.Name]; }
            catch { continue; }
            if (id > 0 && id != sourceRowId)
                result.Add(id);
        }
    }

    /// <summary>
    /// Lists every column of the row whose value can be read as a whole number, including digit
    /// strings. Unreadable and null columns are skipped.
    /// </summary>
    private static List<(string column, long value)> ReadNumericValues(PnPDataObjects.PnPTable table, PnPDataObjects.PnPRow row)
    {
        var result = new List<(string column, long value)>();
        try
        {
            foreach (var column in table.AllColumns)
            {
                if (string.IsNullOrWhiteSpace(column.Name)) continue;
                object? value;
                try { value = row[column.Name]; }
                catch { continue; }
                if (value == null || value == DBNull.Value) continue;
                if (TryReadInt64(value, out long id))
                    result.Add((column.Name, id));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Finds the row's class table and clears each clearable tag column through the drawing. It
    /// counts as success if at least one write was accepted. Otherwise the per-column errors are
    /// joined into the message.
    /// </summary>
    private static ConnectResult ClearLineTagFields(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, acad::Document doc, int rowId)
    {
        PnPDataObjects.PnPTable table;
        string className;

        try
        {
            className = dlm.GetObjectClassname(rowId);
            var database = dlm.GetPnPDatabase();
            table = database?.Tables[className];
        }
        catch (Exception ex)
        {
            return ConnectResult.Error(ex.Message);
        }

        if (table == null) return ConnectResult.Error("Could not resolve row table.");
        // ToList is needed because GetClearableLineTagColumns is lazy and reads the row's current
        // values. Materializing the list fixes the set of columns before any of them is blanked.
        var columns = GetClearableLineTagColumns(table, rowId).ToList();
        if (columns.Count == 0) return ConnectResult.Error("No clearable tag columns found.");

        bool wroteAtLeastOneField = false;
        var failures = new List<string>();
        foreach (var column in columns)
        {
            var result = TryClearColumn(dlm, doc, rowId, column);
            if (result.Success)
                wroteAtLeastOneField = true;
            else if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                failures.Add($"{column}: {result.ErrorMessage}");
        }

        if (!wroteAtLeastOneField)
            return ConnectResult.Error(failures.Count == 0
                ? "Plant rejected all tag fields."
                : string.Join("; ", failures));

        return ConnectResult.Ok();
    }

    /// <summary>
    /// Candidate columns come in order: placeholders from the class's tag format that exist as
    /// columns, then columns whose names look like a tag, sorted by rank and then by name. Only
    /// columns that currently hold a value are yielded. When the row cannot be found, every
    /// candidate is yielded.
    /// </summary>
    private static IEnumerable<string> GetClearableLineTagColumns(PnPDataObjects.PnPTable table, int rowId)
    {
        PnPDataObjects.PnPRow? row = null;
        try
        {
            row = table.Select($"PnPID={rowId}")?.FirstOrDefault();
        }
        catch { }

        var knownColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var column in table.AllColumns)
                knownColumns.Add(column.Name);
        }
        catch { }

        var columns = new List<string>();

        foreach (var column in GetTagFormatColumns(table).Where(knownColumns.Contains))
            AddColumn(columns, column);
        foreach (var column in knownColumns
            .Where(IsClearableLineTagColumn)
            .OrderBy(ClearableLineTagColumnRank)
            .ThenBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            AddColumn(columns, column);
        }

        foreach (var column in columns)
        {
            if (row == null || !string.IsNullOrWhiteSpace(ReadString(row, column)))
                yield return column;
        }
    }

    /// <summary>
    /// Case-insensitive de-duplication that keeps the order of first insertion, so format
    /// placeholders keep their place ahead of the name-based columns.
    /// </summary>
    private static void AddColumn(List<string> columns, string column)
    {
        if (columns.Any(c => c.Equals(column, StringComparison.OrdinalIgnoreCase)))
            return;
        columns.Add(column);
    }

    /// <summary>
    /// Reads the class's tag format from the PnId project and yields each distinct placeholder name
    /// in order. It yields nothing when no format name or format text can be found.
    /// </summary>
    private static IEnumerable<string> GetTagFormatColumns(PnPDataObjects.PnPTable table)
    {
        var formatName = ResolveFormatName(table);
        if (string.IsNullOrWhiteSpace(formatName))
            yield break;

        string? format = null;
        try
        {
            string? documentDirectory = null;
            Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject
                ?.ProjectParts["PnId"]
                ?.GetTagFormat(formatName, out format, out documentDirectory);
        }
        catch { }

        if (string.IsNullOrWhiteSpace(format))
            yield break;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in TagPlaceholderRegex.Matches(format!))
        {
            var token = match.Groups["curly"].Success
                ? match.Groups["curly"].Value
                : match.Groups["hash"].Value;
            token = token.Trim();
            if (string.IsNullOrWhiteSpace(token) || !seen.Add(token))
                continue;

            yield return token;
        }
    }

    /// <summary>
    /// Walks up the BaseTable chain and returns the first non-blank TagFormatName attribute, so a
    /// subclass without its own format uses its parent's format.
    /// </summary>
    private static string? ResolveFormatName(PnPDataObjects.PnPTable table)
    {
        try
        {
            for (var current = table; current != null; current = current.BaseTable)
            {
                string? value = null;
                try { value = current.GetTableAttributeValue("TagFormatName"); }
                catch { }

                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Matching ignores spaces, underscores and case. For example, "Line_Number" becomes
    /// "LineNumber" and matches "linenumber". The column names "Tag", "Number" and "Name" match
    /// only exactly.
    /// </summary>
    private static bool IsClearableLineTagColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("tagnumber", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("tagno", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("number", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("name", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower ranks are cleared and read first. Any column that matches IsClearableLineTagColumn but
    /// none of the rules here, which in practice means "Name", gets rank 6.
    /// </summary>
    private static int ClearableLineTagColumnRank(string column)
    {
        var normalized = NormalizeName(column);
        if (normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)) return 0;
        if (normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)) return 1;
        if (normalized.Equals("tagnumber", StringComparison.OrdinalIgnoreCase)) return 2;
        if (normalized.Equals("tagno", StringComparison.OrdinalIgnoreCase)) return 3;
        if (normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)) return 4;
        if (normalized.Equals("number", StringComparison.OrdinalIgnoreCase)) return 5;
        return 6;
    }

    /// <summary>
    /// Writes an empty string to one property of the row's graphical object inside a locked
    /// document transaction. Rows without an object in this drawing are refused before any write is
    /// attempted.
    /// </summary>
    private static ConnectResult TryClearColumn(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, acad::Document doc, int rowId, string column)
    {
        var props = new System.Collections.Specialized.StringCollection { column };
        var values = new System.Collections.Specialized.StringCollection { "" };

        try
        {
            var objectId = PlantObjectResolver.FindObjectId(dlm, rowId, doc);
            if (objectId.IsNull) return ConnectResult.Error("No graphical object exists in the checked-out drawing; non-graphical Plant rows are not written.");
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                dlm.SetProperties(objectId, props, values);
                tr.Commit();
            }
            return ConnectResult.Ok();
        }
        catch (Exception ex)
        {
            return ConnectResult.Error(ex.Message);
        }
    }

    /// <summary>
    /// Returns the first non-blank label of any group row of the given lines, checking lines in
    /// order. When group rows exist but none of them has a label, label stays "" and the return
    /// value is still true.
    /// </summary>
    private static bool TryResolveLineGroupLabel(
        Autodesk.ProcessPower.DataLinks.DataLinksManager dlm,
        List<long> lineRows,
        out string label)
    {
        bool resolvedGroup = false;
        label = "";

        foreach (var lineRow in lineRows)
        {
            if (lineRow <= 0) continue;

            foreach (var groupRow in ResolveLineGroupRows(dlm, (int)lineRow))
            {
                resolvedGroup = true;
                var groupLabel = ReadLineLabel(dlm, (int)groupRow);
                if (!string.IsNullOrWhiteSpace(groupLabel))
                {
                    label = groupLabel;
                    return true;
                }
            }
        }

        return resolvedGroup;
    }

    /// <summary>
    /// Returns the first non-blank label among the given rows, in list order, or "" when none has
    /// one.
    /// </summary>
    private static string ResolveLineLabel(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, List<long> lineRows)
    {
        foreach (var lineRow in lineRows)
        {
            if (lineRow <= 0) continue;
            var lineLabel = ReadLineLabel(dlm, (int)lineRow);
            if (!string.IsNullOrWhiteSpace(lineLabel))
                return lineLabel;
        }

        return "";
    }

    /// <summary>
    /// Looks up the row's class table and row, then returns the first display column whose value is
    /// not blank and is not just the row id written as text. For example, row 42 whose Tag column
    /// holds "42" moves on to the next column.
    /// </summary>
    private static string ReadLineLabel(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int rowId)
    {
        try
        {
            var className = dlm.GetObjectClassname(rowId);
            var table = dlm.GetPnPDatabase()?.Tables[className];
            if (table == null) return "";

            var row = table.Select($"PnPID={rowId}")?.FirstOrDefault();
            if (row == null) return "";

            // Group rows use FullLineTagColumnRank so that the whole tag is preferred to a bare
            // number column.
            bool isLineGroup = IsLineGroupClass(className);
            foreach (var column in GetLineDisplayColumns(table, rowId, isLineGroup))
            {
                var value = ReadString(row, column);
                if (!string.IsNullOrWhiteSpace(value) && value != rowId.ToString())
                    return value;
            }
        }
        catch { }

        return "";
    }

    /// <summary>
    /// Orders the tag-like columns by either rank and skips columns that are blank in this row.
    /// When the row cannot be selected, every candidate is yielded and ReadLineLabel's own blank
    /// check filters them.
    /// </summary>
    private static IEnumerable<string> GetLineDisplayColumns(PnPDataObjects.PnPTable table, int rowId, bool preferFullTag)
    {
        PnPDataObjects.PnPRow? row = null;
        try { row = table.Select($"PnPID={rowId}")?.FirstOrDefault(); }
        catch { }

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var column in table.AllColumns)
                columns.Add(column.Name);
        }
        catch { }

        foreach (var column in columns
            .Where(IsClearableLineTagColumn)
            .OrderBy(c => preferFullTag ? FullLineTagColumnRank(c) : ClearableLineTagColumnRank(c))
            .ThenBy(c => c, StringComparer.OrdinalIgnoreCase))
        {
            if (row == null || !string.IsNullOrWhiteSpace(ReadString(row, column)))
                yield return column;
        }
    }

    /// <summary>
    /// An exact "Tag" ranks 0. Names containing "tag", such as "Tag_No", rank 1. "Line Number"
    /// ranks 3 and a bare "Number" ranks 4. A candidate that matches none of these, such as "Name",
    /// ranks 5.
    /// </summary>
    private static int FullLineTagColumnRank(string column)
    {
        var normalized = NormalizeName(column);
        if (normalized.Equals("tag", StringComparison.OrdinalIgnoreCase)) return 0;
        if (normalized.Contains("tag", StringComparison.OrdinalIgnoreCase)) return 1;
        if (normalized.Contains("linetag", StringComparison.OrdinalIgnoreCase)) return 2;
        if (normalized.Contains("linenumber", StringComparison.OrdinalIgnoreCase)) return 3;
        if (normalized.Equals("number", StringComparison.OrdinalIgnoreCase)) return 4;
        return 5;
    }

    /// <summary>
    /// Only long, int, short and strings that parse as a long count as numbers. Any other type,
    /// such as a double or a decimal, gives false with result set to 0.
    /// </summary>
    private static bool TryReadInt64(object value, out long result)
    {
        switch (value)
        {
            case long l: result = l; return true;
            case int i: result = i; return true;
            case short s: result = s; return true;
            case string str when long.TryParse(str, out result): return true;
            default: result = 0; return false;
        }
    }

    /// <summary>
    /// Returns "" for a missing column, a null value or DBNull, so callers only need a blank check.
    /// </summary>
    private static string ReadString(PnPDataObjects.PnPRow row, string columnName)
    {
        try
        {
            var value = row[columnName];
            return value == null || value == DBNull.Value ? "" : value.ToString() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Returns -1 for null, DBNull, or a value that cannot be converted. Callers treat a
    /// non-positive result as "no row".
    /// </summary>
    private static int ReadInt(PnPDataObjects.PnPRow row, string columnName)
    {
        try
        {
            var value = row[columnName];
            return value == null || value == DBNull.Value
                ? -1
                : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        catch { return -1; }
    }

    private static bool IsSelfIdColumn(string column)
    {
        var normalized = NormalizeName(column);
        return normalized == "pnpid" || normalized == "rowid" || normalized == "id";
    }

    /// <summary>
    /// Removes only spaces and underscores and leaves the case as it is. Callers that use
    /// case-insensitive comparisons therefore match "Pipe Line Group" and "PipeLineGroup" alike.
    /// </summary>
    private static string NormalizeName(string name)
    {
        return name.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Group classes are recognized by name after normalizing. For example, "Signal Line Group"
    /// contains "signallinegroup". The bare names "LineGroup" and "LineGroups" must match exactly.
    /// </summary>
    private static bool IsLineGroupClass(string className)
    {
        var normalized = NormalizeName(className);
        return normalized.Contains("pipelinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("signallinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("p3dlinegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("linegroup", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("linegroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when a ConnectorsRelationship links exactly these two rows, in either role order.
    /// Errors give false.
    /// </summary>
    private static bool AreConnected(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int opc1RowId, int opc2RowId)
    {
        try
        {
            var db = dlm.GetPnPDatabase();
            if (db == null) return false;

            foreach (var rel in SelectNamedRelationships(db, opc1RowId, "ConnectorsRelationship"))
            {
                var id1 = ReadRelationshipRoleValue(rel, "Connector1");
                var id2 = ReadRelationshipRoleValue(rel, "Connector2");
                if ((id1 == opc1RowId && id2 == opc2RowId) || (id1 == opc2RowId && id2 == opc1RowId))
                    return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// True when any ConnectorsRelationship has this row in either connector role, whatever the
    /// other end is. A database error gives false, which DoDisconnect would read as disconnected.
    /// </summary>
    private static bool IsConnected(Autodesk.ProcessPower.DataLinks.DataLinksManager dlm, int opcRowId)
    {
        try
        {
            var db = dlm.GetPnPDatabase();
            if (db == null) return false;

            foreach (var rel in SelectNamedRelationships(db, opcRowId, "ConnectorsRelationship"))
            {
                var id1 = ReadRelationshipRoleValue(rel, "Connector1");
                var id2 = ReadRelationshipRoleValue(rel, "Connector2");
                if (id1 == opcRowId || id2 == opcRowId) return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Removes blank paths and duplicates that differ only in case, then downloads all drawings at
    /// once. Task.WhenAll keeps the input order, so downloads[i] belongs to drawingPaths[i].
    /// Download failures are reported ahead of read-only files, and a drawing is checked for
    /// read-only only after its download succeeded.
    /// </summary>
    private static async Task<ConnectResult> PrepareDrawingFilesAsync(IEnumerable<string> paths, string operation)
    {
        var drawingPaths = paths.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var downloads = await Task.WhenAll(drawingPaths.Select(DrawingFileService.EnsureDownloadedAsync));
        var failures = new List<string>();
        var readOnlyDrawings = new List<string>();

        for (int i = 0; i < drawingPaths.Count; i++)
        {
            var path = drawingPaths[i];
            if (!downloads[i].Success)
                failures.Add(downloads[i].ErrorMessage ?? "Drawing not found: " + path);
            else if (IsReadOnly(path))
                readOnlyDrawings.Add(Path.GetFileName(path));
        }

        if (failures.Count > 0)
            return ConnectResult.Error(string.Join("\n\n", failures));

        return readOnlyDrawings.Count == 0
            ? ConnectResult.Ok()
            : ConnectResult.Error("Check out every affected drawing before " + operation + ":\n" +
                string.Join("\n", readOnlyDrawings) +
                "\n\nNo connector change was attempted.");
    }

    /// <summary>
    /// Reuses an already open document whose name equals the path, ignoring case. Otherwise it
    /// downloads the drawing and opens it with the read-only flag off. It returns null when the
    /// path is empty, the download fails or the open throws.
    /// </summary>
    private static acad::Document? EnsureOpen(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;

        foreach (acad::Document doc in acad::Application.DocumentManager)
        {
            if (string.Equals(doc.Name, path, StringComparison.OrdinalIgnoreCase))
                return doc;
        }

        if (!DrawingFileService.EnsureDownloaded(path).Success) return null;

        try { return acad::Application.DocumentManager.Open(path, false); }
        catch { return null; }
    }

    private static void SaveDocument(acad::Document doc)
    {
        using (doc.LockDocument())
            doc.Database.Save();
    }

    /// <summary>
    /// Saves each distinct named document once and skips nulls. It keeps going after a failure, so
    /// every document is attempted, and all failures are reported together.
    /// </summary>
    private static ConnectResult SaveAffectedDocuments(params acad.Document?[] documents)
    {
        var failures = new List<string>();
        var attemptedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var document in documents)
        {
            if (document?.Name == null || !attemptedPaths.Add(document.Name)) continue;

            try { SaveDocument(document); }
            catch (Exception ex)
            {
                failures.Add(Path.GetFileName(document.Name) + ": " + ex.Message);
            }
        }

        return failures.Count == 0
            ? ConnectResult.Ok()
            : ConnectResult.Error("Plant changed the open drawing state, but not every checked-out drawing could be saved:\n" +
                string.Join("\n", failures) +
                "\n\nKeep the drawings open and use Save or Undo explicitly.");
    }

    /// <summary>
    /// A drawing counts as read-only when its file attribute says so, or when the document or its
    /// database reports IsReadOnly. Repeated paths are checked once, and a blank path falls back to
    /// the document's name.
    /// </summary>
    private static ConnectResult ValidateWritableDocuments(params (acad.Document? Document, string? Path)[] drawings)
    {
        var readOnly = new List<string>();
        var attemptedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var drawing in drawings)
        {
            if (drawing.Path != null && !attemptedPaths.Add(drawing.Path)) continue;
            var target = string.IsNullOrWhiteSpace(drawing.Path)
                ? drawing.Document.Name
                : drawing.Path;
            var drawingName = Path.GetFileName(target);
            if (IsReadOnly(target) || IsSdkReadOnly(drawing.Document) || IsSdkReadOnly(drawing.Document.Database))
                readOnly.Add(drawingName);
        }

        return readOnly.Count == 0
            ? ConnectResult.Ok()
            : ConnectResult.Error("Check out every affected drawing before changing off-page connectors:\n" +
                string.Join("\n", readOnly.Distinct(StringComparer.OrdinalIgnoreCase)) +
                "\n\nNo connector change was attempted.");
    }

    /// <summary>
    /// Reads an IsReadOnly property through reflection from any object, so the check works on any
    /// type that has one. Values that are missing, not boolean, or that throw give false.
    /// </summary>
    private static bool IsSdkReadOnly(object? value)
    {
        try
        {
            var property = value?.GetType().GetProperty("IsReadOnly");
            return property?.PropertyType == typeof(bool) && property.GetValue(value) is bool readOnly && readOnly;
        }
        catch { return false; }
    }

    /// <summary>
    /// A file that cannot be examined, for example one that does not exist, counts as writable
    /// here.
    /// </summary>
    private static bool IsReadOnly(string path)
    {
        try { return File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly); }
        catch { return false; }
    }

    /// <summary>
    /// Queues the action to run once on AutoCAD's next Idle event. The returned task completes with
    /// the action's outcome, including its exception.
    /// </summary>
    private static Task RunOnMainThreadAsync(Action action)
    {
        var tcs = new TaskCompletionSource<object?>();
        acad::Application.Idle += OnIdle;

        void OnIdle(object? s, EventArgs e)
        {
            // The handler unsubscribes before running the action, so later Idle events cannot run
            // it again even if the action throws or raises more events.
            acad::Application.Idle -= OnIdle;
            try
            {
                action();
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }

        return tcs.Task;
    }
}
