/*
 * Wraps one HttpClient preconfigured for keygen.sh's JSON:API media type and a 15-second timeout.
 * Validation sends the key and fingerprint in the request body without authentication. Activation,
 * lookup and deactivation send the key in an Authorization header with the "License" scheme.
 * ActivateMachineAsync needs a license ID such as the one ValidateKeyAsync parses from data.id.
 * Deactivation needs the machine ID that activation returns or that FindMachineIdAsync finds by
 * fingerprint. Validation and lookup signal transport and format problems with
 * HttpRequestException, while activation uses InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DToolkit.Licensing
{
    // Performs license-key validation, machine activation, lookup and deactivation against keygen.sh.
    internal sealed class KeygenClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _accountId;

        /// <summary>
        /// A supplied handler is passed to the single-argument HttpClient constructor. That
        /// constructor takes ownership of the handler, so the handler is disposed along with the
        /// client.
        /// </summary>
        public KeygenClient(string accountId, HttpMessageHandler handler = null)
        {
            _accountId = accountId;
            _http = handler == null
                ? new HttpClient()
                : new HttpClient(handler);
            // The trailing slash matters, because the relative "v1/accounts/..." paths below
            // resolve beneath this base only when the base ends in "/".
            _http.BaseAddress = new Uri("https://api.keygen.sh/");
            // When this timeout expires, SendAsync fails with a TaskCanceledException, not an
            // HttpRequestException.
            _http.Timeout = TimeSpan.FromSeconds(15);
            _http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/vnd.api+json"));
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVia/1.0");
        }

        /// <summary>
        /// This returns an INVALID result for a JSON errors document, but throws on a non-2xx
        /// status, an unparseable body, or a body without "meta".
        /// </summary>
        public async Task<KeygenValidateResult> ValidateKeyAsync(
            string licenseKey,
            string fingerprint,
            CancellationToken ct = default(CancellationToken))
        {
            var body = new
            {
                meta = new
                {
                    key = licenseKey,
                    scope = new { fingerprint = fingerprint }
                }
            };

            using (var request = new HttpRequestMessage(
                HttpMethod.Post,
                "v1/accounts/" + _accountId + "/licenses/actions/validate-key"))
            {
                request.Content = CreateJsonContent(body);

                using (var response = await _http.SendAsync(request, ct))
                {
                    // The status is checked before the body is read. As a result, the errors-array
                    // branch below handles only error documents that arrive with a 2xx status.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"License service returned HTTP {(int)response.StatusCode}.");
                    }

                    string text = await response.Content.ReadAsStringAsync();
                    JsonDocument doc;
                    try
                    {
                        doc = JsonDocument.Parse(text);
                    }
                    catch (JsonException jsonException)
                    {
                        throw new HttpRequestException("License service returned an unreadable response.", jsonException);
                    }

                    // Disposing the JsonDocument returns its pooled buffers. Every JsonElement
                    // read below is only usable inside this block.
                    using (doc)
                    {
                        var root = doc.RootElement;

                        JsonElement errorsEl;
                        if (root.TryGetProperty("errors", out errorsEl) &&
                            errorsEl.ValueKind == JsonValueKind.Array)
                        {
                            // For an empty errors array, firstError is a default JsonElement whose
                            // ValueKind is Undefined. Detail then stays null, and the message
                            // falls back to "Invalid license key."
                            JsonElement firstError = errorsEl.GetArrayLength() > 0
                                ? errorsEl[0]
                                : default(JsonElement);
                            string detail = firstError.ValueKind == JsonValueKind.Object &&
                                            firstError.TryGetProperty("detail", out var detailEl)
                                            ? detailEl.GetString()
                                            : null;
                            return new KeygenValidateResult(
                                "INVALID",
                                false,
                                null,
                                null,
                                null,
                                null,
                                null,
                                detail ?? "Invalid license key.");
                        }

                        JsonElement meta;
                        if (!root.TryGetProperty("meta", out meta))
                            throw new HttpRequestException($"Unexpected keygen.sh response: {text}");

                        // The result code prefers "code", then "constant", then "UNKNOWN". For
                        // example, a meta with only "constant" yields that string.
                        string code = GetString(meta, "code") ?? GetString(meta, "constant") ?? "UNKNOWN";
                        // A missing "valid" means false. A present but non-boolean value makes
                        // GetBoolean throw.
                        bool valid = meta.TryGetProperty("valid", out var validEl) && validEl.GetBoolean();
                        string detail2 = meta.TryGetProperty("detail", out var detailEl2)
                            ? detailEl2.GetString()
                            : null;

                        // These fields stay null when "data" is absent or not an object. The code
                        // and validity from meta are still returned.
                        string licenseId = null;
                        string policyId = null;
                        string licenseName = null;
                        string licenseType = null;
                        int[] supportedYears = null;
                        string desktopChannel = null;
                        DateTimeOffset? expiry = null;

                        JsonElement data;
                        if (root.TryGetProperty("data", out data) && data.ValueKind == JsonValueKind.Object)
                        {
                            licenseId = data.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;

                            if (data.TryGetProperty("attributes", out var attrs))
                            {
                                licenseName = attrs.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                                // A JSON null or unparseable expiry leaves expiry null. The parse
                                // uses DateTimeOffset.TryParse with the current culture.
                                if (attrs.TryGetProperty("expiry", out var expEl) &&
                                    expEl.ValueKind != JsonValueKind.Null &&
                                    DateTimeOffset.TryParse(expEl.GetString(), out var exp))
                                    expiry = exp;

                                if (attrs.TryGetProperty("metadata", out var metadata) &&
                                    metadata.ValueKind == JsonValueKind.Object)
                                {
                                    // The first string property found, in the order license_type,
                                    // licenseType, status, becomes the type. The raw value is
                                    // normalized only when the result is built.
                                    licenseType = GetString(metadata, "license_type") ??
                                                  GetString(metadata, "licenseType") ??
                                                  GetString(metadata, "status");
                                    supportedYears = Plant3DLicenseScope.ReadYears(metadata, out desktopChannel);
                                }
                            }

                            // Each level of relationships.policy.data is kind-checked, so a
                            // missing or malformed piece leaves policyId null instead of throwing.
                            if (data.TryGetProperty("relationships", out var relationships) &&
                                relationships.ValueKind == JsonValueKind.Object &&
                                relationships.TryGetProperty("policy", out var policyEl) &&
                                policyEl.ValueKind == JsonValueKind.Object &&
                                policyEl.TryGetProperty("data", out var policyData) &&
                                policyData.ValueKind == JsonValueKind.Object)
                            {
                                policyId = GetString(policyData, "id");
                            }
                        }

                        return new KeygenValidateResult(code, valid, licenseId, policyId, licenseName, Plant3DLicenseScope.NormalizeLicenseType(licenseType), expiry, detail2, supportedYears);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike JsonElement.GetString, this returns null for a number, boolean or missing
        /// property instead of throwing.
        /// </summary>
        private static string GetString(JsonElement element, string propertyName)
        {
            JsonElement value;
            return element.TryGetProperty(propertyName, out value) &&
                   value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Registers this machine against the keygen.sh license (POST /v1/accounts/{account}/machines).
        /// Returns the new keygen machine ID, needed to deactivate this seat later.
        /// </summary>
        public async Task<string> ActivateMachineAsync(
            string licenseKey,
            string licenseId,
            string fingerprint,
            string machineName,
            CancellationToken ct = default(CancellationToken))
        {
            // The license is linked by its ID, not its key, in the JSON:API relationship. The key
            // itself travels only in the Authorization header.
            var body = new
            {
                data = new
                {
                    type = "machines",
                    attributes = new { fingerprint = fingerprint, name = machineName },
                    relationships = new
                    {
                        license = new
                        {
                            data = new { type = "licenses", id = licenseId }
                        }
                    }
                }
            };

            using (var request = new HttpRequestMessage(
                HttpMethod.Post,
                "v1/accounts/" + _accountId + "/machines"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
                request.Content = CreateJsonContent(body);

                using (var response = await _http.SendAsync(request, ct))
                {
                    // The server's error body is read and embedded in the exception message, so
                    // the caller sees keygen.sh's explanation.
                    if (!response.IsSuccessStatusCode)
                    {
                        string err = await response.Content.ReadAsStringAsync();
                        throw new InvalidOperationException(
                            $"Machine activation failed ({(int)response.StatusCode}): {err}");
                    }

                    var text = await response.Content.ReadAsStringAsync();
                    // Parse failures here surface as a raw JsonException, unlike validation and
                    // lookup, which wrap them in HttpRequestException.
                    using (var doc = JsonDocument.Parse(text))
                    {
                        var root = doc.RootElement;
                        if (!root.TryGetProperty("data", out var dataEl) ||
                            !dataEl.TryGetProperty("id", out var idEl))
                            throw new InvalidOperationException($"Unexpected activation response: {text}");
                        // A JSON null id throws here. A non-string id makes GetString throw
                        // InvalidOperationException.
                        return idEl.GetString() ?? throw new InvalidOperationException("Machine ID was null in keygen.sh response");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first matching machine ID, or null when no machine has this fingerprint.
        /// </summary>
        public async Task<string> FindMachineIdAsync(
            string licenseKey,
            string fingerprint,
            CancellationToken ct = default(CancellationToken))
        {
            using (var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"v1/accounts/{_accountId}/machines?fingerprint={Uri.EscapeDataString(fingerprint)}&limit=1"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
                using (var response = await _http.SendAsync(request, ct))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            $"Machine lookup returned HTTP {(int)response.StatusCode}.");
                    }

                    string text = await response.Content.ReadAsStringAsync();
                    try
                    {
                        using (var doc = JsonDocument.Parse(text))
                        {
                            JsonElement data;
                            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                                !doc.RootElement.TryGetProperty("data", out data) ||
                                data.ValueKind != JsonValueKind.Array)
                            {
                                throw new HttpRequestException("Machine lookup returned an invalid machine list.");
                            }

                            string found = null;
                            // Every entry is validated before any is returned, even though limit=1
                            // is requested. For example, [{"id":"a"},{"id":"b"}] yields "a", while
                            // [{"id":""}] throws.
                            foreach (JsonElement machine in data.EnumerateArray())
                            {
                                JsonElement id;
                                if (machine.ValueKind != JsonValueKind.Object ||
                                    !machine.TryGetProperty("id", out id) ||
                                    id.ValueKind != JsonValueKind.String ||
                                    string.IsNullOrWhiteSpace(id.GetString()))
                                {
                                    throw new HttpRequestException(
                                        "Machine lookup returned an invalid machine identifier.");
                                }

                                if (found == null)
                                {
                                    found = id.GetString();
                                }
                            }

                            // An empty "data" array gives null, meaning no machine is registered
                            // for this fingerprint.
                            return found;
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Only JsonException is wrapped here. The HttpRequestExceptions thrown
                        // inside the try block propagate unchanged.
                        throw new HttpRequestException(
                            "Machine lookup returned an unreadable response.",
                            ex);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a machine seat (DELETE /v1/accounts/{account}/machines/{id}).
        /// </summary>
        public async Task<bool> DeactivateMachineAsync(
            string licenseKey,
            string machineId,
            CancellationToken ct = default(CancellationToken))
        {
            using (var request = new HttpRequestMessage(
                HttpMethod.Delete,
                "v1/accounts/" + _accountId + "/machines/" + machineId))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
                using (var response = await _http.SendAsync(request, ct))
                {
                    // A 404 counts as success, because a seat that is already gone is treated as
                    // deactivated. Other HTTP failures return false, but network errors and
                    // timeouts still throw.
                    return response.IsSuccessStatusCode ||
                           response.StatusCode == System.Net.HttpStatusCode.NotFound;
                }
            }
        }

        /// <summary>
        /// Disposes the client together with any handler passed to the constructor, so no request
        /// may be sent afterwards.
        /// </summary>
        public void Dispose() => _http.Dispose();

        private static HttpContent CreateJsonContent<T>(T body)
        {
            // StringContent defaults to a text/plain content type, so the header is replaced with
            // the JSON:API media type that keygen.sh expects. The default serializer options keep
            // the property names exactly as written in the anonymous types.
            var content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.api+json");
            return content;
        }
    }
}
