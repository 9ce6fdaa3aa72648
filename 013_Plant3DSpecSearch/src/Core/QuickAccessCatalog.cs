/*
 * Sorts spec catalog rows into Quick Access part categories and builds the size and end-connection
 * text shown for each row. Classify reduces the row's type and class hierarchy to lowercase
 * alphanumeric names and maps them to a category, or to null for rows that are excluded or are not
 * pipe-run components. Filter calls Classify on every row alongside the spec, size and free-text
 * checks, so a row's category decides which list it can appear in. The label methods try several
 * alternative keys in order and treat blank values as missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.Core;

internal static class QuickAccessCatalog
{
    /// <summary>
    /// Covers every category Classify can return, pairing each with a display label and a key
    /// string, in declaration order.
    /// </summary>
    public static IReadOnlyList<QuickAccessCategoryDefinition> Categories { get; } =
    [
        new(QuickAccessCategory.Valve, "Valves", "spec-valve"),
        new(QuickAccessCategory.Pipe, "Pipe", "spec-pipe"),
        new(QuickAccessCategory.Elbow, "Elbows", "spec-elbow"),
        new(QuickAccessCategory.Tee, "Tees", "spec-tee"),
        new(QuickAccessCategory.Cross, "Crosses", "spec-cross"),
        new(QuickAccessCategory.Flange, "Flanges", "spec-flange"),
        new(QuickAccessCategory.Coupling, "Couplings", "spec-coupling"),
        new(QuickAccessCategory.Union, "Unions", "spec-union"),
        new(QuickAccessCategory.Instrument, "Instruments", "spec-instrument"),
        new(QuickAccessCategory.Nipple, "Nipples", "spec-nipple"),
        new(QuickAccessCategory.Olet, "Olets", "spec-olet"),
        new(QuickAccessCategory.Plug, "Plugs", "spec-plug"),
        new(QuickAccessCategory.Cap, "Caps", "spec-cap"),
        new(QuickAccessCategory.Reducer, "Reducers", "spec-reducer"),
        new(QuickAccessCategory.Adapter, "Adapters", "spec-adapter"),
        new(QuickAccessCategory.Strainer, "Strainers", "spec-strainer"),
        new(QuickAccessCategory.Other, "Other", "spec-other")
    ];

    /// <summary>
    /// Precedence is exclusions first, then ISO-symbol overrides, then exact class names, then name
    /// suffixes, then the generic pipe-run fallback.
    /// </summary>
    public static QuickAccessCategory? Classify(SpecSearchRow row)
    {
        // The row type comes first so it wins over hierarchy entries in the loops below, which
        // return on the first match in list order; duplicates and names that normalize to empty
        // are dropped.
        string[] hierarchy = [row.Type];
        var names = hierarchy
            .Concat(row.GetValue("GarmeViaClassHierarchy").Split('|'))
            .Select(Normalize)
            .Where(n => n.Length > 0)
            .Distinct()
            .ToList();
        // Equipment and supports cannot be placed by a pipe-routing command.
        string[] excludedClasses = ["fasteners", "valveactuator", "support", "nozzle", "equipment"];
        // Exclusion uses exact normalized names, so any one of these anywhere in the hierarchy
        // blocks the row even if another level is a valve or fitting.
        if (names.Any(name => excludedClasses.Contains(name))) return null;

        // These checks must precede the class-name loop, which would otherwise map "coupling" to
        // Coupling and "plug" to Plug; the ISO symbol's TYPE refines them to Union and Cap.
        if (names.Contains("coupling") && HasIsoType(row, "UNION")) return QuickAccessCategory.Union;
        if (names.Contains("plug") && HasIsoType(row, "CAP")) return QuickAccessCategory.Cap;
        foreach (var name in names)
            if (KnownClass(name) is { } category)
                return category;

        // Fallback for compound names: "gatevalve" matches no class exactly but ends with "valve",
        // giving Valve. "pipe" is not in this suffix list, so pipe only matches exactly.
        foreach (var name in names)
            foreach (var suffix in new[] { "olet", "nipple", "reducer", "valve", "instrument", "elbow", "tee", "flange", "coupling", "plug", "cross", "cap", "union", "adapter", "bushing", "strainer" })
                if (name.EndsWith(suffix, StringComparison.Ordinal) && KnownClass(suffix) is { } category)
                    return category;
        // A pipe-run component with no recognized class still appears under Other; anything else
        // yields null.
        return names.Contains("piperuncomponent") ? QuickAccessCategory.Other : null;
    }

    /// <summary>
    /// Expects an already normalized name and also maps synonyms such as "swage" or "pipebend".
    /// </summary>
    private static QuickAccessCategory? KnownClass(string name) => name switch
    {
        "olet" => QuickAccessCategory.Olet,
        "nipple" => QuickAccessCategory.Nipple,
        "reducer" or "swage" => QuickAccessCategory.Reducer,
        "valve" => QuickAccessCategory.Valve,
        "instrument" or "inlineinstrument" => QuickAccessCategory.Instrument,
        "elbow" or "pipebend" => QuickAccessCategory.Elbow,
        "tee" or "lateral" or "lateraltee" or "wye" or "teecrossover" or "teesideoutlet" => QuickAccessCategory.Tee,
        "cross" => QuickAccessCategory.Cross,
        "flange" or "blindflange" or "blinddisk" or "spectacleblind" => QuickAccessCategory.Flange,
        "coupling" => QuickAccessCategory.Coupling,
        "union" => QuickAccessCategory.Union,
        "plug" => QuickAccessCategory.Plug,
        "cap" => QuickAccessCategory.Cap,
        "adapter" or "bushing" => QuickAccessCategory.Adapter,
        "strainer" => QuickAccessCategory.Strainer,
        "pipe" => QuickAccessCategory.Pipe,
        _ => null
    };
    /// <summary>
    /// Appends the first non-blank unit unless the size already ends with it, ignoring case: size
    /// "2" with unit "in" gives "2 in", while "2in" stays "2in". A blank size gives "" without any
    /// unit lookup.
    /// </summary>
    public static string SizeLabel(SpecSearchRow row)
    {
        var size = row.Size.Trim();
        if (size.Length == 0) return "";
        var unit = new[] { "NominalUnit", "NominalDiameterUnit", "NominalDiameterUnits", "NPDUnit" }
            .Select(row.GetValue)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
        return unit.Length > 0 && !size.EndsWith(unit, StringComparison.OrdinalIgnoreCase) ? size + " " + unit : size;
    }

    /// <summary>
    /// Tees and reducers with differing connection sizes list every distinct size; all other rows,
    /// including a tee with one distinct size, fall back to SizeLabel.
    /// </summary>
    public static string PartSizeLabel(SpecSearchRow row)
    {
        var category = Classify(row);
        // Up to eight decimals, trailing zeros dropped, invariant culture: 1.5 in prints "1.5 in"
        // and 2.0 in prints "2 in".
        static string Label(QuickAccessNominalSize size) => size.Value.ToString("0.########", CultureInfo.InvariantCulture) + " " + size.Unit;
        if (category is QuickAccessCategory.Tee or QuickAccessCategory.Reducer)
        {
            var sizes = QuickAccessSizeMatching.ConnectionSizes(row).Distinct().ToList();
            // With exactly two tee sizes the first is called run and the second branch; three or
            // more tee sizes join with " × ", and reducer sizes join with " → " in the order
            // ConnectionSizes yields them.
            if (sizes.Count > 1)
                return category == QuickAccessCategory.Tee && sizes.Count == 2
                    ? Label(sizes[0]) + " run · " + Label(sizes[1]) + " branch"
                    : string.Join(category == QuickAccessCategory.Tee ? " × " : " → ", sizes.Select(Label));
        }
        return SizeLabel(row);
    }

    /// <summary>
    /// The connection type is appended after " / " only when present and different from the end
    /// type code, ignoring case.
    /// </summary>
    public static string ConnectionLabel(SpecSearchRow row)
    {
        var ports = ConnectionPorts(row);
        if (ports.Count == 0) return "Ends: Not specified";
        return "Ends: " + string.Join(" · ", ports.Select(port =>
            port.Name + ": " + EndTypeLabel(port.EndType) +
            (port.ConnectionType.Length == 0 || port.ConnectionType.Equals(port.EndType, StringComparison.OrdinalIgnoreCase)
                ? ""
                : " / " + port.ConnectionType)));
    }

    /// <summary>
    /// Collects ports from several key styles into one list merged by name through AddPort, so the
    /// first source to give a port a value keeps it.
    /// </summary>
    private static List<(string Name, string EndType, string ConnectionType)> ConnectionPorts(SpecSearchRow row)
    {
        var ports = new List<(string Name, string EndType, string ConnectionType)>();
        var endType = FirstNonEmpty(row, "EndType", "EndType1", "EndType_1", "S1.EndType");
        var connectionType = FirstNonEmpty(row, "ConnectionType", "ConnectionType1", "ConnectionType_1");
        int.TryParse(row.GetValue("ConnectionPortCount"), out var portCount);
        portCount = Math.Min(4, Math.Max(0, portCount));
        var hasPortKeys = row.Values.Keys.Any(key =>
            key.StartsWith("GarmeViaPort", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("EndType", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("ConnectionType", StringComparison.OrdinalIgnoreCase));
        // A row with no count, no first-port values and no port-related keys reports no ports
        // rather than an S1 with unknown ends.
        if (portCount == 0 && endType.Length == 0 && connectionType.Length == 0 && !hasPortKeys) return ports;

        var firstName = FirstNonEmpty(row, "PortName");
        AddPort(ports, firstName.Length > 0 ? firstName : "S1", endType, connectionType);
        for (var i = 1; i <= 4; i++)
        {
            var prefix = $"GarmeViaPort{i}";
            // GarmeViaPort{i} names fall back to S{i+1}, so GarmeViaPort1 lines up with S2 from the
            // numbered keys below.
            if (!row.Values.Keys.Any(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) continue;
            var name = FirstNonEmpty(row, prefix + "PortName");
            if (name.Length == 0) name = $"S{i + 1}";
            AddPort(ports, name, FirstNonEmpty(row, prefix + "EndType"), FirstNonEmpty(row, prefix + "ConnectionType"));
        }
        // Numbered keys fill S2 to S4; if a GarmeViaPort entry already created that name, AddPort
        // only fills its blank fields.
        for (var i = 2; i <= 4; i++)
        {
            var portEndType = FirstNonEmpty(row, $"EndType{i}", $"EndType_{i}", $"S{i}.EndType");
            var portConnectionType = FirstNonEmpty(row, $"ConnectionType{i}", $"ConnectionType_{i}");
            if (portEndType.Length > 0 || portConnectionType.Length > 0)
                AddPort(ports, $"S{i}", portEndType, portConnectionType);
        }
        // Pads with blank ports up to the declared count; existing names merge instead of adding,
        // so with a count of 3 and only S1 present, S2 and S3 are added.
        for (var i = 1; ports.Count < portCount && i <= 4; i++)
            AddPort(ports, $"S{i}", "", "");
        return ports;
    }

    /// <summary>
    /// A blank code gives "Not specified", an unknown code is shown as given, and a known one
    /// becomes label plus code, e.g. "Flanged (FL)"; lookup ignores case.
    /// </summary>
    private static string EndTypeLabel(string code)
    {
        var label = code.ToUpperInvariant() switch
        {
            "THDM" => "Threaded male",
            "THDF" => "Threaded female",
            "BV" => "Beveled end",
            "PL" => "Plain/socket male",
            "SW" => "Socket weld female",
            "FL" => "Flanged",
            "WF" => "Wafer",
            "LUG" => "Lug",
            "LAP" => "Lap joint",
            "GRV" => "Grooved",
            "SO" => "Slip-on",
            "PPL" => "Plastic plain",
            "PSW" => "Plastic socket female",
            "LFL" => "Lined flange",
            "LLP" => "Lined lap joint",
            "BELL" => "Bell",
            "SPIG" => "Spigot",
            "TAP" => "Tap",
            "MJM" => "Mechanical joint male",
            "MJF" => "Mechanical joint female",
            "UNDEFINED_ET" => "Not specified",
            _ => ""
        };
        return code.Length == 0 ? "Not specified" : label.Length == 0 ? code : $"{label} ({code})";
    }

    public static IReadOnlyList<SpecSearchRow> Filter(
        IEnumerable<SpecSearchRow> rows,
        string spec,
        QuickAccessCategory category,
        string? size = null,
        string? search = null,
        QuickAccessNominalSize? routingSize = null,
        Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals = null,
        QuickAccessNominalSize? fixedSize = null,
        bool followRoutingSize = false)
    {
        // A null separator array splits on any whitespace, so no term contains the newline that
        // joins the searched fields and none can match across two fields.
        var terms = (search ?? "").Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return rows.Where(row =>
                string.Equals(row.Spec, spec, StringComparison.OrdinalIgnoreCase) &&
                Classify(row) == category &&
                MatchesSizeFilter(row, size, fixedSize, followRoutingSize, routingSize, search, nominalEquals) &&
                terms.All(term => (row.SearchText + "\n" + row.LongDescription + "\n" + row.ItemCode + "\n" + row.Type)
                    .IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))
            .OrderBy(row => row.LongDescription, StringComparer.OrdinalIgnoreCase)
            .ThenBy(SizeLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.ItemCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only one size rule applies: a non-blank search disables size filtering, then routing size,
    /// then a fixed size against the row's primary size, then a text match on SizeLabel; a blank
    /// raw size passes every row.
    /// </summary>
    public static bool MatchesSizeFilter(
        SpecSearchRow row,
        string? rawSize,
        QuickAccessNominalSize? fixedSize,
        bool followRoutingSize,
        QuickAccessNominalSize? routingSize,
        string? search,
        Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals = null)
    {
        if (!string.IsNullOrWhiteSpace(search)) return true;
        // Either the flag or a supplied routing size selects routing mode, so any fixed or raw
        // size passed with it is ignored.
        if (followRoutingSize || routingSize != null) return MatchesRoutingSize(row, routingSize, nominalEquals);
        if (fixedSize != null) return QuickAccessSizeMatching.AreEquivalent(QuickAccessSizeMatching.PrimarySize(row), fixedSize, nominalEquals);
        return string.IsNullOrWhiteSpace(rawSize) || string.Equals(SizeLabel(row), rawSize, StringComparison.OrdinalIgnoreCase);
    }

    public static bool MatchesRoutingSize(
        SpecSearchRow row,
        QuickAccessNominalSize? routingSize,
        Func<QuickAccessNominalSize, QuickAccessNominalSize, bool>? nominalEquals = null)
    {
        return QuickAccessSizeMatching.Matches(row, routingSize, nominalEquals);
    }

    /// <summary>
    /// "Inline Instrument" becomes "inlineinstrument", which KnownClass recognizes.
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Fields split on ';' or ',' and then at the first '=' only; key and value are trimmed and
    /// compared ignoring case.
    /// </summary>
    private static bool HasIsoType(SpecSearchRow row, string expected) => row.GetValue("ContentIsoSymbolDefinition")
        .Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Any(field =>
        {
            var parts = field.Split('=', 2);
            return parts.Length == 2 && parts[0].Trim().Equals("TYPE", StringComparison.OrdinalIgnoreCase)
                && parts[1].Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);
        });

    /// <summary>
    /// Whitespace-only values count as missing; the first other value in key order is returned
    /// trimmed, else "".
    /// </summary>
    private static string FirstNonEmpty(SpecSearchRow row, params string[] names) =>
        names.Select(row.GetValue).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    /// <summary>
    /// An existing name, matched ignoring case, keeps its stored casing and only has blank end and
    /// connection types filled.
    /// </summary>
    private static void AddPort(List<(string Name, string EndType, string ConnectionType)> ports, string name, string endType, string connectionType)
    {
        var port = ports.FindIndex(port => port.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (port < 0)
            ports.Add((name, endType, connectionType));
        else
            ports[port] = (ports[port].Name,
                ports[port].EndType.Length == 0 ? endType : ports[port].EndType,
                ports[port].ConnectionType.Length == 0 ? connectionType : ports[port].ConnectionType);
    }
}
