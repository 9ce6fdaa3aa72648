using System.Linq;
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
using ACDb = Autodesk.AutoCAD.DatabaseServices;
using ACGe = Autodesk.AutoCAD.Geometry;
using PnP = Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DCableBasket.Display;

internal static class PersistentTrayGeometry
{
	private const string Prefix = "_GARMEVIA_TRAY_DISPLAY_V1_";

	internal static TrayDisplayRecord ValidateForBom(ACDb.Transaction tr, Pipe source)
	{
		RequireSource(source, source.Database);
		var record = TrayDisplayMetadata.ReadSourceStrict(source, tr);
		var identity = SourceIdentity(source);
		// The identity check comes before any geometry check, so a pipe whose spec or size changed
		// is never counted for the bill of materials.
		if (identity.Spec != record.SourceSpecName || identity.PartGuid != record.SourcePartGuid)
		{
			throw new InvalidDataException("Tray source identity changed.");
		}

		var companion = RequireCompanion(tr, source, record);
		var (start, end) = Endpoints(source);
		RequirePlacement(companion, CreateFrame(start, end, record.Opening));
		RequireDefinitionGeometry(tr, tr.GetObject(companion.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord, record.Profile);
		// The returned record carries the pipe's current endpoints, which have just been checked
		// against the companion's placement.
		return record with
		{
			AppliedStart = start,
			AppliedEnd = end
		};
	}

	internal static ObjectId AttachOrUpdate(ACDb.Transaction tr, ACDb.Database db, Pipe source, TrayProfile profile, Vector3d opening)
	{
		RequireSource(source, db);
		profile.Validate();
		(string Spec, string PartGuid, int PartId) identity;
		try { identity = SourceIdentity(source); }
		catch (InvalidDataException exception) when (TrayDisplayMetadata.HasSourceMetadata(source, tr))
		{
			throw new TrayDisplayIdentityChangedException(exception.Message + " Restore the native display before reattaching a valid CableTray profile.");
		}
		var (start, end) = Endpoints(source);
		var desiredFrame = CreateFrame(start, end, opening);
		TrayDisplayRecord existing = null;
		BlockReference old = null;
		if (TrayDisplayMetadata.HasCompanionMetadata(source, tr))
		{
			throw new InvalidDataException("A native source cannot also be a display companion.");
		}

		if (TrayDisplayMetadata.HasSourceMetadata(source, tr))
		{
			existing = TrayDisplayMetadata.ReadSourceStrict(source, tr);
			if (existing.SourceSpecName != identity.Spec || existing.SourcePartGuid != identity.PartGuid)
			{
				throw new TrayDisplayIdentityChangedException("Native Pipe spec or size changed. Restore its native display, then attach the appropriate CableTray profile again.");
			}
			old = RequireCompanion(tr, source, existing);
			var priorFrame = CreateFrame(existing.AppliedStart, existing.AppliedEnd, existing.Opening);
			// The companion may sit at the last applied frame or already at the new one, so that a
			// move that was interrupted can be retried; any other placement means it was edited by
			// hand.
			if (!MatchesPlacement(old, priorFrame) && !MatchesPlacement(old, desiredFrame))
			{
				throw new InvalidDataException("The tray display companion was edited independently of its native source.");
			}
			RequireDefinitionGeometry(tr, tr.GetObject(old.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord, existing.Profile);
			// Nothing is written when profile, endpoints, opening, visibility, placement and style
			// all match, so repeated attaches leave the drawing untouched.
			if (existing.Profile == profile
				&& !source.Visible
				&& old.Visible == existing.OriginalVisible
				&& Near(existing.AppliedStart, start)
				&& Near(existing.AppliedEnd, end)
				&& (existing.Opening - V(desiredFrame.Z)).Length <= 1e-9
				&& MatchesPlacement(old, desiredFrame)
				&& TrayEntityStyle.Matches(source, old))
			{
				return old.ObjectId;
			}
		}

		// The definition already checked through the companion is passed on only when the profile
		// is unchanged, so the same solids are not verified twice.
		var blockId = GetOrCreateDefinition(tr, db, profile, existing?.Profile == profile ? old?.BlockTableRecord ?? ObjectId.Null : ObjectId.Null);
		if (old == null)
		{
			var owner = tr.GetObject(source.OwnerId, OpenMode.ForWrite) as BlockTableRecord;
			if (owner == null)
			{
				throw new InvalidDataException("The native source is not owned by an editable drawing space.");
			}
			if (!owner.IsLayout)
			{
				throw new InvalidDataException("Nested native Pipe sources are not supported.");
			}
			old = new BlockReference(Point3d.Origin, blockId);
			old.SetDatabaseDefaults(db);
			owner.AppendEntity(old);
			tr.AddNewlyCreatedDBObject(old, true);
		}
		else if (!old.IsWriteEnabled)
		{
			old.UpgradeOpen();
		}
		// Strip the current transform to identity first, so the new scale and placement are
		// applied absolutely rather than on top of an earlier placement.
		old.TransformBy(old.BlockTransform.Inverse());
		old.BlockTableRecord = blockId;
		// The block solids span X from 0 to 1, so scaling X by the run length stretches one unit
		// box to the pipe length; a 2500 mm run gives X scale 2500 while Y and Z stay in
		// millimetres.
		old.ScaleFactors = new Scale3d(desiredFrame.Length, 1.0, 1.0);
		old.TransformBy(Placement(desiredFrame));
		TrayEntityStyle.Copy(source, old);
		// The visibility first recorded on the source is kept across reattaches, because the
		// source itself is hidden after the first attach.
		var visible = existing?.OriginalVisible ?? source.Visible;
		old.Visible = visible;
		RequirePlacement(old, desiredFrame);
		// The pair token survives reattaching, so the reciprocal check in RequireCompanion keeps
		// matching the existing companion.
		var token = existing?.PairToken ?? Guid.NewGuid().ToString("N");
		var record = new TrayDisplayRecord(old.ObjectId, profile, V(desiredFrame.Z), visible, start, end, token, identity.Spec, identity.PartGuid, identity.PartId);
		TrayDisplayMetadata.WriteCompanion(old, tr, source.ObjectId, token);
		TrayDisplayMetadata.WriteSource(source, tr, record);
		// Both records are read back and compared before the source is hidden, so a failed write
		// throws before the native pipe disappears.
		var readBack = TrayDisplayMetadata.ReadCompanionStrict(old, tr);
		if (readBack.Source != source.ObjectId || readBack.Token != token || TrayDisplayMetadata.ReadSourceStrict(source, tr) != record)
		{
			throw new InvalidDataException("The persistent tray display references failed verification.");
		}

		if (!source.IsWriteEnabled)
		{
			source.UpgradeOpen();
		}
		// The source is hidden last, after the companion is placed and verified.
		source.Visible = false;
		return old.ObjectId;
	}

	internal static bool Restore(ACDb.Transaction tr, Pipe source, Action<string>? warning = null)
	{
		RequireSource(source, source.Database);
		if (!TrayDisplayMetadata.HasSourceMetadata(source, tr))
		{
			return false;
		}
		var record = TrayDisplayMetadata.ReadSourceStrict(source, tr);
		BlockReference companion = null;
		// A missing or invalid companion does not block a restore; the native pipe is still shown
		// again and its metadata removed.
		if (!record.CompanionId.IsNull && record.CompanionId.IsValid && !record.CompanionId.IsErased)
		{
			try
			{
			var candidate = RequireCompanion(tr, source, record);
			var (start, end) = Endpoints(source);
			var savedFrame = CreateFrame(record.AppliedStart, record.AppliedEnd, record.Opening);
			if (!MatchesPlacement(candidate, savedFrame) &&
				!MatchesPlacement(candidate, CreateFrame(start, end, record.Opening)))
			{
				throw new InvalidDataException("The saved tray display was edited independently of its native source.");
			}
			RequireDefinitionGeometry(tr, tr.GetObject(candidate.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord, record.Profile);
			companion = candidate;
			}
			catch (InvalidDataException exception)
			{
				warning?.Invoke($"Native Pipe {source.Handle} restored; block {record.CompanionId.Handle} retained for manual review: {exception.Message}");
			}
		}
		if (companion != null)
		{
			if (!companion.IsWriteEnabled)
			{
				companion.UpgradeOpen();
			}
			companion.Erase();
		}
		if (!source.IsWriteEnabled)
		{
			source.UpgradeOpen();
		}
		source.Visible = record.OriginalVisible;
		TrayDisplayMetadata.RemoveSource(source, tr);
		return true;
	}

	/// <summary>
	/// Runs only after the source is erased; a companion whose placement or definition no longer
	/// matches throws instead of being erased.
	/// </summary>
	internal static bool RemoveForErasedSource(ACDb.Transaction tr, Pipe source)
	{
		if (source.ObjectId.IsNull || !source.IsErased)
		{
			throw new InvalidDataException("Companion cleanup requires an already-erased native source.");
		}
		if (!TrayDisplayMetadata.HasSourceMetadata(source, tr))
		{
			return false;
		}

		var record = TrayDisplayMetadata.ReadSourceStrict(source, tr);
		if (record.CompanionId.IsNull || !record.CompanionId.IsValid || record.CompanionId.IsErased)
		{
			return false;
		}
		var companion = RequireCompanion(tr, source, record);
		RequirePlacement(companion, CreateFrame(record.AppliedStart, record.AppliedEnd, record.Opening));
		RequireDefinitionGeometry(tr, tr.GetObject(companion.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord, record.Profile);
		if (!companion.IsWriteEnabled)
		{
			companion.UpgradeOpen();
		}
		companion.Erase();
		return true;
	}

	private static BlockReference RequireCompanion(ACDb.Transaction tr, Pipe source, TrayDisplayRecord record)
	{
		if (record.CompanionId.IsNull ||
			!record.CompanionId.IsValid ||
			record.CompanionId.IsErased)
		{
			throw new InvalidDataException("The saved tray display companion is missing. Restore the native source before reattaching its display.");
		}
		// Same database, same owning space, no source metadata of its own, and a reciprocal link
		// back with the same token; a copied companion carries the link but not the source's
		// token.
		if (record.CompanionId.Database != source.Database ||
			tr.GetObject(record.CompanionId, OpenMode.ForRead) is not BlockReference companion ||
			companion.OwnerId != source.OwnerId ||
			TrayDisplayMetadata.HasSourceMetadata(companion, tr))
		{
			throw new InvalidDataException("The saved tray display points to a foreign object.");
		}
		var (source2, token) = TrayDisplayMetadata.ReadCompanionStrict(companion, tr);
		if (source2 != source.ObjectId || token != record.PairToken)
		{
			throw new InvalidDataException("The saved tray display references are not reciprocal; copied-alone objects are not adopted.");
		}
		return companion;
	}

	private static ObjectId GetOrCreateDefinition(ACDb.Transaction tr, ACDb.Database db, TrayProfile profile, ObjectId alreadyVerified)
	{
		var signature = profile.GeometrySignature;
		// The block name is derived from a hash of the geometry signature, so every profile with
		// identical geometry shares one definition; 32 hex digits keep 128 bits of the hash.
		var name = Prefix + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signature))).Substring(0, 32);
		var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
		if (table.Has(name))
		{
			var verified = (BlockTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
			// A shared definition found by name is re-checked unless it is the one already
			// verified, so edited solids are never reused under a matching name.
			if (verified.ObjectId != alreadyVerified)
			{
				RequireDefinitionGeometry(tr, verified, profile);
			}
			return verified.ObjectId;
		}

		table.UpgradeOpen();
		var definition = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
		table.Add(definition);
		tr.AddNewlyCreatedDBObject(definition, true);
		var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
		var linetypes = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
		foreach (var box in Boxes(profile))
		{
			var solid = new Solid3d();
			try
			{
				solid.SetDatabaseDefaults(db);
				solid.CreateBox(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z);
				solid.TransformBy(Matrix3d.Displacement(new Vector3d((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, (box.Min.Z + box.Max.Z) / 2)));
				// Layer 0, colour 0 and ByBlock linetype and lineweight let the solids take the
				// style that TrayEntityStyle copies onto the block reference.
				solid.LayerId = layers["0"];
				solid.ColorIndex = 0;
				solid.LinetypeId = linetypes["ByBlock"];
				solid.LineWeight = LineWeight.ByBlock;
				definition.AppendEntity(solid);
				tr.AddNewlyCreatedDBObject(solid, true);
			}
			catch
			{
				if (solid.ObjectId.IsNull)
				{
					solid.Dispose();
				}
				throw;
			}
		}
		TrayDisplayMetadata.WriteDefinition(definition, tr, signature);
		// A freshly built definition is put through the same check as a reused one, so the two
		// paths accept only identical geometry.
		RequireDefinitionGeometry(tr, definition, profile);
		return definition.ObjectId;
	}

	private static void RequireDefinitionGeometry(ACDb.Transaction tr, BlockTableRecord? definition, TrayProfile profile)
	{
		TrayDisplayMetadata.RequireDefinition(definition!, tr, profile.GeometrySignature);
		if (definition.IsLayout ||
			definition.IsFromExternalReference ||
			definition.IsDynamicBlock ||
			!Near(definition.Origin, Point3d.Origin))
		{
			throw new InvalidDataException("The shared tray display definition was changed or is not an ordinary local block.");
		}

		var expected = Boxes(profile);
		var ids = definition.Cast<ObjectId>().ToArray();
		if (ids.Length != expected.Length)
		{
			throw new InvalidDataException("The shared tray display block contains unexpected geometry.");
		}
		// Solids are compared in order with the boxes from Boxes, so a changed append order would
		// fail the check.
		for (int index = 0; index < ids.Length; index++)
		{
			if (tr.GetObject(ids[index], OpenMode.ForRead) is not Solid3d solid || !solid.Visible)
			{
				throw new InvalidDataException("The shared tray display block contains unsupported geometry.");
			}
			var expectedBox = expected[index];
			var extents = solid.GeometricExtents;
			var expectedVolume = (expectedBox.Max.X - expectedBox.Min.X) * (expectedBox.Max.Y - expectedBox.Min.Y) * (expectedBox.Max.Z - expectedBox.Min.Z);
			// Both extents and volume are compared, since extents alone would accept a solid that
			// was hollowed or cut inside the same bounds.
			if (!Near(extents.MinPoint, expectedBox.Min) ||
				!Near(extents.MaxPoint, expectedBox.Max) ||
				!Near(solid.MassProperties.Volume, expectedVolume))
			{
				throw new InvalidDataException("The shared tray display solids were edited; refusing to overwrite or reuse them.");
			}
		}
	}

	/// <summary>
	/// The profile is laid out along X from 0 to 1 and centred on Y and Z. A closed profile is one
	/// full box; an open one is a floor plus two walls standing on it, each wall as thick as the
	/// floor.
	/// </summary>
	private static Box[] Boxes(TrayProfile profile)
	{
		var halfWidth = profile.WidthMm / 2;
		var halfHeight = profile.HeightMm / 2;
		var thickness = profile.ThicknessMm;
		if (!profile.Open)
		{
			return [new Box(new Point3d(0, -halfWidth, -halfHeight), new Point3d(1, halfWidth, halfHeight))];
		}
		return
		[
			new Box(new Point3d(0, -halfWidth, -halfHeight), new Point3d(1, halfWidth, -halfHeight + thickness)),
			new Box(new Point3d(0, -halfWidth, -halfHeight + thickness), new Point3d(1, -halfWidth + thickness, halfHeight)),
			new Box(new Point3d(0, halfWidth - thickness, -halfHeight + thickness), new Point3d(1, halfWidth, halfHeight))
		];
	}

	private static void RequireSource(Pipe source, ACDb.Database db)
	{
		if (source.ObjectId.IsNull || source.IsErased || source.Database != db)
		{
			throw new InvalidDataException("A retained native Pipe in the current drawing is required.");
		}
		// Profile sizes are in millimetres and are used as drawing units directly, so any other
		// unit would give a display at the wrong size.
		if (db.Insunits != UnitsValue.Millimeters)
		{
			throw new InvalidDataException("Persistent tray display currently requires a millimetre drawing.");
		}
	}

	private static (Point3d Start, Point3d End) Endpoints(Pipe source)
	{
		using var ports = source.GetPorts(PortType.Static);
		// Only pipes with exactly two static ports are accepted; the first and second ports become
		// the start and end of the frame.
		if (ports.Count != 2)
		{
			throw new InvalidDataException("A straight native Pipe with exactly two static ports is required.");
		}
		return (ports[0].Position, ports[1].Position);
	}

	private static (string Spec, string PartGuid, int PartId) SourceIdentity(Pipe source)
	{
		using var size = new SpecPart();
		size.AssignFrom(source.PartSizeProperties);
		// The spec and part GUID are the identity compared on every reuse, so blank values are
		// refused rather than stored.
		if (size.Type != "Pipe" || string.IsNullOrWhiteSpace(size.Spec) || string.IsNullOrWhiteSpace(size.PartGuid))
		{
			throw new InvalidDataException("An exact native Pipe spec and size identity is required for persistent tray display.");
		}
		return (size.Spec, size.PartGuid, size.PartId);
	}

	private static TrayDisplayFrame CreateFrame(Point3d start, Point3d end, Vector3d opening)
		=> TrayDisplayMath.CreateFrame(D(start), D(end), D(opening));

	private static Matrix3d Placement(TrayDisplayFrame frame)
		=> Matrix3d.AlignCoordinateSystem(
			Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis,
			P(frame.Start), V(frame.X), V(frame.Y), V(frame.Z));

	private static void RequirePlacement(BlockReference companion, TrayDisplayFrame frame)
	{
		if (!MatchesPlacement(companion, frame))
		{
			throw new InvalidDataException("The tray display companion was moved, rotated or scaled independently of its source.");
		}
	}

	private static bool MatchesPlacement(BlockReference companion, TrayDisplayFrame frame)
	{
		var matrix = companion.BlockTransform;
		if (!Near(Point3d.Origin.TransformBy(matrix), P(frame.Start))) { return false; }
		// Block X maps to the full run, but Y and Z map to unit offsets only, so any stray scale
		// on the cross axes is also rejected.
		if (!Near(new Point3d(1, 0, 0).TransformBy(matrix), P(frame.Start + frame.X * frame.Length))) { return false; }
		if (!Near(new Point3d(0, 1, 0).TransformBy(matrix), P(frame.Start + frame.Y))) { return false; }
		return Near(new Point3d(0, 0, 1).TransformBy(matrix), P(frame.Start + frame.Z));
	}

	/// <summary>
	/// This relative tolerance grows with magnitude, so volumes of about 1e6 may differ by 0.1.
	/// </summary>
	private static bool Near(double a, double b)
		=> double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= 1e-7 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

	/// <summary>
	/// This is an absolute tolerance per axis, and any NaN or infinity never counts as near.
	/// </summary>
	private static bool Near(ACGe.Point3d a, ACGe.Point3d b, double tolerance = 1e-6)
		=> double.IsFinite(a.X) && double.IsFinite(a.Y) && double.IsFinite(a.Z)
			&& double.IsFinite(b.X) && double.IsFinite(b.Y) && double.IsFinite(b.Z)
			&& Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance && Math.Abs(a.Z - b.Z) <= tolerance;
	private readonly record struct Box(Point3d Min, Point3d Max);

	private static TrayDisplayVector D(Point3d p) => new(p.X, p.Y, p.Z);
	private static TrayDisplayVector D(Vector3d p) => new(p.X, p.Y, p.Z);
	private static Point3d P(TrayDisplayVector p) => new(p.X, p.Y, p.Z);
	private static Vector3d V(TrayDisplayVector p) => new(p.X, p.Y, p.Z);
}
