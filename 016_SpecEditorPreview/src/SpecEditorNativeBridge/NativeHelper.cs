/*
 * Validates Plant 3D part parameters and exports native part geometry and connection ports as
 * preview results. NativeParameterPolicy parses a comma-separated name=value definition and checks
 * requested numeric overrides against per-parameter rules, returning each accepted value as an
 * invariant round-trip string. NativePartExporter has two paths. ExportBlock reads a saved size
 * block from a family DWG, moving it to the origin and scaling it to millimetres; Export asks the
 * content manager for a symbol in a scratch database and places it at the origin. Both send
 * geometry through NativeMeshCollector and convert each static port with ReadPort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using SpecEditorPreview.Protocol;

namespace SpecEditorNativeBridge;

/// <summary>
/// Conservative validation of native-definition parameters and of temporary numeric parameter overrides.
/// </summary>
internal static class NativeParameterPolicy
{
    /// <summary>
    /// Names rejected by SafeName even when they match the identifier pattern; the comparer is
    /// case-insensitive, so "ports" is rejected like "Ports".
    /// </summary>
    private static readonly HashSet<string> StructuralNames = new(StringComparer.OrdinalIgnoreCase)
    { "Ports", "PortCount", "ConnPortNum", "NumPorts", "Script", "ScriptName", "Name", "Type",
      "GeometryName", "Definition", "Domain", "ContentGeometryTemplate", "ContentGeometryParamDefinition",
      "LinearUnit", "NominalUnit", "PartId", "PartGuid", "FamilyId", "PartFamilyId", "SizeRecordId",
      "ActuatorPartSizeId", "ActuatorFamilyId" };
    /// <summary>
    /// Accepts 1 to 128 characters that start with a letter or underscore. \A and \z anchor the
    /// whole string, so a trailing newline also fails. Example: "Len_2" passes, while "2L" and
    /// "PortCount" fail.
    /// </summary>
    internal static bool SafeName(string name) => name.Length is > 0 and <= 128 &&
        Regex.IsMatch(name, "\\A[A-Za-z_][A-Za-z0-9_]*\\z", RegexOptions.CultureInvariant) && !StructuralNames.Contains(name);
    /// <summary>
    /// LENGTH and ANGLE are matched as prefixes, so variants such as LENGTH0 count as numeric; the
    /// other type names must match exactly, ignoring case.
    /// </summary>
    internal static bool NumericType(string type) => type.StartsWith("LENGTH", StringComparison.OrdinalIgnoreCase) ||
        type.StartsWith("ANGLE", StringComparison.OrdinalIgnoreCase) ||
        type.ToUpperInvariant() is "INT" or "INTEGER" or "NUMERIC" or "REAL" or "DOUBLE" or "NUMBER" or "FLOAT";
    /// <summary>
    /// Invariant culture means "1,5" is not read as 1.5; the finiteness check rejects "NaN" and
    /// "Infinity", which TryParse itself accepts.
    /// </summary>
    internal static bool Number(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    internal static Dictionary<string, string> ParseDefinition(string definition)
    {
        // Empty, whitespace-only or over-65536-character definitions are rejected before
        // splitting.
        if (string.IsNullOrWhiteSpace(definition) || definition.Length > 65536)
            throw new NotSupportedException("The native definition is empty or exceeds the parameter limit.");
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A value containing ',' or '=' cannot be represented. "D=1=2" gives three parts and
        // throws, and a trailing comma gives an empty assignment that also throws.
        foreach (var assignment in definition.Split(','))
        {
            var pair = assignment.Split('=');
            // TryAdd fails on a name repeated in any casing ("d=1,D=2" throws). The count is
            // checked after adding, so the 257th parameter throws.
            if (pair.Length != 2 || !SafeName(pair[0].Trim()) ||
                pair[1].Trim().Length == 0 || !values.TryAdd(pair[0].Trim(), pair[1].Trim()) || values.Count > 256)
                throw new NotSupportedException("The native definition has unsupported, structural or ambiguous parameter fields.");
        }
        return values;
    }
    /// <summary>
    /// Each override must name exactly one editable rule whose parameter is present in the
    /// definition. Results are keyed by the rule's own casing, not the caller's.
    /// </summary>
    internal static Dictionary<string, string> ValidateOverrides(IReadOnlyDictionary<string, string> definition,
        IReadOnlyList<NativeParameterRule> rules, IReadOnlyDictionary<string, string> requested)
    {
        if (requested.Count > 256) throw new InvalidDataException("Too many temporary parameter overrides.");
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in requested)
        {
            // Two rules sharing a name in any casing make the override ambiguous, and the
            // matches.Length check then rejects it.
            var matches = rules.Where(r => r.Parameter.Name.Equals(change.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (!SafeName(change.Key) || matches.Length != 1 || !matches[0].Parameter.Editable || !definition.ContainsKey(matches[0].Parameter.Name))
                throw new InvalidDataException($"Parameter '{change.Key}' is unknown, locked or not an explicit verified numeric parameter.");
            var rule = matches[0];
            if (!NumericType(rule.Type) || !Number(change.Value, out var value) || Math.Abs(value) > 1_000_000)
                throw new InvalidDataException(
                    $"Parameter '{change.Key}' must be a finite invariant number within the preview safety limit (absolute value <= 1000000).");
            // && binds tighter than ||, so each bound is tested only when present. Both bounds are
            // inclusive.
            if (rule.Minimum.HasValue && value < rule.Minimum.Value || rule.Maximum.HasValue && value > rule.Maximum.Value)
                throw new InvalidDataException($"Parameter '{change.Key}' is outside its Autodesk metadata bounds.");
            // Only exact INT or INTEGER types get the whole-number check; NUMERIC, REAL and the
            // rest accept fractions. Example: 2.5 and 1001 are both rejected, even if the metadata
            // maximum is higher.
            if (rule.Type.Equals("INT", StringComparison.OrdinalIgnoreCase) || rule.Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
            {
                const double maximumIntegerMagnitude = 1000;
                if (value != Math.Truncate(value) || Math.Abs(value) > maximumIntegerMagnitude)
                    throw new InvalidDataException("Integer parameters require a whole number with absolute value <= 1000 for native preview.");
            }
            if (rule.Type.StartsWith("LENGTH", StringComparison.OrdinalIgnoreCase))
            {
                // A negative length is allowed only when it equals the current value. If the
                // current value is "-1", -1 passes but -2 fails; an unparseable current value
                // rejects every negative.
                bool sameNegative = value < 0 && Number(rule.Parameter.Value, out var current) && value == current;
                if (value < 0 && !sameNegative)
                    throw new InvalidDataException($"Parameter '{change.Key}' does not accept a new negative length sentinel.");
                // Zero is accepted for LENGTH0 types, or when the current value already parses as
                // 0.
                if (value == 0 && !rule.Type.StartsWith("LENGTH0", StringComparison.OrdinalIgnoreCase) &&
                    (!Number(rule.Parameter.Value, out var currentPositive) || currentPositive != 0))
                    throw new InvalidDataException($"Parameter '{change.Key}' requires a positive length.");
            }
            // "R" formatting normalizes the text, so "1e3" is stored as "1000". Two requested keys
            // differing only in case map to the same rule name and throw here.
            if (!normalized.TryAdd(rule.Parameter.Name, value.ToString("R", CultureInfo.InvariantCulture)))
                throw new InvalidDataException("A temporary parameter was specified more than once with different casing.");
        }
        return normalized;
    }
}

public static class NativePartExporter
{
    /// <summary>
    /// Exports the saved size block from the family DWG's block table.
    /// </summary>
    internal static NativePreviewResult ExportBlock(PartSizeProperties part, Guid requestId,
        CatalogBlockDrawing drawing, IReadOnlyDictionary<string, Dictionary<string, string>> savedPortProperties)
    {
        // An empty database with no document; its contents come only from the DWG read below.
        using var database = new Database(false, true);
        database.ReadDwgFile(drawing.Path, FileOpenMode.OpenForReadAndReadShare, false, null);
        using var open = database.TransactionManager.StartOpenCloseTransaction();
        var blockTable = (BlockTable)open.GetObject(database.BlockTableId, OpenMode.ForRead);
        // The block is looked up by the part GUID in hyphenated "D" form. A malformed PartGuid
        // throws FormatException, which ExportBlock does not catch.
        string blockName = System.Guid.Parse(part.PartGuid).ToString("D");
        if (!blockTable.Has(blockName)) throw new InvalidDataException($"Family DWG {Path.GetFileName(drawing.Path)} has no block for saved size {blockName}.");
        var block = (BlockTableRecord)open.GetObject(blockTable[blockName], OpenMode.ForRead);
        // Units stored on the block take precedence. The catalog unit is used only when the
        // block's units are undefined, and it must be "mm" or "in" after trimming and ignoring
        // case.
        var sourceUnits = block.Units != UnitsValue.Undefined
            ? block.Units
            : (drawing.LengthUnit?.Trim().ToLowerInvariant()) switch
            {
                "mm" => UnitsValue.Millimeters,
                "in" => UnitsValue.Inches,
                _ => throw new InvalidDataException("The size block has no drawing units or saved catalog length unit.")
            };
        // Example: inches give a factor of 25.4.
        double factor = UnitsConverter.GetConversionFactor(sourceUnits, UnitsValue.Millimeters);
        // The right-hand displacement applies first, then the scaling. With an inch block whose
        // origin is (1,0,0), the point (2,0,0) becomes (1,0,0) and then (25.4,0,0).
        var transform = Matrix3d.Scaling(factor, Point3d.Origin) * Matrix3d.Displacement(Point3d.Origin - block.Origin);
        var collector = new NativeMeshCollector(open);
        collector.ReadSymbol(block.ObjectId, transform, 0);
        var mesh = collector.Finish(blockName);
        // Port positions get the same transform as the mesh so they line up with it; port
        // directions are passed through untransformed.
        using var data = new Db3dXData(block.ObjectId, OpenMode.ForRead);
        var ports = data.GetBlockStaticPorts().Cast<Autodesk.ProcessPower.PnP3dObjects.Port>()
            .Select(port => ReadPort(part, port, savedPortProperties, transform)).ToArray();
        // Every saved port name must appear among the block ports, ignoring case. Extra block
        // ports with no saved properties are allowed.
        if (savedPortProperties.Keys.Except(ports.Select(p => p.Name), StringComparer.OrdinalIgnoreCase).Any())
            throw new InvalidDataException($"Size block {blockName} is missing a saved connection port. Check the block in the family DWG.");
        return new NativePreviewResult(requestId, true, $"Saved size block from {drawing.Path}. " + collector.Notice, "mm", new[] { mesh }, ports);
    }

    public static NativePreviewResult Export(PartSizeProperties part, Guid requestId,
        IReadOnlyDictionary<string, Dictionary<string, string>> savedPortProperties = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        // Restored in the finally block whether export succeeds, fails or throws.
        var previousDatabase = HostApplicationServices.WorkingDatabase;
        // The requested content is exported into its own disposable database
        // instead of the current working drawing.
        using var scratch = new Database(true, true);
        // The scratch drawing is set to millimetres, and the symbol is requested in metric units,
        // matching the "mm" reported in the result.
        scratch.Insunits = UnitsValue.Millimeters;
        try
        {
            HostApplicationServices.WorkingDatabase = scratch;
            var symbolId = Autodesk.ProcessPower.PnP3dObjects.ContentManager
                .GetContentManager().GetSymbol(part, scratch, Autodesk.ProcessPower.PartsRepository.Units.Metric);
            // Comparing unmanaged pointers confirms the returned id belongs to the scratch
            // database and not to another drawing.
            if (symbolId.IsNull || symbolId.Database.UnmanagedObject != scratch.UnmanagedObject)
                throw new InvalidOperationException("Plant did not return a symbol in the scratch database.");
            // The symbol is placed at the origin with X as its direction and Z as up. Ports come
            // from this placement, and the mesh uses placement.Ecs, so both share one frame.
            using var placement = new Autodesk.ProcessPower.PnP3dObjects.PipeInlineAsset
            { SymbolId = symbolId, Position = Point3d.Origin };
            placement.SetOrientation(Autodesk.AutoCAD.Geometry.Vector3d.XAxis, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis);
            var ports = placement.GetPorts(PortType.Static).Cast<Autodesk.ProcessPower.PnP3dObjects.Port>()
                .Select(port => ReadPort(part, port, savedPortProperties)).ToArray();
            // Only Valve and ValveBody types require ports; other types with zero static ports
            // still succeed.
            if ((String.Equals(part.Type, "Valve", StringComparison.OrdinalIgnoreCase) ||
                 String.Equals(part.Type, "ValveBody", StringComparison.OrdinalIgnoreCase)) && ports.Length == 0)
                throw new InvalidOperationException("The native valve symbol exposed no static connection ports; the valve preview cannot be verified.");
            using var open = scratch.TransactionManager.StartOpenCloseTransaction();
            var collector = new NativeMeshCollector(open);
            collector.ReadSymbol(symbolId, placement.Ecs, 0);
            var mesh = collector.Finish(part.Type ?? "Native Plant part");
            return new NativePreviewResult(requestId, true,
                "Native Plant content tessellated in a scratch database. Body and operator, when supplied by Plant, retain their native assembly transform. " + collector.Notice,
                "mm", new[] { mesh }, ports);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Every failure, including the checks above and non-finite port coordinates from
            // Vector, becomes an unsuccessful result with no meshes or ports.
            return new NativePreviewResult(requestId, false,
                "Native content preview failed; no substitute geometry was generated: " + e.Message,
                "mm", Array.Empty<PreviewMesh>(), Array.Empty<PreviewPort>());
        }
        finally
        {
            HostApplicationServices.WorkingDatabase = previousDatabase;
        }
    }
    private static PreviewPort ReadPort(PartSizeProperties part, Autodesk.ProcessPower.PnP3dObjects.Port port,
        IReadOnlyDictionary<string, Dictionary<string, string>> savedPortProperties,
        Matrix3d? blockTransform = null)
    {
        string endCondition = null, diameterUnits = null; double? diameter = null;
        try
        {
            // Spec data is read only for ports the part declares. Any exception here is swallowed,
            // so end condition and diameter stay null.
            using var specPort = part.PortNames.Contains(port.Name) ? part.Port(port.Name) : null;
            if (specPort != null)
            {
                endCondition = specPort.EndCondition; var n = specPort.NominalDiameter;
                // Diameter and its units are kept together, and only when the nominal value is
                // finite and positive.
                if (double.IsFinite(n.Value) && n.Value > 0) { diameter = n.Value; diameterUnits = n.Units.ToString(); }
            }
        }
        // A port can be non-spec; keep exporting its geometry and direction.
        catch (Exception e) when (e is not OutOfMemoryException) { }
        // Only ExportBlock passes a block transform; Export's positions are already in the
        // placement frame.
        var position = blockTransform.HasValue ? port.Position.TransformBy(blockTransform.Value) : port.Position;
        // A null name becomes "" for both the port and the property lookup. Saved properties are
        // copied into a new dictionary, and a port without an entry gets an empty one.
        return new PreviewPort(port.Name ?? "", Vector(position),
            Vector(port.Direction),
            endCondition, diameter, diameterUnits)
        { Properties = savedPortProperties != null && savedPortProperties.TryGetValue(port.Name ?? "", out var properties)
            ? new Dictionary<string, string>(properties, StringComparer.Ordinal)
            : new Dictionary<string, string>() };
    }
    private static double[] Vector(Point3d value)
    {
        // Throws rather than emitting NaN or infinite coordinates.
        if (!(double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z)))
            throw new InvalidOperationException("A native connection port has non-finite coordinates.");
        return new[] { value.X, value.Y, value.Z };
    }
    private static double[] Vector(Autodesk.AutoCAD.Geometry.Vector3d value)
    {
        // Also rejects directions shorter than 1e-12; other directions are returned unnormalized.
        if (!(double.IsFinite(value.X) && double.IsFinite(value.Y) && double.IsFinite(value.Z)) || value.Length < 1e-12)
            throw new InvalidOperationException("A native connection port has no finite direction.");
        return new[] { value.X, value.Y, value.Z };
    }
}
