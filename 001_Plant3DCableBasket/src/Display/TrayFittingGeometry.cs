/*
 * Builds, checks and removes a block-reference display that stands in for a native Simple
 * Cabletray elbow or vertical fitting, driven by metadata saved on the native part. ReadState
 * turns the part's spec, resident script parameters and its two static ports into a shape.
 * Definition turns that shape into a block definition of extruded sector and collar solids, named
 * from the shape's contents. BOM validation, restore and erased-source cleanup each re-check the
 * pairing token, the insert placement and the definition's solids against the saved state before
 * relying on or erasing the companion. Mismatches throw InvalidDataException, except that Restore
 * turns companion mismatches into a warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.ACPUtils;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PartsRepository;

namespace Plant3DCableBasket.Display;

/// <summary>
/// Native Simple Cabletray elbow/vertical geometry embedded in an AutoCAD block.
/// </summary>
internal static partial class TrayFittingGeometry
{
    /// <summary>
    /// Block names start with this prefix, followed by 32 hex characters of a SHA-256 hash of the
    /// geometry signature.
    /// </summary>
    private const string Prefix = "_GARMEVIA_TRAY_FITTING_V1_";

    /// <summary>
    /// Re-reads the live native part with the saved plan and requires its identity and shape to
    /// still equal the saved state. It also checks the companion's placement and definition, then
    /// returns the freshly read state.
    /// </summary>
    internal static TrayFittingState ValidateForBom(Transaction tr, PipeInlineAsset source)
    {
        RequireSource(source, source.Database);
        TrayFittingRecord record = TrayFittingMetadata.ReadSourceStrict(source, tr);
        TrayFittingState expected = record.State;
        // Rebuilds the plan from the saved first port, profile, opening and spec, so ReadState
        // measures the live part against the same inputs used when the display was made.
        TrayFittingState actual = ReadState(source, new(source.ObjectId, expected.FirstPort, expected.Profile, V(expected.Opening), expected.Spec));
        // Tolerances: 1e-3 mm for radius and collar, 1e-7 for the angle (radians, as passed to
        // Math.Sin/Cos), and exact equality for the opening axes. PairToken is not compared,
        // because ReadState creates a new one on every call.
        if (actual.PartGuid != expected.PartGuid || actual.Script != expected.Script || actual.LastPort != expected.LastPort
            || Math.Abs(actual.Shape.Radius - expected.Shape.Radius) > 1e-3 || Math.Abs(actual.Shape.Angle - expected.Shape.Angle) > 1e-7
            || Math.Abs(actual.Shape.Collar - expected.Shape.Collar) > 1e-3 || actual.Shape.OpeningY != expected.Shape.OpeningY || actual.Shape.OpeningZ != expected.Shape.OpeningZ)
        {
            throw new InvalidDataException("Tray fitting identity or shape changed.");
        }
        var block = RequireCompanion(tr, source, record);
        if (!MatchesPlacement(block, actual.Shape)) throw new InvalidDataException("Tray fitting display differs from its native source.");
        RequireDefinition(tr, (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead), expected);
        return actual;
    }

    /// <summary>
    /// Recomputes the plan from the saved state and hands it to AttachOrUpdate; the saved metadata
    /// must already be readable, or ReadSourceStrict throws.
    /// </summary>
    internal static ObjectId Refresh(Transaction tr, Database db, PipeInlineAsset source)
    {
        TrayFittingState state = TrayFittingMetadata.ReadSourceStrict(source, tr).State;
        return AttachOrUpdate(tr, db, source, new TrayFittingPlan(source.ObjectId, state.FirstPort, state.Profile, V(state.Opening), state.Spec));
    }

    /// <summary>
    /// Returns false when the part carries no fitting metadata. Otherwise it puts back the part's
    /// saved visibility and removes the metadata, even when the companion block fails its checks.
    /// </summary>
    internal static bool Restore(Transaction tr, PipeInlineAsset source, Action<string>? warning = null)
    {
        RequireSource(source, source.Database);
        if (!TrayFittingMetadata.HasSourceMetadata(source, tr)) return false;
        TrayFittingRecord record = TrayFittingMetadata.ReadSourceStrict(source, tr);
        BlockReference? block = null;
        // A companion that is null, invalid or already erased is skipped, and only the native part
        // is restored.
        if (!record.CompanionId.IsNull && record.CompanionId.IsValid && !record.CompanionId.IsErased)
        {
            try
            {
                // A failed check leaves the block in the drawing untouched and reports the reason
                // through the optional warning callback.
                var candidate = RequireCompanion(tr, source, record);
                if (!MatchesPlacement(candidate, record.State.Shape)) throw new InvalidDataException("Fitting block was moved independently.");
                RequireDefinition(tr, (BlockTableRecord)tr.GetObject(candidate.BlockTableRecord, OpenMode.ForRead), record.State);
                block = candidate;
            }
            catch (InvalidDataException exc) { warning?.Invoke("Native fitting " + source.Handle + " restored; its independently edited block was retained: " + exc.Message); }
        }
        // Only a companion that passed every check is erased, so a block the user edited is never
        // deleted here.
        if (block is not null)
        {
            if (!block.IsWriteEnabled) block.UpgradeOpen();
            block.Erase();
        }
        if (!source.IsWriteEnabled) source.UpgradeOpen();
        source.Visible = record.State.OriginalVisible;
        TrayFittingMetadata.RemoveSource(source, tr);
        return true;
    }

    /// <summary>
    /// Cleanup after the native part has been erased. It returns false when there is no metadata or
    /// no live companion left, and throws when the companion was edited.
    /// </summary>
    internal static bool RemoveForErasedSource(Transaction tr, PipeInlineAsset source)
    {
        if (!source.IsErased) throw new InvalidDataException("Fitting cleanup requires an already erased native source.");
        if (!TrayFittingMetadata.HasSourceMetadata(source, tr)) return false;
        TrayFittingRecord record = TrayFittingMetadata.ReadSourceStrict(source, tr);
        if (record.CompanionId.IsNull || !record.CompanionId.IsValid || record.CompanionId.IsErased) return false;
        var block = RequireCompanion(tr, source, record);
        if (!MatchesPlacement(block, record.State.Shape)) throw new InvalidDataException("Erased fitting display was edited independently.");
        RequireDefinition(tr, (BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForRead), record.State);
        if (!block.IsWriteEnabled) block.UpgradeOpen();
        block.Erase();
        return true;
    }

    /// <summary>
    /// The plan's Source must match this part, the part must be an Elbow of one of the two Simple
    /// Cabletray names in the plan's spec and in millimetres, and the resident parameters must
    /// agree with the plan's profile.
    /// </summary>
    internal static TrayFittingState ReadState(PipeInlineAsset source, TrayFittingPlan plan)
    {
        if (source.ObjectId != plan.Source) throw new InvalidDataException("Saved fitting plan belongs to a different native source.");
        plan.Profile.Validate();
        using var spec = new SpecPart();
        spec.AssignFrom(source.PartSizeProperties);
        if (spec.Type != "Elbow" || spec.Spec != plan.Spec || string.IsNullOrWhiteSpace(spec.PartGuid) || spec.Name is not ("RK_SIMPLE_CABLETRAY_ELBOW" or "RK_SIMPLE_CABLETRAY_VERTICAL") || spec.LinearUnit != Units.Millimeter)
            throw new InvalidDataException("Only exact Simple Cabletray elbows in the configured millimetre spec receive saved fitting displays.");
        var parameters = new ParametricPart(source.ObjectId).Parameters;
        if (parameters is null || parameters.Count == 0) throw new InvalidDataException("Native fitting has no readable resident parameters.");
        // Parameter names compare case-insensitively, so W and w count as duplicates and throw
        // instead of one silently winning.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < parameters.Count; i++)
            if (!values.TryAdd(parameters[i].Name, parameters[i].Value)) throw new InvalidDataException("Duplicate resident fitting parameter.");
        // Each required parameter must exist and parse as a finite invariant-culture double; NaN
        // or infinity is treated as missing.
        double read(string name) { if (!values.TryGetValue(name, out var text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) throw new InvalidDataException("Missing finite resident fitting parameter: " + name); return value; }
        double w = read("W"), h = read("H"), t = read("T"), mode = read("MODE"), c = read("C"), angle = read("ANGLE"), r = read("R");
        // MODE must equal 1 for an open profile and 0 otherwise. W, H and T must match the profile
        // within 1e-5 mm, and R below 2 is rejected.
        if (Math.Abs(w - plan.Profile.WidthMm) > 1e-5 || Math.Abs(h - plan.Profile.HeightMm) > 1e-5 || Math.Abs(t - plan.Profile.ThicknessMm) > 1e-5
            || mode != (plan.Profile.Open ? 1.0 : 0.0) || r < 2) throw new InvalidDataException("Resident elbow section differs from the connected tray profile.");
        PortCollection ports = source.GetPorts(PortType.Static);
        try
        {
            if (ports.Count != 2) throw new InvalidDataException("Saved fitting display requires exactly two native static ports.");
            // The inlet is the port named in the plan. With exactly two ports, 1 - inlet gives the
            // outlet, e.g. inlet 0 gives outlet 1.
            int inlet = Enumerable.Range(0, ports.Count).SingleOrDefault(i => ports[i].Name == plan.FirstPort, -1);
            if (inlet < 0) throw new InvalidDataException("Saved fitting inlet port no longer exists.");
            int outlet = 1 - inlet;
            var shape = TrayFittingMath.Create(D(ports[inlet].Position), D(ports[inlet].Direction), D(ports[outlet].Position), D(ports[outlet].Direction), D(plan.Opening), c, angle);
            // The native centreline radius is R plus half the section depth in the bend plane:
            // height for the vertical part, width for the flat elbow. Example: R=150, W=200 on an
            // elbow gives 250.
            double expectedRadius = r + (spec.Name == "RK_SIMPLE_CABLETRAY_VERTICAL" ? h : w) / 2;
            if (Math.Abs(shape.Radius - expectedRadius) > 1e-3) throw new InvalidDataException("Native bend radius differs from resident script dimensions.");
            // Called only for its checks; its rectangles are rebuilt later where they are needed.
            TrayFittingMath.Rectangles(plan.Profile, shape);
            // A new GUID is made on every call as the pair token, and the part's current
            // visibility is recorded as the visibility to restore.
            return new(plan.Profile, shape.Direction(new(0, shape.OpeningY, shape.OpeningZ)), ports[inlet].Name, ports[outlet].Name, spec.Spec, spec.PartGuid, spec.Name, Guid.NewGuid().ToString("N"), source.Visible, shape);
        }
        finally { ports?.Dispose(); }
    }

    /// <summary>
    /// The native part must be live in model space of the given database, and that database's
    /// insertion units must be millimetres.
    /// </summary>
    private static void RequireSource(PipeInlineAsset source, Database db)
    {
        if (source.ObjectId.IsNull || source.IsErased || source.Database != db || db.Insunits != UnitsValue.Millimeters || source.OwnerId != SymbolUtilityServices.GetBlockModelSpaceId(db))
            throw new InvalidDataException("An active model-space native millimetre fitting is required.");
    }

    /// <summary>
    /// The companion must be a live BlockReference in the same owner as the source and must carry
    /// no source or tray-display metadata of its own. Its companion metadata must point back to
    /// this source with the same pair token.
    /// </summary>
    private static BlockReference RequireCompanion(Transaction tr, PipeInlineAsset source, TrayFittingRecord record)
    {
        if (record.CompanionId.IsNull || !record.CompanionId.IsValid || record.CompanionId.IsErased || record.CompanionId.Database != source.Database
            || tr.GetObject(record.CompanionId, OpenMode.ForRead, false) is not BlockReference block || block.OwnerId != source.OwnerId
            || TrayFittingMetadata.HasSourceMetadata(block, tr) || TrayDisplayMetadata.HasSourceMetadata(block, tr) || TrayDisplayMetadata.HasCompanionMetadata(block, tr))
            throw new InvalidDataException("Saved fitting companion is missing or foreign.");
        var refs = TrayFittingMetadata.ReadCompanionStrict(block, tr);
        if (refs.Source != source.ObjectId || refs.Token != record.State.PairToken) throw new InvalidDataException("Saved fitting references are not reciprocal.");
        return block;
    }

    /// <summary>
    /// Same profile geometry and shape give the same signature, and so the same block name and one
    /// shared definition.
    /// </summary>
    private static string Signature(TrayFittingState state) => state.Profile.GeometrySignature + "|fitting/1|" + state.Shape.Signature;

    private static ObjectId Definition(Transaction tr, Database db, TrayFittingState state)
    {
        // Uses the first 32 hex characters (128 bits) of the UTF-8 SHA-256 of the signature.
        string signature = Signature(state), name = Prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature))).Substring(0, 32);
        var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // An existing definition with this name is verified rather than rebuilt, so an edited
        // shared block throws instead of being reused.
        if (table.Has(name)) { var existing = (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead); RequireDefinition(tr, existing, state); return existing.ObjectId; }
        // The block table is opened for write only when a new definition has to be added.
        table.UpgradeOpen();
        var definition = new BlockTableRecord { Name = name, Origin = Point3d.Origin }; table.Add(definition); tr.AddNewlyCreatedDBObject(definition, true);
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead); var linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
        // Layer 0, colour 0 and ByBlock linetype and lineweight let each insert's own properties
        // control how the solids look. A solid that failed before joining the database is
        // disposed.
        void add(Solid3d solid) { try { solid.LayerId = layers["0"]; solid.ColorIndex = 0; solid.LinetypeId = linetypes["ByBlock"]; solid.LineWeight = LineWeight.ByBlock; definition.AppendEntity(solid); tr.AddNewlyCreatedDBObject(solid, true); } catch { if (solid.ObjectId.IsNull) solid.Dispose(); throw; } }
        // Append order per rectangle is sector, start collar, end collar; RequireDefinition
        // compares solids by position, so this order must be kept. Collars are skipped when Collar
        // is 1e-7 or less.
        foreach (var rectangle in TrayFittingMath.Rectangles(state.Profile, state.Shape)) { add(Sector(rectangle, state.Shape)); if (state.Shape.Collar > 1e-7) { add(Box(rectangle, state.Shape.Collar, false, state.Shape)); add(Box(rectangle, state.Shape.Collar, true, state.Shape)); } }
        // The new block is checked with the same rules later reads use, so a badly built
        // definition fails now rather than on next use.
        TrayFittingMetadata.WriteDefinition(definition, tr, signature); RequireDefinition(tr, definition, state);
        return definition.ObjectId;
    }

    /// <summary>
    /// Draws the bend cross-section in XY around centre (0, Radius) and extrudes it along Z from
    /// MinZ to MaxZ. A bulge of tan(Angle/4) makes each arc span Angle. Example: Radius=300, Y from
    /// -50 to 50, Angle=π/2 gives an outer radius of 350 and an inner radius of 250, with vertices
    /// (0,-50), (350,300), (250,300) and (0,50).
    /// </summary>
    internal static Solid3d Sector(TrayFittingRectangle rectangle, TrayFittingShape shape)
    {
        double innerR = shape.Radius - rectangle.MaxY, outerR = shape.Radius - rectangle.MinY, sin = Math.Sin(shape.Angle), cos = Math.Cos(shape.Angle), bulge = Math.Tan(shape.Angle / 4);
        using var polyline = new Polyline(4);
        polyline.AddVertexAt(0, new(0, shape.Radius - outerR), bulge, 0, 0);
        polyline.AddVertexAt(1, new(outerR * sin, shape.Radius - outerR * cos), 0, 0, 0);
        polyline.AddVertexAt(2, new(innerR * sin, shape.Radius - innerR * cos), -bulge, 0, 0);
        polyline.AddVertexAt(3, new(0, shape.Radius - innerR), 0, 0, 0); polyline.Closed = true;
        using var curves = new DBObjectCollection { polyline };
        using var regions = Region.CreateFromCurves(curves);
        // Anything other than exactly one region is disposed and treated as a construction
        // failure.
        if (regions.Count != 1) { foreach (DBObject obj in regions) obj.Dispose(); throw new InvalidDataException("Fitting sector region construction failed."); }
        using var region = (Region)regions[0]; var solid = new Solid3d();
        try { solid.CreateExtrudedSolid(region, new Vector3d(0, 0, rectangle.MaxZ - rectangle.MinZ), new SweepOptions()); solid.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, rectangle.MinZ))); return solid; }
        catch { solid.Dispose(); throw; }
    }

    /// <summary>
    /// CreateBox is centred on the origin. The shift puts the start collar on x from -length to 0,
    /// or the end collar on x from 0 to length, centred on the rectangle in Y and Z.
    /// </summary>
    internal static Solid3d Box(TrayFittingRectangle r, double length, bool end, TrayFittingShape shape)
    {
        var solid = new Solid3d();
        try
        {
            solid.CreateBox(length, r.MaxY - r.MinY, r.MaxZ - r.MinZ);
            solid.TransformBy(Matrix3d.Displacement(new(end ? length / 2 : -length / 2, (r.MinY + r.MaxY) / 2, (r.MinZ + r.MaxZ) / 2)));
            // The end collar is rotated by the bend angle about Z and moved to the shape's end
            // point, so it continues straight from the outlet.
            if (end) { solid.TransformBy(Matrix3d.Rotation(shape.Angle, Vector3d.ZAxis, Point3d.Origin)); solid.TransformBy(Matrix3d.Displacement(V(shape.End))); }
            return solid;
        }
        catch { solid.Dispose(); throw; }
    }

    /// <summary>
    /// Beyond the stored signature, the block must be an ordinary local block with its origin at
    /// zero. Its entities must be visible solids whose extents match the expected boxes within 1e-3
    /// and whose volume matches within the larger of 0.001 or one part per million.
    /// </summary>
    private static void RequireDefinition(Transaction tr, BlockTableRecord definition, TrayFittingState state)
    {
        TrayFittingMetadata.RequireDefinition(definition, tr, Signature(state));
        if (definition.IsLayout || definition.IsDynamicBlock || definition.IsFromExternalReference || definition.Origin.DistanceTo(Point3d.Origin) > 1e-7)
            throw new InvalidDataException("Saved fitting definition is not an ordinary local block.");
        var expected = new List<(Point3d Min,Point3d Max,double Volume)>();
        foreach (var r in TrayFittingMath.Rectangles(state.Profile, state.Shape))
        {
            double innerR = state.Shape.Radius - r.MaxY, outerR = state.Shape.Radius - r.MinY;
            // Sector volume is half of (outer² − inner²) × angle × depth. With radii 350 and 250
            // and angle π/2 that is 30000 × π/2 ≈ 47124 per mm of depth.
            expected.Add((new(0,state.Shape.Radius-outerR,r.MinZ), new(outerR*Math.Sin(state.Shape.Angle),state.Shape.Radius-innerR*Math.Cos(state.Shape.Angle),r.MaxZ), .5*(outerR*outerR-innerR*innerR)*state.Shape.Angle*(r.MaxZ-r.MinZ)));
            // The end collar's expected extents come from rotating its four XY corners by the
            // angle and adding End. Both collars have a volume of Collar times the rectangle area.
            if (state.Shape.Collar > 1e-7) { var pieces=new[]{new TrayDisplayVector(0,r.MinY,r.MinZ),new TrayDisplayVector(0,r.MaxY,r.MinZ),new TrayDisplayVector(state.Shape.Collar,r.MinY,r.MinZ),new TrayDisplayVector(state.Shape.Collar,r.MaxY,r.MinZ)}.Select(p=>state.Shape.End+new TrayDisplayVector(p.X*Math.Cos(state.Shape.Angle)-p.Y*Math.Sin(state.Shape.Angle),p.X*Math.Sin(state.Shape.Angle)+p.Y*Math.Cos(state.Shape.Angle),p.Z)).ToArray(); expected.Add((new(-state.Shape.Collar, r.MinY, r.MinZ), new(0, r.MaxY, r.MaxZ), state.Shape.Collar*r.Area)); expected.Add((new(pieces.Min(p=>p.X),pieces.Min(p=>p.Y),r.MinZ), new(pieces.Max(p=>p.X),pieces.Max(p=>p.Y),r.MaxZ), state.Shape.Collar*r.Area)); }
        }
        // A different number of entities means a solid was added or removed.
        var ids=((System.Collections.IEnumerable)definition).Cast<ObjectId>().ToArray(); if(ids.Length!=expected.Count) throw new InvalidDataException("Saved fitting definition geometry count differs.");
        for(int i=0;i<ids.Length;i++){if(tr.GetObject(ids[i],OpenMode.ForRead,false) is not Solid3d solid||!solid.Visible)throw new InvalidDataException("Saved fitting contains unsupported geometry.");var x=solid.GeometricExtents; var e=expected[i]; if(x.MinPoint.DistanceTo(e.Min)>1e-3||x.MaxPoint.DistanceTo(e.Max)>1e-3||Math.Abs(solid.MassProperties.Volume-e.Volume)>Math.Max(.001,e.Volume*1e-6))throw new InvalidDataException("Saved fitting solids were edited independently.");}
    }

    /// <summary>
    /// Maps block axes to the shape's origin and its X, Y and Normal axes.
    /// </summary>
    private static Matrix3d Placement(TrayFittingShape shape) => Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, P(shape.Origin), V(shape.X), V(shape.Y), V(shape.Normal));
    /// <summary>
    /// Maps the block's origin and unit axes through its transform. The origin must land within
    /// 1e-3 of the shape origin and each axis tip within 1e-6, so any extra scale, rotation or move
    /// counts as an independent edit.
    /// </summary>
    private static bool MatchesPlacement(BlockReference block, TrayFittingShape shape)
    {
        var m=block.BlockTransform;Point3d p=Point3d.Origin.TransformBy(m);if(p.DistanceTo(P(shape.Origin))>1e-3)return false;p=new Point3d(1,0,0).TransformBy(m);if(p.DistanceTo(P(shape.Origin+shape.X))>1e-6)return false;p=new Point3d(0,1,0).TransformBy(m);if(p.DistanceTo(P(shape.Origin+shape.Y))>1e-6)return false;p=new Point3d(0,0,1).TransformBy(m);return p.DistanceTo(P(shape.Origin+shape.Normal))<1e-6;
    }
    /// <summary>
    /// D, P and V copy X, Y and Z between AutoCAD points/vectors and TrayDisplayVector unchanged.
    /// </summary>
    private static TrayDisplayVector D(Point3d p) => new(p.X,p.Y,p.Z);
    private static TrayDisplayVector D(Vector3d p) => new(p.X,p.Y,p.Z);
    private static Point3d P(TrayDisplayVector p) => new(p.X,p.Y,p.Z);
    private static Vector3d V(TrayDisplayVector p) => new(p.X,p.Y,p.Z);
}
