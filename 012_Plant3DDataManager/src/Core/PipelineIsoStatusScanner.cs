/*
 * Computes, for each pipeline group row in the pipeline-groups scope, which isometric annotations
 * and conditions its drawings contain: location points, floor symbols, flow arrows, insulation,
 * breaks, open ends and comments on them. Rows are bucketed by affected drawing path, and per
 * drawing it builds maps from part row ids and line tags to group ids. It then walks each
 * drawing's model space in time-boxed batches, classifying pipes and the markers connected to
 * them. Flags and object targets accumulate in one MutableStatus per group across all drawings and
 * are turned into PipelineIsoStatus records at the end. An optional checkpoint delegate is awaited
 * between drawings and batches; cancellation propagates, while other read failures are swallowed.
 */
using System.Collections;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DDataManager.Models;
using AcadCore = Autodesk.AutoCAD.ApplicationServices.Core;

namespace Plant3DDataManager.Core;

internal static partial class PipelineIsoStatusScanner
{
    /// <summary>
    /// Blocks on ScanAsync with no checkpoint. With nothing to await inside the scan, the whole
    /// scan completes on the calling thread.
    /// </summary>
    public static IReadOnlyDictionary<int, PipelineIsoStatus> Scan(IEnumerable<DataManagerRow> rows)
    {
        return ScanAsync(rows).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The result has one entry per qualifying group, keyed by the group's RowId. Part rows are
    /// only used for lookup, and a part that belongs to several groups updates each of them.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, PipelineIsoStatus>> ScanAsync(
        IEnumerable<DataManagerRow> rows,
        Func<Task>? checkpoint = null)
    {
        var groups = rows
            .Where(row => row.IsPipelineGroup && row.Context.Scope == ProjectScope.PipingPipelineGroups)
            .ToList();
        // HasInsulation is seeded from the group's own property values, so a group can report
        // insulation even when none of its drawings can be found or read. ToDictionary throws on a
        // repeated group RowId.
        var statuses = groups.ToDictionary(
            row => row.RowId,
            row => new MutableStatus
            {
                HasInsulation = HasInsulation(row.Values),
            });
        // This early return is what makes groups[0] below safe to index.
        if (groups.Count == 0)
        {
            return new Dictionary<int, PipelineIsoStatus>();
        }

        // Flattens (group, drawing) pairs, drops blank paths and buckets by path
        // case-insensitively. A drawing listed by several groups, or spelled with different
        // casing, is therefore opened and scanned once.
        var drawingGroups = groups
            .SelectMany(group => group.AffectedDrawings.Select(drawing => (Group: group, Drawing: drawing)))
            .Where(item => !string.IsNullOrWhiteSpace(item.Drawing.Path))
            .GroupBy(item => item.Drawing.Path, StringComparer.OrdinalIgnoreCase);

        foreach (var drawingGroup in drawingGroups)
        {
            // Awaited before each drawing, so the caller can yield or cancel between files.
            if (checkpoint is not null)
            {
                await checkpoint();
            }

            var path = drawingGroup.Key;
            // Built per drawing: maps each part row id to every group that claims it on this
            // drawing. A row shared by two groups maps to both ids, and the scan credits both.
            var rowIdToGroupIds = new Dictionary<int, HashSet<int>>();
            // Case-insensitive map from line tag to groups, used to attach insulation symbols that
            // carry a tag but are not linked to a group's part row.
            var lineTagToGroupIds = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in drawingGroup)
            {
                // Appending the group's own RowId lets objects linked directly to the group row
                // count as well as its member parts.
                foreach (var rowId in item.Group.AffectedRowIds.Append(item.Group.RowId))
                {
                    if (!rowIdToGroupIds.TryGetValue(rowId, out var groupIds))
                    {
                        rowIdToGroupIds[rowId] = groupIds = [];
                    }

                    groupIds.Add(item.Group.RowId);
                }

                foreach (var lineTag in PipelineLineTags(item.Group))
                {
                    if (!lineTagToGroupIds.TryGetValue(lineTag, out var groupIds))
                    {
                        lineTagToGroupIds[lineTag] = groupIds = [];
                    }

                    groupIds.Add(item.Group.RowId);
                }
            }

            // Every drawing is scanned with the first group's context, whose DataLinksManager
            // resolves row ids and properties. The statuses dictionary is shared, so findings from
            // later drawings add to earlier ones.
            await ScanDrawingAsync(path, groups[0].Context, rowIdToGroupIds, lineTagToGroupIds, statuses, checkpoint);
        }

        // Targets are chosen by priority. Insulation prefers confirmed symbols over insulated
        // pipes. Open ends prefer comments on open pipes, then any comment sphere, then the open
        // pipes themselves.
        return statuses.ToDictionary(
            item => item.Key,
            item => new PipelineIsoStatus(
                item.Value.HasLocationPoint,
                item.Value.HasFloorSymbol,
                item.Value.HasFlowArrow,
                item.Value.HasInsulation,
                item.Value.HasInsulationSymbol,
                item.Value.HasBreakPoint,
                item.Value.HasOpenEnd,
                item.Value.HasOpenEndComment,
                PreferredTargets(item.Value.InsulationSymbolTargets, item.Value.InsulatedPipeTargets),
                PreferredTargets(
                    item.Value.OpenEndCommentTargets,
                    item.Value.OpenEndCommentCandidateTargets,
                    item.Value.OpenEndPipeTargets)));
    }

    /// <summary>
    /// Scans the live database of a document already open in the editor, so its in-memory state is
    /// used and the file is not read a second time. Otherwise the DWG is loaded from disk if it
    /// exists.
    /// </summary>
    private static async Task ScanDrawingAsync(
        string path,
        ProjectPartContext context,
        IReadOnlyDictionary<int, HashSet<int>> rowIdToGroupIds,
        IReadOnlyDictionary<string, HashSet<int>> lineTagToGroupIds,
        IReadOnlyDictionary<int, MutableStatus> statuses,
        Func<Task>? checkpoint)
    {
        var openDocument = FindOpenDocument(path);
        if (openDocument is not null)
        {
            await ScanDatabaseAsync(
                path,
                openDocument.Database,
                context,
                rowIdToGroupIds,
                lineTagToGroupIds,
                statuses,
                checkpoint);
            return;
        }

        // A missing file is skipped, leaving the group statuses as they were.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            // Database(false, true) creates an empty database with no document attached, which
            // ReadDwgFile then fills. The share mode lets other processes keep the file open.
            using var database = new Database(false, true);
            database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            // CloseInput(true) loads every object into memory and releases the file before the
            // scan starts.
            database.CloseInput(true);
            await ScanDatabaseAsync(path, database, context, rowIdToGroupIds, lineTagToGroupIds, statuses, checkpoint);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the checkpoint is rethrown; any other failure, such as an
            // unreadable file, just skips this drawing.
            throw;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Snapshots the model space object ids in one short transaction, then walks them in batches.
    /// Each batch gets its own open-close transaction and ConnectionManager, so objects are not
    /// held open while the checkpoint is awaited.
    /// </summary>
    private static async Task ScanDatabaseAsync(
        string path,
        Database database,
        ProjectPartContext context,
        IReadOnlyDictionary<int, HashSet<int>> rowIdToGroupIds,
        IReadOnlyDictionary<string, HashSet<int>> lineTagToGroupIds,
        IReadOnlyDictionary<int, MutableStatus> statuses,
        Func<Task>? checkpoint)
    {
        try
        {
            ObjectId[] objectIds;
            using (var readTransaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var blockTable = (BlockTable)readTransaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var blockRecord = (BlockTableRecord)readTransaction
                    .GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // The id array is fixed here; objects erased later are filtered by the validity
                // check in the batch loop.
                objectIds = blockRecord.Cast<ObjectId>().ToArray();
                readTransaction.Commit();
            }

            // Property and message caches live for the whole drawing, so a marker connected to
            // several pipes is read once.
            var propertiesByObjectId = new Dictionary<ObjectId, IReadOnlyDictionary<string, string>>();
            var messageByObjectId = new Dictionary<ObjectId, bool>();

            // ReadProperties returns an empty map rather than throwing, so a failed lookup is
            // cached too and is not retried.
            IReadOnlyDictionary<string, string> ReadCachedProperties(Entity entity)
            {
                if (!propertiesByObjectId.TryGetValue(entity.ObjectId, out var properties))
                {
                    properties = ReadProperties(context, entity.ObjectId);
                    propertiesByObjectId[entity.ObjectId] = properties;
                }

                return properties;
            }

            var offset = 0;
            while (offset < objectIds.Length)
            {
                if (checkpoint is not null)
                {
                    await checkpoint();
                }

                // The HasCachedIsoMessage closure captures this transaction. That works because
                // the closure is only called while this batch's transaction is still open.
                var transaction = database.TransactionManager.StartOpenCloseTransaction();

                bool HasCachedIsoMessage(Entity entity)
                {
                    if (!messageByObjectId.TryGetValue(entity.ObjectId, out var hasMessage))
                    {
                        hasMessage = HasIsoMessage(entity, transaction);
                        messageByObjectId[entity.ObjectId] = hasMessage;
                    }

                    return hasMessage;
                }

                try
                {
                    using var connectionManager = new ConnectionManager();
                    var batchStart = offset;
                    var batchStopwatch = Stopwatch.StartNew();
                    // A batch ends after 100 objects or once 15 ms have elapsed. The offset ==
                    // batchStart clause forces at least one object per batch, so the loop keeps
                    // advancing even on slow objects. For example, 250 fast objects run as batches
                    // of 100, 100 and 50.
                    while (offset < objectIds.Length
                        && offset - batchStart < 100
                        && (offset == batchStart || batchStopwatch.ElapsedMilliseconds < 15))
                    {
                        var objectId = objectIds[offset++];
                        // Invalid or erased ids are skipped, and non-entity objects are skipped
                        // next.
                        if (!objectId.IsValid || objectId.IsErased)
                        {
                            continue;
                        }

                        if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity)
                        {
                            continue;
                        }

                        // Insulation symbols are matched to groups directly by their own row id or
                        // line tags, because they may not be connected to any pipe. The entity
                        // then still goes through the Part check below.
                        if (entity is IsoSymbol)
                        {
                            var directSymbolProperties = ReadCachedProperties(entity);
                            if (ReadInformationType(directSymbolProperties) is IsoInformationType.InsulationSymbol)
                            {
                                foreach (var groupId in FindDirectSymbolGroupIds(
                                             entity,
                                             context,
                                             rowIdToGroupIds,
                                             lineTagToGroupIds,
                                             directSymbolProperties))
                                {
                                    if (statuses.TryGetValue(groupId, out var status))
                                    {
                                        // A directly matched insulation symbol sets both the
                                        // insulation flag and the symbol flag.
                                        status.HasInsulation = true;
                                        status.HasInsulationSymbol = true;
                                        AddTarget(status.InsulationSymbolTargets, path, entity);
                                    }
                                }
                            }
                        }

                        if (entity is not Part part)
                        {
                            continue;
                        }

                        int rowId;
                        try
                        {
                            // Objects without a data link make FindAcPpRowId throw and are
                            // skipped. Only parts whose row id is in this drawing's map continue.
                            rowId = context.DataLinksManager.FindAcPpRowId(objectId);
                        }
                        catch
                        {
                            continue;
                        }

                        if (!rowIdToGroupIds.TryGetValue(rowId, out var groupIds))
                        {
                            continue;
                        }

                        // Open-end and insulation checks apply only to Pipe parts. Other parts
                        // still contribute markers through their connections below.
                        var hasOpenStaticPort = part is Pipe pipe && HasOpenStaticPort(pipe, connectionManager);
                        var hasInsulation = part is Pipe && HasInsulation(ReadCachedProperties(part));
                        foreach (var groupId in groupIds)
                        {
                            if (statuses.TryGetValue(groupId, out var status))
                            {
                                // Flags are OR-ed, so one finding from any pipe in any drawing
                                // sticks; nothing in the scan resets a flag to false.
                                status.HasOpenEnd |= hasOpenStaticPort;
                                status.HasInsulation |= hasInsulation;
                                if (hasOpenStaticPort)
                                {
                                    AddTarget(status.OpenEndPipeTargets, path, part);
                                }

                                if (hasInsulation)
                                {
                                    AddTarget(status.InsulatedPipeTargets, path, part);
                                }
                            }
                        }

                        // Markers are found through the part's connections. Each connected entity
                        // is classified by its information type property, and when that is absent,
                        // by class or layer tokens.
                        foreach (var connection in SafeConnections(connectionManager, objectId))
                        {
                            // A Null result means the part was on neither end of the connection,
                            // and that connection is skipped.
                            var otherObjectId = OtherObjectId(connection, objectId);
                            if (otherObjectId.IsNull
                                || transaction.GetObject(otherObjectId, OpenMode.ForRead, false) is not Entity marker)
                            {
                                continue;
                            }

                            var otherProperties = ReadCachedProperties(marker);
                            var informationType = ReadInformationType(otherProperties);
                            // An arrow counts if its property says FlowArrow, or if it has no
                            // information type but looks like an arrow symbol.
                            var isIsoArrow = informationType is IsoInformationType.FlowArrow
                                || informationType is IsoInformationType.None && IsIsoArrowMarker(marker);
                            // A message marker is a sphere-like marker whose extension dictionary
                            // holds non-blank message text.
                            var isMessage = IsIsoSphereMarker(marker) && HasCachedIsoMessage(marker);
                            // Insulation needs an IsoSymbol that either declares InsulationSymbol,
                            // or has no declared type, is not an arrow and passes the token
                            // heuristic. A marker declared as another type, such as LocationPoint,
                            // is never insulation.
                            var isInsulation = marker is IsoSymbol
                                && (informationType is IsoInformationType.InsulationSymbol
                                    || informationType is IsoInformationType.None && !isIsoArrow
                                    && IsInsulationMarker(
                                        marker,
                                        context,
                                        transaction,
                                        hasInsulation,
                                        isMessage));
                            foreach (var groupId in groupIds)
                            {
                                if (statuses.TryGetValue(groupId, out var status))
                                {
                                    status.HasLocationPoint |= informationType is IsoInformationType.LocationPoint;
                                    status.HasFloorSymbol |= informationType is IsoInformationType.FloorSymbol;
                                    status.HasFlowArrow |= isIsoArrow;
                                    status.HasInsulationSymbol |= isInsulation;
                                    status.HasBreakPoint |= informationType is IsoInformationType.BreakPoint;
                                    // An open-end comment needs both an open static port on this
                                    // pipe and a message marker connected to it.
                                    status.HasOpenEndComment |= hasOpenStaticPort && isMessage;
                                    if (isInsulation)
                                    {
                                        AddTarget(status.InsulationSymbolTargets, path, marker);
                                    }

                                    if (isMessage)
                                    {
                                        // Every message marker is recorded as a candidate and is
                                        // used as a target when no open pipe carries a comment.
                                        AddTarget(status.OpenEndCommentCandidateTargets, path, marker);
                                    }

                                    if (hasOpenStaticPort && isMessage)
                                    {
                                        AddTarget(status.OpenEndCommentTargets, path, marker);
                                    }
                                }
                            }
                        }
                    }

                    // Only reads were done, so committing just ends the transaction.
                    transaction.Commit();
                }
                finally
                {
                    transaction?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // Keep the grouping metadata intact even if ISO data cannot be read.
        }
    }

    /// <summary>
    /// A pipe is open-ended as soon as any static port is not connected. For a two-port pipe with
    /// only the first port connected, this returns true at the second port.
    /// </summary>
    private static bool HasOpenStaticPort(Pipe pipe, ConnectionManager connectionManager)
    {
        try
        {
            foreach (Port port in pipe.GetPorts(PortType.Static))
            {
                // Each port is tested as an (object id, port) pair against the batch's
                // ConnectionManager.
                using var pair = new Pair { ObjectId = pipe.ObjectId, Port = port };
                if (!connectionManager.IsConnected(pair))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Missing port data simply contributes no open-end evidence.
        }

        return false;
    }

    /// <summary>
    /// Collapses property names that differ only in case, keeping the first value and turning null
    /// into empty. A failure yields an empty map, which later reads as no information type and no
    /// insulation.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadProperties(ProjectPartContext context, ObjectId objectId)
    {
        try
        {
            return context.DataLinksManager.GetAllProperties(objectId, true)
                .GroupBy(property => property.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Value ?? "", StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Returns true for the first property whose name, stripped to letters and digits, mentions
    /// insulation but not symbol, and whose value is meaningful. For example, "Insulation Type" =
    /// "Hot" gives true. "Insulation Thickness" = "0" or "none" is skipped, while "2.5" is positive
    /// and gives true.
    /// </summary>
    private static bool HasInsulation(IReadOnlyDictionary<string, string> properties)
    {
        foreach (var (key, value) in properties)
        {
            var normalizedKey = new string(key.Where(char.IsLetterOrDigit).ToArray());
            if (!normalizedKey.Contains("insulation", StringComparison.OrdinalIgnoreCase)
                || normalizedKey.Contains("symbol", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Blank values and the listed negative words are ignored regardless of case.
            var trimmed = value.Trim();
            if (trimmed.Length == 0
                || trimmed.Equals("none", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("n/a", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("undefined", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("unspecified", StringComparison.OrdinalIgnoreCase)
                || trimmed == "-")
            {
                continue;
            }

            // Invariant culture is tried first, then the current culture, so "2,5" can still parse
            // where the comma is the decimal separator. Text that is not numeric falls through and
            // counts as insulation.
            if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numericValue)
                || double.TryParse(trimmed, out numericValue))
            {
                // Written as !(x > 0) so NaN is rejected along with zero and negatives.
                if (!(numericValue > 0))
                {
                    continue;
                }
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// The connections are copied into a list inside the try, so errors during enumeration are
    /// caught as well. A null or failed call yields no connections.
    /// </summary>
    private static IEnumerable<Connection> SafeConnections(ConnectionManager connectionManager, ObjectId objectId)
    {
        try
        {
            return connectionManager.GetConnections(objectId)?.Cast<Connection>().ToList() ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the opposite end of the connection from the given object, or ObjectId.Null if it
    /// matches neither end.
    /// </summary>
    private static ObjectId OtherObjectId(Connection connection, ObjectId objectId)
    {
        try
        {
            if (connection.ObjectId1 == objectId)
            {
                return connection.ObjectId2;
            }

            if (connection.ObjectId2 == objectId)
            {
                return connection.ObjectId1;
            }
        }
        catch
        {
            // Some AutoCAD connection implementations can throw for stale objects.
        }

        return ObjectId.Null;
    }

    /// <summary>
    /// A message exists when the marker's extension dictionary has a PnP3dMsg Xrecord with at least
    /// one non-blank type-code-1 entry. Any read failure counts as no message.
    /// </summary>
    private static bool HasIsoMessage(Entity marker, Transaction transaction)
    {
        try
        {
            if (marker.ExtensionDictionary.IsNull)
            {
                return false;
            }

            var extensionDictionary = (DBDictionary)transaction.GetObject(marker.ExtensionDictionary, OpenMode.ForRead);
            if (!extensionDictionary.Contains("PnP3dMsg"))
            {
                return false;
            }

            return RecordContainsText(transaction.GetObject(extensionDictionary.GetAt("PnP3dMsg"), OpenMode.ForRead) as Xrecord);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the runtime type first, then falls back to type, RX class and layer name tokens.
    /// </summary>
    private static bool IsIsoArrowMarker(Entity marker)
    {
        return marker is IsoArrowSymbol || EntityClassTokens(marker).Any(IsIsoArrowToken);
    }

    private static bool IsIsoSphereMarker(Entity marker)
    {
        return marker is IsoSphereSymbol || EntityClassTokens(marker).Any(IsIsoSphereToken);
    }

    /// <summary>
    /// Uses the first property whose normalized name is informationtype. Later duplicates are
    /// ignored, and no such property gives None.
    /// </summary>
    private static IsoInformationType ReadInformationType(IReadOnlyDictionary<string, string> properties)
    {
        foreach (var (key, value) in properties)
        {
            if (NormalizeToken(key).Equals("informationtype", StringComparison.OrdinalIgnoreCase))
            {
                return ParseInformationType(value);
            }
        }

        return IsoInformationType.None;
    }

    /// <summary>
    /// Yields the display tag unless it is Unassigned, plus every tag, line-number-tag or
    /// line-number value. Repeated tags are harmless because the caller adds into sets.
    /// </summary>
    private static IEnumerable<string> PipelineLineTags(DataManagerRow row)
    {
        if (!string.Equals(row.DisplayTag, "Unassigned", StringComparison.OrdinalIgnoreCase))
        {
            yield return row.DisplayTag.Trim();
        }

        foreach (var (key, value) in row.Values)
        {
            var token = NormalizeToken(key);
            if ((token is "tag" or "linenumbertag" or "linenumber") && !string.IsNullOrWhiteSpace(value))
            {
                yield return value.Trim();
            }
        }
    }

    /// <summary>
    /// Unions the groups found by the symbol's own row id with those found through each tag-like
    /// property value. A symbol linked by neither route yields an empty set.
    /// </summary>
    private static IReadOnlyCollection<int> FindDirectSymbolGroupIds(
        Entity symbol,
        ProjectPartContext context,
        IReadOnlyDictionary<int, HashSet<int>> rowIdToGroupIds,
        IReadOnlyDictionary<string, HashSet<int>> lineTagToGroupIds,
        IReadOnlyDictionary<string, string> properties)
    {
        var groupIds = new HashSet<int>();
        try
        {
            var rowId = context.DataLinksManager.FindAcPpRowId(symbol.ObjectId);
            if (rowIdToGroupIds.TryGetValue(rowId, out var directGroupIds))
            {
                groupIds.UnionWith(directGroupIds);
            }
        }
        catch
        {
            // Not every symbol represents a part row.
        }

        foreach (var (key, value) in properties)
        {
            var token = NormalizeToken(key);
            if (token is not ("linenumbertag" or "linenumber" or "tag")
                || string.IsNullOrWhiteSpace(value)
                || !lineTagToGroupIds.TryGetValue(value.Trim(), out var lineTagGroupIds))
            {
                continue;
            }

            groupIds.UnionWith(lineTagGroupIds);
        }

        return groupIds;
    }

    /// <summary>
    /// Returns a copy, so the result does not share the accumulator's mutable lists.
    /// </summary>
    private static IReadOnlyList<DrawingObjectReference> PreferredTargets(
        IReadOnlyList<DrawingObjectReference> symbols,
        IReadOnlyList<DrawingObjectReference> fallbackObjects)
    {
        return symbols.Count > 0 ? symbols.ToList() : fallbackObjects.ToList();
    }

    /// <summary>
    /// Falls back in three levels: symbols, then candidates, then the fallback objects. Only the
    /// first non-empty list is used.
    /// </summary>
    private static IReadOnlyList<DrawingObjectReference> PreferredTargets(
        IReadOnlyList<DrawingObjectReference> symbols,
        IReadOnlyList<DrawingObjectReference> candidates,
        IReadOnlyList<DrawingObjectReference> fallbackObjects)
    {
        if (symbols.Count > 0)
        {
            return symbols.ToList();
        }

        return candidates.Count > 0 ? candidates.ToList() : fallbackObjects.ToList();
    }

    /// <summary>
    /// Keeps each handle once per drawing even when the same marker is reached from several pipes.
    /// Handles of zero or less are not recorded.
    /// </summary>
    private static void AddTarget(List<DrawingObjectReference> targets, string drawingPath, Entity entity)
    {
        try
        {
            var handleValue = entity.Handle.Value;
            if (handleValue <= 0
                || targets.Any(target => target.HandleValue == handleValue
                    && string.Equals(target.DrawingPath, drawingPath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            targets.Add(new DrawingObjectReference(drawingPath, handleValue));
        }
        catch
        {
            // An object whose handle cannot be read still contributes its group status.
        }
    }

    /// <summary>
    /// Normalization makes "Flow Arrow", "flow_arrow" and "FLOWARROW" all map to FlowArrow. Unknown
    /// text maps to None.
    /// </summary>
    private static IsoInformationType ParseInformationType(string value)
    {
        return NormalizeToken(value) switch
        {
            "locationpoint" => IsoInformationType.LocationPoint,
            "floorsymbol" => IsoInformationType.FloorSymbol,
            "flowarrow" => IsoInformationType.FlowArrow,
            "insulationsymbol" => IsoInformationType.InsulationSymbol,
            "breakpoint" => IsoInformationType.BreakPoint,
            _ => IsoInformationType.None,
        };
    }

    /// <summary>
    /// Keeps only letters and digits, lower-cased invariantly; null becomes empty.
    /// </summary>
    private static string NormalizeToken(string token)
    {
        return new string((token ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Yields the type full name, type short name, RX class name and layer, in that order. Because
    /// the sequence is lazy, callers using Any stop reading at the first match.
    /// </summary>
    private static IEnumerable<string> EntityClassTokens(Entity entity)
    {
        yield return entity.GetType().FullName ?? "";
        yield return entity.GetType().Name;
        yield return entity.GetRXClass()?.Name ?? "";
        yield return entity.Layer;
    }

    /// <summary>
    /// Gathers text from the marker, its block definition, their xdata and extension dictionaries,
    /// and its linked property names and values, then looks for any insulation token. A sphere
    /// marker without a message also counts when the connected pipe itself is insulated.
    /// </summary>
    private static bool IsInsulationMarker(
        Entity marker,
        ProjectPartContext context,
        Transaction transaction,
        bool pipeHasInsulation,
        bool isMessage)
    {
        var tokens = EntityClassTokens(marker).ToList();
        try
        {
            // Block metadata is added only for IsoSymbol markers whose block id resolves to a
            // block table record.
            if (marker is IsoSymbol symbol
                && !symbol.BlockId.IsNull
                && transaction.GetObject(symbol.BlockId, OpenMode.ForRead) is BlockTableRecord blockRecord)
            {
                tokens.Add(blockRecord.Name);
                AddXDataTokens(blockRecord, transaction, tokens);
                AddExtensionDictionaryTokens(blockRecord, transaction, tokens);
            }
        }
        catch
        {
            // Block metadata is unavailable for some symbol proxy objects.
        }

        try
        {
            tokens.AddRange(context.DataLinksManager.GetAllProperties(marker.ObjectId, true)
                .SelectMany(property => new[] { property.Key, property.Value }));
        }
        catch
        {
            // Properties are optional for symbols.
        }

        AddXDataTokens(marker, transaction, tokens);
        AddExtensionDictionaryTokens(marker, transaction, tokens);
        return tokens.Any(IsInsulationToken)
            || (pipeHasInsulation && IsIsoSphereMarker(marker) && !isMessage);
    }

    /// <summary>
    /// Adds each dictionary key and, for Xrecord entries, every data value. A failure partway keeps
    /// the tokens already added.
    /// </summary>
    private static void AddExtensionDictionaryTokens(DBObject dbObject, Transaction transaction, List<string> tokens)
    {
        try
        {
            if (dbObject.ExtensionDictionary.IsNull)
            {
                return;
            }

            var extensionDictionary = (DBDictionary)transaction.GetObject(dbObject.ExtensionDictionary, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in extensionDictionary)
            {
                tokens.Add(entry.Key);
                if (transaction.GetObject(entry.Value, OpenMode.ForRead) is Xrecord record)
                {
                    AddResultBufferTokens(record.Data, tokens);
                }
            }
        }
        catch
        {
            // Extension dictionaries are metadata and may not exist.
        }
    }

    /// <summary>
    /// Null values become empty strings, which fail every token test.
    /// </summary>
    private static void AddResultBufferTokens(ResultBuffer buffer, List<string> tokens)
    {
        if (buffer is null)
        {
            return;
        }

        foreach (TypedValue typedValue in buffer)
        {
            tokens.Add(typedValue.Value?.ToString() ?? "");
        }
    }

    /// <summary>
    /// Non-alphanumerics are stripped first, so "INSUL-01" and "Pipe Insulation" both match.
    /// </summary>
    private static bool IsInsulationToken(string token)
    {
        var normalized = new string(token.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Contains("insulation", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("insul", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stripping punctuation lets dotted or underscored class names still contain the matched text.
    /// </summary>
    private static bool IsIsoArrowToken(string token)
    {
        var normalized = new string(token.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Contains("isoarrowsymbol", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("acppdb3disoarrowsymbol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sphere tokens are matched the same way as arrow tokens.
    /// </summary>
    private static bool IsIsoSphereToken(string token)
    {
        var normalized = new string(token.Where(char.IsLetterOrDigit).ToArray());
        return normalized.Contains("isospheresymbol", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("acppdb3disospheresymbol", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true at the first type-code-1 entry with non-blank text. A null record or null data
    /// gives false.
    /// </summary>
    private static bool RecordContainsText(Xrecord? record)
    {
        if (record?.Data is null)
        {
            return false;
        }

        foreach (TypedValue typedValue in record.Data)
        {
            if (typedValue.TypeCode == 1 && !string.IsNullOrWhiteSpace(typedValue.Value?.ToString()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares full paths case-insensitively against every open document. Names that GetFullPath
    /// rejects are skipped rather than ending the search, and null means the drawing is not open.
    /// </summary>
    private static Document? FindOpenDocument(string path)
    {
        foreach (Document document in AcadCore.Application.DocumentManager)
        {
            try
            {
                if (string.Equals(Path.GetFullPath(document.Name), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    return document;
                }
            }
            catch
            {
                // Preserve support for readable non-filesystem document names.
            }
        }

        return null;
    }

    /// <summary>
    /// Per-group accumulator shared by every drawing in one scan; it is only read when the final
    /// records are built.
    /// </summary>
    private sealed class MutableStatus
    {
        public bool HasLocationPoint { get; set; }
        public bool HasFloorSymbol { get; set; }
        public bool HasFlowArrow { get; set; }
        public bool HasInsulation { get; set; }
        public bool HasInsulationSymbol { get; set; }
        public bool HasBreakPoint { get; set; }
        public bool HasOpenEnd { get; set; }
        public bool HasOpenEndComment { get; set; }
        /// <summary>
        /// Target lists hold drawing path and handle references, and PreferredTargets picks among
        /// them when results are built.
        /// </summary>
        public List<DrawingObjectReference> InsulationSymbolTargets { get; } = [];
        public List<DrawingObjectReference> InsulatedPipeTargets { get; } = [];
        public List<DrawingObjectReference> OpenEndCommentTargets { get; } = [];
        public List<DrawingObjectReference> OpenEndCommentCandidateTargets { get; } = [];
        public List<DrawingObjectReference> OpenEndPipeTargets { get; } = [];
    }
}
