/*
 * Scans model space to turn route blocks, supports, legacy tray pipes and fittings into BOM rows,
 * collecting per-entity warnings instead of failing on one bad entity. Route blocks expand into
 * several components, each tied to a route target for highlighting. Supports, pipes and fittings
 * map their handle to the object ids to select. A second pass warns about companion display blocks
 * that no verified pipe or fitting claimed. Component rows are built first, then support rows are
 * appended.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;
using Plant3DCableBasket.Supports;

namespace Plant3DCableBasket.Bom;

/// <summary>
/// Handle- or instance-keyed lookups let a BOM item be selected in the drawing or redrawn from its
/// route.
/// </summary>
internal sealed record TrayBomResult(
    IReadOnlyList<TrayBomRow> Rows,
    IReadOnlyList<string> Warnings,
    IReadOnlyDictionary<string, ObjectId[]> DrawingTargets,
    IReadOnlyDictionary<string, TrayBomRouteTarget> RouteTargets);

/// <summary>
/// The transform takes route geometry into drawing space; ComponentPath identifies the component
/// within the route.
/// </summary>
internal sealed record TrayBomRouteTarget(DirectTrayRoute Route, Matrix3d Transform, string ComponentPath);

internal static class TrayBomReader
{
    internal static TrayBomResult Read(Database db)
    {
        // This is outside the per-entity try, so a failure here makes Read throw as a whole.
        TrayDrawingUnits.For(db);
        var components = new List<TrayBomComponent>();
        var warnings = new List<string>();
        var drawingTargets = new Dictionary<string, ObjectId[]>(StringComparer.Ordinal);
        var routeTargets = new Dictionary<string, TrayBomRouteTarget>(StringComparer.Ordinal);
        var supports = new List<(string RouteKey, SupportPlacement Placement)>();
        // Only reads are made, and the transaction is disposed without a commit.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        // Holds the companion ids claimed in the first pass; the second pass treats any unclaimed
        // companion as an orphan.
        var validDisplayIds = new HashSet<ObjectId>();
        foreach (ObjectId id in ms)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity entity) { continue; }
            try
            {
                // Route metadata is tested before support metadata, so a block carrying both is
                // treated only as a route.
                if (entity is BlockReference br && DirectTrayStore.HasMetadata(br, tr))
                {
                    // Throwing here lets the catch below turn the failure into a warning for this
                    // handle.
                    if (!DirectTrayStore.TryRead(br, tr, out var route))
                    { throw new InvalidDataException("Route metadata, transform or geometry is invalid."); }
                    var routeKey = id.Handle.ToString();
                    var parts = DirectTrayBom.Components(routeKey, route);
                    components.AddRange(parts);
                    // Each instance key is the route handle, one separator character, then the
                    // component path. Slicing from handle length plus one keeps only the path. The
                    // drawing-unit scaling is applied before the block transform.
                    foreach (var item in parts) { routeTargets.Add(item.InstanceKey,
                        new(route, br.BlockTransform * Matrix3d.Scaling(TrayDrawingUnits.For(db).ToDrawing(
                            1), Point3d.Origin), item.InstanceKey[(id.Handle.ToString().Length + 1)..])); }
                    continue;
                }
                if (entity is BlockReference support && SupportStore.HasMetadata(support, tr))
                {
                    if (!SupportStore.TryRead(support, tr, out var placement))
                    { throw new InvalidDataException("Support metadata or geometry is invalid."); }
                    supports.Add((id.Handle.ToString(), placement));
                    drawingTargets.Add(id.Handle.ToString(), new[] { id });
                    continue;
                }
                if (entity is Pipe pipe && TrayDisplayMetadata.HasSourceMetadata(pipe, tr))
                {
                    var record = TrayDisplayMetadata.ReadSourceStrict(pipe, tr);
                    // This is recorded before the geometry check. A pipe that then fails is
                    // excluded, yet its companion still counts as claimed.
                    validDisplayIds.Add(record.CompanionId);
                    var geometry = PersistentTrayGeometry.ValidateForBom(tr, pipe);
                    var nativeInfo = NativeInfo(entity);
                    // Selecting this item picks both the pipe and its companion display block.
                    drawingTargets.Add(id.Handle.ToString(), new[] { id, record.CompanionId });
                    // Length is the distance between the applied start and end; angle and radius
                    // stay zero for a straight run.
                    components.Add(new(id.Handle.ToString(), TrayBomKind.DirectCableTray,
                        geometry.Profile, geometry.AppliedStart.DistanceTo(geometry.AppliedEnd), 0, 0,
                        nativeInfo.Description, nativeInfo.Material, nativeInfo.ItemCode,
                        geometry.SourceSpecName, geometry.SourcePartGuid));
                }
                else if (entity is PipeInlineAsset fitting && TrayFittingMetadata.HasSourceMetadata(fitting, tr))
                {
                    var record = TrayFittingMetadata.ReadSourceStrict(fitting, tr);
                    validDisplayIds.Add(record.CompanionId);
                    var state = TrayFittingGeometry.ValidateForBom(tr, fitting);
                    var nativeInfo = NativeInfo(entity);
                    drawingTargets.Add(id.Handle.ToString(), new[] { id, record.CompanionId });
                    // Only the vertical script name gives a vertical tee; any other fitting is a
                    // horizontal elbow. The angle is converted from radians to degrees, so π/2
                    // becomes 90.
                    components.Add(new(id.Handle.ToString(), state.Script == "RK_SIMPLE_CABLETRAY_VERTICAL"
                            ? TrayBomKind.VerticalTeeFitting : TrayBomKind.HorizontalElbowFitting, state.Profile,
                        0, state.Shape.Angle * 180 / Math.PI, state.Shape.Radius,
                        nativeInfo.Description, nativeInfo.Material, nativeInfo.ItemCode,
                        state.Spec, state.PartGuid));
                }
                else if (entity is Part nativePart)
                {
                    // Native parts with one of these name prefixes are only warned about and never
                    // counted.
                    using var owned = new SpecPart();
                    owned.AssignFrom(nativePart.PartSizeProperties);
                    if ((owned.Name ?? "").StartsWith("RK_SIMPLE_CABLETRAY_", StringComparison.Ordinal) ||
                        (owned.Name ?? "").StartsWith("RK_CABLE_BASKET_", StringComparison.Ordinal) ||
                        (owned.Name ?? "").StartsWith("RK_CABLE_LADDER_", StringComparison.Ordinal))
                    { warnings.Add(id.Handle + ": native cable tray has no verified saved profile; excluded. Review it with Edit."); }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { warnings.Add(id.Handle + ": excluded — " + ex.Message); }
        }
        // This runs after every pipe and fitting is known, so a claimed companion is never flagged
        // however the scan ordered them.
        foreach (ObjectId id in ms)
        {
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || validDisplayIds.Contains(id)) { continue; }
            if (TrayDisplayMetadata.HasCompanionMetadata(br, tr) || TrayFittingMetadata.HasCompanionMetadata(br, tr))
            { warnings.Add(id.Handle + ": orphan or unverified legacy display block; excluded."); }
        }
        var drawing = TrayBomBuilder.Build(components).Concat(SupportBomAdapter.Build(supports)).ToArray();
        return new TrayBomResult(drawing, warnings, drawingTargets, routeTargets);
    }

    /// <summary>
    /// Throws unless a Piping project part is open and this drawing has an id above zero in its
    /// data links, which sends the caller's entity to the warnings.
    /// </summary>
    private static (string Description, string Material, string ItemCode) NativeInfo(Autodesk.AutoCAD.DatabaseServices.Entity entity)
    {
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts["Piping"];
        if (project is null || project.DataLinksManager.GetDrawingId(entity.Database) <= 0)
        {
            throw new InvalidDataException("Open this legacy route's Plant project to read its item number/material properties.");
        }
        var properties = project.DataLinksManager.GetAllProperties(entity.ObjectId, true);
        // Each field tries its names in order, matching keys case-insensitively, and takes the
        // first non-blank value, else an empty string. For example, a blank LongDescription with a
        // filled PartSizeLongDesc yields the latter.
        string value(string[] names) => names.Select(name => properties
            .FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value)
            .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        return (value(["LongDescription", "PartSizeLongDesc", "ShortDescription"]), value(["Material"]),
            value(["ItemCode", "ManufacturerPartNumber", "CatalogNumber"]));
    }
}
