using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataBridge.Geometry;

namespace Plant3DDataBridge.Sync;

/// <summary>
/// Runs the enabled automatic-sync configurations of a merged config against the plant objects of
/// one drawing, in priority order: each configuration's conditions pick the external row of an
/// object (Equals conditions join an object property, or a fixed value, to an external column; the
/// other operators test the object's own value), and its property mappings are written into the
/// object's Plant 3D properties (through the data links) or its AutoCAD properties.
/// </summary>
public static class SyncEngine
{
    /// <summary>
    /// These labels are stored in PlannedChange.Action to tell a written value from a clearing
    /// write.
    /// </summary>
    private const string UpdateAction = "Update";
    private const string ClearAction = "Clear";

    /// <summary>
    /// previewOnly plans the changes (SyncResult.PlannedChanges) and writes nothing; otherwise the
    /// changes are written as they are found.
    /// </summary>
    public static SyncResult Run(Document doc, BridgeConfig config, bool previewOnly)
    {
        var result = new SyncResult();
        var project = PlantApplication.CurrentProject;
        if (project == null)
        {
            result.Errors.Add("No Plant 3D project is open.");
            return result;
        }

        var configurations = new List<BridgeConfiguration>();
        foreach (var cfg in config.Configurations)
        {
            // Disabled configurations are counted whatever their mode. Enabled configurations of
            // other modes are skipped without a message.
            if (!cfg.Enabled) { result.DisabledConfigs++; continue; }
            if (cfg.Mode == ConfigurationMode.AutomaticSync) configurations.Add(cfg);
        }
        // Lower Priority runs first, with ties ordered by name. Because a later configuration
        // replaces an earlier one's planned value, the highest Priority number wins a shared
        // property.
        configurations = configurations
            .OrderBy(c => c.Priority)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (configurations.Count == 0)
        {
            result.Warnings.Add("No enabled automatic sync configurations.");
            return result;
        }

        // Parts and objects are read once and shared by all configurations. Object values stay as
        // they were before the run, so planned changes never feed later conditions.
        var parts = OpenParts(project);
        var objects = CollectObjects(doc, parts, result);
        var sourceProjectPath = project.ProjectFolderPath;
        var planned = new List<PlannedChange>();

        foreach (var cfg in configurations)
        {
            // Names are compared case-insensitively; with duplicate names, the first data source
            // wins.
            var source = config.DataSources.FirstOrDefault(d => string.Equals(d.Name, cfg.DataSourceName, StringComparison.OrdinalIgnoreCase));
            if (source == null)
            {
                result.Warnings.Add($"Configuration '{cfg.Name}' uses the missing data source '{cfg.DataSourceName}'.");
                continue;
            }
            try
            {
                RunConfiguration(doc, cfg, source, parts, objects, result, planned, sourceProjectPath);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                result.Errors.Add($"Configuration '{cfg.Name}': {ex.Message}");
            }
        }

        // In preview nothing is written and the proofs are not checked; Apply checks them later.
        if (previewOnly)
            result.PlannedChanges.AddRange(planned);
        else
            Apply(planned, result);
        return result;
    }

    /// <summary>
    /// Writes planned changes (for example those accepted in the preview window) and counts the
    /// objects updated, with the scan's counts of the preview. Changes of drawings no longer open
    /// are reported as errors.
    /// </summary>
    public static SyncResult ApplyChanges(IReadOnlyList<PlannedChange> changes, SyncResult preview)
    {
        // Only the scan counts are carried over. Updated and the other counts come from this apply
        // alone.
        var result = new SyncResult { ObjectsScanned = preview.ObjectsScanned, Plant3DObjectsFound = preview.Plant3DObjectsFound };
        Apply(changes, result);
        return result;
    }

    // ── Formatting and column rules ─────────────────────────────────────────

    /// <summary>
    /// The text written for an external value: null for null or DBNull; numbers in invariant
    /// form (25.0 gives "25"); dates as yyyy-MM-dd, with the time when it is not midnight.
    /// </summary>
    public static string? FormatExternalValue(object? value)
    {
        switch (value)
        {
            case null:
            case DBNull _:
                return null;
            case string s:
                return s;
            case double d:
                // G15 drops binary noise: 0.1 + 0.2 gives "0.3" rather than "0.30000000000000004".
                return d.ToString("G15", CultureInfo.InvariantCulture);
            case float f:
                // Widening to double first and formatting with G7 keeps 0.1f as "0.1" instead of
                // "0.100000001490116".
                return ((double)f).ToString("G7", CultureInfo.InvariantCulture);
            case decimal m:
                return m.ToString(CultureInfo.InvariantCulture);
            case DateTime dt:
                return dt.TimeOfDay == TimeSpan.Zero
                    ? dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // This case must stay before IFormattable, because DateTimeOffset is IFormattable too
            // and would lose this format.
            case DateTimeOffset dto:
                return dto.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            // Other numbers, such as int and long, are written in invariant form.
            case IFormattable formattable:
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString();
        }
    }

    /// <summary>
    /// A column can take a written value when the class has it and it is not a key, system,
    /// read-only, expression, counter, generated or acquired column.
    /// </summary>
    public static bool IsWritableColumn(Project project, PnPTable table, string columnName)
    {
        var column = FindColumn(table, columnName);
        if (column == null) return false;
        if (column.IsKey || column.IsSystem || column.IsReadOnly || column.IsExpression || column.IsCounter || column.IsAutogenerated)
            return false;
        return !IsAcquiredColumn(project, table, columnName);
    }

    /// <summary>
    /// An acquired column takes its value from a related object (the class or a base class names
    /// its acquisition source), so a written value would be reset by the next acquisition refresh.
    /// </summary>
    public static bool IsAcquiredColumn(Project project, PnPTable table, string columnName)
    {
        if (table == null || FindColumn(table, columnName) == null) return false;
        // Any non-blank Acquisition attribute on the column counts as acquired.
        return !string.IsNullOrWhiteSpace(table.GetColumnAttribute(columnName, "Acquisition"));
    }

    private static PnPColumn? FindColumn(PnPTable? table, string columnName)
    {
        if (table == null || string.IsNullOrWhiteSpace(columnName)) return null;
        // Names are matched case-insensitively, so a mapping may spell a column in any case.
        foreach (PnPColumn column in table.AllColumns)
            if (string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase))
                return column;
        return null;
    }

    // ── Drawing objects ────────────────────────────────────────────────────

    private sealed class PartContext
    {
        public PartContext(string key, Project project)
        {
            Key = key;
            Project = project;
            Dlm = project.DataLinksManager;
            // GetPnPDatabase can throw InvalidOperationException; OpenParts catches it and skips
            // that part.
            Db = Dlm.GetPnPDatabase();
        }

        public string Key { get; }
        public Project Project { get; }
        public DataLinksManager Dlm { get; }
        public PnPDatabase Db { get; }
    }

    private sealed class PlantObject
    {
        public ObjectId ObjectId;
        public string Handle = "";
        public PartContext Part = null!;
        public int RowId;
        public string ClassName = "";
        public PnPTable Table = null!;
        public string Tag = "";
        public Dictionary<string, object?> Values = new(StringComparer.OrdinalIgnoreCase);
    }

    private static List<PartContext> OpenParts(PlantProject project)
    {
        var parts = new List<PartContext>();
        // Only the P&ID and Piping parts are searched. P&ID is tried first, and an object belongs
        // to the first part that links it.
        foreach (var key in new[] { "PnId", "Piping" })
        {
            var part = project.ProjectParts?[key];
            if (part == null) continue;
            try { parts.Add(new PartContext(key, part)); }
            catch (InvalidOperationException)
            {
                // A part without a database has no objects to sync.
            }
        }
        return parts;
    }

    private static List<PlantObject> CollectObjects(Document doc, List<PartContext> parts, SyncResult result)
    {
        var objects = new List<PlantObject>();
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in modelSpace)
        {
            // Erased objects are skipped before counting, so ObjectsScanned counts live objects
            // only.
            if (id.IsErased) continue;
            result.ObjectsScanned++;
            foreach (var part in parts)
            {
                int rowId;
                // A part that cannot resolve the id is treated as not owning the object.
                try { rowId = part.Dlm.FindAcPpRowId(id); }
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { continue; }
                if (rowId < 0) continue;
                var className = part.Dlm.GetObjectClassname(rowId);
                // An empty class name yields no table, so the object is skipped.
                var table = className.Length == 0 ? null : part.Db.Tables[className];
                var row = table?.Select("PnPID=" + rowId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
                if (table == null || row == null) continue;
                var obj = new PlantObject
                {
                    ObjectId = id,
                    Handle = id.Handle.Value.ToString("X", CultureInfo.InvariantCulture),
                    Part = part,
                    RowId = rowId,
                    ClassName = className,
                    Table = table,
                };
                foreach (PnPColumn column in table.AllColumns)
                {
                    var value = row[column.Name];
                    // DBNull becomes null, so formatting and tests see it as empty.
                    obj.Values[column.Name] = value is DBNull ? null : value;
                }
                obj.Tag = FormatExternalValue(obj.Values.TryGetValue("Tag", out var tag) ? tag : null) ?? "";
                // An object without a tag is labelled by row id for the result, for example row 42
                // as "(untagged 42)".
                if (obj.Tag.Length == 0) obj.Tag = "(untagged " + rowId.ToString(CultureInfo.InvariantCulture) + ")";
                objects.Add(obj);
                result.Plant3DObjectsFound++;
                // The break means an object is counted once even if a later part also links it.
                break;
            }
        }
        tr.Commit();
        return objects;
    }

    private static bool InScope(PlantObject obj, DataSourceDef source)
        => source.Scope == ClassScope.PnID ? obj.Part.Key == "PnId" : obj.Part.Key == "Piping";

    private static bool PassesClassFilter(PlantObject obj, DataSourceDef source)
        => source.SelectedClasses.Count == 0
        || source.SelectedClasses.Any(obj.Table.IsKindOf);

    // ── One configuration ──────────────────────────────────────────────────

    private static void RunConfiguration(Document doc, BridgeConfiguration cfg, DataSourceDef source,
        List<PartContext> parts, List<PlantObject> objects, SyncResult result, List<PlannedChange> planned, string sourceProjectPath)
    {
        var candidates = new List<PlantObject>();
        foreach (var obj in objects)
        {
            if (!InScope(obj, source)) continue;
            if (!PassesClassFilter(obj, source))
            {
                result.FilteredByClass++;
                result.FilteredClassCounts[obj.ClassName] = result.FilteredClassCounts.TryGetValue(obj.ClassName, out var n) ? n + 1 : 1;
                continue;
            }
            result.MatchedClassCounts[obj.ClassName] = result.MatchedClassCounts.TryGetValue(obj.ClassName, out var m) ? m + 1 : 1;
            candidates.Add(obj);
        }
        // When nothing is in scope, the external source is never opened.
        if (candidates.Count == 0) return;

        if (source.DataSourceType == DataSourceType.GeometricArea)
        {
            RunGeometricArea(doc, cfg, source, parts, candidates, result, planned, sourceProjectPath);
            return;
        }

        IExternalDataSource? external = null;
        ODataReadProof? proof = null;
        try
        {
            // The source is opened only when rows are needed. A configuration with only static
            // values and own-value tests never reads the source.
            if (ExternalSourceSchema.RequiresExternalRows(cfg, source) || cfg.PropertyMappings.Any(m => string.IsNullOrEmpty(m.StaticValue)))
            {
                external = ExternalDataSourceFactory.Create(source);
                // Mapped and condition columns are checked against the source before any object is
                // matched.
                ExternalSourceSchema.ValidateColumns([cfg], external.GetColumns());
                // The proof is captured after the columns are read. For SharePoint, it hashes the
                // very workbook the rows come from.
                if (external is ODataDataSource odata) proof = odata.CaptureReadProof();
                else if (external is SharePointExcelDataSource sharePoint) proof = sharePoint.CaptureReadProof();
            }
            foreach (var obj in candidates)
            {
                var match = MatchRow(cfg, obj, external, result, out var keyColumn, out var keyValue, out var conditionsMet);
                // Objects excluded by their own-value tests are not counted anywhere.
                if (!conditionsMet) continue;
                if (match.Kind == MatchKind.LookupMissing) { result.LookupValueMissing++; continue; }
                if (match.Kind == MatchKind.NoMatch)
                {
                    result.NoMatchInExternal++;
                    if (cfg.NoMatchAction == NoMatchAction.ClearValues)
                        PlanClear(doc, cfg, obj, result, planned, keyColumn, keyValue, sourceProjectPath, proof);
                    continue;
                }
                PlanMappings(doc, cfg, obj, match.Row, result, planned, keyColumn, keyValue, sourceProjectPath, proof);
            }
        }
        finally
        {
            // The source is disposed even on failure. The proof keeps its own copies, so Apply can
            // still check it.
            external?.Dispose();
        }
    }

    private enum MatchKind { Row, NoMatch, LookupMissing }

    private readonly struct RowMatch
    {
        public RowMatch(MatchKind kind, IReadOnlyDictionary<string, object?>? row) { Kind = kind; Row = row; }
        public MatchKind Kind { get; }
        public IReadOnlyDictionary<string, object?>? Row { get; }
    }

    /// <summary>
    /// Evaluates the conditions of an object. conditionsMet is false when the object's own-value
    /// tests (IsEmpty, IsNotEmpty, Regex, RegexNotMatch) exclude it; otherwise the external row
    /// found by the Equals conditions is returned (with no Equals conditions, a match with no row).
    /// </summary>
    private static RowMatch MatchRow(BridgeConfiguration cfg, PlantObject obj, IExternalDataSource? external,
        SyncResult result, out string keyColumn, out string? keyValue, out bool conditionsMet)
    {
        keyColumn = "";
        keyValue = null;
        // Equals conditions are joins to external columns; every other operator tests the object's
        // own value.
        var filters = cfg.ConditionMappings.Where(c => c.Condition != ConditionOperator.Equals).ToList();
        var joins = cfg.ConditionMappings.Where(c => c.Condition == ConditionOperator.Equals).ToList();
        conditionsMet = true;
        // With no conditions, every object matches with no row, so only static values are written.
        if (filters.Count == 0 && joins.Count == 0) return new RowMatch(MatchKind.Row, null);

        if (cfg.ConditionLogic == ConditionLogic.Or)
        {
            // Or: one passing condition matches; an object whose own-value test passes is matched
            // even when no join finds a row (only static values are then written).
            var state = new OrConditionState();
            foreach (var filter in filters)
                state.Observe(TestLocal(filter, obj, result), false, false);
            IReadOnlyDictionary<string, object?>? found = null;
            foreach (var join in joins)
            {
                var value = JoinValue(join, obj, result);
                if (value == null) { state.Observe(false, true, false); continue; }
                // Without an external source, every join finds no row.
                var row = external?.FindRow(join.ExternalColumn, value);
                // The first join that finds a row supplies the row and the key; rows found by
                // later joins are ignored.
                if (row != null && found == null) { found = row; keyColumn = join.ExternalColumn; keyValue = value; }
                state.Observe(row != null, false, row == null);
            }
            // Precedence: a pass matches. Otherwise an empty lookup value is reported before an
            // unmatched join. The object is excluded only when neither applies.
            if (state.Passed) return new RowMatch(MatchKind.Row, found);
            if (state.AnyLookupMissing) return new RowMatch(MatchKind.LookupMissing, null);
            if (state.EqualsNoMatch) return new RowMatch(MatchKind.NoMatch, null);
            conditionsMet = false;
            return new RowMatch(MatchKind.NoMatch, null);
        }

        // And: every own-value test must pass; the first join finds the candidate rows and the
        // other joins narrow them.
        if (!filters.All(f => TestLocal(f, obj, result)))
        {
            conditionsMet = false;
            return new RowMatch(MatchKind.NoMatch, null);
        }
        if (joins.Count == 0) return new RowMatch(MatchKind.Row, null);
        var lookups = new List<(ConditionMapping Condition, string Value)>();
        foreach (var join in joins)
        {
            var value = JoinValue(join, obj, result);
            // One empty join value makes the whole object LookupMissing, and no query is made.
            if (value == null) return new RowMatch(MatchKind.LookupMissing, null);
            lookups.Add((join, value));
        }
        keyColumn = lookups[0].Condition.ExternalColumn;
        keyValue = lookups[0].Value;
        // Only the first join queries the source. The rest are compared in memory against the
        // trimmed formatted value, case-insensitively. For Tag = P-101 and Area = a1, the first
        // P-101 row whose Area is " A1 " matches.
        var match = external?.FindRows(lookups[0].Condition.ExternalColumn, lookups[0].Value)
            .FirstOrDefault(row => lookups.Skip(1).All(l =>
                string.Equals(FormatExternalValue(row.TryGetValue(l.Condition.ExternalColumn, out var v) ? v : null)?.Trim() ?? "",
                    l.Value, StringComparison.OrdinalIgnoreCase)));
        return match != null ? new RowMatch(MatchKind.Row, match) : new RowMatch(MatchKind.NoMatch, null);
    }

    /// <summary>The join's lookup value (the object's property or the fixed value), or null when it is empty or invalid.</summary>
    private static string? JoinValue(ConditionMapping join, PlantObject obj, SyncResult result)
    {
        if (!ConditionValueResolver.TryResolve(join, p => obj.Values.TryGetValue(p, out var v) ? v : null, out var raw, out var warning))
        {
            // Each warning text is added only once, however many objects hit it.
            if (warning != null && !result.Warnings.Contains(warning)) result.Warnings.Add(warning);
            return null;
        }
        var text = FormatExternalValue(raw)?.Trim() ?? "";
        // A whitespace-only value counts as missing, so the object is reported as LookupMissing
        // rather than NoMatch.
        return text.Length == 0 ? null : text;
    }

    private static bool TestLocal(ConditionMapping condition, PlantObject obj, SyncResult result)
    {
        // A property the object lacks reads as an empty string, so IsEmpty passes for it.
        var value = FormatExternalValue(obj.Values.TryGetValue(condition.LocalProperty, out var v) ? v : null) ?? "";
        switch (condition.Condition)
        {
            case ConditionOperator.IsEmpty: return string.IsNullOrWhiteSpace(value);
            case ConditionOperator.IsNotEmpty: return !string.IsNullOrWhiteSpace(value);
            case ConditionOperator.Regex:
            case ConditionOperator.RegexNotMatch:
                // An invalid pattern returns false for both operators, so it excludes the object
                // under RegexNotMatch too.
                if (!result.RegexEvaluator.TryIsMatch(value, condition.RegexPattern ?? "", out var matched, out var error))
                {
                    if (error != null && !result.Warnings.Contains(error)) result.Warnings.Add(error);
                    return false;
                }
                return condition.Condition == ConditionOperator.Regex ? matched : !matched;
            default:
                // Equals conditions are joins and pass here.
                return true;
        }
    }

    // ── Geometric areas ────────────────────────────────────────────────────

    /// <summary>
    /// The "row" of an object is the property set of the smallest area object (of the source's
    /// AreaClassName) whose outline holds the object's reference point.
    /// </summary>
    private static void RunGeometricArea(Document doc, BridgeConfiguration cfg, DataSourceDef source,
        List<PartContext> parts, List<PlantObject> candidates, SyncResult result, List<PlannedChange> planned, string sourceProjectPath)
    {
        if (string.IsNullOrWhiteSpace(source.AreaClassName))
        {
            result.Warnings.Add($"Data source '{source.Name}' has no area class.");
            return;
        }
        var areas = new List<(List<Autodesk.AutoCAD.Geometry.Point2d> Outline, double Size, Dictionary<string, object?> Values)>();
        var points = new Dictionary<PlantObject, Autodesk.AutoCAD.Geometry.Point2d?>();
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in modelSpace)
            {
                foreach (var part in parts)
                {
                    int rowId;
                    try { rowId = part.Dlm.FindAcPpRowId(id); }
                    catch (Exception ex) when (!(ex is OutOfMemoryException)) { continue; }
                    if (rowId < 0) continue;
                    var table = part.Db.Tables[part.Dlm.GetObjectClassname(rowId)];
                    // IsKindOf lets areas of classes derived from AreaClassName count as areas.
                    if (table == null || !table.IsKindOf(source.AreaClassName)) continue;
                    var outline = AreaGeometryResolver.ExtractPolygonXY(id, tr);
                    // An outline with fewer than three points encloses nothing and is skipped.
                    if (outline == null || outline.Count < 3) continue;
                    var row = table.Select("PnPID=" + rowId.ToString(CultureInfo.InvariantCulture)).FirstOrDefault();
                    if (row == null) continue;
                    var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                    foreach (PnPColumn column in table.AllColumns)
                    {
                        var value = row[column.Name];
                        values[column.Name] = value is DBNull ? null : value;
                    }
                    // The absolute value is taken because a clockwise outline gives a negative
                    // signed area.
                    areas.Add((outline, Math.Abs(AreaGeometryResolver.PolygonAreaXY(outline)), values));
                    break;
                }
            }
            // The reference points are read in the same transaction. A null point never lies in
            // any area.
            foreach (var obj in candidates) points[obj] = AreaGeometryResolver.GetReferencePoint(obj.ObjectId, tr);
            tr.Commit();
        }

        foreach (var obj in candidates)
        {
            // Equals conditions play no part here; only own-value tests apply, combined by the
            // configuration's And or Or.
            var filters = cfg.ConditionMappings.Where(c => c.Condition != ConditionOperator.Equals).Select(f => TestLocal(f, obj, result)).ToList();
            if (filters.Count > 0 && !(cfg.ConditionLogic == ConditionLogic.Or ? filters.Any(x => x) : filters.All(x => x))) continue;
            var point = points[obj];
            // When areas are nested, the smallest one holding the point wins: a room of size 20
            // inside a hall of 500 gives the room.
            var area = point == null ? default : areas
                .Where(a => AreaGeometryResolver.IsPointInPolygon(point.Value, a.Outline))
                .OrderBy(a => a.Size)
                .FirstOrDefault();
            // With no containing area, the default tuple has null Values and counts as no match.
            if (area.Values == null)
            {
                result.NoMatchInExternal++;
                if (cfg.NoMatchAction == NoMatchAction.ClearValues)
                    PlanClear(doc, cfg, obj, result, planned, "", null, sourceProjectPath, null);
                continue;
            }
            PlanMappings(doc, cfg, obj, area.Values, result, planned, "", null, sourceProjectPath, null);
        }
    }

    // ── Planning ───────────────────────────────────────────────────────────

    private static void PlanMappings(Document doc, BridgeConfiguration cfg, PlantObject obj, IReadOnlyDictionary<string, object?>? row,
        SyncResult result, List<PlannedChange> planned, string keyColumn, string? keyValue, string sourceProjectPath, ODataReadProof? proof)
    {
        foreach (var mapping in cfg.PropertyMappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.LocalProperty)) continue;
            string? value;
            // A static value takes precedence over the column and is written even when no row was
            // found.
            if (!string.IsNullOrEmpty(mapping.StaticValue)) value = mapping.StaticValue;
            else if (row == null) continue;
            else value = FormatExternalValue(row.TryGetValue(mapping.ExternalColumn, out var raw) ? raw : null);
            // Null and "" both count as empty. With MapEmptyValues set, an empty string is
            // written.
            if (string.IsNullOrEmpty(value) && !cfg.MapEmptyValues)
            {
                result.SkippedEmptyValues++;
                continue;
            }
            Plan(doc, cfg, obj, mapping.LocalProperty, value ?? "", UpdateAction, result, planned, keyColumn, keyValue, sourceProjectPath, proof);
        }
    }

    private static void PlanClear(Document doc, BridgeConfiguration cfg, PlantObject obj, SyncResult result,
        List<PlannedChange> planned, string keyColumn, string? keyValue, string sourceProjectPath, ODataReadProof? proof)
    {
        foreach (var mapping in cfg.PropertyMappings)
        {
            if (string.IsNullOrWhiteSpace(mapping.LocalProperty)) continue;
            Plan(doc, cfg, obj, mapping.LocalProperty, "", ClearAction, result, planned, keyColumn, keyValue, sourceProjectPath, proof);
        }
    }

    private static void Plan(Document doc, BridgeConfiguration cfg, PlantObject obj, string property, string value, string action,
        SyncResult result, List<PlannedChange> planned, string keyColumn, string? keyValue, string sourceProjectPath, ODataReadProof? proof)
    {
        // current is the drawing's value before the run. A later configuration whose value equals
        // it returns before the removal below, so an earlier configuration's planned change for
        // that property stays.
        string current;
        if (cfg.Type == ConfigType.AutoCADProperties)
        {
            current = ReadAutoCadProperty(doc, obj.ObjectId, property, out var known);
            if (!known)
            {
                result.Warnings.Add($"'{property}' is not an AutoCAD property the bridge can write.");
                return;
            }
        }
        else
        {
            if (!IsWritableColumn(obj.Part.Project, obj.Table, property))
            {
                // Acquired columns are counted apart from read-only ones, so the result can name
                // the blocking acquisitions.
                if (IsAcquiredColumn(obj.Part.Project, obj.Table, property))
                {
                    result.SkippedAcquired++;
                    result.AcquiredBlocks.Add(new AcquiredBlock(obj.ClassName, property, cfg.Name ?? ""));
                }
                else
                {
                    result.SkippedReadOnly++;
                    result.ReadOnlyProperties.Add(property);
                }
                return;
            }
            current = FormatExternalValue(obj.Values.TryGetValue(property, out var v) ? v : null) ?? "";
        }
        // A value equal to the drawing's is no change.
        if (string.Equals(current, value, StringComparison.Ordinal)) return;
        // A later configuration's value replaces an earlier one's for the same property.
        planned.RemoveAll(p => p.SourceDocument == doc && p.PartKey == obj.Part.Key && p.RowId == obj.RowId
            && string.Equals(p.Property, property, StringComparison.OrdinalIgnoreCase) && p.Type == cfg.Type);
        // The document and proof travel with the change, so Apply writes into the right drawing
        // and can recheck the source.
        planned.Add(new PlannedChange(obj.Tag, obj.ClassName, property, current, value, cfg.Name ?? "", action,
            DrawingName: Path.GetFileName(doc.Name), PartKey: obj.Part.Key, RowId: obj.RowId, EntityHandle: obj.Handle,
            KeyColumn: keyColumn, KeyValue: keyValue, Type: cfg.Type)
        {
            SourceDocument = doc,
            SourceProjectPath = sourceProjectPath,
            ODataReadProof = proof,
        });
    }

    // ── Writing ────────────────────────────────────────────────────────────

    private static void Apply(IReadOnlyList<PlannedChange> changes, SyncResult result)
    {
        if (changes.Count == 0) return;
        // Proofs are checked before anything is written: a source that changed since it was read
        // writes nothing.
        foreach (var proof in changes.Select(c => c.ODataReadProof).Where(p => p != null).Distinct())
        {
            // Distinct compares proofs by reference, so each captured proof downloads or queries
            // once, however many changes share it.
            try { proof!.EnsureCurrent(); }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                result.Errors.Add("The external rows changed after they were read; nothing was written. " + ex.Message);
                // This returns before any drawing is touched, so a single stale source blocks
                // every change.
                return;
            }
        }
        var project = PlantApplication.CurrentProject;
        // A closed drawing's changes are skipped while the changes of other drawings are still
        // written.
        foreach (var byDocument in changes.GroupBy(c => c.SourceDocument))
        {
            var doc = byDocument.Key;
            if (doc == null || doc.IsDisposed)
            {
                result.Errors.Add("A drawing of the planned changes is no longer open; its changes were not written.");
                continue;
            }
            // Writing from outside a command needs the document lock, which is held for all of
            // this drawing's objects.
            using var docLock = doc.LockDocument();
            // Changes are grouped per object (part, row and handle), so Updated counts objects,
            // not properties.
            foreach (var byObject in byDocument.GroupBy(c => (c.PartKey, c.RowId, c.EntityHandle)))
            {
                var list = byObject.ToList();
                var written = false;
                try
                {
                    var plant = list.Where(c => c.Type == ConfigType.Plant3DProperties).ToList();
                    if (plant.Count > 0)
                    {
                        // The part is looked up in the project that is current at apply time, not
                        // the one the changes were planned in.
                        var part = project?.ProjectParts?[byObject.Key.PartKey]
                            ?? throw new InvalidOperationException("Project part " + byObject.Key.PartKey + " is not open.");
                        var names = new StringCollection();
                        var values = new StringCollection();
                        foreach (var change in plant) { names.Add(change.Property); values.Add(change.NewValue); }
                        // All Plant 3D properties of an object go in one call, with names and
                        // values paired by position.
                        part.DataLinksManager.SetProperties(byObject.Key.RowId, names, values);
                        written = true;
                    }
                    var autocad = list.Where(c => c.Type == ConfigType.AutoCADProperties).ToList();
                    if (autocad.Count > 0)
                        written |= WriteAutoCadProperties(doc, byObject.Key.EntityHandle, autocad, result);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    // If the AutoCAD write fails after the Plant 3D write, both an error and an
                    // update are recorded.
                    result.Errors.Add($"{list[0].Tag}: {ex.Message}");
                }
                if (written) result.Updated++;
            }
        }
    }

    private static bool WriteAutoCadProperties(Document doc, string? handle, List<PlannedChange> changes, SyncResult result)
    {
        // The handle is parsed as hex, matching the form stored by CollectObjects.
        if (string.IsNullOrEmpty(handle) || !long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            || !doc.Database.TryGetObjectId(new Handle(value), out var id))
        {
            result.Errors.Add($"{changes[0].Tag}: the drawing object is gone.");
            return false;
        }
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var entity = (Entity)tr.GetObject(id, OpenMode.ForWrite);
        foreach (var change in changes)
        {
            // Only format, argument and state errors become warnings. Any other exception leaves
            // the transaction uncommitted, which aborts it, and is reported by Apply.
            try { SetAutoCadProperty(doc.Database, tr, entity, change.Property, change.NewValue); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidOperationException)
            {
                result.Warnings.Add($"{change.Tag}: {change.Property} - {ex.Message}");
            }
        }
        tr.Commit();
        return true;
    }

    private static string ReadAutoCadProperty(Document doc, ObjectId id, string property, out bool known)
    {
        known = true;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var entity = (Entity)tr.GetObject(id, OpenMode.ForRead);
        string text;
        switch (property.ToUpperInvariant())
        {
            case "COLOR": text = entity.Color.ColorNameForDisplay; break;
            case "LAYER": text = entity.Layer; break;
            case "LINETYPE": text = entity.Linetype; break;
            case "LINETYPESCALE": text = entity.LinetypeScale.ToString("G15", CultureInfo.InvariantCulture); break;
            // The enum name, such as LineWeight025, is read back by ParseLineWeight.
            case "LINEWEIGHT": text = entity.LineWeight.ToString(); break;
            default: known = false; text = ""; break;
        }
        tr.Commit();
        return text;
    }

    private static void SetAutoCadProperty(Database db, Transaction tr, Entity entity, string property, string value)
    {
        switch (property.ToUpperInvariant())
        {
            case "COLOR":
                entity.Color = ParseColor(value);
                break;
            case "LAYER":
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // A missing layer is reported, never created.
                if (!layers.Has(value)) throw new InvalidOperationException($"layer '{value}' does not exist.");
                entity.Layer = value;
                break;
            case "LINETYPE":
                entity.Linetype = value;
                break;
            case "LINETYPESCALE":
                entity.LinetypeScale = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
                break;
            case "LINEWEIGHT":
                entity.LineWeight = ParseLineWeight(value);
                break;
            default:
                throw new ArgumentException($"'{property}' is not an AutoCAD property the bridge can write.");
        }
    }

    /// <summary>ByLayer, ByBlock, an ACI number (1-255) or r,g,b.</summary>
    private static Color ParseColor(string value)
    {
        var text = value.Trim();
        if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByLayer, 256);
        if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return Color.FromColorIndex(ColorMethod.ByBlock, 0);
        // Values outside 1-255 fall through to the r,g,b parse and fail there.
        if (short.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 1 && index <= 255)
            return Color.FromColorIndex(ColorMethod.ByAci, index);
        var rgb = text.Split(',');
        // Each part must be a byte, for example "255,128,0".
        if (rgb.Length == 3 && rgb.All(p => byte.TryParse(p.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return Color.FromRgb(byte.Parse(rgb[0].Trim(), CultureInfo.InvariantCulture), byte.Parse(rgb[1].Trim(), CultureInfo.InvariantCulture), byte.Parse(rgb[2].Trim(), CultureInfo.InvariantCulture));
        throw new FormatException($"'{value}' is not a color (ByLayer, ByBlock, 1-255 or r,g,b).");
    }

    /// <summary>A LineWeight name (LineWeight025, ByLayer) or millimetres (0.25).</summary>
    private static LineWeight ParseLineWeight(string value)
    {
        var text = value.Trim();
        // Pure digits are excluded because Enum.TryParse accepts numbers. "25" is then read as
        // millimetres, gives 2500 and fails.
        if (Enum.TryParse<LineWeight>(text, true, out var named) && Enum.IsDefined(typeof(LineWeight), named) && !text.All(char.IsDigit))
            return named;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
        {
            // Millimetres are rounded to hundredths: 0.25 becomes 25, which is LineWeight025.
            var hundredths = (int)Math.Round(mm * 100);
            if (Enum.IsDefined(typeof(LineWeight), hundredths)) return (LineWeight)hundredths;
        }
        throw new FormatException($"'{value}' is not a lineweight.");
    }
}
