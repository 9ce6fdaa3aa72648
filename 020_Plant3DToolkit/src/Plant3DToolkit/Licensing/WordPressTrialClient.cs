/*
 * Validates a trial sign-up form, POSTs its trimmed fields as JSON to the trial endpoint from
 * LicensingOptions, and maps the reply to a TrialRequestResult. Sending, buffering, parsing and
 * validation each have their own failure branch with a message and an error code, so the
 * exceptions it catches never escape. Client ownership works as in the activation client: an owned
 * client is disposed, a borrowed one is only configured. Buffering the body is also raced against
 * a separate 20-second delay, and failure messages are chosen by status code when the server
 * supplies none.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// Properties default to empty strings; Validate and StartTrialAsync call Trim on them, so they
    /// must not be set to null.
    /// </summary>
    public sealed class TrialRequest
    {
        public string Name { get; init; } = string.Empty;
        public string Company { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public string MachineFingerprint { get; init; } = string.Empty;
        public string Plant3DVersion { get; init; } = string.Empty;

        /// <summary>
        /// Checks name, company, email and fingerprint in that order and returns the first
        /// problem's message, or null when all pass.
        /// </summary>
        internal string Validate()
        {
            if (string.IsNullOrWhiteSpace(Name))
                return "Please enter your name.";
            // Lengths are measured after trimming, so surrounding spaces do not count toward the
            // 120-character limit.
            if (Name.Trim().Length > 120)
                return "Name must be 120 characters or fewer.";
            if (Company.Trim().Length > 160)
                return "Company must be 160 characters or fewer.";

            if (string.IsNullOrWhiteSpace(Email))
                return "Please enter your email address.";
            if (Email.Trim().Length > 254)
                return "Email address is too long.";
            try
            {
                // MailAddress also accepts forms such as a display name with an address in angle
                // brackets. Comparing its Address with the input, ignoring case, rejects anything
                // that is not a bare address.
                var address = new System.Net.Mail.MailAddress(Email.Trim());
                if (!string.Equals(address.Address, Email.Trim(), StringComparison.OrdinalIgnoreCase))
                    return "Please enter a valid email address.";
            }
            catch (FormatException)
            {
                return "Please enter a valid email address.";
            }

            // The fingerprint length is checked untrimmed, unlike the other fields.
            if (string.IsNullOrWhiteSpace(MachineFingerprint) || MachineFingerprint.Length > 256)
                return "The machine fingerprint is unavailable.";
            return null;
        }
    }

    /// <summary>
    /// ExpiresAtUtc stays null when the reply has no expiry or one that cannot be parsed.
    /// </summary>
    public sealed class TrialRequestResult
    {
        public bool Success { get; init; }
        public string LicenseKey { get; init; }
        public string LicenseId { get; init; }
        public string LicenseType { get; init; }
        public DateTimeOffset? ExpiresAtUtc { get; init; }
        public string ErrorCode { get; init; }
        public string Message { get; init; }

        public static TrialRequestResult Failed(string message, string code = null)
        {
            return new TrialRequestResult
            {
                Success = false,
                Message = message,
                ErrorCode = code
            };
        }
    }

    public sealed class WordPressTrialClient : IDisposable
    {
        private const int MaxResponseBytes = 64 * 1024;
        private readonly HttpClient _http;
        private readonly Uri _endpoint;
        private readonly bool _ownsClient;

        public WordPressTrialClient(LicensingOptions options, HttpMessageHandler handler = null)
        {
            _endpoint = options.GetTrialApiUri();
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            _ownsClient = true;
            ConfigureClient(_http);
        }

        internal WordPressTrialClient(LicensingOptions options, HttpClient client)
        {
            _endpoint = options.GetTrialApiUri();
            _http = client;
            _ownsClient = false;
            ConfigureClient(_http);
        }

        /// <summary>
        /// Never throws for the network, buffer or JSON errors it catches; a null request still
        /// throws on Validate.
        /// </summary>
        public async Task<TrialRequestResult> StartTrialAsync(
            TrialRequest request,
            CancellationToken cancellationToken = default)
        {
            // Validation runs before any network traffic, so bad input returns invalid_input
            // immediately.
            var invalid = request.Validate();
            if (invalid != null)
                return TrialRequestResult.Failed(invalid, "invalid_input");

            var payload = new TrialPayload
            {
                Name = request.Name.Trim(),
                Company = request.Company.Trim(),
                Email = request.Email.Trim(),
                MachineFingerprint = request.MachineFingerprint.Trim(),
                Plant3DVersion = request.Plant3DVersion.Trim()
            };

            using (var httpRequest = new HttpRequestMessage(HttpMethod.Post, _endpoint))
            {
                var json = JsonSerializer.Serialize(payload);
                httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                try
                {
                    // Only the send is wrapped here, so connection failures, cancellation and the
                    // client timeout all become network_error.
                    response = await _http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
                {
                    return TrialRequestResult.Failed(
                        "GarmeVia could not contact the licensing server. Check your internet connection and try again.",
                        "network_error");
                }

                using (response)
                {
                    // The property pattern is false when ContentLength is null, leaving the limit
                    // to buffering below.
                    if (response.Content.Headers.ContentLength is > MaxResponseBytes)
                    {
                        return TrialRequestResult.Failed(
                            "The licensing service returned an invalid response.",
                            "invalid_response");
                    }

                    string body;
                    try
                    {
                        // Buffering is raced against a 20-second delay. A cancelled token also
                        // ends the delay first, so cancellation while reading returns
                        // network_error as well.
                        var loadTask = response.Content.LoadIntoBufferAsync(MaxResponseBytes);
                        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
                        var completed = await Task.WhenAny(loadTask, timeoutTask);
                        if (completed != loadTask)
                        {
                            return TrialRequestResult.Failed(
                                "GarmeVia could not contact the licensing server. Check your internet connection and try again.",
                                "network_error");
                        }
                        // Awaiting again surfaces any buffering exception. A body over 64 KiB
                        // throws HttpRequestException and returns invalid_response.
                        await loadTask;
                        body = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
                    {
                        return TrialRequestResult.Failed(
                            "The licensing service returned an invalid response.",
                            "invalid_response");
                    }

                    TrialResponse parsed = null;
                    try
                    {
                        // A malformed body leaves parsed null, which the checks below treat as a
                        // failure.
                        parsed = JsonSerializer.Deserialize<TrialResponse>(
                            body,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch (JsonException)
                    {
                        // handled below with a safe message
                    }

                    // Rate limiting is checked before the success flag, so a 429 always gets this
                    // message, using the server's code when the body parsed.
                    if (response.StatusCode == (HttpStatusCode)429)
                    {
                        return TrialRequestResult.Failed(
                            "Too many trial requests were made. Please wait and try again later.",
                            parsed?.Code ?? "rate_limited");
                    }

                    // The server's message, or else its error, wins after cleaning. Otherwise the
                    // status picks the text: 409 gives the already-used message, 503 gives
                    // unavailable, and a 200 reply with success false and no message gives the
                    // generic one.
                    if (!response.IsSuccessStatusCode || parsed?.Success != true)
                    {
                        return TrialRequestResult.Failed(
                            SafeMessage(parsed?.Message ?? parsed?.Error) ??
                                (response.StatusCode == HttpStatusCode.Conflict
                                    ? "This computer or email address has already used an GarmeVia trial."
                                    : (int)response.StatusCode >= 500
                                        ? "The licensing service is temporarily unavailable. Please try again."
                                        : "The trial could not be started. Check your details and try again."),
                            parsed?.Code);
                    }

                    // A success reply still needs a non-blank key of at most 512 characters.
                    if (string.IsNullOrWhiteSpace(parsed.LicenseKey) || parsed.LicenseKey.Length > 512)
                    {
                        return TrialRequestResult.Failed(
                            "The licensing service returned an incomplete response.",
                            "invalid_response");
                    }

                    DateTimeOffset? expires = null;
                    // The parsed value keeps the offset the string carries; a string without one
                    // takes the local offset.
                    if (!string.IsNullOrWhiteSpace(parsed.ExpiresAt) &&
                        DateTimeOffset.TryParse(parsed.ExpiresAt, out var parsedExpiry))
                    {
                        expires = parsedExpiry;
                    }

                    // LicenseType is preferred over Status. "Annual" becomes "paid", while an
                    // unrecognised or missing value becomes "trial".
                    var normalizedType = NormalizeLicenseType(parsed.LicenseType ?? parsed.Status) ?? "trial";
                    return new TrialRequestResult
                    {
                        Success = true,
                        LicenseKey = parsed.LicenseKey.Trim(),
                        LicenseId = SafeValue(parsed.LicenseId, 128),
                        LicenseType = normalizedType,
                        ExpiresAtUtc = expires,
                        Message = SafeMessage(parsed.Message)
                    };
                }
            }
        }

        public void Dispose()
        {
            if (_ownsClient)
                _http.Dispose();
        }

        /// <summary>
        /// Mutates the given client, including a borrowed one, and keeps any User-Agent already
        /// set.
        /// </summary>
        private static void ConfigureClient(HttpClient client)
        {
            client.Timeout = TimeSpan.FromSeconds(20);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            if (!client.DefaultRequestHeaders.UserAgent.Any())
                client.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVia/1.1");
        }

        private static string SafeMessage(string value)
        {
            return SafeValue(value, 500);
        }

        /// <summary>
        /// Returns null for blank input, turns CR and LF into spaces, trims, and cuts to
        /// maximumLength: a 600-character message keeps its first 500.
        /// </summary>
        private static string SafeValue(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return clean.Length <= maximumLength ? clean : clean.Substring(0, maximumLength);
        }

        /// <summary>
        /// Matching ignores case; null and any other value return null so the caller can fall back.
        /// </summary>
        private static string NormalizeLicenseType(string value)
        {
            if (string.Equals(value, "trial", StringComparison.OrdinalIgnoreCase)) return "trial";
            if (string.Equals(value, "paid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "annual", StringComparison.OrdinalIgnoreCase)) return "paid";
            return null;
        }

        private sealed class TrialPayload
        {
            [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("company")] public string Company { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("machine_fingerprint")] public string MachineFingerprint { get; init; } = string.Empty;
            [System.Text.Json.Serialization.JsonPropertyName("plant3d_version")] public string Plant3DVersion { get; init; } = string.Empty;
        }

        /// <summary>
        /// Both message and error are read because the failure branch takes whichever is present,
        /// message first.
        /// </summary>
        private sealed class TrialResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")] public bool Success { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("license_key")] public string LicenseKey { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("license_id")] public string LicenseId { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("license_type")] public string LicenseType { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("status")] public string Status { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("expires_at")] public string ExpiresAt { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("code")] public string Code { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("message")] public string Message { get; init; }
            [System.Text.Json.Serialization.JsonPropertyName("error")] public string Error { get; init; }
        }
    }
}
