using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;

namespace Plant3DCableBasket.Display;

internal static partial class TrayFittingGeometry
{
    /// <summary>
    /// Shows a native elbow as its tray bend: the state is read from the live part for the plan's
    /// inlet, profile and opening, the companion block (one shared definition per geometry) is
    /// placed on the bend's frame with the source's style, both records are written and read back,
    /// and only then is the native part hidden. An attached elbow keeps its companion, pair token
    /// and first recorded visibility; a repeat attach with nothing changed writes nothing.
    /// </summary>
    internal static ObjectId AttachOrUpdate(Transaction tr, Database db, PipeInlineAsset source, TrayFittingPlan plan)
    {
        RequireSource(source, db);
        if (TrayFittingMetadata.HasCompanionMetadata(source, tr))
            throw new InvalidDataException("A native source cannot also be a display companion.");
        TrayFittingState state = ReadState(source, plan);
        TrayFittingRecord? existing = null;
        BlockReference? companion = null;
        if (TrayFittingMetadata.HasSourceMetadata(source, tr))
        {
            existing = TrayFittingMetadata.ReadSourceStrict(source, tr);
            if (existing.State.PartGuid != state.PartGuid || existing.State.Spec != state.Spec || existing.State.Script != state.Script)
                throw new InvalidDataException("Native fitting spec or size changed. Restore its native display before attaching again.");
            if (!existing.CompanionId.IsNull && existing.CompanionId.IsValid && !existing.CompanionId.IsErased)
            {
                companion = RequireCompanion(tr, source, existing);
                // The companion may sit at its last applied placement or already at the new one;
                // anything else was edited by hand.
                if (!MatchesPlacement(companion, existing.State.Shape) && !MatchesPlacement(companion, state.Shape))
                    throw new InvalidDataException("The fitting display was edited independently of its native source.");
            }
            state = state with { PairToken = existing.State.PairToken, OriginalVisible = existing.State.OriginalVisible };
            if (companion is not null && existing.State == state && !source.Visible && MatchesPlacement(companion, state.Shape)
                && TrayEntityStyle.Matches(source, companion))
                return companion.ObjectId;
        }
        ObjectId definition = Definition(tr, db, state);
        if (companion is null)
        {
            var owner = (BlockTableRecord)tr.GetObject(source.OwnerId, OpenMode.ForWrite);
            companion = new BlockReference(Point3d.Origin, definition);
            companion.SetDatabaseDefaults(db);
            owner.AppendEntity(companion);
            tr.AddNewlyCreatedDBObject(companion, true);
        }
        else if (!companion.IsWriteEnabled) companion.UpgradeOpen();
        // The placement is applied absolutely: the old transform is removed first.
        companion.TransformBy(companion.BlockTransform.Inverse());
        companion.BlockTableRecord = definition;
        companion.TransformBy(Placement(state.Shape));
        TrayEntityStyle.Copy(source, companion);
        companion.Visible = state.OriginalVisible;
        var record = new TrayFittingRecord(companion.ObjectId, state);
        TrayFittingMetadata.WriteCompanion(companion, tr, source.ObjectId, state.PairToken);
        TrayFittingMetadata.WriteSource(source, tr, record);
        // Both records are read back before the source is hidden, so a failed write leaves the
        // native elbow visible.
        var back = TrayFittingMetadata.ReadCompanionStrict(companion, tr);
        if (back.Source != source.ObjectId || back.Token != state.PairToken || TrayFittingMetadata.ReadSourceStrict(source, tr).CompanionId != companion.ObjectId)
            throw new InvalidDataException("Fitting display metadata could not be verified.");
        if (!source.IsWriteEnabled) source.UpgradeOpen();
        source.Visible = false;
        return companion.ObjectId;
    }
}
