/*
 * Finds the specs registered in the active Plant project's Piping database and reads their catalog
 * data into searchable rows. DiscoverSpecSources goes from the current project to the Piping part,
 * its database and the PnPDrawings table, and collects each SPEC row as a source. Load takes that
 * discovery and maps each source's registered paths to an existing .pspc file, dropping
 * duplicates. It then picks one named spec or all of them and reads each chosen file through
 * SpecCatalogReader. Each catalog record becomes a row whose key fields are taken from several
 * possible column names, plus a combined search text and ranked detail fields. Most failures
 * become warnings instead of exceptions, but cancellation is checked between files and throws.
 */
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DSpecSearch.Models;
using PlantInstance = Autodesk.ProcessPower.PlantInstance;

namespace Plant3DSpecSearch.Core;

internal static class SpecSearchScanner
{
    /// <summary>
    /// Each step that can fail adds a warning and returns the partial result, so an empty Sources
    /// list always comes with a warning that says why.
    /// </summary>
    public static SpecSourceDiscoveryResult DiscoverSpecSources(Document document)
    {
        // The project folder is resolved before anything else, so it is present even when a later
        // step fails; Load needs it to resolve relative spec paths.
        var discovery = new SpecSourceDiscoveryResult
        {
            ProjectFolder = GetProjectFolder(document)
        };

        PlantProject plantProject;
        try
        {
            plantProject = PlantInstance.PlantApplication.CurrentProject;
        }
        catch (Exception ex)
        {
            discovery.Warnings.Add($"The active Plant project could not be read: {ex.Message}");
            return discovery;
        }

        // The null-conditional also covers a null CurrentProject, not just a missing parts
        // collection.
        if (plantProject?.ProjectParts == null)
        {
            discovery.Warnings.Add("No active Plant project was found.");
            return discovery;
        }

        Project? pipingProject;
        // The indexer may throw for a missing part, so both a throw and a null result mean there
        // is no Piping part.
        try { pipingProject = plantProject.ProjectParts["Piping"]; }
        catch { pipingProject = null; }
        if (pipingProject == null)
        {
            discovery.Warnings.Add("The active Plant project has no Piping project part.");
            return discovery;
        }

        PnPDatabase pnpDatabase;
        try
        {
            pnpDatabase = pipingProject.DataLinksManager.GetPnPDatabase();
        }
        catch (Exception ex)
        {
            discovery.Warnings.Add($"The active Piping database could not be read: {ex.Message}");
            return discovery;
        }

        PnPTable? drawingsTable;
        try { drawingsTable = pnpDatabase.Tables["PnPDrawings"]; }
        catch { drawingsTable = null; }
        if (drawingsTable == null)
        {
            discovery.Warnings.Add("PnPDrawings was not found in the active Piping database.");
            return discovery;
        }

        PnPRow[] specRows;
        // Only rows whose PnPType is SPEC are taken; other drawing rows in the same table are
        // skipped.
        try { specRows = drawingsTable.Select("PnPType='SPEC'"); }
        catch (Exception ex)
        {
            discovery.Warnings.Add($"Registered specs could not be read from PnPDrawings: {ex.Message}");
            return discovery;
        }

        foreach (PnPRow row in specRows)
        {
            // ReadLong returns 0 for a missing or unparsable id, and the name fallback below
            // checks for that.
            long pnpId = ReadLong(row, "PnPID");
            string relativePath = ReadString(row, "PnPRelativePath");
            string registeredPath = ReadString(row, "Path");
            // Example: with Dwg Name and Name blank and a relative path of Specs\CS150.pspx, the
            // name is CS150; if every field is blank and PnPID is 42, the name is "Spec #42"; with
            // PnPID 0 it is "Registered spec".
            string name = FirstNonEmpty(
                ReadString(row, "Dwg Name"),
                ReadString(row, "Name"),
                Path.GetFileNameWithoutExtension(relativePath),
                Path.GetFileNameWithoutExtension(registeredPath),
                pnpId > 0 ? $"Spec #{pnpId}" : "Registered spec");

            discovery.Sources.Add(new SpecSource
            {
                Id = pnpId,
                Name = name,
                RelativePath = relativePath,
                Path = registeredPath
            });
        }

        if (discovery.Sources.Count == 0)
            discovery.Warnings.Add("No specs are registered in the active Piping database.");

        return discovery;
    }

    /// <summary>
    /// A blank specName or loadAllSpecs selects every resolved spec. includeRoutingParts is passed
    /// through to the catalog reader. Progress is reported once per file.
    /// </summary>
    public static SpecSearchLoadResult Load(
        SpecSourceDiscoveryResult discovery,
        string? specName = null,
        bool loadAllSpecs = false,
        CancellationToken cancellationToken = default,
        IProgress<string>? progress = null,
        bool includeRoutingParts = false)
    {
        var result = new SpecSearchLoadResult
        {
            ProjectFolder = discovery.ProjectFolder
        };
        // Discovery warnings are copied first, so they come before any warnings raised while
        // loading.
        result.Warnings.AddRange(discovery.Warnings);

        var resolvedSources = ResolveSpecSources(discovery, result.Warnings);
        if (resolvedSources.Count == 0)
        {
            // When discovery found no sources, its own warning already explains the empty result,
            // so no second warning is added.
            if (discovery.Sources.Count > 0)
                result.Warnings.Add("None of the specs registered in the active Piping database could be opened.");
            return result;
        }

        // Spec names come from the resolved data file names, not the registered display names, and
        // are listed once each, ignoring case and sorted.
        result.Specs.AddRange(resolvedSources
            .Select(GetSpecName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        // Deduplication is by full path, so two files named cs150.pspc in different folders both
        // survive; they share the name cs150, and selecting that name loads both.
        foreach (var duplicateName in resolvedSources
                     .GroupBy(GetSpecName, StringComparer.OrdinalIgnoreCase)
                     .Where(group => group.Count() > 1))
        {
            result.Warnings.Add(
                $"Multiple registered spec files are named '{duplicateName.Key}'; all matching files will be used.");
        }

        List<SpecSource> selectedSources;
        if (loadAllSpecs || string.IsNullOrWhiteSpace(specName))
        {
            selectedSources = resolvedSources;
            result.LoadedAllSpecs = true;
        }
        else
        {
            selectedSources = resolvedSources
                .Where(source => string.Equals(GetSpecName(source), specName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // An unknown spec name does not produce an empty result; the code warns and falls back
            // to loading every spec.
            if (selectedSources.Count == 0)
            {
                result.Warnings.Add(
                    $"The active spec '{specName}' is not registered in the Piping database. All registered specs were loaded instead.");
                selectedSources = resolvedSources;
                result.LoadedAllSpecs = true;
            }
        }

        foreach (var source in selectedSources)
        {
            // Cancellation is checked only before each file, so a file that has already started is
            // read to the end.
            cancellationToken.ThrowIfCancellationRequested();
            string selectedSpecName = GetSpecName(source);
            // The count is taken before adding, so the first message reads "Reading spec 1 of N".
            // The name is added before reading, so a file that fails is still listed in
            // LoadedSpecs.
            progress?.Report($"Reading spec {result.LoadedSpecs.Count + 1} of {selectedSources.Count}: {selectedSpecName}");
            result.LoadedSpecs.Add(selectedSpecName);

            // A failure in one file becomes a warning naming the spec and its path, and the other
            // files still load. Rows added from that file before the failure stay in Rows.
            try
            {
                LoadSpecFile(source.ResolvedPath, result, includeRoutingParts);
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"{selectedSpecName} ({source.ResolvedPath}): {ex.Message}");
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Types is built from the rows that were actually loaded, with each type listed once,
        // ignoring case, and sorted.
        result.Types.AddRange(result.Rows
            .Select(r => r.Type)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase));

        return result;
    }

    /// <summary>
    /// For each source, the relative path is tried first and then the registered Path; the first
    /// one that leads to an existing .pspc file is used. This sets ResolvedPath on the discovery's
    /// own SpecSource objects. A later source that points to a file already seen is dropped without
    /// a warning.
    /// </summary>
    private static List<SpecSource> ResolveSpecSources(
        SpecSourceDiscoveryResult discovery,
        List<string> warnings)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        var resolved = new List<SpecSource>();

        foreach (var source in discovery.Sources)
        {
            string relativeCandidate = ResolveCandidate(source.RelativePath, discovery.ProjectFolder);
            string pathCandidate = ResolveCandidate(source.Path, discovery.ProjectFolder);
            string relativeDataFile = ResolveSpecDataFile(relativeCandidate);
            string pathDataFile = ResolveSpecDataFile(pathCandidate);
            // Example: with RelativePath Specs\CS150.pspx and project folder C:\Proj, the
            // candidate is C:\Proj\Specs\CS150.pspx and the data file is C:\Proj\Specs\CS150.pspc,
            // which is used only if it exists.
            string dataFile = IsUsableSpecDataFile(relativeDataFile)
                ? relativeDataFile
                : IsUsableSpecDataFile(pathDataFile)
                    ? pathDataFile
                    : "";

            if (string.IsNullOrWhiteSpace(dataFile))
            {
                warnings.Add(BuildMissingSpecWarning(
                    source, relativeCandidate, pathCandidate, relativeDataFile, pathDataFile));
                continue;
            }

            string normalizedPath = NormalizePath(dataFile);
            if (!seen.Add(normalizedPath))
                continue;

            source.ResolvedPath = normalizedPath;
            resolved.Add(source);
        }

        return resolved;
    }

    /// <summary>
    /// Returns "" for blank input, for a relative path when there is no project folder, and for a
    /// path that GetFullPath rejects. Rooted paths ignore the project folder.
    /// </summary>
    private static string ResolveCandidate(string value, string projectFolder)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        string candidate = value.Trim();
        try
        {
            if (Path.IsPathRooted(candidate))
                return Path.GetFullPath(candidate);
            if (string.IsNullOrWhiteSpace(projectFolder))
                return "";
            return Path.GetFullPath(Path.Combine(projectFolder, candidate));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Maps a registered path to its data file by extension alone: a .pspc path is returned as is,
    /// a .pspx path is given its companion .pspc name, and anything else returns "". Whether the
    /// file exists is not checked here.
    /// </summary>
    private static string ResolveSpecDataFile(string registeredPath)
    {
        if (string.IsNullOrWhiteSpace(registeredPath))
            return "";

        string extension = Path.GetExtension(registeredPath);
        if (string.Equals(extension, ".pspc", StringComparison.OrdinalIgnoreCase))
            return registeredPath;
        if (string.Equals(extension, ".pspx", StringComparison.OrdinalIgnoreCase))
            return Path.ChangeExtension(registeredPath, ".pspc");
        return "";
    }

    /// <summary>
    /// Checks the extension again as well as existence, so an empty or non-.pspc path can never
    /// count as usable.
    /// </summary>
    private static bool IsUsableSpecDataFile(string path)
    {
        return !string.IsNullOrWhiteSpace(path)
               && string.Equals(Path.GetExtension(path), ".pspc", StringComparison.OrdinalIgnoreCase)
               && File.Exists(path);
    }

    /// <summary>
    /// The reason depends on where resolution stopped: no candidate path at all, candidate paths
    /// with the wrong extension, or data file paths that were computed but do not exist.
    /// </summary>
    private static string BuildMissingSpecWarning(
        SpecSource source,
        string relativeCandidate,
        string pathCandidate,
        string relativeDataFile,
        string pathDataFile)
    {
        var candidates = new[] { relativeCandidate, pathCandidate }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var dataCandidates = new[] { relativeDataFile, pathDataFile }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string reason = candidates.Length == 0
            ? "No usable path is registered."
            : dataCandidates.Length == 0
                ? "The registered path is not a .pspx or .pspc file: " + string.Join("; ", candidates)
                : "The companion spec database was not found at: " + string.Join("; ", dataCandidates);
        return $"Registered spec '{source.Name}' (PnPID {source.Id}): {reason}";
    }

    /// <summary>
    /// Prefers the data file's name, so the name shown and matched is taken from the .pspc file
    /// rather than the registered display name.
    /// </summary>
    private static string GetSpecName(SpecSource source)
    {
        return FirstNonEmpty(
            Path.GetFileNameWithoutExtension(source.ResolvedPath),
            source.Name);
    }

    /// <summary>
    /// Returns the input unchanged if GetFullPath throws.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    /// <summary>
    /// The record's PnPClassName is used as its table name. The dictionary indexer requires that
    /// key, so a record without it throws to Load's per-file catch. Rows that IsUsefulRow rejects
    /// are discarded.
    /// </summary>
    private static void LoadSpecFile(string path, SpecSearchLoadResult result, bool includeRoutingParts)
    {
        foreach (var values in SpecCatalogReader.Read(path, includeRoutingParts))
        {
            var row = BuildRow(path, values["PnPClassName"], values);
            if (IsUsefulRow(row))
                result.Rows.Add(row);
        }
    }

    /// <summary>
    /// Each field takes the value of the first candidate column that is not blank. If none is
    /// found, Spec falls back to the file name, Type to the table name, and the other fields to "".
    /// </summary>
    private static SpecSearchRow BuildRow(
        string path,
        string tableName,
        Dictionary<string, string> values)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        string spec = FirstValue(values, "Spec", "SpecName", "SpecSheet", "SpecSheetName", "SpecName_") ?? fileName;
        string type = FirstValue(values, "PnPClassName", "PartClass", "ClassName", "PartType", "ComponentType", "Type") ?? tableName;
        string size = FirstValue(values, "NominalDiameter", "Nominal Diameter", "Size", "ND", "NPD", "Diameter") ?? "";
        string sizeRange = FirstValue(values, "SizeRange", "Size Range", "NominalDiameterRange", "DiameterRange") ?? "";
        string longDescription = FirstValue(
            values,
            "PartSizeLongDesc", "Part Size Long Desc",
            "PartFamilyLongDesc", "Part Family Long Desc",
            "LongDescription", "Long Description", "Description",
            "ShortDescription", "Short Description") ?? "";
        string itemCode = FirstValue(values, "ItemCode", "Item Code", "Item_Code", "Item", "Code", "ManufacturerPartNumber", "PartNumber") ?? "";
        string specDefault = FirstValue(values, "SpecDefault", "Spec Default", "IsSpecDefault", "Default") ?? "";

        // The search text holds the chosen fields, the table name and the path, followed by every
        // non-blank column as key:value.
        string searchText = BuildSearchText(values, spec, type, size, sizeRange, longDescription, itemCode, tableName, path);
        var row = new SpecSearchRow
        {
            Spec = spec,
            Type = type,
            Size = size,
            SizeRange = sizeRange,
            LongDescription = longDescription,
            ItemCode = itemCode,
            SpecDefault = specDefault,
            SourceTable = tableName,
            SourceFile = Path.GetFileName(path),
            SourcePath = path,
            SearchText = searchText,
            Values = values
        };

        // Detail fields contain only non-blank values, ordered by DetailRank and then by key name,
        // ignoring case.
        foreach (var pair in values
                     .Where(p => !string.IsNullOrWhiteSpace(p.Value))
                     .OrderBy(p => DetailRank(p.Key))
                     .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            row.DetailFields.Add(new SpecSearchField(pair.Key, pair.Value));
        }

        return row;
    }

    /// <summary>
    /// A row is kept only if it has a description, item code, size or size range; rows with nothing
    /// but a spec and a type are dropped.
    /// </summary>
    private static bool IsUsefulRow(SpecSearchRow row)
    {
        return !string.IsNullOrWhiteSpace(row.LongDescription)
               || !string.IsNullOrWhiteSpace(row.ItemCode)
               || !string.IsNullOrWhiteSpace(row.Size)
               || !string.IsNullOrWhiteSpace(row.SizeRange);
    }

    /// <summary>
    /// Writes one entry per line. Example: extras CS150 and Elbow plus the pair ItemCode=E1 give
    /// "CS150\nElbow\nItemCode:E1\n". Pairs appear in the dictionary's enumeration order.
    /// </summary>
    private static string BuildSearchText(IReadOnlyDictionary<string, string> values, params string[] extraValues)
    {
        var sb = new StringBuilder();
        foreach (string value in extraValues)
            if (!string.IsNullOrWhiteSpace(value))
                sb.Append(value).Append('\n');
        foreach (var pair in values)
            if (!string.IsNullOrWhiteSpace(pair.Value))
                sb.Append(pair.Key).Append(':').Append(pair.Value).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// The first pass tries an exact key lookup for every name before the second pass matches
    /// loosely. An exact match on a later name therefore beats a loose match on an earlier one.
    /// Example: a key ITEM_CODE fails the exact lookup for "Item Code" but matches on the second
    /// pass, since both normalize to itemcode.
    /// </summary>
    private static string? FirstValue(IReadOnlyDictionary<string, string> values, params string[] names)
    {
        foreach (string name in names)
        {
            if (values.TryGetValue(name, out string? value) && !string.IsNullOrWhiteSpace(value))
                return value;
        }

        foreach (string name in names)
        {
            // Only the first key with the same normalized form is checked; if its value is blank,
            // the loop moves on to the next name even if another key with that form has a value.
            var pair = values.FirstOrDefault(p => Normalize(p.Key) == Normalize(name));
            if (!string.IsNullOrWhiteSpace(pair.Value))
                return pair.Value;
        }

        return null;
    }

    /// <summary>
    /// Example: "Part Size Long Desc" normalizes to partsizelongdesc, which contains longdesc, so
    /// it ranks 1. "Nominal Diameter" ranks 2, "ItemCode" ranks 0, and keys that match nothing rank
    /// 10 and sort after all of these.
    /// </summary>
    private static int DetailRank(string key)
    {
        string normalized = Normalize(key);
        if (normalized == "itemcode") return 0;
        if (normalized.Contains("longdesc", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("description", StringComparison.OrdinalIgnoreCase)) return 1;
        if (normalized.Contains("nominaldiameter", StringComparison.OrdinalIgnoreCase)
            || normalized == "size") return 2;
        if (normalized == "type" || normalized == "parttype") return 3;
        return 10;
    }

    /// <summary>
    /// Keeps only lowercase letters and digits, so "Item_Code" and "Item Code" both become
    /// itemcode.
    /// </summary>
    private static string Normalize(string value)
    {
        return new string(value
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// A missing column, a failed read or a null value all give "".
    /// </summary>
    private static string ReadString(PnPRow row, string columnName)
    {
        try
        {
            return row[columnName]?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A long or int value is used directly; any other value is parsed from its text, and 0 is
    /// returned when that fails or the read throws.
    /// </summary>
    private static long ReadLong(PnPRow row, string columnName)
    {
        try
        {
            object? value = row[columnName];
            if (value is long l) return l;
            if (value is int i) return i;
            return long.TryParse(value?.ToString(), out long parsed) ? parsed : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns "" when every value is null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    /// <summary>
    /// Tries three sources in order and ignores each one's exceptions: the current project's folder
    /// path, then a walk up from the drawing's folder, then the PROJECT_PATH variable of the Piping
    /// or PnId part. Returns "" when all three fail.
    /// </summary>
    private static string GetProjectFolder(Document doc)
    {
        string? folder = null;

        try
        {
            folder = PlantInstance.PlantApplication.CurrentProject?.ProjectFolderPath;
            if (!string.IsNullOrWhiteSpace(folder))
                return folder;
        }
        catch { }

        try
        {
            string? dir = doc != null ? Path.GetDirectoryName(doc.Name) : null;
            int guard = 0;
            // The guard limits the walk to 10 folders, and the parent == dir check stops it at the
            // drive root. A folder holding Project.xml or ProjectAnchor.ank counts as the project
            // folder.
            while (!string.IsNullOrEmpty(dir) && guard++ < 10)
            {
                if (File.Exists(Path.Combine(dir, "Project.xml"))
                    || File.Exists(Path.Combine(dir, "ProjectAnchor.ank")))
                    return dir;

                string? parent = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(parent) || parent == dir) break;
                dir = parent;
            }
        }
        catch { }

        try
        {
            // The ?? switches to PnId only when the Piping lookup returns null; if that lookup
            // throws, this whole fallback is abandoned.
            var proj = PlantInstance.PlantApplication.CurrentProject?.ProjectParts?["Piping"] ??
                       PlantInstance.PlantApplication.CurrentProject?.ProjectParts?["PnId"];
            if (proj != null)
            {
                proj.GetProjectVariable("PROJECT_PATH", out string val);
                if (!string.IsNullOrWhiteSpace(val))
                    return val;
            }
        }
        catch { }

        return "";
    }
}
