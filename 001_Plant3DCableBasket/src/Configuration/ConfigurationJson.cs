using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DCableBasket.Configuration;

/// <summary>
/// The one codec of the stored configurations: camel-case names, roles written by name. Edits copy
/// through Serialize/Parse, and Fingerprint hashes the serialized form, so two configurations with
/// the same content have the same fingerprint.
/// </summary>
public static class ConfigurationJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(RouteConfiguration configuration) => JsonSerializer.Serialize(configuration, Options);

    public static RouteConfiguration Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<RouteConfiguration>(json, Options)
                ?? throw new InvalidDataException("The CableTray configuration is empty.");
        }
        catch (JsonException e) { throw new InvalidDataException("Invalid CableTray configuration JSON: " + e.Message, e); }
    }

    public static string Fingerprint(RouteConfiguration configuration) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(configuration))));
}
