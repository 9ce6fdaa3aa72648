/*
 * Turns a preview request into a detached copy of one saved size record from a Plant .pcat
 * catalog, with its parameters, ports and optional operator. Resolve checks the request, hashes
 * the catalog file, opens it and picks the source record in one of three ways: by exact size GUID,
 * by a unique visible signature inside one family, or by a unique visible signature across the
 * whole catalog within time and count limits. The chosen record is copied into a NonSpecPart,
 * given an actuator when requested and temporary parameter overrides, then checked against a
 * second hash before it is returned. Several helpers use reflection on Plant's content assembly to
 * read script defaults, block drawing paths and merged valve/operator definitions.
 */
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PartsRepository.Catalog;
using Autodesk.ProcessPower.PnP3dObjects;
using SpecEditorPreview.Protocol;

namespace SpecEditorNativeBridge;

/// <summary>Materializes only the exact saved size from the editor's catalog; no snapshot or nearest mapping.</summary>
public static class CatalogPartResolver
{
    /// <summary>
    /// Returns a ResolvedCatalogPart whose detached part the caller owns; any failure after the
    /// copy exists disposes it before rethrowing. All request checks run before the catalog is
    /// opened. The file hash is taken before opening, compared with ExpectedSourceFingerprint, and
    /// recomputed after parameters are applied, so a file edited during the read is rejected rather
    /// than mixed into the preview.
    /// </summary>
    public static ResolvedCatalogPart Resolve(NativePreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var hasPartSizeId = !string.IsNullOrWhiteSpace(request.PartSizeId);
        // A request that comes from an editor Block Name must carry a size GUID; the visible block
        // properties are cross-checked against that record further down.
        if (request.FromEditorBlockName && !hasPartSizeId) throw new ArgumentException("A saved Block Name must identify an exact size record.");
        // Catalog-wide matching chooses the family itself, so a family, class or size GUID in the
        // same request would conflict with its result.
        if (request.MatchAcrossCatalogFamilies && (hasPartSizeId || !string.IsNullOrWhiteSpace(request.FamilyId) || !string.IsNullOrWhiteSpace(request.PartType))) throw new ArgumentException("Catalog-wide selected-size matching cannot also request a fixed family, class or exact size GUID.");
        var guid = Guid.Empty;
        // guid stays empty when no PartSizeId was given and is only read on the exact-GUID path. A
        // value that parses to Guid.Empty is rejected the same way as one that does not parse.
        if (hasPartSizeId && (!Guid.TryParse(request.PartSizeId, out guid) || guid == Guid.Empty)) throw new ArgumentException("The copied part must contain a nonempty size-record GUID.");
        // An empty collection is allowed and means no temporary parameters; only a null collection
        // fails.
        if (request.ParameterOverrides == null) throw new ArgumentException("A parameter override collection is required, even when empty.");
        // Overrides are applied on top of a known base, so they need both the exact GUID and the
        // fingerprint the caller saw when it loaded that size.
        if (request.ParameterOverrides.Count > 0 && (!hasPartSizeId || string.IsNullOrWhiteSpace(request.ExpectedSourceFingerprint))) throw new InvalidOperationException("Temporary parameters require an exact verified saved size GUID and its catalog fingerprint. Reload the saved size first.");
        if (string.IsNullOrWhiteSpace(request.CatalogPath)) throw new ArgumentException("The copied part does not identify a catalog file.");
        // Normalizing first means the extension check, the existence check, hashing and opening
        // all act on the same absolute file.
        var catalogPath = Path.GetFullPath(request.CatalogPath);
        if (!string.Equals(Path.GetExtension(catalogPath), ".pcat", StringComparison.OrdinalIgnoreCase)) throw new NotSupportedException("This preview accepts exact saved .pcat size records only.");
        if (!File.Exists(catalogPath)) throw new FileNotFoundException("The copied catalog no longer exists.", catalogPath);
        var fingerprint = Fingerprint(catalogPath);
        // Case is ignored because Convert.ToHexString produces uppercase hex and the caller's
        // stored value may differ in case. A null expected value skips this check, which the
        // override rule above allows only when no overrides are sent.
        if (request.ExpectedSourceFingerprint != null && !string.Equals(request.ExpectedSourceFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)) throw new IOException("The saved catalog fingerprint changed. Reload the saved base size before applying or resetting temporary parameters.");
        using var catalog = PipePartCatalog.OpenCatalog(catalogPath);
        string selectionEvidence = "";
        // Three selection paths: exact GUID lookup, catalog-wide matching that also reports how it
        // searched, and matching inside one copied family. selectionEvidence stays empty on the
        // first and last paths.
        var source = hasPartSizeId ? catalog.FindPart(guid) ?? throw new InvalidOperationException("The copied size-record GUID was not found in the saved catalog. Save the catalog and copy the size row again.")
            : request.MatchAcrossCatalogFamilies ? MatchSavedCatalogSize(catalog, request, out selectionEvidence)
            : MatchSavedFamilySize(catalog, request);
        // The record's own PartGuid must parse to a nonempty GUID, and on the exact path it must
        // equal the requested GUID.
        if (!Guid.TryParse(source.PartGuid, out var sizeGuid) || sizeGuid == Guid.Empty || (hasPartSizeId && sizeGuid != guid)) throw new InvalidOperationException("The catalog returned a different size record.");
        // For a Block Name request, the record must be a BLK-domain part whose family description,
        // size description and nominal size match the values shown in the editor.
        if (request.FromEditorBlockName && (!IsBlock(source) || string.IsNullOrWhiteSpace(request.SelectedSize) ||
            !ExactText(Convert.ToString(source["PartFamilyLongDesc"]), request.SelectedFamilyDescription) ||
            !ExactText(Convert.ToString(source["PartSizeLongDesc"]), request.SelectedSizeDescription) ||
            !SameSize(source, request.SelectedSize, request.SelectedNominalUnit))) throw new InvalidOperationException("The visible block and size properties do not match the saved catalog record. Save to Catalog or copy the exact size row.");
        // The optional family and class filters run after selection, so they also guard the
        // exact-GUID path. A family GUID that cannot be parsed on either side counts as a
        // mismatch.
        if (!string.IsNullOrWhiteSpace(request.FamilyId) && (!Guid.TryParse(request.FamilyId, out var expectedFamily) || !Guid.TryParse(source.PartFamilyID, out var sourceFamily) || expectedFamily != sourceFamily)) throw new InvalidOperationException("The copied family GUID does not match the saved size record.");
        if (!string.IsNullOrWhiteSpace(request.PartType) && !string.Equals(request.PartType, source.PartType, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The copied component class does not match the saved size record.");
        // From here on, target is the detached copy. The source record is still read for ports,
        // operator mapping and the block drawing.
        var target = CopyDetached(source);
        try
        {
            var savedPorts = ReadSavedPorts(source);
            // ResolveOperator can change the target's type, properties and content definition, so
            // it must run before Inspect reads the parameter definition from source, operator and
            // target.
            var operatorPart = ResolveOperator(catalog, source, target, request.IncludeOperator);
            var definition = NativeParameterCatalog.Inspect(source, operatorPart, target);
            var applied = NativeParameterCatalog.Apply(target, definition, request.ParameterOverrides);
            // This second hash comes after all native reads. Both values come from Fingerprint, so
            // an ordinal comparison is enough.
            if (!string.Equals(fingerprint, Fingerprint(catalogPath), StringComparison.Ordinal)) throw new IOException("The catalog changed while its part was being read. Copy the saved size row again.");
            // A parameter that received an override is replaced by a copy holding the applied
            // value and a marked source. All others keep their catalog value and their order.
            var parameters = definition.Parameters.Select(p => applied.TryGetValue(p.Name, out var value) ? p with { Value = value, Source = "Temporary parameter override" } : p).ToArray();
            // A block drawing is attached only for a plain block, meaning no resolved operator and
            // no saved actuator size or family reference on the record.
            var blockDrawing = IsBlock(source) && operatorPart == null && !HasValue(source, "ActuatorPartSizeId") && !HasValue(source, "ActuatorFamilyId")
                ? new CatalogBlockDrawing(FindBlockDrawing(catalogPath, source), Convert.ToString(source["LengthUnit"])) : null;
            return new ResolvedCatalogPart((PartSizeProperties)target, fingerprint, [.. parameters], definition.Supported, applied,
                definition.Notice, savedPorts, source.PartType, selectionEvidence, blockDrawing);
        }
        catch { target.Dispose(); throw; }
    }

    /// <summary>
    /// Finds the single record in one family whose family and size descriptions, nominal size and
    /// every geometry parameter equal the editor's visible values. The counters only feed the
    /// failure message, which reports how many records passed the description and nominal-size
    /// stages and gives the last mismatch reason.
    /// </summary>
    private static Autodesk.ProcessPower.PartsRepository.Part MatchSavedFamilySize(PipePartCatalog catalog, NativePreviewRequest request)
    {
        // This path needs both the family GUID and the class name, because the catalog query is
        // keyed by both.
        if (!Guid.TryParse(request.FamilyId, out var familyId) || familyId == Guid.Empty || string.IsNullOrWhiteSpace(request.PartType)) throw new ArgumentException("Copy a catalog family first to identify its exact catalog, class and family GUID.");
        NativeCatalogSelectionPolicy.ValidateSignature(request);
        using var rows = catalog.SelectPartsByFamilyGuid(request.PartType, familyId.ToString());
        Autodesk.ProcessPower.PartsRepository.Part? match = null;
        int count = 0, familyMatches = 0, nominalMatches = 0;
        string geometryMismatch = "No record had the visible family and size descriptions.";
        while (rows.NextPart() is { } part)
        {
            if (!ExactText(Convert.ToString(part["PartFamilyLongDesc"]), request.SelectedFamilyDescription) ||
                !ExactText(Convert.ToString(part["PartSizeLongDesc"]), request.SelectedSizeDescription)) continue;
            familyMatches++;
            if (!SameSize(part, request.SelectedSize, request.SelectedNominalUnit)) { geometryMismatch = "The nominal size did not match the selected size text."; continue; }
            nominalMatches++;
            if (!MatchesAllGeometry(part, request.SelectedProperties, out geometryMismatch)) continue;
            match = part;
            // The scan stops at the second full match, since that already proves the signature
            // ambiguous. For example, two sizes with identical descriptions, size and geometry
            // give count 2 and the ambiguity error.
            if (++count > 1) break;
        }
        if (count > 1) throw new InvalidOperationException("Several saved sizes in the copied family have the same visible signature. Copy the exact size row to identify its GUID.");
        return count == 1 ? match! : throw new InvalidOperationException(
            $"No saved size in the copied family matches the visible descriptions, size and complete geometry parameters. Description matches: {familyMatches}; nominal-size matches: {nominalMatches}. {geometryMismatch} Save the catalog first, or copy its exact size row.");
    }

    /// <summary>
    /// Searches every family in the catalog for the one saved size that matches the visible
    /// signature. One stopwatch is checked before and during each family query. Hard caps of 50,000
    /// index rows and 20,000 compared records bound the work, and reaching either limit throws
    /// instead of returning a partial result.
    /// </summary>
    private static Autodesk.ProcessPower.PartsRepository.Part MatchSavedCatalogSize(
        PipePartCatalog catalog, NativePreviewRequest request, out string selectionEvidence)
    {
        NativeCatalogSelectionPolicy.ValidateSignature(request);
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var searchBudget = TimeSpan.FromSeconds(15);
        void CheckBudget()
        {
            if (timer.Elapsed > searchBudget) throw new TimeoutException("Catalog-wide saved-size matching exceeded its 15-second budget. No partial match was accepted. Copy one exact size row instead.");
        }
        // The distinct triples of class, family GUID and family description serve as a cheap
        // index, so only families whose description fits the request are queried row by row.
        var table = catalog.GetPartTable("EngineeringItems");
        var columns = new System.Collections.Specialized.StringCollection { "PnPClassName", "PartFamilyId", "PartFamilyLongDesc" };
        using var indexRows = table.SelectDistinct(columns, null, null);
        CheckBudget();
        if (indexRows.Rows.Count > 50_000) throw new InvalidOperationException("The connected catalog exceeds the family-index limit. Copy one exact size row instead.");
        var families = NativeCatalogSelectionPolicy.MatchingFamilies(
            indexRows.Rows.Cast<System.Data.DataRow>().Select(row => new NativeCatalogIndexEntry(
                Convert.ToString(row["PnPClassName"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Convert.ToString(row["PartFamilyId"], System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Convert.ToString(row["PartFamilyLongDesc"], System.Globalization.CultureInfo.InvariantCulture) ?? "")),
            request.SelectedFamilyDescription);
        var matches = new List<Autodesk.ProcessPower.PartsRepository.Part>();
        int compared = 0;
        foreach (var family in families)
        {
            CheckBudget();
            using var rows = catalog.SelectPartsByFamilyGuid(family.PartType, family.FamilyId.ToString());
            while (rows.NextPart() is { } part)
            {
                CheckBudget();
                // compared counts every returned record, including those skipped below, so the cap
                // bounds the total number read.
                if (++compared > 20_000) throw new InvalidOperationException("Catalog-wide matching exceeded the saved-size candidate limit. No partial match was accepted; copy one exact size row instead.");
                // Rows of another class are skipped. A row from a different family means the query
                // itself returned wrong data, so the search is aborted.
                if (!string.Equals(part.PartType, family.PartType, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Guid.TryParse(part.PartFamilyID, out var rowFamily) || rowFamily != family.FamilyId) throw new InvalidDataException("The native family query returned a different saved family identity.");
                if (ExactText(Convert.ToString(part["PartFamilyLongDesc"]), request.SelectedFamilyDescription) &&
                    ExactText(Convert.ToString(part["PartSizeLongDesc"]), request.SelectedSizeDescription) &&
                    SameSize(part, request.SelectedSize, request.SelectedNominalUnit) &&
                    MatchesAllGeometry(part, request.SelectedProperties, out _))
                {
                    matches.Add(part);
                    // Unique is called as soon as a second candidate appears, before the scan goes
                    // on. The value actually returned comes from the call after the loop.
                    if (matches.Count > 1) NativeCatalogSelectionPolicy.Unique(matches);
                }
            }
        }
        CheckBudget();
        var result = NativeCatalogSelectionPolicy.Unique(matches);
        // The evidence text uses the invariant culture, so the counts and the millisecond figure
        // format the same on every machine.
        selectionEvidence = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Catalog-wide saved-size identity verified across {indexRows.Rows.Count} family/class entries; {families.Count} matching families, {compared} saved-size candidates, {timer.Elapsed.TotalMilliseconds:F0} ms. The connected catalog path was preserved.");
        return result;
    }

    /// <summary>
    /// Checks geometry in both directions. Every parameter in the saved content definition must
    /// appear exactly once among the visible values with the same number. Every visible value
    /// outside the definition must be an actuator dimension equal to the record's property, or must
    /// equal a script default reported by Plant. Example: definition "L=120,D=50" against visible
    /// L=120, D=50.0 and PartSize=1 passes only if Plant's default for PartSize is also 1.
    /// </summary>
    private static bool MatchesAllGeometry(Autodesk.ProcessPower.PartsRepository.Part source, Dictionary<string,string> visible, out string mismatch)
    {
        // This default message covers every early false return from the definition parsing below.
        mismatch = "The saved content definition is missing or unsupported.";
        var saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(source.Geometry.Definition)) return false;
        foreach (var raw in source.Geometry.Definition.Split(','))
        {
            var parts = raw.Split('=', 2);
            // Each comma-separated entry must have the form name=number. A blank name, a
            // non-numeric value or a repeated name fails the whole record. Because the split stops
            // at the first '=', any later '=' stays in the value and then fails the number parse.
            if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || !Number(parts[1], out _) || !saved.TryAdd(parts[0].Trim(), parts[1].Trim())) return false;
        }
        if (saved.Count == 0) return false;
        foreach (var parameter in saved)
        {
            // Keys are matched case-insensitively by a scan, so two visible keys that differ only
            // by case count as two matches and fail the record.
            var matches = visible.Where(p => p.Key.Equals(parameter.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1 || !SameNumber(parameter.Value, matches[0].Value))
                return mismatchReturn(out mismatch, $"Saved geometry parameter {parameter.Key} is missing or differs from the editor value.");
        }
        Dictionary<string, string>? scriptDefaults = null;
        foreach (var input in visible)
        {
            // Visible values already compared against the saved definition above are skipped here.
            if (saved.ContainsKey(input.Key)) continue;
            // Plant's generic block editor can expose actuator dimensions for three-way valve assemblies whose
            // content definition has only size/rating parameters. The Actuator assembly's saved dimension is native.
            if (input.Key is "ActuatorHeight" or "ActuatorWidth")
            {
                // The dimension must exist as a property on the record and must equal the visible
                // number.
                if (!source.PropertyNames.Contains(input.Key) || !SameNumber(Convert.ToString(source[input.Key], System.Globalization.CultureInfo.InvariantCulture), input.Value))
                    return mismatchReturn(out mismatch, $"Visible geometry parameter {input.Key} differs from the saved override or Autodesk script default.");
                continue;
            }
            // Autodesk's saved scripts are authoritative. The generic editor can supply placeholder demo values for
            // unused parameters (for example a gauge valve's PartSize/IdtfNominalPressure), so a neutral value is only
            // accepted when Plant's native block adapter reports the same default as the saved .pcat script.
            scriptDefaults ??= GeometryDefaults(source);
            if (!scriptDefaults.TryGetValue(input.Key, out var scriptDefault) || !SameNumber(scriptDefault, input.Value))
                return mismatchReturn(out mismatch, $"Visible geometry parameter {input.Key} differs from the saved override or Autodesk script default.");
        }
        // The mismatch text is cleared only on success.
        mismatch = "";
        return true;
    }

    /// <summary>
    /// Reads the default values of the record's content script through reflection, following this
    /// chain: content manager, then the adapter for the record's geometry domain, then its
    /// metadata, then its Params list. Entries with a blank name or a null default are skipped. A
    /// repeated name, compared ignoring case, throws from Add.
    /// </summary>
    private static Dictionary<string, string> GeometryDefaults(Autodesk.ProcessPower.PartsRepository.Part source)
    {
        var manager = System.Reflection.Assembly.Load("PnP3dContentMgd").GetType("Autodesk.ProcessPower.PnP3dContentMgd.PnP3dContentManager", true)!;
        var contentManager = (manager.GetMethod("getContentManager", Type.EmptyTypes)!.Invoke(null, null)
            ?? throw new InvalidOperationException("Plant's native content manager is unavailable for verifying script defaults."));
        var adapter = (manager.GetMethod("findAdapterByContentDomain", [typeof(string)])!.Invoke(contentManager, [source.Geometry.Domain])
            ?? throw new InvalidOperationException("Plant's native content adapter is unavailable for verifying script defaults."));
        var metaData = (adapter.GetType().GetMethod("getMetaData", [typeof(Autodesk.ProcessPower.PartsRepository.Part)])!
            .Invoke(adapter, [source]) ?? throw new InvalidOperationException("Plant returned no metadata for the selected saved content script."));
        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parameters = metaData.GetType().GetProperty("Params")!.GetValue(metaData) as System.Collections.IEnumerable
            ?? throw new InvalidOperationException("Plant returned no parameter metadata for the selected saved content script.");
        foreach (var parameter in parameters)
        {
            var type = parameter.GetType();
            var name = type.GetProperty("ParamName")!.GetValue(parameter) as string;
            var value = type.GetProperty("DefaultValue")!.GetValue(parameter) as string;
            if (!string.IsNullOrWhiteSpace(name) && value != null) defaults.Add(name, value);
        }
        return defaults;
    }

    /// <summary>
    /// Lets a boolean method set its out message and return false in one expression.
    /// </summary>
    private static bool mismatchReturn(out string mismatch, string value) { mismatch = value; return false; }

    /// <summary>
    /// Compares the record's nominal size with the visible size text and unit. A nonblank Size
    /// property is compared as text. Otherwise the part's nominal diameter is used, but only when
    /// every port has that same diameter; a record with no ports never matches. The "R" format
    /// keeps the full double value in the text passed to the comparison.
    /// </summary>
    private static bool SameSize(Autodesk.ProcessPower.PartsRepository.Part source, string visible, string? visibleUnit)
    {
        var sourceUnit = source.NominalDiameter.Units;
        if (source.PropertyNames.Contains("Size"))
        {
            var nativeText = Convert.ToString(source["Size"], System.Globalization.CultureInfo.InvariantCulture) ?? "";
            if (!string.IsNullOrWhiteSpace(nativeText))
                // A valve group's native Size property is already its displayed/fractional identity. Do not decimalize
                // or mm-convert it; that would conflate distinct 1-1/2 and 2 groups or reject a 7/8 group as mm.
                return NativeCatalogSelectionPolicy.SameNominalSizeText(nativeText, sourceUnit, visible, visibleUnit);
        }
        if (source.Ports.Count == 0) return false;
        var first = source.NominalDiameter;
        foreach (var port in source.Ports) if (port.NominalDiameter.CompareTo(first) != 0) return false;
        return NativeCatalogSelectionPolicy.SameNominalSizeText(first.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), first.Units, visible, visibleUnit);
    }

    /// <summary>
    /// Trims both sides and compares ordinally, so case and inner spacing matter. Two nulls are
    /// equal, but null and an empty string are not.
    /// </summary>
    private static bool ExactText(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);
    /// <summary>
    /// The tolerance is relative, 1e-9 of the larger magnitude, with an absolute floor of 1e-9 for
    /// magnitudes below 1. Example: 100 and 100.0000000001 differ by 1e-10, which is under the 1e-7
    /// allowed, so they match. An unparsable or infinite input never matches.
    /// </summary>
    private static bool SameNumber(string a, string b) => Number(a, out var x) && Number(b, out var y) && Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
    /// <summary>
    /// The invariant culture is tried first, so "1.5" parses on any machine; the current culture is
    /// a fallback for locale-formatted text. NaN and infinities are rejected.
    /// </summary>
    private static bool Number(string value, out double result) => (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result) || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out result)) && double.IsFinite(result);

    /// <summary>
    /// The BLK geometry domain, compared ignoring case, marks a block record. Block records get
    /// separate drawing and property handling elsewhere in this class.
    /// </summary>
    private static bool IsBlock(Autodesk.ProcessPower.PartsRepository.Part source) =>
        string.Equals(source.Geometry.Domain, "BLK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// First looks beside the catalog, in a folder named after the catalog file with a DWG
    /// subfolder, for a file named by the family GUID in its "D" form; for Valves.pcat that is
    /// Valves/DWG/&lt;family&gt;.dwg next to it. Otherwise Plant's content configuration is asked
    /// for a path built from the family, repository name and version, and that path is used only if
    /// the file exists.
    /// </summary>
    private static string FindBlockDrawing(string catalogPath, Autodesk.ProcessPower.PartsRepository.Part source)
    {
        var family = Guid.Parse(source.PartFamilyID).ToString("D");
        var exact = Path.Combine(Path.GetDirectoryName(catalogPath)!, Path.GetFileNameWithoutExtension(catalogPath), "DWG", family + ".dwg");
        if (File.Exists(exact)) return exact;
        var type = System.Reflection.Assembly.Load("PnP3dContentMgd").GetType(
            "Autodesk.ProcessPower.PnP3dContentMgd.PnP3dContentConfig", true)!;
        var config = type.GetMethod("GetInstance", Type.EmptyTypes)!.Invoke(null, null);
        var path = type.GetMethod("getBlkContentDWGPath", [typeof(string), typeof(string), typeof(string)])!
            .Invoke(config, [family, source.Repository.Name, source.Version]) as string;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
        throw new FileNotFoundException($"Family DWG {family}.dwg is missing. Check {exact} and the configured Plant shared content folder.");
    }

    /// <summary>
    /// Builds a NonSpecPart that is not tied to the catalog. Every property and port is copied,
    /// then the type, domain, identifiers, units and diameter. Block records get catalog and family
    /// references instead of a script name and definition. The new part is disposed if any step
    /// throws, so the caller owns it only on a normal return.
    /// </summary>
    private static NonSpecPart CopyDetached(Autodesk.ProcessPower.PartsRepository.Part source)
    {
        var part = new NonSpecPart();
        try
        {
            foreach (string name in source.PropertyNames) part.AddPropValue(name, source[name]);
            foreach (Autodesk.ProcessPower.PartsRepository.Port sourcePort in source.Ports)
            {
                using var port = new NonSpecPort();
                foreach (string name in sourcePort.PropertyNames) port.AddPropValue(name, sourcePort[name]);
                port.Name = sourcePort.Name; port.NominalDiameter = sourcePort.NominalDiameter; port.EndCondition = sourcePort.EndCondition;
                part.AddPort(port);
            }
            part.Type = source.PartType; part.Domain = source.Geometry.Domain;
            if (IsBlock(source))
            {
                SetDetached(part, "CatalogId", source.Repository.Name);
                SetDetached(part, "CatalogPartFamilyId", source["PartFamilyId"]);
            }
            else { part.Name = source.Geometry.Name; part.Definition = source.Geometry.Definition; }
            part.PartGuid = source.PartGuid; part.PartId = source.PartId; part.LinearUnit = source.LinearUnit; part.NominalDiameter = source.NominalDiameter;
            // A copy with no domain, or a non-block copy with no script name, has nothing to
            // generate and is rejected here.
            if (string.IsNullOrWhiteSpace(part.Domain) || (!IsBlock(source) && string.IsNullOrWhiteSpace(part.Name))) throw new InvalidOperationException("The selected catalog size has no native content definition.");
            return part;
        }
        catch { part.Dispose(); throw; }
    }

    /// <summary>
    /// Decides whether an operator belongs in the preview; other classes return null. Without
    /// includeOperator, a Valve that references an actuator is refused. With it, only ValveBody
    /// records continue, and the candidates are the family's actuator map entries whose diameter
    /// range contains the body's diameter. Example: a body of diameter 4 with entries 2 to 6 and 8
    /// to 12 keeps only the first entry's actuator.
    /// </summary>
    private static Autodesk.ProcessPower.PartsRepository.Part? ResolveOperator(PipePartCatalog catalog, Autodesk.ProcessPower.PartsRepository.Part source, NonSpecPart target, bool includeOperator)
    {
        bool valveBody = string.Equals(source.PartType, "ValveBody", StringComparison.OrdinalIgnoreCase);
        bool valve = string.Equals(source.PartType, "Valve", StringComparison.OrdinalIgnoreCase);
        if (!valveBody && !valve) return null;
        if (!includeOperator)
        {
            if (valve && (HasValue(source, "ActuatorPartSizeId") || HasValue(source, "ActuatorType") || HasValue(source, "ActuatorFamilyId")))
                throw new NotSupportedException("This saved valve includes an operator. Use its ValveBody catalog record for an exact body-only preview.");
            return null;
        }
        // A selected operator is valid only for valve bodies. Ignore a contradictory saved valve assembly pointer,
        // then let Plant's native ValveRecipe replace the preview with the real combined parametric assembly.
        if (!valveBody) return null;
        var actuatorIds = catalog.SelectValveActuatorMapEntries(Guid.Parse(source.PartFamilyID))
            .Where(entry => source.NominalDiameter.CompareTo(entry.NdFrom) >= 0 && source.NominalDiameter.CompareTo(entry.NdTo) <= 0)
            .Select(entry => entry.ActuatorSizeRecordId).Distinct().ToArray();
        Guid selectedActuator = Guid.Empty;
        if (HasValue(source, "ActuatorPartSizeId")) Guid.TryParse(Convert.ToString(source["ActuatorPartSizeId"]), out selectedActuator);
        // A saved actuator on the body must lie inside that candidate set, and it then becomes the
        // only candidate.
        if (selectedActuator != Guid.Empty)
        {
            if (!actuatorIds.Contains(selectedActuator)) throw new InvalidOperationException("The saved operator assignment is outside this valve size's catalog mapping.");
            actuatorIds = [selectedActuator];
        }
        // No mapped actuator gives a bare body preview. More than one with no saved choice is
        // ambiguous.
        if (actuatorIds.Length == 0) return null;
        if (actuatorIds.Length != 1) throw new InvalidOperationException("This valve size has several mapped operators and no unique saved default. Select a saved Valve assembly with its assigned operator.");
        var actuator = catalog.FindPart(actuatorIds[0]) ?? throw new InvalidOperationException("The valve's saved actuator record was not found.");
        if (!string.Equals(actuator.PartType, "ValveActuator", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The mapped operator is not a ValveActuator record.");
        // These five properties must exist on the actuator and are copied onto the target. The
        // references that follow tie the assembly to its body and actuator records.
        foreach (string name in new[] { "ActuatorType", "OperatorType", "ActuatorHeight", "ActuatorWidth", "ControlValve" })
        {
            if (!actuator.PropertyNames.Contains(name)) throw new InvalidOperationException($"The saved actuator is missing native property {name}.");
            SetDetached(target, name, actuator[name]);
        }
        SetDetached(target, "ActuatorFamilyName", actuator["PartFamilyLongDesc"]); SetDetached(target, "ActuatorFamilyId", actuator["PartFamilyId"]); SetDetached(target, "ActuatorPartSizeId", actuator["SizeRecordId"]);
        SetDetached(target, "CatalogId", catalog.Name); SetDetached(target, "CatalogPartFamilyId", source["PartFamilyId"]);
        SetDetached(target, "ValveBodyFamilyId", source["PartFamilyId"]); SetDetached(target, "ValveBodyPartSizeId", source["SizeRecordId"]);
        // The target becomes a Valve assembly. Its content definition is replaced only when both
        // parts are parametric P3D content.
        target.Type = "Valve";
        if (string.Equals(source.Geometry.Domain, "P3D", StringComparison.OrdinalIgnoreCase) && string.Equals(actuator.Geometry.Domain, "P3D", StringComparison.OrdinalIgnoreCase))
            MergeParametricOperator(source, actuator, target);
        return actuator;
    }

    /// <summary>
    /// Asks Plant's ParameterMerger, through reflection, to combine the body and actuator script
    /// names and definitions into one template and definition. The last two parameters are by-ref
    /// strings; MethodInfo.Invoke writes their outputs back into the arguments array, which is why
    /// the fifth and sixth slots are read after the call. Both outputs must be nonblank before the
    /// target's script fields are overwritten.
    /// </summary>
    private static void MergeParametricOperator(Autodesk.ProcessPower.PartsRepository.Part body, Autodesk.ProcessPower.PartsRepository.Part actuator, NonSpecPart target)
    {
        // Mixed linear units are refused rather than merged.
        if (body.LinearUnit != actuator.LinearUnit)
            throw new NotSupportedException("The body and operator use different dimensional units. Native parameter-unit conversion has not been verified for this catalog pair.");
        var type = System.Reflection.Assembly.Load("PnP3dContentMgd").GetType("Autodesk.ProcessPower.PnP3dContentMgd.ParameterMerger", true)!;
        var merger = type.GetMethod("GetInstance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!.Invoke(null, null)
            ?? throw new InvalidOperationException("Plant's native valve/operator parameter mapper is unavailable.");
        var change = type.GetMethod("ChangeParams", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null,
            [typeof(string), typeof(string), typeof(string), typeof(string), typeof(string).MakeByRefType(), typeof(string).MakeByRefType()], null)
            ?? throw new MissingMethodException("Plant's native valve/operator parameter mapping method is unavailable.");
        object?[] arguments = [body.Geometry.Name, body.Geometry.Definition, actuator.Geometry.Name, actuator.Geometry.Definition, "", ""];
        // A failure inside Plant's method is unwrapped from the reflection wrapper, so its own
        // message reaches the caller.
        try { change.Invoke(merger, arguments); }
        catch (System.Reflection.TargetInvocationException error) when (error.InnerException != null) { throw new InvalidOperationException("Plant could not map the saved valve/operator geometry parameters: " + error.InnerException.Message, error.InnerException); }
        string templateName = arguments[4] as string ?? "", definition = arguments[5] as string ?? "";
        if (string.IsNullOrWhiteSpace(templateName) || string.IsNullOrWhiteSpace(definition))
            throw new InvalidOperationException("Plant returned an empty combined valve/operator content definition.");
        target.Name = templateName; target.Definition = definition;
        SetDetached(target, "ContentGeometryTemplate", templateName); SetDetached(target, "ContentGeometryParamDefinition", definition);
    }

    /// <summary>
    /// Adds the property if the part lacks it and overwrites it otherwise, so repeated assignments
    /// such as CatalogId never create duplicates.
    /// </summary>
    private static void SetDetached(NonSpecPart part, string name, object? value)
    {
        if (part.PropNames.Contains(name)) part.SetPropValue(name, value);
        else part.AddPropValue(name, value);
    }

    /// <summary>
    /// A property counts as set only if it exists, is not null, has nonblank text and is not the
    /// text of the empty GUID.
    /// </summary>
    private static bool HasValue(Autodesk.ProcessPower.PartsRepository.Part part, string name) =>
        part.PropertyNames.Contains(name) && part[name] is { } value && !string.IsNullOrWhiteSpace(Convert.ToString(value)) && !string.Equals(Convert.ToString(value), Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes each port's saved properties as invariant-culture text, keyed by port name. Port names
    /// are compared ignoring case, property names are not. A repeated property name, or port names
    /// that differ only by case, throw, so the result never silently drops a value.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadSavedPorts(Autodesk.ProcessPower.PartsRepository.Part source)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (Autodesk.ProcessPower.PartsRepository.Port port in source.Ports)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in port.PropertyNames)
                if (!values.TryAdd(name, Convert.ToString(port[name], System.Globalization.CultureInfo.InvariantCulture) ?? "")) throw new InvalidDataException("A saved catalog port repeats a property name.");
            if (!result.TryAdd(port.Name, values)) throw new InvalidDataException("Saved catalog port names are ambiguous.");
        }
        return result;
    }

    /// <summary>
    /// Lets a caller re-check the catalog after later native work against the fingerprint returned
    /// by Resolve; any difference throws.
    /// </summary>
    public static void VerifyFingerprint(string catalogPath, string expected)
    {
        if (!string.Equals(Fingerprint(Path.GetFullPath(catalogPath)), expected, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The catalog changed during native generation. No preview was returned; Reload the saved size first.");
    }

    /// <summary>
    /// Returns the SHA-256 of the whole file as uppercase hex. FileShare.ReadWrite lets the hash be
    /// taken while another process has the file open for writing; the before-and-after comparisons
    /// then catch any change in content.
    /// </summary>
    private static string Fingerprint(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
