/*
 * Tests the licensing parts: KeygenLicenseService activation, validation and deactivation,
 * FeatureLicenseGuard without a key, PassiveLicenseValidation's worker thread, Plant3DLicenseScope
 * year limits, the WordPress trial and claim clients, and HardwareIdProvider. Handler stands in
 * for the network: it records every request and answers through a fixed function. Refusing answers
 * with a "valid: false, NOT_FOUND" reply, and Offline throws HttpRequestException. Service wires
 * one application name, a fixed fingerprint, machine name and handler, and host year 2026.
 * WriteCache seeds a cache entry bound to a chosen key and fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Plant3DToolkit.Licensing;
using Xunit;

namespace Program.Tests.Licensing;

/// <summary>
/// The licence server is never reached: every client gets a handler that refuses or fails.
/// Key and cache files go under a test-only application name in local app data and are removed.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private const string RefusedKey = "TEST-REFUSED-KEY";
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string _appName = "GarmeVia.Tests." + Guid.NewGuid().ToString("N");
    private readonly string _folder;

    public LicensingTests()
    {
        _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _appName);
    }

    public void Dispose()
    {
        // The folder exists only if the test stored a key or a cache.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    private sealed class Handler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;
        /// <summary>
        /// Public so tests can inspect the method and URL of each call in order.
        /// </summary>
        public readonly List<HttpRequestMessage> Requests = new();
        public Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) => _respond = respond;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // The response comes from _respond on the calling thread. A throw from Offline leaves
            // SendAsync directly instead of as a faulted task.
            return Task.FromResult(_respond(request));
        }
    }

    private static Handler Refusing() => new(_ => Json(HttpStatusCode.OK,
        "{\"meta\":{\"valid\":false,\"code\":\"NOT_FOUND\",\"detail\":\"License key does not exist.\"}}"));

    private static Handler Offline() => new(_ => throw new HttpRequestException("No route to host."));

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// ClientFactory puts the handler between the service and the network. HostYearProvider fixes
    /// the host year at 2026 for year-scoped checks.
    /// </summary>
    private KeygenLicenseService Service(HttpMessageHandler handler, string fingerprint = "FP-THIS") =>
        new(
            "test-account",
            new LicenseKeyStore(_appName),
            new KeygenValidationCache(_appName),
            () => fingerprint,
            () => "TEST-PC")
        {
            ClientFactory = () => new KeygenClient("test-account", handler),
            HostYearProvider = () => 2026
        };

    /// <summary>
    /// ConfigureBinding runs before WriteForKey, so the entry is bound to this fingerprint and key.
    /// machineId stays null unless a test needs a known activation.
    /// </summary>
    private void WriteCache(string key, string fingerprint, DateTimeOffset validatedAt, DateTimeOffset? expires, string machineId = null)
    {
        var cache = new KeygenValidationCache(_appName);
        cache.ConfigureBinding(() => fingerprint, () => key);
        cache.WriteForKey(new KeygenValidationCache.CachedLicenseState
        {
            LicenseId = "lic-1",
            LicenseType = "paid",
            ExpiresAtUtc = expires,
            MachineActivationId = machineId,
            ValidatedAtUtc = validatedAt
        }, key);
    }

    [Fact]
    public void Gate_refuses_without_a_stored_key()
    {
        // The guard reads the real GarmeVia folder, not the test name. Any existing key file is
        // moved aside and restored in finally, so the guard finds no key and the file survives.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarmeVia");
        var keyFile = Path.Combine(folder, "license.key");
        var aside = keyFile + ".test-aside";
        if (File.Exists(keyFile)) File.Move(keyFile, aside);
        try
        {
            // Clears any result held in memory from an earlier check in the same process.
            FeatureLicenseGuard.InvalidateMemoryCache();
            var messages = new List<string>();

            Assert.False(FeatureLicenseGuard.EnsureLicensed(messages.Add));
            Assert.Contains("No license key found", messages[0]);
            Assert.Contains("RKLICENSE_ACTIVATE", messages[1]);
            Assert.False(FeatureLicenseGuard.HasValidLicense());
            // With no key there is nothing to check online, so the passive result is not pending.
            Assert.False(FeatureLicenseGuard.GetPassiveResult().IsPending);
        }
        finally
        {
            if (File.Exists(aside)) File.Move(aside, keyFile);
        }
    }

    [Fact]
    public async Task Activating_a_key_the_server_refuses_stores_nothing_and_reports_its_error()
    {
        var handler = Refusing();
        // The key is padded with spaces. The request still goes to validate-key, and the refusal
        // stores no key.
        var result = await Service(handler).ActivateAsync(" " + RefusedKey + " ");

        Assert.False(result.IsValid);
        Assert.Contains("NOT_FOUND", result.Error);
        Assert.Contains("License key does not exist", result.Error);
        Assert.False(new LicenseKeyStore(_appName).HasKey);
        // Requests[0] is the first call the service made.
        Assert.EndsWith("/licenses/actions/validate-key", handler.Requests[0].RequestUri.AbsolutePath);
    }

    [Fact]
    public void A_stored_key_the_server_refuses_is_unlicensed_and_its_cache_is_dropped()
    {
        new LicenseKeyStore(_appName).SaveKey(RefusedKey);
        // The cache is 60 days old with no expiry. forceOnline makes the service ask the server
        // anyway.
        WriteCache(RefusedKey, "FP-THIS", DateTimeOffset.UtcNow.AddDays(-60), null);

        var result = Service(Refusing()).ValidateCurrent(forceOnline: true);

        Assert.False(result.IsValid);
        Assert.False(result.IsConnectivityFailure);
        // A refusal of a stored key carries only the server's detail text; the activation error
        // above also includes the code.
        Assert.Equal("License key does not exist.", result.Error);
        Assert.Null(new KeygenValidationCache(_appName).Read());
    }

    /// <summary>
    /// Each case spoils one part of an otherwise usable cache; Plain writes it unprotected.
    /// </summary>
    public enum CacheFault { Stale, ForeignMachine, OtherKey, Expired, Plain }

    [Theory]
    [InlineData(CacheFault.Stale)]
    [InlineData(CacheFault.ForeignMachine)]
    [InlineData(CacheFault.OtherKey)]
    [InlineData(CacheFault.Expired)]
    [InlineData(CacheFault.Plain)]
    public void An_unusable_cache_does_not_pass_offline(CacheFault fault)
    {
        // The faults: Stale is validated 60 days ago, ForeignMachine is bound to FP-OTHER,
        // OtherKey to ANOTHER-KEY, and Expired ran out a minute ago.
        var now = DateTimeOffset.UtcNow;
        new LicenseKeyStore(_appName).SaveKey(RefusedKey);
        // Written by hand as plain JSON, bound to the key's hash and this fingerprint: it does not unprotect.
        if (fault == CacheFault.Plain)
            File.WriteAllText(Path.Combine(_folder, "license-cache.json"), JsonSerializer.Serialize(new KeygenValidationCache.CachedLicenseState
            {
                LicenseType = "paid", ValidatedAtUtc = now.AddHours(-1), ExpiresAtUtc = now.AddDays(300), Fingerprint = "FP-THIS",
                KeyHash = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(RefusedKey))).Replace("-", "")
            }));
        else WriteCache(
            fault == CacheFault.OtherKey ? "ANOTHER-KEY" : RefusedKey,
            fault == CacheFault.ForeignMachine ? "FP-OTHER" : "FP-THIS",
            fault == CacheFault.Stale ? now.AddDays(-60) : now.AddHours(-1),
            fault == CacheFault.Expired ? now.AddMinutes(-1) : now.AddDays(300));
        var service = Service(Offline());

        // Every fault makes the local-only check return null, so no offline pass is possible.
        Assert.Null(service.ValidateLocalCurrent());
        var result = service.ValidateCurrent();
        Assert.False(result.IsValid);
        // ValidateCurrent then tries the server and fails. This counts as a connectivity failure
        // and an invalid result, not an offline pass.
        Assert.True(result.IsConnectivityFailure);
    }

    [Fact]
    public async Task Deactivate_releases_the_cached_machine_and_clears_the_stored_key()
    {
        new LicenseKeyStore(_appName).SaveKey(RefusedKey);
        // "machine-1" is the activation that deactivation has to release.
        WriteCache(RefusedKey, "FP-THIS", DateTimeOffset.UtcNow.AddDays(-60), null, machineId: "machine-1");
        // The server no longer knows the machine: 404 counts as released.
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.NotFound));

        var (success, _) = await Service(handler).DeactivateAsync();

        Assert.True(success);
        // The release is a DELETE on /machines/machine-1. The 404 reply still counts as success,
        // so the key and cache are cleared.
        Assert.Equal(HttpMethod.Delete, handler.Requests[0].Method);
        Assert.EndsWith("/machines/machine-1", handler.Requests[0].RequestUri.AbsolutePath);
        Assert.False(new LicenseKeyStore(_appName).HasKey);
        Assert.Null(new KeygenValidationCache(_appName).Read());
    }

    [Fact]
    public async Task Deactivate_offline_without_a_known_activation_keeps_the_key()
    {
        // A stored key with no cache means no known machine activation.
        new LicenseKeyStore(_appName).SaveKey(RefusedKey);

        var (success, message) = await Service(Offline()).DeactivateAsync();

        Assert.False(success);
        // Without a server and without an activation id, the key is retained and the call reports
        // failure.
        Assert.Contains("retained", message);
        Assert.True(new LicenseKeyStore(_appName).HasKey);
    }

    [Fact]
    public void Passive_check_reports_pending_and_checks_online_on_a_worker()
    {
        var release = new ManualResetEventSlim();
        var changed = new ManualResetEventSlim();
        int callerThread = Thread.CurrentThread.ManagedThreadId, onlineThread = -1;
        // The first and last delegates return null. The middle one records its thread, waits for
        // release for up to 5 s and returns an invalid result.
        var validation = new PassiveLicenseValidation(
            () => null,
            () =>
            {
                onlineThread = Thread.CurrentThread.ManagedThreadId;
                release.Wait(5000);
                return LicenseValidationResult.Invalid("refused by server");
            },
            () => null);
        validation.StateChanged += changed.Set;

        var first = validation.GetPassive();
        // The first call returns pending at once while the worker is still blocked, which shows
        // the online check is not on the caller's thread.
        Assert.True(first.IsPending);
        Assert.False(first.IsValid);
        release.Set();

        Assert.True(changed.Wait(5000));
        Assert.NotEqual(callerThread, onlineThread);
        // Once StateChanged has fired, the settled result carries the error from the online check.
        var settled = validation.GetPassive();
        Assert.False(settled.IsPending);
        Assert.Equal("refused by server", settled.Error);
    }

    [Fact]
    public void Version_limited_licence_is_refused_on_another_host_year()
    {
        var scoped = Plant3DLicenseScope.Apply(
            LicenseValidationResult.Valid("Customer", null, "lic-1", null, allowedPlant3DYears: new[] { 2024, 2025 }), 2026);
        var unknownHost = Plant3DLicenseScope.Apply(
            LicenseValidationResult.Valid("Customer", null, "lic-1", null, allowedPlant3DYears: new[] { 2026 }), null);

        Assert.False(scoped.IsValid);
        Assert.True(scoped.IsVersionMismatch);
        Assert.Contains("Plant 3D 2024, 2025", scoped.Error);
        Assert.False(unknownHost.IsValid);
    }

    [Fact]
    public async Task Trial_and_claim_requests_end_in_the_clients_own_failures()
    {
        var options = LicensingOptions.Load();
        var offline = Offline();
        // The trial client gets real options but the Offline handler, so its request is recorded
        // and then fails.
        using var trialClient = new WordPressTrialClient(options, offline);
        var trial = await trialClient.StartTrialAsync(new TrialRequest
        {
            Name = "Test User",
            Email = "user@example.com",
            MachineFingerprint = HardwareIdProvider.GetMachineId()
        });
        using var claimClient = new WordPressActivationClaimClient(options, new Handler(_ =>
            Json(HttpStatusCode.BadRequest, "{\"success\":false,\"message\":\"This code has expired.\",\"code\":\"expired\"}")));
        var claim = await claimClient.RedeemAsync("abcd-1234", "FP-THIS", "TEST-PC", "2026");

        Assert.False(trial.Success);
        Assert.Equal("network_error", trial.ErrorCode);
        // The trial request went to the URI the options give for the trial API, and failed as
        // network_error.
        Assert.Equal(options.GetTrialApiUri(), offline.Requests[0].RequestUri);
        Assert.False(claim.Success);
        Assert.Equal("This code has expired.", claim.Message);
        Assert.Equal("expired", claim.ErrorCode);
    }

    [Fact]
    public void Machine_id_is_a_sha256_hex_and_leads_the_candidates()
    {
        var id = HardwareIdProvider.GetMachineId();

        // 64 uppercase hex characters, the length of a SHA-256 digest written as hex.
        Assert.Matches("^[0-9A-F]{64}$", id);
        // GetMachineIds lists candidates with GetMachineId's value first.
        Assert.Equal(id, HardwareIdProvider.GetMachineIds()[0]);
    }
}
