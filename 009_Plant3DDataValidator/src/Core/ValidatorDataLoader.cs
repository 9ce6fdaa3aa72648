/*
 * Builds validation data sets from a Plant project's P&ID or Piping database, or from configured
 * external data sources, as either metadata only (fields, families, classes) or loaded rows.
 * GetSourceOptions produces the options, and each option's Definition holds a Project or a
 * DataSourceDef that LoadMetadata and LoadRows cast back to choose the Plant path or the external
 * path. Plant rows are found through the PnPDataLinks table, matched to their class tables, and
 * filled column by column from the concrete row, falling back to base-table rows with the same id.
 * Pipeline-group tables are then appended under one shared family. Column display names come from
 * a localized XML file next to the Plant assembly, loaded once per process, or from each table's
 * DisplayName column attribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataValidator.Models;

namespace Plant3DDataValidator.Core;

/// <summary>
/// The only mutable state shared across calls is the native-field fallback cache, which is guarded
/// by its lock; every other member works on locals or on the data set passed in.
/// </summary>
public static class ValidatorDataLoader
{
    /// <summary>
    /// Family assigned to every pipeline-group class in both metadata and rows, and the family name
    /// a caller must select for pipeline-group rows to load when a family filter is set.
    /// </summary>
    private const string PipelineGroupFamilyName = "PipelineGroups";

    /// <summary>
    /// Built on first access by LoadNativeDisplayNames and then reused for the life of the process;
    /// the default Lazy mode runs the loader at most once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> NativeDisplayNames =
        new(LoadNativeDisplayNames);

    /// <summary>
    /// Maps a bare column name to the single display name found under any class, or to an empty
    /// string when none or several were found, so the linear scan over all names runs once per
    /// column name.
    /// </summary>
    private static readonly Dictionary<string, string> NativeFieldFallbackCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object NativeFieldFallbackLock = new();

    /// <summary>
    /// Order of the result is the P&amp;ID part, the Piping part, then one entry per external data
    /// source in config order; a failure in either block drops only that block's entries and never
    /// throws.
    /// </summary>
    public static IReadOnlyList<ValidatorSourceOption> GetSourceOptions()
    {
        var result = new List<ValidatorSourceOption>();

        try
        {
            var current = PlantApplication.CurrentProject;
            if (current?.ProjectParts != null)
            {
                TryAddPlantSource(current, "PnId", "P&ID", ValidatorSourceKind.PnId, result);
                TryAddPlantSource(current, "Piping", "3D Piping", ValidatorSourceKind.Piping, result);
            }
        }
        catch
        {
        }

        try
        {
            // External sources come from the merged configuration for the active drawing, so the
            // list can differ between open documents.
            var cfg = ConfigManager.LoadMergedForDocument(Application.DocumentManager.MdiActiveDocument);
            if (cfg != null)
                foreach (var ds in cfg.DataSources)
                    result.Add(new ValidatorSourceOption
                    {
                        Name = $"External: {ds.Name}",
                        Kind = ValidatorSourceKind.External,
                        Definition = ds
                    });
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Shorthand for LoadRows with a default-constructed request, no cancellation and optional
    /// progress.
    /// </summary>
    public static ValidationDataSet Load(ValidatorSourceOption source,
        Action<ValidatorLoadProgress>? progress = null)
    {
        return LoadRows(source, new ValidatorRowLoadRequest(), progress);
    }

    /// <summary>
    /// Returns no rows; Plant sources report every qualifying class table and their columns, and
    /// external sources report their column list under a single family and class named after the
    /// source.
    /// </summary>
    public static ValidationDataSet LoadMetadata(ValidatorSourceOption source)
    {
        return source.Kind == ValidatorSourceKind.External
            ? LoadExternalMetadata(source)
            : LoadPlantMetadata(source);
    }

    public static ValidationDataSet LoadRows(
        ValidatorSourceOption source,
        ValidatorRowLoadRequest request,
        Action<ValidatorLoadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return source.Kind == ValidatorSourceKind.External
            ? LoadExternalRows(source, request, progress, cancellationToken)
            : LoadPlantRows(source, request, progress, cancellationToken);
    }

    /// <summary>
    /// An external source is shown as one family and one class, both named after the source, so
    /// class filters compare against source.Name.
    /// </summary>
    private static ValidationDataSet LoadExternalMetadata(ValidatorSourceOption source)
    {
        var dataSet = new ValidationDataSet
        {
            Source = source,
            IsMetadataOnly = true
        };
        if (source.Definition is not DataSourceDef def)
            return dataSet;

        // The data source is disposed when the method returns, after the read proof has been
        // captured from it.
        using var src = ExternalDataSourceFactory.Create(def);
        dataSet.Fields.AddRange(src.GetColumns().OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        dataSet.Families.Add(source.Name);
        dataSet.Classes.Add(source.Name);
        dataSet.ClassFamilies[source.Name] = source.Name;
        AttachODataProof(dataSet, src);
        return dataSet;
    }

    private static ValidationDataSet LoadExternalRows(
        ValidatorSourceOption source,
        ValidatorRowLoadRequest request,
        Action<ValidatorLoadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before the source is created and then once per enumerated row.
        cancellationToken.ThrowIfCancellationRequested();
        if (source.Definition is not DataSourceDef def)
            return new ValidationDataSet { Source = source };

        using var src = ExternalDataSourceFactory.Create(def);
        var dataSet = new ValidationDataSet { Source = source };
        var fields = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0;
        // Blank names are dropped and duplicates removed case-insensitively; an empty list means
        // all fields.
        var requestedFields = request.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var selectedClasses = request.Classes
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Non-positive limits become 0, which HasReachedMaxRows treats as no limit.
        var maxRows = NormalizeMaxRows(request.MaxRows);

        // For OData, the requested fields are checked against the locally known schema before any
        // network read, and the field list is seeded from the schema so that columns appear even
        // if no row carries them.
        if (src is ODataDataSource)
        {
            var schema = src.GetColumns();
            // Throws rather than silently dropping a field, so a stale schema surfaces as an error
            // instead of an incomplete data set.
            if (requestedFields.Any(field => !schema.Contains(field, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    "A requested OData field is absent from the local schema. Refresh metadata and review the selected keys and mappings.");
            foreach (var existing in schema.Where(field =>
                         requestedFields.Count == 0 || requestedFields.Contains(field, StringComparer.OrdinalIgnoreCase)))
                fields.Add(existing);
        }

        // A class filter with nothing selected yields a schema-only result: all columns, the
        // single family and class, and no rows.
        if (request.UseClassFilter && selectedClasses.Count == 0)
        {
            dataSet.Fields.AddRange(src.GetColumns().OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
            dataSet.Families.Add(source.Name);
            dataSet.Classes.Add(source.Name);
            dataSet.ClassFamilies[source.Name] = source.Name;
            AttachODataProof(dataSet, src);
            return dataSet;
        }

        // The source's only class is its own name, so a class filter that does not include it also
        // yields the schema-only result without reading rows.
        if (request.UseClassFilter && selectedClasses.Count > 0 && !selectedClasses.Contains(source.Name))
        {
            dataSet.Fields.AddRange(src.GetColumns().OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
            dataSet.Families.Add(source.Name);
            dataSet.Classes.Add(source.Name);
            dataSet.ClassFamilies[source.Name] = source.Name;
            AttachODataProof(dataSet, src);
            return dataSet;
        }

        // OData receives the row limit and token so paging can stop early; other sources return
        // all rows and the loop below enforces the limit.
        var enumerable = src is ODataDataSource odata
            ? odata.EnumerateRows(requestedFields, maxRows, cancellationToken)
            : src.GetRows(requestedFields);

        foreach (var raw in enumerable)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            var row = new ValidationRow
            {
                SourceName = source.Name,
                SourceKind = source.Kind
            };

            // Later keys overwrite earlier ones in the row; the field set is the union of keys
            // seen across all rows, sorted case-insensitively.
            foreach (var kvp in raw)
            {
                row.Values[kvp.Key] = kvp.Value;
                fields.Add(kvp.Key);
            }

            dataSet.Rows.Add(row);
            // Progress fires every 250 rows, e.g. at 250 and 500 for 620 rows, and once more after
            // the loop with the final count of 620.
            if (scanned % 250 == 0 && progress != null)
                progress(new ValidatorLoadProgress("Loading external rows", dataSet.Rows.Count, scanned));

            // Checked after adding, so with a limit of 100 the loop stops right after the 100th
            // row is added.
            if (HasReachedMaxRows(dataSet, maxRows))
                break;
        }

        if (progress != null)
            progress(new ValidatorLoadProgress("Loading external rows", dataSet.Rows.Count, scanned));
        dataSet.Fields.AddRange(fields);
        dataSet.Families.Add(source.Name);
        dataSet.Classes.Add(source.Name);
        dataSet.ClassFamilies[source.Name] = source.Name;
        AttachODataProof(dataSet, src);

        return dataSet;
    }

    /// <summary>
    /// Only OData and SharePoint Excel sources provide a read proof; for others, or when capture
    /// returns null, the data set's ODataProof is left untouched.
    /// </summary>
    private static void AttachODataProof(ValidationDataSet dataSet, IExternalDataSource source)
    {
        var proof = source is ODataDataSource odata
            ? odata.CaptureReadProof()
            : source is SharePointExcelDataSource excel
                ? excel.CaptureReadProof()
                : null;
        if (proof == null)
            return;
        // EnsureCurrent is called before attaching, so any exception it raises reaches the caller
        // of the load instead of leaving a proof on the data set.
        proof.EnsureCurrent();
        dataSet.ODataProof = proof;
    }

    /// <summary>
    /// Reads only the database schema, not rows; the result lists fields, families and classes
    /// sorted case-insensitively.
    /// </summary>
    private static ValidationDataSet LoadPlantMetadata(ValidatorSourceOption source)
    {
        var dataSet = new ValidationDataSet
        {
            Source = source,
            IsMetadataOnly = true
        };
        if (source.Definition is not Project project)
            return dataSet;

        // A project whose database cannot be obtained yields an empty metadata set instead of an
        // error.
        var db = project.DataLinksManager.GetPnPDatabase();
        if (db == null)
            return dataSet;

        var fields = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var families = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var classes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // A failure on one table skips that table; a failure while enumerating the table list
            // keeps whatever was gathered up to that point.
            foreach (PnPTable table in db.Tables)
            {
                if (!ShouldIncludePlantMetadataTable(table))
                    continue;

                try
                {
                    AddTableMetadata(dataSet, table, fields, families, classes);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // Pipeline-group tables are excluded by ShouldIncludePlantMetadataTable and added here
        // with the fixed family, so they appear exactly once.
        AddPipelineGroupMetadata(dataSet, db, fields, families, classes);

        dataSet.Fields.AddRange(fields);
        dataSet.Families.AddRange(families);
        dataSet.Classes.AddRange(classes);
        return dataSet;
    }

    /// <summary>
    /// Every pipeline-group table found is reported under PipelineGroupFamilyName regardless of its
    /// own base-table chain.
    /// </summary>
    private static void AddPipelineGroupMetadata(
        ValidationDataSet dataSet,
        PnPDatabase db,
        SortedSet<string> fields,
        SortedSet<string> families,
        SortedSet<string> classes)
    {
        foreach (var table in PipelineGroupTables(db))
            AddTableMetadata(dataSet, table, fields, families, classes, PipelineGroupFamilyName);
    }

    /// <summary>
    /// Records the class, its family and all columns, including inherited ones, and fills display
    /// names only for columns not yet named in the data set.
    /// </summary>
    private static void AddTableMetadata(
        ValidationDataSet dataSet,
        PnPTable table,
        SortedSet<string> fields,
        SortedSet<string> families,
        SortedSet<string> classes,
        string? familyOverride = null)
    {
        classes.Add(table.Name);
        // With no override, the family comes from the table's base-table chain as worked out by
        // ResolveFamilyName.
        var familyName = string.IsNullOrWhiteSpace(familyOverride) ? ResolveFamilyName(table) : familyOverride;
        if (!string.IsNullOrWhiteSpace(familyName))
            families.Add(familyName);
        dataSet.ClassFamilies[table.Name] = familyName!;

        foreach (PnPColumn column in table.AllColumns)
        {
            fields.Add(column.Name);
            CaptureColumnDisplayName(dataSet, table, column.Name);
        }
    }

    /// <summary>
    /// Walks every data link, resolves each linked row to its class table and row, applies the
    /// family and class filters, reads the requested columns with base-table fallback, and finally
    /// appends pipeline-group rows if the limit allows.
    /// </summary>
    private static ValidationDataSet LoadPlantRows(
        ValidatorSourceOption source,
        ValidatorRowLoadRequest request,
        Action<ValidatorLoadProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var dataSet = new ValidationDataSet { Source = source };
        if (source.Definition is not Project project)
            return dataSet;

        var dlm = project.DataLinksManager;
        var db = dlm.GetPnPDatabase();
        if (db == null)
            return dataSet;

        // The drawing map is built once up front so each link's DwgId can be turned into a name
        // and path without a query per row.
        var drawings = LoadDrawings(db);
        // Without the data-links table no Plant rows can be found, so an empty data set is
        // returned.
        var dataLinks = TryGetTable(db, "PnPDataLinks");
        if (dataLinks == null)
            return dataSet;

        var fields = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var requestedFields = request.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedFamilies = request.Families
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selectedClasses = request.Classes
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var maxRows = NormalizeMaxRows(request.MaxRows);

        // A class filter with nothing selected returns an empty data set with no fields, families
        // or classes.
        if (request.UseClassFilter && selectedClasses.Count == 0)
            return dataSet;

        // Per-load caches: base-table row chains keyed by class and row id, family per class, and
        // requested columns per class, so each is worked out once per class or row.
        var rowChainCache = new Dictionary<string, IReadOnlyList<TableRowValueSource>>(StringComparer.OrdinalIgnoreCase);
        var familyNameByClass = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var requestedColumnsByClass = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Tracks row ids already emitted or skipped; one object can have several links, one per
        // drawing, and only the first link met produces a row.
        var seen = new HashSet<int>();

        PnPRow[] allLinks;
        try
        {
            // If the link table cannot be queried the load ends with an empty data set instead of
            // failing.
            allLinks = dataLinks.Select("RowId>0");
        }
        catch
        {
            return dataSet;
        }

        // May pre-read the selected class tables; candidateRowIds is non-null only when every
        // selected class was read, and then it limits which link row ids are looked at.
        var selectedClassRows = LoadSelectedClassRows(
            db,
            selectedClasses,
            maxRows,
            progress,
            cancellationToken,
            out var candidateRowIds);
        var scanned = 0;

        foreach (var linkRow in allLinks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            var rowId = (int) ReadLong(linkRow, "RowId");
            // Ids of zero or below, or already seen, are skipped; the skip paths report progress
            // only every 500 scanned links to keep the overhead low.
            if (rowId <= 0 || !seen.Add(rowId))
            {
                if (scanned % 500 == 0 && progress != null)
                    progress(new ValidatorLoadProgress(
                        "Scanning Plant rows",
                        dataSet.Rows.Count,
                        scanned,
                        allLinks.Length));
                continue;
            }

            // The candidate check comes after the id is added to seen, so non-candidate ids stay
            // marked and are never revisited by the pipeline-group pass.
            if (candidateRowIds != null && !candidateRowIds.Contains(rowId))
                continue;

            string className;
            PnPTable? table;
            PnPRow? row;
            try
            {
                // Class lookup and row fetch share one try block; any failure skips the link. The
                // pre-read row is used when available, otherwise one query by PnPID.
                className = dlm.GetObjectClassname(rowId);
                table = db.Tables[className];
                if (!selectedClassRows.TryGetValue(className, out var rowsById) ||
                    !rowsById.TryGetValue(rowId, out row))
                    row = table.Select($"PnPID={rowId}").FirstOrDefault();
            }
            catch
            {
                if (scanned % 500 == 0 && progress != null)
                    progress(new ValidatorLoadProgress(
                        "Scanning Plant rows",
                        dataSet.Rows.Count,
                        scanned,
                        allLinks.Length));
                continue;
            }

            if (table == null || row == null)
            {
                if (scanned % 500 == 0 && progress != null)
                    progress(new ValidatorLoadProgress(
                        "Scanning Plant rows",
                        dataSet.Rows.Count,
                        scanned,
                        allLinks.Length));
                continue;
            }

            // Family resolution walks the base-table chain, so its result is cached per class
            // name.
            if (!familyNameByClass.TryGetValue(className, out var familyName))
                familyNameByClass[className] = familyName = ResolveFamilyName(table);

            // The class-to-family map is filled for every resolved class, including classes the
            // filters below then reject.
            dataSet.ClassFamilies[className] = familyName;

            // A row rejected by family filter is removed from seen so that AppendPipelineGroupRows
            // can still emit the same id if it is in a pipeline-group table.
            if (selectedFamilies.Count > 0 && !selectedFamilies.Contains(familyName))
            {
                seen.Remove(rowId);
                continue;
            }

            // Unlike the family case, a row rejected by class filter stays in seen.
            if (selectedClasses.Count > 0 && !selectedClasses.Contains(className))
                continue;

            // The drawing comes from the link that first produced this row id; an unknown DwgId
            // leaves name and path empty.
            var drawingId = ReadLong(linkRow, "DwgId");
            drawings.TryGetValue(drawingId, out var drawing);

            var validationRow = new ValidationRow
            {
                SourceName = source.Name,
                SourceKind = source.Kind,
                FamilyName = familyName,
                ClassName = className,
                RowId = rowId,
                DrawingName = drawing?.Name ?? "",
                DrawingPath = drawing?.Path ?? "",
                DataLinksManager = dlm
            };

            // The requested column list, the field set and the display names are built only the
            // first time a class is met.
            if (!requestedColumnsByClass.TryGetValue(className, out var requestedColumns))
            {
                requestedColumns = RequestedColumnNames(table, requestedFields);
                foreach (var column in requestedColumns)
                {
                    fields.Add(column);
                    CaptureColumnDisplayName(dataSet, table, column);
                }

                requestedColumnsByClass[className] = requestedColumns;
            }

            // Each column is read from the concrete row and, if empty, from base-table rows with
            // the same id.
            foreach (var columnName in requestedColumns)
                validationRow.Values[columnName] = ReadInheritedValue(db, table, row, rowId, columnName,
                    rowChainCache);

            dataSet.Rows.Add(validationRow);
            // Progress fires when either the scanned count or the row count is a multiple of 250,
            // so it can fire on consecutive links.
            if (scanned % 250 == 0 || dataSet.Rows.Count % 250 == 0)
                if (progress != null)
                    progress(new ValidatorLoadProgress(
                        "Loading Plant rows",
                        dataSet.Rows.Count,
                        scanned,
                        allLinks.Length));

            if (HasReachedMaxRows(dataSet, maxRows))
                break;
        }

        // Pipeline groups share seen, fields and the row limit with the main pass, so ids already
        // emitted are not repeated and the total row count stays within the limit.
        if (!HasReachedMaxRows(dataSet, maxRows))
            AppendPipelineGroupRows(dataSet, db, dlm, drawings, requestedFields, selectedFamilies,
                selectedClasses, fields, rowChainCache, seen, maxRows, progress, cancellationToken);

        if (progress != null)
            progress(new ValidatorLoadProgress(
                "Loading Plant rows",
                dataSet.Rows.Count,
                scanned,
                allLinks.Length));

        dataSet.Fields.AddRange(fields);
        // Families and classes are taken from the emitted rows only, not from every class met
        // during the scan.
        dataSet.Families.AddRange(dataSet.Rows.Select(r => r.FamilyName)
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
        dataSet.Classes.AddRange(dataSet.Rows.Select(r => r.ClassName)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));

        return dataSet;
    }

    /// <summary>
    /// Pre-reads every selected class table into a PnPID-to-row map so the main loop can skip
    /// per-row queries, and gathers the union of their ids as the candidate set.
    /// </summary>
    private static Dictionary<string, Dictionary<int, PnPRow>> LoadSelectedClassRows(
        PnPDatabase db,
        HashSet<string> selectedClasses,
        int maxRows,
        Action<ValidatorLoadProgress>? progress,
        CancellationToken cancellationToken,
        out HashSet<int>? candidateRowIds)
    {
        var result = new Dictionary<string, Dictionary<int, PnPRow>>(StringComparer.OrdinalIgnoreCase);
        candidateRowIds = null;
        // Skipped when no class is selected, or when a row limit is set and more than 20 classes
        // are selected; the result is then empty and candidateRowIds stays null.
        if (selectedClasses.Count == 0 || !ShouldPreScanSelectedClasses(selectedClasses, maxRows))
            return result;

        var candidates = new HashSet<int>();
        var complete = true;
        var inspected = 0;

        // Classes are read in case-insensitive name order so progress counts advance in a stable
        // order.
        foreach (var className in selectedClasses.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            inspected++;
            if (progress != null)
                progress(new ValidatorLoadProgress(
                    "Reading selected classes",
                    candidates.Count,
                    inspected,
                    selectedClasses.Count));

            try
            {
                var table = db.Tables[className];
                if (table == null)
                {
                    // A missing table marks the pre-read incomplete, so the main loop falls back
                    // to scanning every link.
                    complete = false;
                    continue;
                }

                PnPRow[] rows;
                try
                {
                    // If the PnPID filter fails, the table is read with an empty filter; ids of
                    // zero or below are still dropped below.
                    rows = table.Select("PnPID>0");
                }
                catch
                {
                    rows = table.Select("");
                }

                var rowsById = new Dictionary<int, PnPRow>();
                foreach (var row in rows)
                {
                    var rowId = (int) ReadLong(row, "PnPID");
                    if (rowId <= 0)
                        continue;
                    rowsById[rowId] = row;
                    candidates.Add(rowId);
                }

                result[className] = rowsById;
            }
            catch
            {
                complete = false;
            }
        }

        // Only a complete pre-read restricts the link scan; otherwise rows from an unread class
        // could be missed.
        if (complete)
            candidateRowIds = candidates;
        return result;
    }

    /// <summary>
    /// Example: maxRows 0 with 50 classes gives true; maxRows 500 with 21 classes gives false;
    /// maxRows 500 with 20 classes gives true.
    /// </summary>
    private static bool ShouldPreScanSelectedClasses(HashSet<string> selectedClasses, int maxRows)
    {
        return maxRows == 0 || selectedClasses.Count <= 20;
    }

    /// <summary>
    /// Adds one row per pipeline-group record, with drawings found through its links and
    /// relationships instead of its own single DwgId.
    /// </summary>
    private static void AppendPipelineGroupRows(
        ValidationDataSet dataSet,
        PnPDatabase db,
        DataLinksManager dlm,
        Dictionary<long, DrawingInfo> drawings,
        HashSet<string> requestedFields,
        HashSet<string> selectedFamilies,
        HashSet<string> selectedClasses,
        SortedSet<string> fields,
        Dictionary<string, IReadOnlyList<TableRowValueSource>> rowChainCache,
        HashSet<int> seen,
        int maxRows,
        Action<ValidatorLoadProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A family filter that does not include PipelineGroupFamilyName skips pipeline groups
        // entirely.
        if (selectedFamilies.Count > 0 && !selectedFamilies.Contains(PipelineGroupFamilyName))
            return;

        var tables = PipelineGroupTables(db).ToList();
        var total = 0;
        var scanned = 0;
        foreach (var table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (selectedClasses.Count > 0 && !selectedClasses.Contains(table.Name))
                continue;
            PnPRow[] rows;
            try
            {
                rows = table.Select("PnPID>0");
            }
            catch
            {
                try
                {
                    rows = table.Select("");
                }
                catch
                {
                    continue;
                }
            }

            // The total grows as each table is read, so the progress total reported here counts
            // only the tables read so far.
            total += rows.Length;
            dataSet.ClassFamilies[table.Name] = PipelineGroupFamilyName;
            // Columns are worked out once per table; the field set still gets every requested
            // column for each emitted row.
            var columns = RequestedColumnNames(table, requestedFields);

            foreach (var row in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                scanned++;
                var rowId = (int) ReadLong(row, "PnPID");
                // Ids already emitted by the link pass, or by an earlier pipeline-group table, are
                // skipped.
                if (rowId <= 0 || !seen.Add(rowId))
                    continue;

                // Relationship lookups run per group row, so this pass costs several queries per
                // group.
                var refs = ResolvePipelineGroupReferences(db, rowId, drawings);
                var validationRow = new ValidationRow
                {
                    SourceName = dataSet.Source.Name,
                    SourceKind = dataSet.Source.Kind,
                    FamilyName = PipelineGroupFamilyName,
                    ClassName = table.Name,
                    RowId = rowId,
                    DrawingName = FormatDrawingNames(refs.Drawings),
                    DrawingPath = refs.Drawings.FirstOrDefault()
                        ?.Path ?? "",
                    DataLinksManager = dlm
                };

                foreach (var columnName in columns)
                {
                    validationRow.Values[columnName] = ReadInheritedValue(db, table, row, rowId, columnName,
                        rowChainCache);
                    fields.Add(columnName);
                }

                dataSet.Rows.Add(validationRow);
                if (scanned % 250 == 0 && progress != null)
                    progress(new ValidatorLoadProgress("Loading pipeline groups", dataSet.Rows.Count, scanned,
                        total <= 0
                            ? null
                            : total));
                // Returns as soon as the shared limit is hit, leaving any remaining tables unread.
                if (HasReachedMaxRows(dataSet, maxRows))
                    return;
            }
        }
    }

    /// <summary>
    /// An empty request means all columns of the table, inherited ones included; the matching is
    /// case-insensitive because the request set is built that way by the caller.
    /// </summary>
    private static IReadOnlyList<string> RequestedColumnNames(
        PnPTable table,
        HashSet<string> requestedFields)
    {
        var columns = new List<string>();
        foreach (PnPColumn column in table.AllColumns)
            if (requestedFields.Count == 0 || requestedFields.Contains(column.Name))
                columns.Add(column.Name);
        return columns;
    }

    /// <summary>
    /// Example: -5 and 0 both give 0, meaning unlimited; 200 stays 200.
    /// </summary>
    private static int NormalizeMaxRows(int maxRows)
    {
        return maxRows <= 0 ? 0 : maxRows;
    }

    /// <summary>
    /// Example: a limit of 100 with 100 rows gives true; a limit of 0 is never reached.
    /// </summary>
    private static bool HasReachedMaxRows(ValidationDataSet dataSet, int maxRows)
    {
        return maxRows > 0 && dataSet.Rows.Count >= maxRows;
    }

    /// <summary>
    /// A missing part or any exception while reading it adds nothing, so an option is listed only
    /// for a part that resolved to a non-null project.
    /// </summary>
    private static void TryAddPlantSource(
        PlantProject current,
        string partKey,
        string name,
        ValidatorSourceKind kind,
        List<ValidatorSourceOption> result)
    {
        try
        {
            var project = current.ProjectParts?[partKey];
            if (project == null)
                return;
            result.Add(new ValidatorSourceOption
            {
                Name = name,
                Kind = kind,
                Definition = project
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps PnPID to drawing info; an empty map results when the drawings table or both queries
    /// fail.
    /// </summary>
    private static Dictionary<long, DrawingInfo> LoadDrawings(PnPDatabase db)
    {
        var result = new Dictionary<long, DrawingInfo>();
        var dwgTable = TryGetTable(db, "PnPDrawings");
        if (dwgTable == null)
            return result;

        var projectFolder = "";
        try
        {
            // The project folder comes from the current project and is used only to root relative
            // drawing paths.
            projectFolder = PlantApplication.CurrentProject?.ProjectFolderPath ?? "";
        }
        catch
        {
        }

        PnPRow[] rows;
        try
        {
            // Rows of type DWG are preferred; if that filter fails, every row with a positive id
            // is taken instead.
            rows = dwgTable.Select("PnPType='DWG'");
        }
        catch
        {
            try
            {
                rows = dwgTable.Select("PnPID>0");
            }
            catch
            {
                return result;
            }
        }

        foreach (var row in rows)
        {
            var id = ReadLong(row, "PnPID");
            if (id <= 0)
                continue;

            var absPath = ReadString(row, "Path") ?? "";
            var relPath = ReadString(row, "PnPRelativePath") ?? "";
            // Name precedence is the Dwg Name column, the PnID column, the file name from the
            // absolute path, the one from the relative path, and finally "Drawing #" plus the id,
            // e.g. "Drawing #7".
            var name = FirstNonEmpty(
                ReadString(row, "Dwg Name"),
                ReadString(row, "PnID"),
                Path.GetFileNameWithoutExtension(absPath),
                Path.GetFileNameWithoutExtension(relPath),
                $"Drawing #{id}");
            var path = ResolveDwgPath(absPath, relPath, projectFolder);
            result[id] = new DrawingInfo(id, name, path);
        }

        return result;
    }

    /// <summary>
    /// Any failure in the indexer is reported as null, so callers treat a missing table and a
    /// failing lookup the same way.
    /// </summary>
    private static PnPTable? TryGetTable(PnPDatabase db, string name)
    {
        try
        {
            return db.Tables[name];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Duplicate table names, compared case-insensitively, are kept once; if enumeration fails
    /// partway the tables found so far are returned.
    /// </summary>
    private static IReadOnlyList<PnPTable> PipelineGroupTables(PnPDatabase db)
    {
        var result = new List<PnPTable>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (PnPTable table in db.Tables)
                if (IsPipelineGroupTable(table) && seen.Add(table.Name))
                    result.Add(table);
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Blank names, Relationship and Relationships suffixes and pipeline-group tables are left out
    /// as well as the two prefixes.
    /// </summary>
    private static bool ShouldIncludePlantMetadataTable(PnPTable table)
    {
        var name = table.Name ?? "";
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // PnP* and ACP* tables are infrastructure; P&ID and Piping data lives in the remaining class tables.
        if (name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
            return false;
        if (name.StartsWith("ACP", StringComparison.OrdinalIgnoreCase))
            return false;
        if (name.EndsWith("Relationship", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith("Relationships", StringComparison.OrdinalIgnoreCase))
            return false;
        if (IsPipelineGroupTable(table))
            return false;

        return true;
    }

    /// <summary>
    /// Spaces and underscores are ignored and case does not matter, so "Pipeline_Group" and "P3D
    /// Line Groups" both match.
    /// </summary>
    private static bool IsPipelineGroupTable(PnPTable table)
    {
        var normalized = NormalizeName(table.Name ?? "");
        return normalized.Equals("pipelinegroup", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("pipelinegroups", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("p3dlinegroup", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("p3dlinegroups", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects drawings of the group row itself and of every row linked to it by a relationship,
    /// deduplicated by drawing id and sorted by name and then path.
    /// </summary>
    private static PipelineGroupReferences ResolvePipelineGroupReferences(
        PnPDatabase db,
        int groupRowId,
        Dictionary<long, DrawingInfo> drawings)
    {
        var result = new Dictionary<long, DrawingInfo>();
        foreach (var drawing in ResolveDrawingsForLinkedRow(db, groupRowId, drawings))
            result.TryAdd(drawing.Id, drawing);

        try
        {
            // Relationships are gathered two ways, from the row's own relationship list and from
            // each relationship type's lookup by row id, and drawing-id deduplication absorbs the
            // overlap.
            AddReferencesFromRelationships(db, db.SelectRowRelationships(groupRowId), groupRowId, drawings, result);
            foreach (PnPRelationshipType rel in db.RelationshipTypes)
            {
                PnPRelationship[]? rels = null;
                try
                {
                    // A failing lookup for one type leaves rels null, which
                    // AddReferencesFromRelationships ignores, so the other types are still tried.
                    rels = rel.SelectHasRowId(groupRowId);
                }
                catch
                {
                }

                AddReferencesFromRelationships(db, rels, groupRowId, drawings, result);
            }
        }
        catch
        {
        }

        return new PipelineGroupReferences(result.Values
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase)
            .ToList());
    }

    /// <summary>
    /// For each relationship, every role's row id is resolved to drawings; the group's own id is
    /// skipped because its drawings were already added.
    /// </summary>
    private static void AddReferencesFromRelationships(
        PnPDatabase db,
        PnPRelationship[]? relationships,
        int groupRowId,
        Dictionary<long, DrawingInfo> drawings,
        Dictionary<long, DrawingInfo> result)
    {
        if (relationships == null || relationships.Length == 0)
            return;

        foreach (var relationship in relationships)
        {
            PnPRelationshipType? relType = null;
            try
            {
                relType = relationship.RelationshipType;
            }
            catch
            {
            }

            if (relType == null)
                continue;

            foreach (PnPRoleType role in relType.RoleTypes)
            {
                var linkedRowId = ReadRelationshipRoleValue(relationship, role.Name);
                // The -1 from a failed role read falls under the non-positive check and is
                // skipped.
                if (linkedRowId <= 0 || linkedRowId == groupRowId)
                    continue;
                foreach (var drawing in ResolveDrawingsForLinkedRow(db, linkedRowId, drawings))
                    result.TryAdd(drawing.Id, drawing);
            }
        }
    }

    /// <summary>
    /// Re-reads the data-links table on every call; links whose DwgId is absent from the drawing
    /// map add nothing.
    /// </summary>
    private static List<DrawingInfo> ResolveDrawingsForLinkedRow(
        PnPDatabase db,
        int rowId,
        Dictionary<long, DrawingInfo> drawings)
    {
        var result = new Dictionary<long, DrawingInfo>();
        var dataLinks = TryGetTable(db, "PnPDataLinks");
        if (dataLinks == null)
            return new List<DrawingInfo>();

        try
        {
            foreach (var link in dataLinks.Select($"RowId={rowId}"))
            {
                var drawingId = ReadLong(link, "DwgId");
                if (drawings.TryGetValue(drawingId, out var drawing))
                    result.TryAdd(drawing.Id, drawing);
            }
        }
        catch
        {
        }

        return result.Values.ToList();
    }

    /// <summary>
    /// Any exception from the role indexer becomes -1, which callers treat as no linked row.
    /// </summary>
    private static int ReadRelationshipRoleValue(PnPRelationship relationship, string roleName)
    {
        try
        {
            return relationship[roleName];
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Example: two drawings A and B give "A, B"; five drawings A to E give "A, B, C +2".
    /// </summary>
    private static string FormatDrawingNames(IReadOnlyList<DrawingInfo> drawings)
    {
        if (drawings.Count == 0)
            return "";
        if (drawings.Count <= 3)
            return string.Join(", ", drawings.Select(d => d.Name));
        return $"{drawings[0].Name}, {drawings[1].Name}, {drawings[2].Name} +{drawings.Count - 3}";
    }

    private static string NormalizeName(string name)
    {
        return name.Replace(" ", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_", "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first name found for a column wins for the whole data set, even when the same column is
    /// seen again on a different class.
    /// </summary>
    private static void CaptureColumnDisplayName(
        ValidationDataSet dataSet,
        PnPTable table,
        string columnName)
    {
        if (dataSet.FieldDisplayNames.ContainsKey(columnName))
            return;

        // The localized file takes precedence; the table's DisplayName attribute is used only when
        // the file has no useful name.
        var displayName = ResolveNativeDisplayName(table, columnName);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            dataSet.FieldDisplayNames[columnName] = displayName;
            return;
        }

        try
        {
            displayName = table.GetColumnAttribute(columnName, "DisplayName");
            // An attribute equal to the column name, ignoring case, adds nothing, so such columns
            // keep showing their raw name.
            if (!string.IsNullOrWhiteSpace(displayName) &&
                !string.Equals(displayName, columnName, StringComparison.OrdinalIgnoreCase))
                dataSet.FieldDisplayNames[columnName] = displayName;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Looks for a class-specific entry up the base-table chain first, then for a single
    /// unambiguous entry for that column under any class.
    /// </summary>
    private static string? ResolveNativeDisplayName(PnPTable table, string columnName)
    {
        var names = NativeDisplayNames.Value;
        if (names.Count == 0)
            return null;

        try
        {
            // Example: for column Tag on a class whose base is Equipment, keys "$$dn-" plus class
            // plus "-Tag" are tried for the class, then for Equipment, and so on up the chain.
            for (var current = table; current != null; current = current.BaseTable)
                if (names.TryGetValue(NativeDisplayNameKey(current.Name, columnName), out var displayName) &&
                    IsUsefulDisplayName(displayName, columnName))
                    return displayName;
        }
        catch
        {
        }

        // The lock guards the shared static cache, so concurrent loads neither corrupt it nor
        // repeat the scan for a column.
        lock (NativeFieldFallbackLock)
        {
            if (NativeFieldFallbackCache.TryGetValue(columnName, out var cached))
                return string.IsNullOrWhiteSpace(cached) ? null : cached;

            var suffix = "-" + columnName;
            // Take(2) stops after two distinct values because only "exactly one" is accepted;
            // "-Tag" matching two different names gives no result, and that miss is cached as an
            // empty string.
            var matches = names
                .Where(pair => pair.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                               IsUsefulDisplayName(pair.Value, columnName))
                .Select(pair => pair.Value)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .Take(2)
                .ToArray();
            var displayName = matches.Length == 1 ? matches[0] : "";
            NativeFieldFallbackCache[columnName] = displayName;
            return string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        }
    }

    /// <summary>
    /// A display name that is blank or only repeats the column name, ignoring case, is not useful.
    /// </summary>
    private static bool IsUsefulDisplayName(string? display, string columnName)
    {
        return !string.IsNullOrWhiteSpace(display) &&
               !string.Equals(display, columnName, StringComparison.OrdinalIgnoreCase);
    }

    private static string NativeDisplayNameKey(string className, string columnName)
    {
        return $"$$dn-{className}-{columnName}";
    }

    /// <summary>
    /// Reads the data elements of the first candidate file that yields any entries; for duplicate
    /// ids the first value wins, and unreadable files are skipped.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadNativeDisplayNames()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in NativeDisplayNameFileCandidates())
        {
            if (!File.Exists(path))
                continue;

            try
            {
                foreach (var element in XDocument.Load(path).Descendants("data"))
                {
                    var id = element.Attribute("id")?.Value?.Trim() ?? "";
                    var value = element.Value?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(value))
                        result.TryAdd(id, value);
                }

                if (result.Count > 0)
                    return result;
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Example: with UI culture de-DE the files are looked for under de-DE, then de, then en-US,
    /// first in the assembly folder and then in its PLNT3D subfolder; blank culture names are
    /// dropped.
    /// </summary>
    private static IEnumerable<string> NativeDisplayNameFileCandidates()
    {
        var assemblyDirectory =
            Path.GetDirectoryName(typeof(PlantApplication).Assembly.Location) ??
            "";
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
            yield break;

        var roots = new[]
        {
            assemblyDirectory,
            Path.Combine(assemblyDirectory, "PLNT3D")
        };
        var cultures = new[]
        {
            CultureInfo.CurrentUICulture.Name,
            CultureInfo.CurrentUICulture.Parent.Name,
            "en-US"
        };

        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        foreach (var culture in cultures.Where(value => !string.IsNullOrWhiteSpace(value))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            yield return Path.Combine(root, culture, "DisplayNames.xml");
    }

    /// <summary>
    /// Example: chain [X, Y, PnPBase] gives Y; chain [X, PnPBase] gives X; any chain containing
    /// PipeRunComponent or PipeRunComponents gives that name.
    /// </summary>
    private static string ResolveFamilyName(PnPTable table)
    {
        var chain = new List<string>();
        try
        {
            for (var current = table; current != null; current = current.BaseTable)
                chain.Add(current.Name);
        }
        catch
        {
        }

        // If the chain walk failed before adding anything, the table's own name is used.
        if (chain.Count <= 0)
            return table.Name;
        if (chain.Count == 1)
            return chain[0];

        var piping = chain.FirstOrDefault(name =>
            name.Equals("PipeRunComponent", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PipeRunComponents", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(piping))
            return piping;

        var next = chain[1];
        return next.Equals("PnPBase", StringComparison.OrdinalIgnoreCase)
            ? chain[0]
            : next;
    }

    /// <summary>
    /// DBNull and any read error both become null, so a missing column reads the same as an empty
    /// one.
    /// </summary>
    private static object? ReadValue(PnPRow row, string columnName)
    {
        try
        {
            var value = row[columnName];
            return value == DBNull.Value ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private static object? ReadInheritedValue(
        PnPDatabase db,
        PnPTable table,
        PnPRow concreteRow,
        int rowId,
        string columnName,
        Dictionary<string, IReadOnlyList<TableRowValueSource>> rowChainCache)
    {
        // An empty value on the concrete row falls back to the first non-empty value
        // found along the base-table rows of the same row id.
        var value = ReadValue(concreteRow, columnName);
        if (HasValue(value))
            return value;

        // The cache key pairs class and row id, so the base-table chain for one object is built at
        // most once per load and reused for all its columns.
        var cacheKey = $"{table.Name}:{rowId}";
        if (!rowChainCache.TryGetValue(cacheKey, out var chain))
        {
            chain = BuildRowValueSources(db, table, concreteRow, rowId);
            rowChainCache[cacheKey] = chain;
        }

        foreach (var source in chain)
        {
            var ancestorValue = ReadValue(source.Row, columnName);
            if (HasValue(ancestorValue))
                return ancestorValue;
        }

        // When no row in the chain has a value, the original null or blank value is returned
        // unchanged.
        return value;
    }

    /// <summary>
    /// Null and blank or whitespace strings count as empty; any other value, including 0 or false,
    /// counts as present.
    /// </summary>
    private static bool HasValue(object? value)
    {
        return value != null && (value is not string text || !string.IsNullOrWhiteSpace(text));
    }

    /// <summary>
    /// The concrete row comes first, then one entry per base table that has a row with the same
    /// PnPID, walking towards the root; base tables without a matching row are left out.
    /// </summary>
    private static IReadOnlyList<TableRowValueSource> BuildRowValueSources(
        PnPDatabase db,
        PnPTable table,
        PnPRow concreteRow,
        int rowId)
    {
        var chain = new List<TableRowValueSource>();
        chain.Add(new TableRowValueSource(table.Name, concreteRow));

        try
        {
            for (var baseTable = table.BaseTable; baseTable != null; baseTable = baseTable.BaseTable)
            {
                var baseRow = TryFindRow(baseTable, rowId);
                if (baseRow != null)
                    chain.Add(new TableRowValueSource(baseTable.Name, baseRow));
            }
        }
        catch
        {
        }

        return chain;
    }

    private static PnPRow? TryFindRow(PnPTable table, int rowId)
    {
        try
        {
            return table.Select($"PnPID={rowId}").FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadString(PnPRow row, string columnName)
    {
        return ReadValue(row, columnName)?.ToString();
    }

    /// <summary>
    /// Example: long 5 or int 5 gives 5, the string "42" gives 42, and "abc", null or DBNull gives
    /// 0.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        var value = ReadValue(row, columnName);
        if (value == null)
            return 0;
        if (value is long l)
            return l;
        if (value is int i)
            return i;
        return long.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// Example: relative path Dwgs\A.dwg with project folder P gives P\Dwgs\A.dwg; a rooted
    /// relative path is returned as is; with no project folder the absolute path is used, or the
    /// relative path if that is blank too.
    /// </summary>
    private static string ResolveDwgPath(string absolutePath, string relativePath, string projectFolder)
    {
        if (!string.IsNullOrWhiteSpace(relativePath))
        {
            if (Path.IsPathRooted(relativePath))
                return relativePath;

            if (!string.IsNullOrWhiteSpace(projectFolder))
                return Path.Combine(projectFolder, relativePath);
        }

        return string.IsNullOrWhiteSpace(absolutePath) ? relativePath : absolutePath;
    }

    /// <summary>
    /// Blank and whitespace entries are skipped; when all are blank the result is an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    private sealed record DrawingInfo(long Id, string Name, string Path);

    /// <summary>
    /// Holds the group's drawings, already deduplicated and sorted by name then path.
    /// </summary>
    private sealed record PipelineGroupReferences(List<DrawingInfo> Drawings);

    /// <summary>
    /// One link in a row's inheritance chain, pairing a table name with that table's row for the
    /// same PnPID.
    /// </summary>
    private sealed record TableRowValueSource(string TableName, PnPRow Row);
}
