/*
 * Chooses a default connection port only when all of a component's ports agree in size. A single
 * valid port, or several ports of equal nominal diameter, yield the first port; anything else
 * yields null.
 */
using Plant3DSpecSearch.Context;
using System;
using System.Collections.Generic;

namespace Plant3DSpecSearch.Core;

public static class ContextPortSelection
{
    // Nominal diameters must be exactly equal; it does not round or choose a nearby port.
    public static ContextPort? SelectDefault(IReadOnlyList<ContextPort> ports, Func<string, double, string, double, bool> nominalEquals)
    {
        if (ports.Count == 0)
            return null;
        var first = ports[0];
        var unit = KnownUnit(first);
        if (unit is null)
            return null;
        for (var i = 1; i < ports.Count; i++)
        {
            var port = ports[i];
            var portUnit = KnownUnit(port);
            if (portUnit is null)
                return null;
            try
            {
                // Each port is compared with the first through the caller's predicate; a false
                // result or an exception means no default.
                if (!nominalEquals(unit, first.NominalValue, portUnit, port.NominalValue))
                    return null;
            }
            catch
            {
                return null;
            }
        }
        return first;
    }

    /// <summary>
    /// Trims and lowercases the unit into "in" or "mm", so " Inches " becomes "in"; a blank name, a
    /// non-positive, NaN or infinite value, or any other unit returns null.
    /// </summary>
    private static string? KnownUnit(ContextPort port)
    {
        if (string.IsNullOrWhiteSpace(port.Name) || port.NominalValue <= 0 ||
            double.IsNaN(port.NominalValue) || double.IsInfinity(port.NominalValue))
            return null;
        return port.NominalUnit?.Trim().ToLowerInvariant() switch
        {
            "in" or "inch" or "inches" => "in",
            "mm" or "millimeter" or "millimeters" => "mm",
            _ => null
        };
    }
}
