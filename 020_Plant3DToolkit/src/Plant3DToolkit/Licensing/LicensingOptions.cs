using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// Licensing settings: the licence server's trial and paid policy ids and the addresses of the
    /// trial, activation-claim and purchase pages. Read from licensing.json beside the add-in's
    /// assembly; a missing or unreadable file, or a blank or non-absolute value, gives the default.
    /// </summary>
    public sealed class LicensingOptions
    {
        public const string FileName = "licensing.json";
        private const string DefaultTrialApiUrl = "https://vendor.example/wp-json/garmevia/v1/trial";
        private const string DefaultActivationClaimApiUrl = "https://vendor.example/wp-json/garmevia/v1/activation-claim";
        private const string DefaultBuyUrl = "https://toolkit-store.example/";

        [JsonPropertyName("trialPolicyId")] public string TrialPolicyId { get; set; }
        [JsonPropertyName("paidPolicyId")] public string PaidPolicyId { get; set; }
        [JsonPropertyName("trialApiUrl")] public string TrialApiUrl { get; set; }
        [JsonPropertyName("activationClaimApiUrl")] public string ActivationClaimApiUrl { get; set; }
        [JsonPropertyName("buyUrl")] public string BuyUrl { get; set; }

        public static LicensingOptions Load()
        {
            try
            {
                var folder = Path.GetDirectoryName(typeof(LicensingOptions).Assembly.Location);
                var path = Path.Combine(folder ?? "", FileName);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<LicensingOptions>(
                               File.ReadAllText(path),
                               new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                           ?? new LicensingOptions();
                }
            }
            catch
            {
                // Falls back to the defaults below.
            }
            return new LicensingOptions();
        }

        public Uri GetTrialApiUri() => ToUri(TrialApiUrl, DefaultTrialApiUrl);

        public Uri GetActivationClaimApiUri() => ToUri(ActivationClaimApiUrl, DefaultActivationClaimApiUrl);

        public Uri GetBuyUri() => ToUri(BuyUrl, DefaultBuyUrl);

        private static Uri ToUri(string value, string fallback)
            => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) ? uri : new Uri(fallback);
    }
}
