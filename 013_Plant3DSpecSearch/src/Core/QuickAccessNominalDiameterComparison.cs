/*
 * Decides whether two nominal sizes name the same size, converting between unit systems through a
 * Plant 3D nominal diameter map when units differ. Both sizes are normalized first; same-unit
 * pairs are compared directly, while mixed-unit pairs use a supplied map, then the default map,
 * then a table loaded once from beside the parts-repository assembly.
 */
using System;
using System.IO;
using Autodesk.ProcessPower.PartsRepository;
using Plant3DSpecSearch.Models;

namespace Plant3DSpecSearch.Core;

internal static class QuickAccessNominalDiameterComparison
{
    public static bool AreEquivalent(
        QuickAccessNominalSize left,
        QuickAccessNominalSize right,
        Autodesk.ProcessPower.PartsRepository.NominalDiameterMap? map = null)
    {
        if (!QuickAccessSizeMatching.TryNormalize(left, out var normalizedLeft) ||
            !QuickAccessSizeMatching.TryNormalize(right, out var normalizedRight))
            return false;
        if (normalizedLeft.Unit == normalizedRight.Unit)
            return QuickAccessSizeMatching.AreEquivalent(normalizedLeft, normalizedRight, null);
        try
        {
            map ??= Autodesk.ProcessPower.PartsRepository.NominalDiameterMap.DefaultMap ??
                _installedMap.Value;
            if (map == null) return false;
            var converted = new Autodesk.ProcessPower.PartsRepository.NominalDiameter(
                normalizedLeft.Unit, normalizedLeft.Value).GetAlternativeND(map);
            // Only the left size is converted; a null conversion, a missing map or any exception
            // counts as not equivalent.
            return !converted.IsNull && QuickAccessSizeMatching.AreEquivalent(
                new QuickAccessNominalSize(converted.Value, converted.Units),
                normalizedRight,
                null);
        }
        catch
        {
            return false;
        }
    }

    // A missing or malformed installed table must not make an effectively empty
    // Quick Access menu appear broken; mixed-unit matching then fails closed.
    private static Autodesk.ProcessPower.PartsRepository.NominalDiameterMap? LoadInstalledMap()
    {
        var path = Path.Combine(Path.GetDirectoryName(
            typeof(Autodesk.ProcessPower.PartsRepository.NominalDiameter).Assembly.Location) ?? "",
            "NominalDiameterMap.csv");
        return File.Exists(path) ? new Autodesk.ProcessPower.PartsRepository.NominalDiameterMap(path) : null;
    }

    /// <summary>
    /// Lazy runs the load at most once; if it throws, the exception is cached and rethrown on each
    /// access, where the catch in AreEquivalent turns it into false.
    /// </summary>
    private static readonly Lazy<Autodesk.ProcessPower.PartsRepository.NominalDiameterMap?>
        _installedMap = new(LoadInstalledMap);
}
