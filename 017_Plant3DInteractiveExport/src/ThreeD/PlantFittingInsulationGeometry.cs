/*
 * Splits a Plant 3D inline asset or connector into its body entities and its insulation shell
 * solids by exploding a copy inside a private scratch database. Capture copies an inline asset
 * into the scratch database by wblock cloning, or clones a connector in memory, then explodes it
 * and classifies the pieces as a body prefix, a run of Solid3d shells and trailing DBPoint
 * markers. For connectors, a second clone exploded with zero insulation diameter is the baseline
 * that the body prefix and markers must match, and BodyOnly returns just that baseline body. Every
 * exploded object goes into one owned list, which is handed with the scratch database to Result
 * for disposal, or disposed in the catch block before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PnP3dObjects;
namespace Plant3DInteractiveExport.ThreeD
{
#pragma warning disable IDE0063
    internal static class PlantFittingInsulationGeometry
    {
        /// <summary>
        /// Throws ArgumentException for any other part type, and InvalidDataException when the
        /// exploded pieces do not follow the expected body, shell and marker order; checkpoint runs
        /// before any work and again before each connector body comparison, so anything it throws
        /// aborts the capture and disposes everything.
        /// </summary>
        internal static Result Capture(Part source, Action checkpoint = null)
        {
            if (source is not InlineAsset and not Connector)
                throw new ArgumentException("Only InlineAsset and Connector support native fitting-insulation separation.", nameof(source));

            // Collects every exploded object, so the same list can be disposed either by the
            // returned Result or by the catch block below.
            List<DBObject> owned = new();
            Database scratch = new(buildDefaultDrawing: true, noDocument: true);
            try
            {
                checkpoint?.Invoke();
                // A Connector is exploded from a transient clone, so no
                // scratch-local Connector ObjectId exists.
                var scratchId = source is Connector ? ObjectId.Null : CopyToScratch(source, scratch);
                using var txn = scratch.TransactionManager.StartOpenCloseTransaction();
                Part clone = source is Connector sourceConnectorForClone
                    ? (Connector)sourceConnectorForClone.Clone() : (Part)txn.GetObject(scratchId, OpenMode.ForWrite);
                try
                {
                    // Moves the clone onto the scratch database's current layer before it is
                    // exploded.
                    clone.LayerId = scratch.Clayer;

                    var pieces = Explode(clone, owned);
                    // A native inline asset gives an exact body/shell boundary:
                    // its exploded body begins with a BlockReference to its own
                    // fitting symbol, and native insulation is the only Solid3d
                    // suffix. Classify that shell-first order directly.
                    if (clone is InlineAsset separatedAsset && source is InlineAsset sourceAsset)
                    {
                        // The first piece must be a BlockReference to the clone's own SymbolId
                        // whose BlockTransform matches the source Ecs entry by entry under Close;
                        // all 16 matrix entries must agree.
                        var exactFirst = pieces.Count > 0 && pieces[0] is BlockReference { BlockTableRecord: ObjectId definition } first && definition == separatedAsset.SymbolId && first.BlockTransform.ToArray().Zip(sourceAsset.Ecs.ToArray(), Close).All(e => e);
                        if (!exactFirst) throw new InvalidDataException("Native fitting explosion did not start with its exact source symbol.");
                        // Shells start right after the symbol reference at index 1; any piece
                        // after the Solid3d run that is not a DBPoint makes ReadShellSuffix throw,
                        // and the marker start index is not needed here.
                        var shells = ReadShellSuffix(pieces, 1, out _);
                        txn.Commit();
                        return new Result(owned, scratch, new[] { (BlockReference)pieces[0] }, shells);
                    }

                    if (clone is Connector)
                    {
                        // This baseline clone is disposed by using, but its exploded pieces are
                        // added to owned and live as long as the result.
                        using var bodyOnly = (Connector)source.Clone();
                        bodyOnly.LayerId = scratch.Clayer;
                        bodyOnly.InsulationDiameter = 0.0;
                        var baseline = Explode(bodyOnly, owned);
                        // Example: a baseline of [Solid3d, Solid3d, DBPoint, DBPoint] gives
                        // bodyCount 2, and markerCount below becomes 2.
                        int bodyCount = WithoutTrailingPoints(baseline);
                        if (pieces.Count < bodyCount) throw new InvalidDataException("Native connector body prefix is shorter than its detached baseline.");
                        for (int i = 0; i < bodyCount; i++)
                        {
                            checkpoint?.Invoke();
                            if (!SameBody(baseline[i], pieces[i])) throw new InvalidDataException("Native connector body prefix differs from its detached baseline.");
                        }
                        // Example: pieces [Solid3d, Solid3d, Solid3d shell, DBPoint, DBPoint] with
                        // bodyCount 2 give one shell and shellStart 3, so 5 - 3 = 2 markers,
                        // matching the baseline.
                        int shellStart; var shells = ReadShellSuffix(pieces, bodyCount, out shellStart);
                        int markerCount = baseline.Count - bodyCount;
                        if (pieces.Count - shellStart != markerCount) throw new InvalidDataException("Native connector connection-marker count differs from its detached baseline.");
                        for (int i = 0; i < markerCount; i++)
                            if (!SameBody(baseline[bodyCount + i], pieces[shellStart + i])) throw new InvalidDataException("Native connector connection markers differ from its detached baseline.");
                        txn.Commit();
                        // The cast cannot fail because SameBody returned true for every prefix
                        // piece, which requires both sides to be Entity.
                        return new Result(owned, scratch, pieces.Take(bodyCount).Cast<Entity>(), shells);
                    }

                    throw new ArgumentException("Only InlineAsset and Connector support native fitting-insulation separation.", nameof(source));
                }
                finally { (clone as Connector)?.Dispose(); }
            }
            catch
            {
                // On success, ownership of owned and scratch passes to Result; on failure they are
                // released here, with DisposeAll ignoring individual dispose errors.
                DisposeAll(owned); scratch.Dispose(); throw;
            }
        }

        /// <summary>
        /// Returns the connector body as exploded with zero insulation diameter, with trailing
        /// marker points dropped and an empty shell list.
        /// </summary>
        internal static Result BodyOnly(Connector source, Action checkpoint = null)
        {
            List<DBObject> owned = new(); Database scratch = new(buildDefaultDrawing: true, noDocument: true);
            try
            {
                checkpoint?.Invoke();
                using var txn = scratch.TransactionManager.StartOpenCloseTransaction();
                using var probe = (Connector)source.Clone();
                probe.LayerId = scratch.Clayer; probe.InsulationDiameter = 0.0;
                var probePieces = Explode(probe, owned);
                int bodyCount = WithoutTrailingPoints(probePieces);
                if (probePieces.Take(bodyCount).Any(p => p is not Entity))
                    throw new InvalidDataException("Native connector body contains non-entity geometry.");
                txn.Commit();
                return new Result(owned, scratch, probePieces.Take(bodyCount).Cast<Entity>(), []);
            }
            catch
            {
                DisposeAll(owned); scratch.Dispose(); throw;
            }
        }

        /// <summary>
        /// Requires a database-resident source; copying Insunits and Measurement gives the scratch
        /// drawing the source's unit settings before the part is wblock-cloned into its model
        /// space.
        /// </summary>
        private static ObjectId CopyToScratch(Part source, Database scratch)
        {
            if (source.ObjectId.IsNull || source.Database == null) throw new InvalidDataException("Native fitting insulation requires a database-resident source component.");
            scratch.Insunits = source.Database.Insunits;
            scratch.Measurement = source.Database.Measurement;
            ObjectId ms;
            using (var setup = scratch.TransactionManager.StartOpenCloseTransaction())
                ms = ((BlockTable)setup.GetObject(scratch.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
            using IdMapping map = new();
            source.Database.WblockCloneObjects(new ObjectIdCollection(new[] { source.ObjectId }), ms, map, DuplicateRecordCloning.Ignore, false);
            // The id mapping yields the id of the copy made in the scratch database, which is then
            // checked to really belong to it.
            var copied = map[source.ObjectId].Value;
            if (copied.IsNull || copied.Database != scratch) throw new InvalidDataException("Native fitting copy was not created in its private database.");
            return copied;
        }

        /// <summary>
        /// Output objects are added to owned in finally, so anything produced before Explode throws
        /// is still disposed later; the returned list is built before the collection is disposed.
        /// </summary>
        private static List<DBObject> Explode(Entity source, List<DBObject> owned)
        {
            using var output = new DBObjectCollection();
            try { source.Explode(output); }
            finally { foreach (DBObject value in output) owned.Add(value); }
            return [.. output.Cast<DBObject>()];
        }

        // Insulation shells are the Solid3d run after the body; only
        // connection-marker points may follow them.
        private static List<Entity> ReadShellSuffix(IReadOnlyList<DBObject> pieces, int start, out int markersStart)
        {
            List<Entity> shells = [];
            int i = start;
            // The shell run ends at the first piece that is not a Solid3d; if start is already
            // past the end, no shells are returned.
            while (i < pieces.Count && pieces[i] is Solid3d solid) { shells.Add(solid); i++; }
            markersStart = i;
            // Everything after the shell run must be a DBPoint marker, otherwise the order is
            // rejected.
            for (; i < pieces.Count; i++) if (pieces[i] is not DBPoint) throw new InvalidDataException("Native insulation explosion has an unexpected body/shell/marker order.");
            return shells;
        }

        /// <summary>
        /// Returns how many pieces precede the trailing DBPoint run, for example 3 for [A, B, C,
        /// DBPoint]; an empty list gives 0, and a DBPoint or non-entity before that run throws.
        /// </summary>
        private static int WithoutTrailingPoints(IReadOnlyList<DBObject> pieces)
        {
            int end = pieces.Count;
            while (end > 0 && pieces[end - 1] is DBPoint) end--;
            var run = pieces.Take(end);
            if (run.Any(piece => piece is DBPoint || piece is not Entity)) throw new InvalidDataException("Native connector baseline has an unexpected connection-marker order.");
            return end;
        }
        /// <summary>
        /// Two pieces match when they have the same runtime type and are both entities; block
        /// references must also share definition and transform, points compare by position, and
        /// other entities compare by extents, with solids also compared by volume and centroid.
        /// </summary>
        private static bool SameBody(DBObject first, DBObject second)
        {
            if (first.GetType() != second.GetType() || first is not Entity a || second is not Entity b) return false;
            if (a is BlockReference ba && b is BlockReference bb && (ba.BlockTableRecord != bb.BlockTableRecord || !ba.BlockTransform.ToArray().Zip(bb.BlockTransform.ToArray(), Close).All(e => e))) return false;
            if (a is DBPoint pa && b is DBPoint pb) return PointClose(pa.Position, pb.Position);
            var ea = a.GeometricExtents; var eb = b.GeometricExtents;
            if (!PointClose(ea.MinPoint, eb.MinPoint) || !PointClose(ea.MaxPoint, eb.MaxPoint)) return false;
            if (a is Solid3d sa && b is Solid3d sb)
            {
                var ma = sa.MassProperties; var mb = sb.MassProperties;
                // Volume tolerance is relative: volumes 1000 and 1000.000005 differ by 5e-6,
                // within 1e-8 × 1000 = 1e-5, so they match.
                if (Math.Abs(ma.Volume - mb.Volume) > 1e-8 * Math.Max(1.0, Math.Max(Math.Abs(ma.Volume), Math.Abs(mb.Volume))) || !PointClose(ma.Centroid, mb.Centroid)) return false;
            }
            return true;
        }
        private static bool PointClose(Point3d a, Point3d b) => Close(a.X, b.X) && Close(a.Y, b.Y) && Close(a.Z, b.Z);
        /// <summary>
        /// NaN and infinity never match; the allowance is 1e-8 plus 2^-48 of the larger magnitude,
        /// for example about 1.36e-8 when comparing values near 1e6.
        /// </summary>
        private static bool Close(double a, double b) => !double.IsNaN(a) && !double.IsNaN(b) && !double.IsInfinity(a) && !double.IsInfinity(b) && Math.Abs(a - b) <= 1e-8 + Math.Pow(2, -48) * Math.Max(Math.Abs(a), Math.Abs(b));
        /// <summary>
        /// Each dispose error is swallowed so one failure does not stop the rest from being
        /// released.
        /// </summary>
        private static void DisposeAll(IEnumerable<DBObject> objects)
        { foreach (var value in objects) try { value.Dispose(); } catch { } }

        /// <summary>
        /// Owns the exploded objects and the scratch database; Body and Shells point into those
        /// objects and stay valid only until Dispose, which runs once, after which Database throws.
        /// </summary>
        internal sealed class Result : IDisposable
        {
            private readonly List<DBObject> owned; private readonly Database scratch;
            internal IReadOnlyList<Entity> Body { get; }
            internal IReadOnlyList<Entity> Shells { get; }
            internal Database Database { get { if (disposed) throw new ObjectDisposedException(nameof(Result)); return scratch; } }
            private bool disposed;
            internal Result(List<DBObject> owned, Database scratch, IEnumerable<Entity> body, IEnumerable<Entity> shells)
            { this.owned = owned; this.scratch = scratch; Body = [.. body]; Shells = [.. shells]; }
            public void Dispose() { if (disposed) return; disposed = true; DisposeAll(owned); scratch.Dispose(); }
        }
#pragma warning restore IDE0063
    }
}
