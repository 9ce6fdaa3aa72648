using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Plant3DSpecSearch.Context;

/// <summary>
/// Resolves a class name to the Specification-3D valve data that class maps to:
/// <c>PnP_PID_To_3d_Valve_Class_Subtypes</c>. That property carries
/// <c>::::</c>-joined "BodyType::::Alignment" entries, separated by commas.
/// </summary>
public sealed class PlantSpecClassMapping
{

    public const string FileName = "PIDToSpecClassMapping.xml";

    private const string ValveSubtypes = "PnP_PID_To_3d_Valve_Class_Subtypes";

    /// <summary>
    /// Parses the project-folder file. A missing file gives an empty mapping;
    /// unreadable data degrades to an empty mapping with a diagnostic.
    /// </summary>
    public static PlantSpecClassMapping Read(string projectFolder, List<string> diagnostics)
    {
        var path = Path.Combine(projectFolder, FileName);
        try
        {
            // A missing file is not an error and adds no diagnostic. Read and parse failures end
            // up in the catch below.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty;
        }
        catch (Exception ex)
        {
            diagnostics.Add($"{FileName} could not be read; spec parts are not narrowed by valve type. {ex.Message}");
            return Empty;
        }
    }

    public static PlantSpecClassMapping Parse(string xml)
    {
        var map = new PlantSpecClassMapping();
        var root = XDocument.Parse(xml).Root;
        if (root == null)
            return map;
        // <PnPClassMap> elements nest inside the parent class's element, so the
        // descendants are the class list.
        foreach (var pair in root.Descendants().Where(e => e.Name.LocalName == "PnPClassMap"))
        {
            var name = Child(pair, "Name");
            // Only the first mapping for a name counts; later duplicates, compared
            // case-insensitively, are skipped, and so are entries with no name.
            if (name.Length == 0 || map._valveTypes.ContainsKey(name))
                continue;

            // Only the first subtype property pair is read. A class without one still gets an
            // entry with an empty list, which Allows treats as allowing everything.
            var raw = pair.Descendants()
                          .Where(e => e.Name.LocalName == "PnPPropertyPair"
                                   && Child(e, "Name") == ValveSubtypes
                                   && e.Ancestors().First(a => a.Name.LocalName == "PnPClassMap") == pair)
                          .Select(e => Child(e, "ExternalPropertyName"))
                          .FirstOrDefault() ?? "";

            // A value like "Gate::::Inline, Ball" gives (Gate, Inline) and (Ball, ""), where an
            // empty alignment matches any alignment. Blank pieces and pieces with an empty body
            // type are dropped.
            var types = raw.Split(',')
                           .Select(s => s.Trim())
                           .Where(s => s.Length > 0)
                           .Select(s => s.Split(new[] { "::::" }, StringSplitOptions.None))
                           .Select(parts => new SpecValveType(
                               parts[0].Trim(),
                               parts.Length > 1 ? parts[1].Trim() : ""))
                           .Where(t => t.BodyType.Length > 0)
                           .ToList();
            map._valveTypes[name] = types;
        }
        return map;
    }

    /// <summary>
    /// The valve subtypes for a class chain. The first entry of the chain with a
    /// mapping wins.
    /// </summary>
    public IReadOnlyList<SpecValveType> For(IEnumerable<string> classChain) =>
        classChain.Where(_valveTypes.ContainsKey)
                  .Select(c => _valveTypes[c])
                  .FirstOrDefault() ?? new List<SpecValveType>();

    /// <summary>
    /// With no subtypes or no body type to compare against, everything is allowed.
    /// </summary>
    public static bool Allows(IReadOnlyList<SpecValveType> types, string bodyType, string alignment)
    {
        // An empty list means the class has no restriction, so no candidate part is filtered out.
        if (types.Count == 0 || string.IsNullOrWhiteSpace(bodyType))
            return true;
        // Body type must match ignoring case. Alignment is only checked when both the mapping and
        // the candidate give one.
        return types.Any(t => string.Equals(t.BodyType, bodyType.Trim(), StringComparison.OrdinalIgnoreCase)
                           && (t.Alignment.Length == 0
                               || string.IsNullOrWhiteSpace(alignment)
                               || string.Equals(t.Alignment, alignment.Trim(), StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Missing children read as an empty string, so the callers never see null.
    /// </summary>
    private static string Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// Class names are looked up ignoring case, both when removing duplicates and when resolving a
    /// class chain.
    /// </summary>
    private readonly Dictionary<string, List<SpecValveType>> _valveTypes =
        new(StringComparer.OrdinalIgnoreCase);

    public static PlantSpecClassMapping Empty { get; } = new();

}
