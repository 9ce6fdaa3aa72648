/*
 * Immutable record holding one license validation outcome, with optional identifiers, expiry and
 * detail text.
 */
using System;

namespace Plant3DToolkit.Licensing;

/// <summary>
/// The last two parameters default to null, so callers may leave them out.
/// </summary>
internal sealed record KeygenValidateResult(
    string? Constant,
    bool IsValid,
    string? LicenseId,
    string? PolicyId,
    string? LicenseName,
    string? LicenseType,
    DateTimeOffset? Expiry,
    string? Detail,
    int[]? AllowedPlant3DYears = null,
    string? ScopeError = null);
