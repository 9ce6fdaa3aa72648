/*
 * Reads the parts of a named native project spec into read-only descriptors, and resolves a
 * descriptor back to one live native part. Read walks the part reader for each selected class,
 * copies each part into a SpecPart, and collects its numeric definition pairs, its ports and, if
 * asked, its purchase properties. It fingerprints the two spec files before and after the walk,
 * and rejects the result if they changed in between. ResolveNativePart scans one class for the
 * single part whose id and GUID both match. Every native call goes through ReadNative, which
 * reports events to the optional diagnostic callback.
 */
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Plant3DCableBasket.Resolution;

public static class NativeSpecInventory
{
    /// <summary>
    /// This is the default class set for Read, and also the allowed set that any caller-supplied
    /// subset is checked against.
    /// </summary>
    public static readonly string[] SupportedClasses = ["Pipe", "Coupling", "Elbow", "Reducer", "Tee"];
    public static SpecInventory Read(string specName, string specPspcPath, string specPspxPath, Action<string, object>? diagnostic = null, IReadOnlyList<string>? classes = null, bool includePurchaseMetadata = false)
    {
        if (string.IsNullOrWhiteSpace(specName))
            throw new ArgumentException("Select a native project spec.");
        var selected = (classes ?? SupportedClasses).ToArray();
        // Class names are compared ordinally, so "pipe" is rejected, and so are duplicates:
        // ["Pipe","Pipe"] has 2 entries but 1 distinct value, so it throws.
        if (selected.Length == 0 || selected.Any(c => !SupportedClasses.Contains(c, StringComparer.Ordinal)) || selected.Distinct(StringComparer.Ordinal).Count() != selected.Length)
            throw new ArgumentException("Select a nonempty, unique subset of supported native classes.", nameof(classes));
        // The fingerprint is taken before any native read so it can be compared against the one
        // taken after all classes are read.
        var stampBefore = ConfigurationResolver.FingerprintFiles([specPspcPath, specPspxPath]);
        var parts = new List<SpecPartDescriptor>();
        foreach (var nativeClass in selected)
        {
            var manager = ReadNative("GetSpecManager", SpecManager.GetSpecManager, diagnostic);
            using var reader = ReadNative($"SelectParts:{nativeClass}", () => manager.SelectParts(specName, nativeClass), diagnostic);
            while (ReadNative($"Next:{nativeClass}", reader.Next, diagnostic))
            {
                // Each part is disposed at the end of its iteration, so everything kept from it is
                // copied out as strings, numbers or dictionaries first.
                using var part = new SpecPart();
                var current = ReadNative($"Current:{nativeClass}", () => reader.Current, diagnostic);
                ReadNative($"AssignFrom:{nativeClass}", () => { part.AssignFrom(current); return true; }, diagnostic);
                int id = ReadNative("PartId", () => part.PartId, diagnostic);
                string guid = ReadNative("PartGuid", () => part.PartGuid, diagnostic) ?? "";
                string definition = ReadNative("Definition", () => part.Definition, diagnostic) ?? "";
                string name = ReadNative("Name", () => part.Name, diagnostic) ?? "";
                var units = ReadNative("LinearUnit", () => part.LinearUnit, diagnostic);
                string unit = Unit(units == Units.Millimeter ? "Mm" : units.ToString());
                var properties = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                // Only comma-separated "key=number" items are kept, with the number parsed in
                // invariant culture. For example, "A=1.5,B=x,C" yields only A=1.5, because B fails
                // to parse and C has no '='. A repeated key keeps its last value.
                foreach (var item in definition.Split(','))
                {
                    var kv = item.Split('=', 2);
                    if (kv.Length == 2 && double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) properties[kv[0].Trim()] = value;
                }
                var ports = new List<SpecPortDescriptor>();
                foreach (var portNameValue in ReadNative("PortNames", () => part.PortNames, diagnostic))
                {
                    // A port name that is not a string, or is blank, stops the whole inventory.
                    if (portNameValue is not string portName || string.IsNullOrWhiteSpace(portName)) throw new InvalidDataException("Native spec contains an invalid port name.");
                    var port = ReadNative($"Port:{portName}", () => part.Port(portName), diagnostic);
                    var nominal = ReadNative($"NominalDiameter:{portName}", () => port.NominalDiameter, diagnostic);
                    string end = ReadNative($"EndCondition:{portName}", () => port.EndCondition, diagnostic);
                    var names = ReadNative($"PropNames:{portName}", () => port.PropNames, diagnostic).Cast<string>().ToArray();
                    // The port's property names and a keyed value reader, routed through
                    // ReadNative, are handed to MatchingOdReadGate, which yields the matching
                    // outside diameter.
                    double odMillimetres = MatchingOdReadGate.Read(names, key => ReadNative($"MatchingPipeOd:{portName}", () => port.PropValue(key), diagnostic));
                    ports.Add(new(portName, nominal.Value, nominal.Units, end, odMillimetres));
                }
                var purchase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (includePurchaseMetadata)
                {
                    var partProperties = ReadNative("PartPropNames", () => part.PropNames, diagnostic).Cast<string>().ToArray();
                    // Only those listed properties that exist on the part are read. The lookup
                    // ignores case, but the value is stored under the requested spelling, and a
                    // null value becomes "".
                    foreach (var requested in new[] { "LongDescription", "PartSizeLongDesc", "PartFamilyLongDesc", "ShortDescription", "Material", "ItemCode", "ManufacturerPartNumber", "CatalogNumber" })
                    {
                        var actual = partProperties.FirstOrDefault(n => n.Equals(requested, StringComparison.OrdinalIgnoreCase));
                        if (actual is not null) purchase[requested] = ReadNative($"PartProp:{actual}", () => part.PropValue(actual), diagnostic)?.ToString() ?? "";
                    }
                }
                parts.Add(new(specName, nativeClass, id, guid, name, unit, new ReadOnlyDictionary<string, double>(properties), ports.AsReadOnly(), new ReadOnlyDictionary<string, string>(purchase)));
            }
        }
        // If either file fingerprint differs, the collected parts are discarded and an IOException
        // is thrown. Otherwise the inventory carries the before stamp.
        return stampBefore == ConfigurationResolver.FingerprintFiles([specPspcPath, specPspxPath]) ? new(specName, stampBefore, parts.AsReadOnly()) : throw new IOException("Spec changed during inventory; retry after Spec Editor finishes saving.");
    }

    /// <summary>
    /// The returned SpecPart belongs to the caller, who must dispose it.
    /// </summary>
    public static SpecPart ResolveNativePart(SpecPartDescriptor descriptor, Action<string, object>? diagnostic = null)
    {
        SpecPart? match = null;
        var manager = ReadNative("GetSpecManager", SpecManager.GetSpecManager, diagnostic);
        var reader = ReadNative($"SelectParts:{descriptor.NativeClass}", () => manager.SelectParts(descriptor.SpecName, descriptor.NativeClass), diagnostic);
        try
        {
            while (ReadNative($"Next:{descriptor.NativeClass}", reader.Next, diagnostic))
            {
                var current = ReadNative($"Current:{descriptor.NativeClass}", () => reader.Current, diagnostic);
                // A candidate must match both the part id and the GUID; a match on only one is
                // skipped.
                if (ReadNative("PartId", () => current.PartId, diagnostic) != descriptor.PartId || ReadNative("PartGuid", () => current.PartGuid, diagnostic) != descriptor.PartGuid) continue;
                // A second exact match throws rather than picking one of them.
                if (match is not null) throw new InvalidDataException("Ambiguous exact native identity; no replacement selected.");
                match = new SpecPart(); ReadNative("AssignFrom", () => { match.AssignFrom(current); return true; }, diagnostic);
            }
            return match ?? throw new InvalidDataException("Native spec identity disappeared; refresh and rebind.");
        }
        catch
        {
            // A part built before a failure, including the ambiguity case, is disposed here, so an
            // undisposed part is only handed out on success.
            match?.Dispose(); throw;
        }
        finally
        { reader?.Dispose(); }
    }

    /// <summary>
    /// The diagnostic callback gets an event before the read and one after it. A failure is
    /// reported with its message and rethrown unchanged. On success, only string, int, double or
    /// bool values are logged, and any other type is logged as null.
    /// </summary>
    private static T ReadNative<T>(string operation, Func<T> read, Action<string, object>? diagnostic)
    {
        diagnostic?.Invoke("BEFORE_NATIVE_READ", new { operation });
        T value; try { value = read(); } catch (Exception ex) { diagnostic?.Invoke("AFTER_NATIVE_READ", new { operation, ok = false, error = ex.Message }); throw; }
        diagnostic?.Invoke("AFTER_NATIVE_READ", new { operation, ok = true, value = value is string or int or double or bool ? (object?)value : null });
        return value;
    }

    /// <summary>
    /// "Mm" (from Millimeter) becomes "mm", and "Inch" becomes "in", matching case-insensitively;
    /// any other unit name passes through unchanged.
    /// </summary>
    private static string Unit(string value) => value.Equals("Mm", StringComparison.OrdinalIgnoreCase) ? "mm" : value.Equals("Inch", StringComparison.OrdinalIgnoreCase) ? "in" : value;
}
