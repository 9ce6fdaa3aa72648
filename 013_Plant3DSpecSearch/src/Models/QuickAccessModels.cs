/*
 * Immutable records for a quick-access category entry and a nominal size value with its unit.
 */
using Plant3DSpecSearch.Core;

namespace Plant3DSpecSearch.Models;

internal sealed record QuickAccessCategoryDefinition(
    QuickAccessCategory Category,
    string Label,
    string IconKey);

internal sealed record QuickAccessNominalSize(
    double Value,
    string Unit);
