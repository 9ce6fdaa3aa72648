/*
 * Returns the first existing, fully qualified directory from four sources in turn: a given
 * variable value, a registry value under the product key, one under its parent registration, and a
 * release-specific default under the system drive. Registry reads and directory checks come in as
 * delegates.
 */
namespace Plant3DCableBasket.Native;

/// <summary>Resolves an installed release's content folder from deterministic evidence.</summary>
internal static class ContentFolderResolver
{
    /// <summary>Prefers the canonical variable, then the exact product's then its parent's registration, then built-in release evidence.</summary>
    internal static string? Resolve(string? systemVariable, string productKey, Version release, string systemDrive,
        Func<string, string?> registryValue, Func<string, bool> directoryExists)
    {
        var accept = (string? value) =>
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Spaces and quotes are stripped and %VAR% references expanded before the check, and a
            // relative or missing path yields null so the next source is tried.
            var expanded = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            return Path.IsPathFullyQualified(expanded) && directoryExists(expanded) ? Path.GetFullPath(expanded) : null;
        };
        if (accept(systemVariable) is { } direct) return direct;

        var key = productKey.TrimEnd('\\');
        const string machinePrefix = @"HKEY_LOCAL_MACHINE\";
        if (key.StartsWith(machinePrefix, StringComparison.OrdinalIgnoreCase)) key = key[machinePrefix.Length..];
        if (!string.IsNullOrWhiteSpace(key))
        {
            if (accept(registryValue($@"{key}\Variables\PLANTCONTENTFOLDER")) is { } registered) return registered;
            // Cuts the last key segment at its first colon, so A\B\C:409 becomes A\B\C; with no
            // colon there is no parent lookup.
            var family = key.IndexOf(':', key.LastIndexOf('\\') + 1);
            if (family >= 0 && accept(registryValue($@"{key[..family]}\Variables\PLANTCONTENTFOLDER")) is { } familyValue) return familyValue;
        }

        int? year = (release.Major, release.Minor) switch
        {
            (25, 0) => 2025,
            (25, 1) => 2026,
            (26, 0) => 2027,
            _ => null
        };
        return year is { } known ? accept(Path.Combine(systemDrive, $"AutoCAD Plant 3D {known} Content")) : null;
    }
}
