/*
 * Immutable records carry spec catalog data into resolution and its outcome back out: port
 * descriptors nest in part descriptors, parts make up a spec inventory, and each resolved binding
 * pairs a profile and role with one part.
 */
using System.Collections.Generic;
using Plant3DCableBasket.Configuration;

namespace Plant3DCableBasket.Resolution;

public sealed record SpecPortDescriptor(string Name, double Nominal, string Unit,
    string EndCondition, double? MatchingOd);

/// <summary>
/// Properties defaults to null when omitted, so readers must handle its absence.
/// </summary>
public sealed record SpecPartDescriptor(
    string SpecName, string NativeClass, int PartId, string PartGuid,
    string Description, string LinearUnit,
    IReadOnlyDictionary<string, double> Parameters,
    IReadOnlyList<SpecPortDescriptor> Ports,
    IReadOnlyDictionary<string, string>? Properties = null);

public sealed record SpecInventory(string SpecName, string Fingerprint,
    IReadOnlyList<SpecPartDescriptor> Parts);

public sealed record ResolvedBinding(string ProfileId, ComponentRole Role, SpecPartDescriptor Part,
    IReadOnlyDictionary<string, string> PortProfiles, IReadOnlyDictionary<string, string> Aliases,
    string? CanonicalInletPortName = null);

public sealed record ResolutionResult(bool Success, IReadOnlyList<string> Diagnostics,
    IReadOnlyList<ResolvedBinding> Bindings, string ConfigFingerprint);
