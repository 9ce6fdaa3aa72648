/*
 * Stores a cable tray route as a block definition holding generated solids or one subdivision
 * mesh, plus the route's parameters as JSON in an Xrecord on the definition's extension
 * dictionary. Create turns picked points into a relative route, has Build make the definition, and
 * inserts a reference in model space. TryRead reverses this and checks units, a rigid transform,
 * the entity count and a SHA-256 fingerprint of the geometry. Replace builds a new definition,
 * repoints the reference and then erases the old definition if nothing else uses it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Plant3DCableBasket.Display;

namespace Plant3DCableBasket.Routing;

internal static class DirectTrayStore
{
    /// <summary>
    /// Name of the Xrecord entry in the definition's extension dictionary; HasMetadata, TryRead and
    /// Build all locate the route data by it.
    /// </summary>
    internal const string Key = "GARMEVIA_DIRECT_TRAY_V1";

    /// <summary>
    /// Picked points are converted to physical units, and the insertion reference is worked out
    /// from the first segment's direction and the opening vector. Vertices are then stored relative
    /// to that reference, and the reference, converted back to drawing units, becomes the block
    /// origin.
    /// </summary>
    internal static ObjectId Create(Transaction tr, Database db, IReadOnlyList<Point3d> vertices,
        TrayProfile profile, double bendRadius, Vector3d initialOpening,
        string material, string article, string bendArticle = "",
        DirectTraySpec? spec = null, TrayInsertionPoint insertionPoint = TrayInsertionPoint.Middle)
    {
        RequireUnits(db);
        if (vertices.Count < 2) throw new ArgumentException("Pick at least two route points.");
        var units = TrayDrawingUnits.For(db);
        var physical = vertices.Select(p => TrayDrawingUnits.ToPhysical(p, units)).ToArray();
        var reference = TrayInsertionMath.PointToReference(profile, physical[0], physical[1] - physical[0], D(initialOpening), insertionPoint);
        var initial = TrayDrawingUnits.ToDrawing(reference, units);
        // Routes created here never carry a network and always use overlap corners and detailed
        // graphics.
        var route = new DirectTrayRoute(physical.Select(p => p - reference).ToArray(), profile, bendRadius, D(initialOpening), material, article, bendArticle, spec, null, insertionPoint,
            TrayCornerJoint.Overlap, TrayGraphicsMode.Detailed);
        return Create(tr, db, route, initial);
    }

    /// <summary>
    /// The route's vertices are relative, so origin alone positions the whole route in model space.
    /// </summary>
    internal static ObjectId Create(Transaction tr, Database db, DirectTrayRoute route, Point3d origin)
    {
        RequireUnits(db);
        ObjectId definitionId = Build(tr, db, route);
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        var reference = new BlockReference(origin, definitionId);
        reference.SetDatabaseDefaults(db);
        space.AppendEntity(reference); tr.AddNewlyCreatedDBObject(reference, true);
        return reference.ObjectId;
    }

    /// <summary>
    /// Checks for a null extension dictionary first, so blocks without one return false rather than
    /// being opened.
    /// </summary>
    internal static bool HasMetadata(BlockReference block, Transaction tr)
    {
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        return !definition.ExtensionDictionary.IsNull &&
               ((DBDictionary)tr.GetObject(definition.ExtensionDictionary, OpenMode.ForRead)).Contains(Key);
    }

    /// <summary>
    /// Returns false only when the key is missing; any other mismatch with what Build wrote throws
    /// InvalidDataException.
    /// </summary>
    internal static bool TryRead(BlockReference block, Transaction tr, out DirectTrayRoute route)
    {
        route = null!;
        if (!HasMetadata(block, tr)) return false;
        RequireUnits(block.Database);
        // Stored dimensions are physical, so a scaled or mirrored reference would no longer match
        // them.
        RequireRigid(block);
        var definition = (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead);
        // Rejects layouts, dynamic blocks, xref blocks and any definition whose base point is not
        // at the world origin.
        if (definition.IsLayout || definition.IsDynamicBlock || definition.IsFromExternalReference ||
            definition.Origin.DistanceTo(Point3d.Origin) > 1e-8)
            throw new InvalidDataException("Tray definition must be an ordinary local block.");
        var dict = (DBDictionary)tr.GetObject(definition.ExtensionDictionary, OpenMode.ForRead);
        var xrecord = tr.GetObject(dict.GetAt(Key), OpenMode.ForRead) as Xrecord ??
            throw new InvalidDataException("Tray metadata is not an Xrecord.");
        using var data = xrecord.Data;
        var values = data?.AsArray() ?? throw new InvalidDataException("Tray metadata is empty.");
        // Build writes only text chunks (type code 1). The 20,000-chunk cap times 250 characters
        // per chunk equals Build's 5,000,000-character limit.
        if (values.Length == 0 || values.Length > 20_000 || values.Any(v => v.TypeCode != 1))
            throw new InvalidDataException("Tray metadata schema is invalid.");
        DirectTrayPayload payload;
        try
        {
            // Concatenating the chunks in order rebuilds the JSON string that Build split.
            payload = JsonSerializer.Deserialize<DirectTrayPayload>(
                string.Concat(values.Select(v => (string)v.Value))) ?? throw new InvalidDataException("Tray metadata is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Tray metadata cannot be read.", ex);
        }
        // The units saved at build time must match the drawing's current units.
        TrayDrawingUnits.For(block.Database).RequireSavedUnits(payload.DrawingUnits);
        route = payload.ToRoute();
        int expected = payload.ExpectedEntityCount(route);
        // Both checks must pass, so adding, deleting or reshaping any entity in the definition
        // makes the route unreadable.
        if (definition.Cast<ObjectId>().Count() != expected || Fingerprint(tr, definition) != payload.Fingerprint)
            throw new InvalidDataException("Tray solids were edited separately. Repair or redraw this route before editing or exporting its BOM.");
        return true;
    }

    internal static void Replace(Transaction tr, Database db, BlockReference block, DirectTrayRoute route)
    {
        // Validates the existing route first, so only intact routes can be replaced.
        if (!TryRead(block, tr, out _)) throw new InvalidDataException("Select a CableTray route.");
        var oldDefinition = block.BlockTableRecord;
        // The new definition is built and assigned before the old one is touched, so the reference
        // is never left pointing at an erased definition.
        ObjectId newDefinition = Build(tr, db, route);
        if (!block.IsWriteEnabled) block.UpgradeOpen();
        block.BlockTableRecord = newDefinition;
        EraseUnusedDefinition(tr, db, oldDefinition);
    }

    private static void EraseUnusedDefinition(Transaction tr, Database db, ObjectId id)
    {
        // Purge leaves only purgeable ids in the collection, so an id that is still present means
        // nothing references it any more.
        using (var ids = new ObjectIdCollection([id]))
        {
            db.Purge(ids);
            if (ids.Count != 1 || ids[0] != id) return; // Still in use: preserve it.
            var definition = (BlockTableRecord)tr.GetObject(id, OpenMode.ForWrite);
            // The name prefix limits erasing to definitions that Build named.
            if (!definition.Name.StartsWith("_GARMEVIA_TRAY_ROUTE_", StringComparison.Ordinal))
                throw new InvalidDataException("Tray cleanup encountered an unrelated block definition.");
            definition.Erase();
        }
    }

    /// <summary>
    /// Routes without a network get a plan of straights and bends. The mesh branch builds its faces
    /// from the route itself.
    /// </summary>
    private static ObjectId Build(Transaction tr, Database db, DirectTrayRoute route)
    {
        RequireUnits(db);
        if (route.Network is not null) TrayNetworkMath.Validate(route);
        var plan = route.Network is null ? DirectTrayMath.Plan(route) : null;
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
        var definition = new BlockTableRecord
        {
            Name = "_GARMEVIA_TRAY_ROUTE_" + Guid.NewGuid().ToString("N")
        };
        blocks.Add(definition); tr.AddNewlyCreatedDBObject(definition, true);
        // Scales physical geometry into drawing units and sets layer 0, ByBlock color (index 0),
        // linetype and lineweight, so the inserted reference controls the look.
        void Add(Entity solid)
        {
            TrayDrawingUnits.ScaleGeometry(solid, db);
            solid.SetDatabaseDefaults(db);
            solid.Layer = "0";
            solid.ColorIndex = 0;
            solid.Linetype = "ByBlock";
            solid.LineWeight = LineWeight.ByBlock;
            definition.AppendEntity(solid); tr.AddNewlyCreatedDBObject(solid, true);
        }
        void AddMeshGeneration()
        {
            var faces = TrayNetworkGeometry.Build(route);
            using var vertices = new Point3dCollection();
            var faceArray = new Int32Collection();
            // Vertices are not shared between faces. Each face appends its own points, then a
            // count and its indices: a first quad adds 4,0,1,2,3, and a following triangle adds
            // 3,4,5,6.
            foreach (var face in faces)
            {
                // Repeated corners collapse a quad to a triangle. Faces with fewer than three
                // distinct points are skipped.
                var distinct = new[] { face.A, face.B, face.C, face.D }.Distinct().ToArray();
                if (distinct.Length < 3) continue;
                int offset = vertices.Count;
                foreach (var p in distinct) vertices.Add(new Point3d(p.X, p.Y, p.Z));
                faceArray.Add(distinct.Length);
                for (int i = 0; i < distinct.Length; i++) faceArray.Add(offset + i);
            }
            var mesh = new SubDMesh();
            try
            {
                // Smoothing level 0 is what Fingerprint later requires.
                mesh.SetSubDMesh(vertices, faceArray, 0);
                Add(mesh);
            }
            catch
            {
                // Disposes only if the mesh never reached the database; once added, the
                // transaction owns it.
                var id = mesh.ObjectId;
                if (id.IsNull) mesh.Dispose();
                throw;
            }
        }
        if (DirectTrayPayload.UsesMesh(route))
        {
            AddMeshGeneration();
        }
        else
        {
            foreach (var seg in plan!.Straights)
            {
                // t is the wall thickness, and h and w are half the height and width. Closed
                // profiles get a bottom, two sides and a top, open profiles get a bottom and two
                // sides reaching full height, and others get one full rectangle. Y runs across the
                // width and Z up the height.
                double t = route.Profile.ThicknessMm, h = route.Profile.HeightMm / 2, w = route.Profile.WidthMm / 2;
                var faces = route.Profile.Closed
                    ? new[] { new TrayFittingRectangle(-w, w, -h, -h + t), new TrayFittingRectangle(-w, -w + t, -h + t, h - t), new TrayFittingRectangle(w - t, w, -h + t, h - t), new TrayFittingRectangle(-w, w, h - t, h) }
                    : route.Profile.Open
                    ? new[] { new TrayFittingRectangle(-w, w, -h, -h + t), new TrayFittingRectangle(-w, -w + t, -h + t, h), new TrayFittingRectangle(w - t, w, -h + t, h) }
                    : new[] { new TrayFittingRectangle(-w, w, -h, h) };
                foreach (var face in faces)
                {
                    var solid = new Solid3d();
                    try
                    {
                        // The box is built centered on the origin, so it is shifted to start at
                        // x=0 and cover its rectangle. For a closed 100 by 60 profile with
                        // thickness 2, the bottom spans Y -50..50 and Z -30..-28, giving a 100 by
                        // 2 box centered at Z -29, before alignment to the segment frame.
                        solid.CreateBox(seg.Length, face.MaxY - face.MinY, face.MaxZ - face.MinZ);
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(seg.Length / 2, (face.MinY + face.MaxY) / 2, (face.MinZ + face.MaxZ) / 2)));
                        solid.TransformBy(Placement(seg.Start, seg.X, seg.Y, seg.Z));
                        Add(solid);
                    }
                    catch
                    {
                        var id = solid.ObjectId;
                        if (id.IsNull) solid.Dispose();
                        throw;
                    }
                }
            }
            foreach (var bend in plan!.Bends)
            {
                // Each bend face gets a curved sector, plus two collar boxes when the collar
                // length exceeds the tolerance.
                foreach (var face in TrayFittingMath.Rectangles(route.Profile, bend))
                {
                    Place(TrayFittingGeometry.Sector(face, bend), bend);
                    if (bend.Collar > 1e-7)
                    {
                        Place(TrayFittingGeometry.Box(face, bend.Collar, false, bend), bend);
                        Place(TrayFittingGeometry.Box(face, bend.Collar, true, bend), bend);
                    }
                }
            }
        }
        // Fingerprinting after all geometry is added and before the Xrecord exists means the hash
        // covers only generated entities.
        var payload = DirectTrayPayload.FromRoute(route, Fingerprint(tr, definition)) with { DrawingUnits = (int)db.Insunits };
        string json = JsonSerializer.Serialize(payload);
        if (json.Length > 5_000_000)
            throw new InvalidDataException("This route's saved component data exceeds the supported DWG metadata size. Use a smaller connected assembly.");
        definition.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(definition.ExtensionDictionary, OpenMode.ForWrite);
        var xrecord = new Xrecord();
        dict.SetAt(Key, xrecord); tr.AddNewlyCreatedDBObject(xrecord, true);
        // Ceiling division gives the chunk count: 1001 characters gives (1001+249)/250 = 5 chunks,
        // the last holding 1 character.
        using var data = new ResultBuffer(Enumerable.Range(0, (json.Length + 249) / 250)
            .Select(i => new TypedValue(1, json.Substring(i * 250, Math.Min(250, json.Length - i * 250)))).ToArray());
        xrecord.Data = data;
        return definition.ObjectId;

        void Place(Solid3d solid, TrayFittingShape bend)
        {
            try { solid.TransformBy(Placement(bend.Origin, bend.X, bend.Y, bend.Normal)); Add(solid); }
            catch
            {
                if (solid.ObjectId.IsNull) solid.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Meshes are hashed by their rounded vertices and face array, and solids by rounded extents
    /// and volume. An invisible mesh falls through to the solid branch and throws. Rounding to 6
    /// decimals with invariant formatting keeps the hash stable across small float noise and
    /// locales.
    /// </summary>
    private static string Fingerprint(Transaction tr, BlockTableRecord definition)
    {
        var sb = new StringBuilder();
        foreach (ObjectId id in definition)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is SubDMesh mesh && mesh.Visible)
            {
                if (mesh.SmoothLevel != 0)
                    throw new InvalidDataException("The basket mesh smoothing was edited separately.");
                sb.Append("mesh|");
                using (var vertices = mesh.Vertices)
                {
                    foreach (Point3d p in vertices)
                        foreach (double n in new[] { p.X, p.Y, p.Z })
                            sb.Append(Math.Round(n, 6).ToString("R", CultureInfo.InvariantCulture)).Append('|');
                    sb.Append("faces|");
                    foreach (int n in mesh.FaceArray)
                        sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append('|');
                    continue;
                }
            }
            var solid = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
            if (solid is null || !solid.Visible)
                throw new InvalidDataException("Tray definition contains unsupported geometry.");
            var e = solid.GeometricExtents;
            foreach (double n in new[] { e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z, e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z, solid.MassProperties.Volume })
                sb.Append(Math.Round(n, 6).ToString("R", CultureInfo.InvariantCulture)).Append('|');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>
    /// Calls TrayDrawingUnits.For and discards the result, so any exception it raises about the
    /// database's units stops the caller before work starts.
    /// </summary>
    private static void RequireUnits(Database db) => _ = TrayDrawingUnits.For(db);

    /// <summary>
    /// Each transformed axis must have unit length, X and Y must be perpendicular, and X×Y must
    /// equal Z. Mirroring gives X×Y = -Z and fails.
    /// </summary>
    private static void RequireRigid(BlockReference block)
    {
        Matrix3d transform = block.BlockTransform;
        Vector3d x = Vector3d.XAxis.TransformBy(transform), y = Vector3d.YAxis.TransformBy(transform), z = Vector3d.ZAxis.TransformBy(transform);
        if (Math.Abs(x.Length - 1) > 1e-8 || Math.Abs(y.Length - 1) > 1e-8 || Math.Abs(z.Length - 1) > 1e-8 ||
            Math.Abs(x.DotProduct(y)) > 1e-8 || (x.CrossProduct(y) - z).Length > 1e-8)
            throw new InvalidDataException("Scaled or mirrored tray routes require redrawing at their physical dimensions before editing or BOM export.");
    }

    /// <summary>
    /// Maps the world axes onto the frame given by x, y and z, with the origin moved to p.
    /// </summary>
    private static Matrix3d Placement(TrayDisplayVector p, TrayDisplayVector x, TrayDisplayVector y, TrayDisplayVector z) =>
        Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
            new Point3d(p.X, p.Y, p.Z), V(x), V(y), V(z));

    private static TrayDisplayVector D(Vector3d v) => new(v.X, v.Y, v.Z);
    private static Point3d P(TrayDisplayVector p) => new(p.X, p.Y, p.Z);
    private static Vector3d V(TrayDisplayVector v) => new(v.X, v.Y, v.Z);
}
