/*
 * Records for a saved route setup: a schema version (1 by default), the spec name and fingerprint,
 * and profile mappings, each with an adapter ("basket-v1" by default) and role bindings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DCableBasket.Configuration;

public sealed record RouteConfiguration
{
    public int SchemaVersion { get; init; } = 1;
    public string SpecName { get; init; } = "";
    public string SpecFingerprint { get; init; } = "";
    public List<ProfileMapping> Profiles { get; init; } = [];
}

public sealed record ProfileMapping
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Adapter { get; init; } = "basket-v1";
    public List<RoleBinding> Bindings { get; init; } = [];
}
