using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DColorRules.Models;

namespace Plant3DColorRules.Engine
{
    /// <summary>What the reader could get out of one object.</summary>
    internal enum ReadOutcome
    {
        Value,       // the value came back (possibly empty string)
        NoProperty,  // the object has no such property
        NoLink,      // no data link
        Failed       // the read threw
    }

    /// <summary>One Plant 3D object's value for the rule property.</summary>
    internal readonly struct PlantValue
    {
        public PlantValue(ObjectId id, int rowId, int valueRowId, string value)
        {
            Id = id;
            RowId = rowId;
            ValueRowId = valueRowId;
            Value = value;
        }

        public ObjectId Id { get; }
        public int RowId { get; }

        /// <summary>
        /// Row the value is read from — the object's own row, or for the pipeline group source the
        /// line group the object belongs to.
        /// </summary>
        public int ValueRowId { get; }
        public string Value { get; }
    }

    /// <summary>Counters and timing of one read pass.</summary>
    internal sealed class ReadStats
    {
        public int PlantObjects;
        public int WithValue;
        public int NoProperty;
        public int NoLink;
        public int Failed;
        public string? FirstError;

        // Per-phase timing in stopwatch ticks.
        public long EnumerateTicks;
        public long RowIdTicks;
        public long PreloadTicks;
        public long ValueTicks;

        public static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        public void Add(ReadStats other)
        {
            PlantObjects += other.PlantObjects;
            WithValue += other.WithValue;
            NoProperty += other.NoProperty;
            NoLink += other.NoLink;
            Failed += other.Failed;
            FirstError ??= other.FirstError;
            EnumerateTicks += other.EnumerateTicks;
            RowIdTicks += other.RowIdTicks;
            PreloadTicks += other.PreloadTicks;
            ValueTicks += other.ValueTicks;
        }

        public string Timing() =>
            $"enumerate {Ms(EnumerateTicks):F0} ms, row ids {Ms(RowIdTicks):F0} ms, " +
            $"preload {Ms(PreloadTicks):F0} ms, values {Ms(ValueTicks):F0} ms";

        public string Counts() =>
            $"{PlantObjects} Plant objects, {WithValue} with the property, {NoProperty} without it, " +
            $"{NoLink} without data link (skipped)" +
            (Failed > 0 ? $", {Failed} read failures (first: {FirstError})" : "");
    }

    /// <summary>
    /// Reads one Plant 3D property of a Plant 3D object — and only a Plant 3D object.
    ///
    /// Only objects whose class name starts with AcPp are handed to the Plant API at all. Plant
    /// objects without a data link are skipped without a property call.
    /// </summary>
    internal sealed class PlantValueReader
    {
        /// <summary>
        /// Shared by every reader and thread; keyed by the native class pointer, which stays the
        /// same for a class for the whole session.
        /// </summary>
        private static readonly ConcurrentDictionary<nint, bool> PlantClassCache = new();

        private readonly DataLinksManager _dlm;
        /// <summary>
        /// Null when the database cannot be opened; the pipeline group lookup then finds nothing
        /// and table-level caching of HasProperty is off.
        /// </summary>
        private readonly PnPDatabase? _pnp; // project tables — used for table names and relationships
        private readonly string _property;
        private readonly ColorPropertySource _source;
        private readonly Dictionary<string, bool> _tableHasProperty =
            new(StringComparer.OrdinalIgnoreCase);

        public PlantValueReader(DataLinksManager dlm, string propertyName,
                                ColorPropertySource source = ColorPropertySource.Component)
        {
            _dlm = dlm ?? throw new ArgumentNullException(nameof(dlm));
            _property = (propertyName ?? "").Trim();
            _source = source;
            try { _pnp = dlm.GetPnPDatabase(); } catch { _pnp = null; }
        }

        public string PropertyName => _property;

        /// <summary>Data links of the project's Piping part, or null when there is no active project.</summary>
        public static DataLinksManager? PipingDataLinks()
        {
            try
            {
                return Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject?.ProjectParts["Piping"]?.DataLinksManager;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when the object is a Plant object at all (class name starting with AcPp). The class
        /// name is the cheap test that keeps other geometry away from the Plant API. Results are
        /// cached by object-class pointer — a drawing has few classes but many objects.
        /// </summary>
        public static bool IsPlantId(ObjectId id)
        {
            if (id.IsNull)
                return false;
            RXClass cls;
            try
            {
                cls = id.ObjectClass;
            }
            catch
            {
                return false;
            }
            return IsPlantClass(cls);
        }

        public static bool IsPlantClass(RXClass? cls)
        {
            if (cls == null)
                return false;
            nint key = cls.UnmanagedObject;
            if (PlantClassCache.TryGetValue(key, out bool known))
                return known;
            string name;
            try
            {
                name = cls.Name ?? "";
            }
            catch
            {
                name = "";
            }
            // Objects whose class name cannot be read are cached as non-Plant.
            known = name.StartsWith("AcPp", StringComparison.Ordinal);
            PlantClassCache[key] = known;
            return known;
        }

        /// <summary>
        /// Value of every Plant 3D object of that drawing database, in model space order. Called for
        /// the host drawing and for each resolved xref, so parts that live inside an xref count too.
        /// </summary>
        public List<PlantValue> ReadModelSpace(Database db, ReadStats stats, System.Action? progress = null)
        {
            List<PlantValue> result = new();

            // 1) Collect the Plant object ids in one read transaction.
            long t0 = Stopwatch.GetTimestamp();
            List<ObjectId> plantIds = new();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord modelSpace =
                    (BlockTableRecord)tr.GetObject(Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    progress?.Invoke();
                    // Erased objects can still be listed in model space and are skipped before any
                    // Plant call.
                    if (IsPlantId(id) && !id.IsErased)
                        plantIds.Add(id);
                }
                tr.Commit();
            }
            stats.PlantObjects += plantIds.Count;
            long t1 = Stopwatch.GetTimestamp();
            stats.EnumerateTicks += t1 - t0;

            // 2) Row ids in one pass.
            List<(ObjectId id, int rowId, int valueRowId)> linked = new(plantIds.Count);
            PnPRowIdArray valueRowIds = new();
            try
            {
                foreach (ObjectId id in plantIds)
                {
                    progress?.Invoke();
                    // A row id of zero or less means no data link; such objects are counted as
                    // NoLink and never reach the property read.
                    int rowId = FindRowId(id);
                    if (rowId <= 0)
                    {
                        stats.NoLink++;
                        continue;
                    }
                    // For the pipeline group source, an object not in a line group gets -1 here
                    // and is later counted as NoProperty.
                    int valueRowId = _source == ColorPropertySource.PipelineGroup
                        ? FindLineGroupId(id, rowId)
                        : rowId;
                    linked.Add((id, rowId, valueRowId));
                    // This batch holds the value rows for either source, not only line groups.
                    if (valueRowId > 0)
                        valueRowIds.AddLast(valueRowId);
                }
                long t2 = Stopwatch.GetTimestamp();
                stats.RowIdTicks += t2 - t1;

                // 3) Load the value rows in one batch before reading them.
                if (valueRowIds.Count > 0)
                {
                    try
                    {
                        // Preloading is only an optimisation; on failure each row is loaded by its
                        // own read in step 4.
                        _dlm.EnsureRowsLoaded(valueRowIds);
                    }
                    catch
                    {
                    }
                }
                long t3 = Stopwatch.GetTimestamp();
                stats.PreloadTicks += t3 - t2;

                // 4) Values, cached per row.
                Dictionary<int, KeyValuePair<ReadOutcome, string>> cache = new();
                foreach ((ObjectId id, int rowId, int valueRowId) in linked)
                {
                    progress?.Invoke();
                    if (valueRowId <= 0)
                    {
                        stats.NoProperty++;
                        continue;
                    }
                    if (!cache.TryGetValue(valueRowId, out var cached))
                    {
                        ReadOutcome outcome = ReadRow(valueRowId, out string val, out string? err);
                        // Only the first failure text is kept; later failures only increase the
                        // count.
                        if (outcome == ReadOutcome.Failed && stats.FirstError == null)
                            stats.FirstError = err;
                        // The cached outcome carries the row's value, so members sharing a row
                        // always get the same result.
                        cached = new KeyValuePair<ReadOutcome, string>(outcome, val ?? "");
                        cache[valueRowId] = cached;
                    }
                    switch (cached.Key)
                    {
                        case ReadOutcome.Value:
                            stats.WithValue++;
                            result.Add(new PlantValue(id, rowId, valueRowId, cached.Value));
                            break;
                        case ReadOutcome.NoProperty:
                            stats.NoProperty++;
                            break;
                        default:
                            stats.Failed++;
                            break;
                    }
                }
                stats.ValueTicks += Stopwatch.GetTimestamp() - t3;
            }
            finally
            {
                (valueRowIds as IDisposable)?.Dispose();
            }

            return result;
        }

        /// <summary>Reads the value for one loaded Plant 3D object (selection path).</summary>
        public ReadOutcome ReadObject(ObjectId id, out int rowId, out int valueRowId, out string value)
        {
            value = "";
            rowId = FindRowId(id);
            valueRowId = rowId;
            if (rowId <= 0)
                return ReadOutcome.NoLink;
            valueRowId = _source == ColorPropertySource.PipelineGroup ? FindLineGroupId(id, rowId) : rowId;
            if (valueRowId <= 0)
                return ReadOutcome.NoProperty;
            ReadOutcome outcome = ReadRow(valueRowId, out string val, out _);
            value = val ?? "";
            return outcome;
        }

        private int FindRowId(ObjectId id)
        {
            try
            {
                // Any exception is turned into -1 so it is counted as a missing link rather than a
                // failure.
                return _dlm.FindAcPpRowId(id);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Row id of the pipeline group (line group) the member belongs to: over the relationships of
        /// the Plant object's own row a member points at its line group — via the line-group part
        /// relationship (P3dLineGroupPartRelationship), or any role that holds a LineGroup class.
        /// </summary>
        private int FindLineGroupId(ObjectId id, int memberRowId)
        {
            try
            {
                if (_pnp == null)
                    return -1;
                foreach (PnPRelationship rel in _pnp.SelectRowRelationships(memberRowId))
                {
                    PnPRelationshipType? type = rel.RelationshipType;
                    if (type == null)
                        continue;
                    foreach (PnPRoleType role in type.RoleTypes)
                    {
                        int otherId;
                        try
                        {
                            otherId = rel[role.Name];
                        }
                        catch
                        {
                            continue;
                        }
                        // A role pointing back at the member's own row is the member side of the
                        // relationship.
                        if (otherId <= 0 || otherId == memberRowId)
                            continue;
                        // Exact relationship and role first; then by class name.
                        if (string.Equals(type.Name, "P3dLineGroupPartRelationship", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(role.Name, "LineGroup", StringComparison.OrdinalIgnoreCase))
                            return otherId;
                        string className;
                        try
                        {
                            className = _dlm.GetObjectClassname(otherId);
                        }
                        catch
                        {
                            continue;
                        }
                        // Tried only when the exact relationship and role do not match, so any
                        // related row whose class ends in LineGroup is accepted, in relationship
                        // order.
                        if (string.Equals(className, "P3dLineGroup", StringComparison.OrdinalIgnoreCase) ||
                            className.EndsWith("LineGroup", StringComparison.OrdinalIgnoreCase))
                            return otherId;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// The value is read with GetProperties, one call per row. Whether the row has the property
        /// is checked first, cached per table where the table name is known.
        /// </summary>
        private ReadOutcome ReadRow(int rowId, out string value, out string? error)
        {
            // Set only when the outcome is Value; callers replace a null value with an empty
            // string.
            value = null!;
            error = null;
            try
            {
                if (!HasProperty(rowId))
                    return ReadOutcome.NoProperty;
                StringCollection names = new() { _property };
                StringCollection values = _dlm.GetProperties(rowId, names, true);
                string raw = values != null && values.Count > 0 ? (values[0] ?? "") : "";
                // Values are trimmed, so "A " and "A" count as the same value.
                value = raw.Trim();
                return ReadOutcome.Value;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return ReadOutcome.Failed;
            }
        }

        private bool HasProperty(int rowId)
        {
            string? tableName = null;
            try
            {
                tableName = _pnp?.GetRowTableName(rowId);
            }
            catch
            {
                tableName = null;
            }
            // A table whose name is unknown is asked on every row; a known table is asked once and
            // the answer applies to all its rows.
            if (!string.IsNullOrEmpty(tableName) && _tableHasProperty.TryGetValue(tableName!, out bool known))
                return known;
            // An exception here propagates to ReadRow and counts as Failed, and nothing is cached
            // for the table.
            bool has = _dlm.HasProperty(rowId, _property);
            if (!string.IsNullOrEmpty(tableName))
                _tableHasProperty[tableName!] = has;
            return has;
        }
}
}
