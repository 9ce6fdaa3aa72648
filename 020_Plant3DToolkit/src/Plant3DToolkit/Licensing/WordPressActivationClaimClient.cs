/*
 * Redeems an activation code by POSTing the upper-cased code and trimmed machine details as JSON
 * to the endpoint from LicensingOptions, then turns the reply into an ActivationClaimResult. For
 * bad input, a non-success status, an unsuccessful or unparseable body, or a caught network or
 * timeout exception, it returns a failed result with an error code instead of throwing. The public
 * constructor creates and owns its HttpClient and disposes it in Dispose. The internal one borrows
 * a caller's client and leaves it open. Both run Configure, which changes the client's timeout and
 * headers.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// Redeems a one-time activation code with the licensing service.
    /// </summary>
    public sealed class WordPressActivationClaimClient : IDisposable
    {
        /// <summary>
        /// Upper bound, 65,536 bytes, for a reply body, checked against Content-Length and again
        /// while buffering.
        /// </summary>
        private const int MaxResponseBytes = 64 * 1024;
        private readonly HttpClient _http;
        private readonly Uri _endpoint;
        private readonly bool _ownsClient;

        public WordPressActivationClaimClient(LicensingOptions options, HttpMessageHandler handler = null)
        {
            _endpoint = options.GetActivationClaimApiUri();
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            _ownsClient = true;
            Configure(_http);
        }

        internal WordPressActivationClaimClient(LicensingOptions options, HttpClient client)
        {
            _endpoint = options.GetActivationClaimApiUri();
            _http = client;
            _ownsClient = false;
            Configure(_http);
        }

        public async Task<ActivationClaimResult> RedeemAsync(
            string code,
            string machineFingerprint,
            string machineName,
            string plant3DVersion,
            CancellationToken cancellationToken = default)
        {
            // code, machineName and plant3DVersion are dereferenced without null checks, so
            // callers must pass non-null strings.
            code = code.Trim().ToUpperInvariant();
            // Runs before any network call. The length is taken after trimming: "  abcd1234 "
            // becomes "ABCD1234", 8 characters, and passes, while a 7-character code returns
            // invalid_code.
            if (code.Length < 8 || code.Length > 128 || string.IsNullOrWhiteSpace(machineFingerprint))
            {
                return Failed("Enter a valid activation code.", "invalid_code");
            }

            var payload = new Payload
            {
                Code = code,
                MachineFingerprint = machineFingerprint.Trim(),
                MachineName = machineName.Trim(),
                Plant3DVersion = plant3DVersion.Trim()
            };

            using (var request = new HttpRequestMessage(HttpMethod.Post, _endpoint))
            {
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                try
                {
                    // ResponseHeadersRead returns once headers arrive, so the size check below
                    // runs before the body is read.
                    using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        // ContentLength is null when the header is absent; the comparison is then
                        // false and only the buffer limit below applies.
                        if (response.Content.Headers.ContentLength > MaxResponseBytes)
                            return Failed("The licensing service returned an invalid response.", "invalid_response");

                        // A body larger than the limit makes this throw HttpRequestException,
                        // which the outer catch reports as network_error.
                        await response.Content.LoadIntoBufferAsync(MaxResponseBytes);
                        var body = await response.Content.ReadAsStringAsync();
                        // Malformed JSON is swallowed and leaves parsed null, which the next check
                        // treats as a failure.
                        Response parsed = null;
                        try
                        {
                            parsed = JsonSerializer.Deserialize<Response>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                        catch (JsonException)
                        {
                        }

                        if (!response.IsSuccessStatusCode || parsed?.Success != true)
                        {
                            // The server's own message is preferred after cleaning; its code is
                            // passed through and may be null.
                            return Failed(Safe(parsed?.Message) ?? "The activation code is invalid or has expired.", parsed?.Code);
                        }

                        // A success reply still needs a non-blank key of at most 512 characters,
                        // measured before trimming.
                        if (string.IsNullOrWhiteSpace(parsed.LicenseKey) || parsed.LicenseKey.Length > 512)
                            return Failed("The licensing service returned an incomplete response.", "invalid_response");

                        return new ActivationClaimResult
                        {
                            Success = true,
                            LicenseKey = parsed.LicenseKey.Trim(),
                            LicenseType = Safe(parsed.LicenseType),
                            Message = Safe(parsed.Message)
                        };
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
                {
                    return Failed("GarmeVia could not contact the licensing server. Check your internet connection and try again.", "network_error");
                }
            }
        }

        public void Dispose()
        {
            // A borrowed client is left for its owner to dispose.
            if (_ownsClient) _http.Dispose();
        }

        private static ActivationClaimResult Failed(string message, string code)
        {
            return new ActivationClaimResult { Success = false, Message = message, ErrorCode = code };
        }

        /// <summary>
        /// Returns null for blank text, replaces CR and LF with spaces so the text stays on one
        /// line, and cuts the result to 500 characters.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return cleaned.Length <= 500 ? cleaned : cleaned.Substring(0, 500);
        }

        /// <summary>
        /// Mutates the given client, a shared one included; an existing User-Agent is kept rather
        /// than replaced.
        /// </summary>
        private static void Configure(HttpClient client)
        {
            client.Timeout = TimeSpan.FromSeconds(20);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (!client.DefaultRequestHeaders.UserAgent.Any())
                client.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVia/1.2");
        }

        /// <summary>
        /// Snake-case property names form the request body the endpoint receives.
        /// </summary>
        private sealed class Payload
        {
            [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("machine_fingerprint")] public string MachineFingerprint { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("machine_name")] public string MachineName { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("plant3d_version")] public string Plant3DVersion { get; init; } = string.Empty;
        }

        private sealed class Response
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")] public bool Success { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("license_key")] public string LicenseKey { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("license_type")] public string LicenseType { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("message")] public string Message { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; init; }
        }
    }
}
