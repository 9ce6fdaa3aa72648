using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// The Plant 3D years a licence covers, read from the licence's metadata ("plant3d_years": an
    /// array of years or a comma-separated string). A licence without the field covers every year;
    /// one whose field cannot be read covers none.
    /// </summary>
    public static class Plant3DLicenseScope
    {
        /// <summary>
        /// Null when the metadata names no years. desktopChannel is the metadata's
        /// "desktop_channel", or null.
        /// </summary>
        public static int[] ReadYears(JsonElement metadata, out string desktopChannel)
        {
            desktopChannel = metadata.TryGetProperty("desktop_channel", out var channel) &&
                             channel.ValueKind == JsonValueKind.String
                ? channel.GetString()
                : null;

            if (!metadata.TryGetProperty("plant3d_years", out var yearsEl) ||
                yearsEl.ValueKind == JsonValueKind.Null)
                return null;

            var items = new List<string>();
            if (yearsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in yearsEl.EnumerateArray())
                    items.Add(item.ValueKind == JsonValueKind.Number ? item.GetRawText()
                        : item.ValueKind == JsonValueKind.String ? item.GetString() : "");
            }
            else if (yearsEl.ValueKind == JsonValueKind.String)
            {
                items.AddRange(yearsEl.GetString().Split(','));
            }
            else if (yearsEl.ValueKind == JsonValueKind.Number)
            {
                items.Add(yearsEl.GetRawText());
            }

            var years = new List<int>();
            foreach (var item in items)
            {
                // One unreadable entry makes the whole scope unreadable: an empty array, which
                // covers no year.
                if (!int.TryParse(item?.Trim(), out var year) || year < 2000 || year > 2100)
                    return new int[0];
                years.Add(year);
            }
            return years.Distinct().OrderBy(y => y).ToArray();
        }

        /// <summary>
        /// Returns a valid result with its scope description set when the licence covers the host
        /// year (or every year); a version-mismatch result when it does not, or when the host year
        /// is unknown and the licence is limited to certain years. Invalid results pass through.
        /// </summary>
        public static LicenseValidationResult Apply(LicenseValidationResult result, int? hostYear)
        {
            if (result == null || !result.IsValid) return result;
            var years = result.AllowedPlant3DYears;
            if (years == null) return result;

            var description = years.Length == 0
                ? "no Plant 3D version"
                : "Plant 3D " + string.Join(", ", years);
            if (!hostYear.HasValue)
            {
                return LicenseValidationResult.Invalid(
                    $"This license covers {description}, and the running Plant 3D version could not be determined.",
                    licenseId: result.LicenseId, licenseType: result.LicenseType, policyId: result.PolicyId,
                    expiresAtUtc: result.ExpiresAtUtc, isVersionMismatch: true);
            }
            if (!years.Contains(hostYear.Value))
            {
                return LicenseValidationResult.Invalid(
                    $"This license covers {description}, not Plant 3D {hostYear.Value}.",
                    licenseId: result.LicenseId, licenseType: result.LicenseType, policyId: result.PolicyId,
                    expiresAtUtc: result.ExpiresAtUtc, isVersionMismatch: true);
            }

            result.Plant3DScopeDescription = description;
            return result;
        }

        /// <summary>
        /// "trial", "paid" (also "annual" and "subscription") or "perpetual", ignoring case and
        /// spaces; anything else gives null.
        /// </summary>
        public static string NormalizeLicenseType(string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "trial": return "trial";
                case "paid":
                case "annual":
                case "subscription": return "paid";
                case "perpetual": return "perpetual";
                default: return null;
            }
        }
    }
}
