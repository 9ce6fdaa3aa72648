/*
 * Manages this machine's license against the license server. It activates a key here, validates
 * the stored key, and deactivates it. Validation uses the cache when allowed, asks the server
 * otherwise, and falls back to an offline grace result on network failure. Every operation that
 * changes state takes the shared Operations lock and bumps a static revision counter, so a result
 * can later be checked with IsCurrentResult. Online work builds a fresh client per operation and
 * tries each fingerprint from GetFingerprints in order. Valid answers pass through
 * Plant3DLicenseScope.Apply with the host year before they are cached for the key. Validation and
 * deactivation re-read the stored key after their network calls and refuse to act if it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Plant3DToolkit.Licensing
{
    public sealed class KeygenLicenseService
    {
        // Host-version seam. It is deliberately not public API and is re-read on
        // every validation call so a cached license cannot outlive the host it was loaded under.
        internal Func<int?> HostYearProvider { get; init; } = Plant3DHostVersion.GetCurrentYear;

        // Validation/activation/deactivation mutate the stored key, fingerprint
        // snapshot and cache as one process-wide unit. Serializing all verification work prevents
        // a stale result from restoring an old key after activation, and an older Activate from
        // overwriting a newer one.
        private static readonly SemaphoreSlim Operations = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stamp shared by all instances. Locked operations increment it when they start and again
        /// when they finish, except ClearCachedValidation, and results carry the finishing value.
        /// Starting at 1 keeps real stamps non-zero, leaving 0 for unstamped results. Example: from
        /// 1, ValidateCurrent moves it to 2 on entry and stamps its result 3; a later ActivateAsync
        /// moves it to 4, and that result is then no longer current.
        /// </summary>
        private static long _operationRevision = 1;

        /// <summary>
        /// A result is current when it is unstamped (0) or when no locked operation has started
        /// since it was stamped. Any increment, even the entry of an operation still running, makes
        /// it stale.
        /// </summary>
        internal static bool IsCurrentResult(LicenseValidationResult result)
            => result.OperationRevision == 0
               || result.OperationRevision == Interlocked.Read(ref _operationRevision);

        private readonly string _accountId;
        private readonly LicenseKeyStore _keyStore;
        private readonly KeygenValidationCache _cache;
        /// <summary>
        /// Primary fingerprint. ActivateCoreAsync sends the first entry of GetFingerprints, which
        /// is this value whenever it is non-blank.
        /// </summary>
        private readonly Func<string> _fingerprintProvider;
        /// <summary>
        /// Extra fingerprints to try. GetFingerprints places them behind the primary one and
        /// removes duplicates.
        /// </summary>
        private readonly Func<IReadOnlyList<string>> _fingerprintCandidatesProvider;
        private readonly Func<string> _machineNameProvider;
        /// <summary>
        /// ResolveLicenseType compares these case-insensitively against non-blank policy ids to
        /// label a result "trial" or "paid". When they are null, they match nothing.
        /// </summary>
        private readonly string _trialPolicyId;
        private readonly string _paidPolicyId;

        public KeygenLicenseService(
            string accountId,
            LicenseKeyStore keyStore,
            KeygenValidationCache cache,
            Func<string> fingerprintProvider,
            Func<string> machineNameProvider,
            Func<IReadOnlyList<string>> fingerprintCandidatesProvider = null,
            string trialPolicyId = null,
            string paidPolicyId = null)
        {
            _accountId = accountId;
            _keyStore = keyStore;
            _cache = cache;
            _fingerprintProvider = fingerprintProvider;
            // Without an explicit list, the primary fingerprint is the only candidate. It is read
            // lazily on each call, and GetFingerprints drops the duplicate this creates.
            _fingerprintCandidatesProvider = fingerprintCandidatesProvider ?? (() => new[] { _fingerprintProvider() });
            _machineNameProvider = machineNameProvider;
            _trialPolicyId = trialPolicyId;
            _paidPolicyId = paidPolicyId;
            // Gives the cache the same fingerprint source and stored-key reader that this service
            // uses.
            _cache.ConfigureBinding(_fingerprintProvider, _keyStore.ReadKey);
        }

        // Test seam: swap the Keygen client for a fake while production uses the real one.
        internal Func<KeygenClient> ClientFactory { get; init; }

        /// <summary>
        /// Builds a new client on each call. Callers dispose it with using, so no client outlives
        /// its operation.
        /// </summary>
        private KeygenClient CreateClient()
            => ClientFactory?.Invoke() ?? new KeygenClient(_accountId);

        public bool HasStoredKey => _keyStore.HasKey;

        // Offline-only lookup. Deliberately makes no remote calls: safe to use
        // on UI/Idle/periodic threads, which must never block on a lock or
        // detached network task. A miss (including while a network operation
        // holds the operation lock) returns null so callers retry on their own
        // throttled, worker-thread cadence via ValidateCurrent.
        public LicenseValidationResult ValidateLocalCurrent()
        {
            // The revision is read before and after the cache lookup. If a locked operation
            // started in between, the answer may mix old and new state, so null is returned and
            // the caller retries later. Example: before is 3, ValidateCurrent enters and moves it
            // to 4, the second read differs, and the result is null. The missing-key result below
            // stays unstamped, so IsCurrentResult always accepts it.
            var before = Interlocked.Read(ref _operationRevision);
            if (string.IsNullOrWhiteSpace(_keyStore.ReadKey()))
                return LicenseValidationResult.Invalid("No license key found. Run RKLICENSE_ACTIVATE to activate your license.");
            var cached = _cache.TryGetCachedResultForUse(DateTimeOffset.UtcNow);
            // Only a valid cached result is returned here. An invalid or absent entry is left for
            // ValidateCurrent to settle online.
            if (cached?.IsValid != true) return null;
            var scoped = Plant3DLicenseScope.Apply(cached, HostYearProvider());
            if (before != Interlocked.Read(ref _operationRevision)) return null;
            // The stamp is the value read first, so IsCurrentResult accepts it until the next
            // locked operation starts.
            scoped.OperationRevision = before;
            return scoped;
        }

        /// <summary>
        /// Takes the process-wide lock synchronously. The entry increment makes earlier results
        /// stale and voids any ValidateLocalCurrent read in progress; the exit increment becomes
        /// this result's stamp.
        /// </summary>
        public LicenseValidationResult ValidateCurrent(bool forceOnline = false)
        {
            Operations.Wait();
            Interlocked.Increment(ref _operationRevision);
            try
            {
                var result = ValidateCurrentCore(forceOnline);
                result.OperationRevision = Interlocked.Increment(ref _operationRevision);
                return result;
            }
            finally { Operations.Release(); }
        }

        /// <summary>
        /// The single increment under the lock marks every result stamped before the clear as
        /// stale.
        /// </summary>
        public void ClearCachedValidation()
        {
            Operations.Wait();
            try
            {
                Interlocked.Increment(ref _operationRevision);
                _cache.Clear();
            }
            finally { Operations.Release(); }
        }

        /// <summary>
        /// Fallbacks, in order. No stored key gives an immediate invalid result. Without
        /// forceOnline, a valid cached result is scoped to the host year and returned. Otherwise
        /// the server is asked. Only network failures and cancellations fall back to the offline
        /// grace result; server refusals are returned as they are.
        /// </summary>
        private LicenseValidationResult ValidateCurrentCore(bool forceOnline)
        {
            var key = _keyStore.ReadKey();
            if (string.IsNullOrWhiteSpace(key))
                return LicenseValidationResult.Invalid("No license key found. Run RKLICENSE_ACTIVATE to activate your license.");

            if (!forceOnline)
            {
                var cachedResult = _cache.TryGetCachedResultForUse(DateTimeOffset.UtcNow);
                if (cachedResult?.IsValid == true)
                    return Plant3DLicenseScope.Apply(cachedResult, HostYearProvider());
            }

            try
            {
                // ValidateCurrent is deliberately reused by synchronous AutoCAD
                // command/UI paths. Run network I/O and awaiting continuations off that caller
                // thread; waiting here otherwise deadlocks on the caller's SynchronizationContext.
                var result = Task.Run(() => ValidateOnlineAsync(key)).GetAwaiter().GetResult();
                // The key is re-read after the network call and compared ordinally, so case
                // counts. If it no longer matches the key that was validated, the answer is
                // discarded.
                if (!string.Equals(_keyStore.ReadKey(), key, StringComparison.Ordinal))
                    return LicenseValidationResult.Invalid("The stored license changed during verification. Please retry.");
                // A Keygen refusal (suspended / deactivated / scoped mismatch) must drop a
                // cache written for that EXACT key, even within the grace window.
                if (!result.IsValid && !result.IsVersionMismatch)
                    _cache.ClearForKey(key);
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // A grace result from the cache is scoped to the host year like any cached result.
                // When the cache has none, an invalid result is returned with the extra flag set
                // to true.
                var cached = _cache.TryGetOfflineGraceResult(DateTimeOffset.UtcNow,
                    message: "Could not verify license online - running in offline mode.");
                if (cached != null)
                    return Plant3DLicenseScope.Apply(cached, HostYearProvider());
                return LicenseValidationResult.Invalid(
                    "No internet connection and no recent cached license. Connect to the internet to validate your license.",
                    true);
            }
        }

        /// <summary>
        /// Passes null as the fallback type for ResolveLicenseType.
        /// </summary>
        public Task<LicenseValidationResult> ActivateAsync(string licenseKey, CancellationToken ct = default)
            => ActivateAsync(licenseKey, licenseType: null, ct);

        /// <summary>
        /// Waits for the lock asynchronously and honors cancellation while waiting. Like
        /// ValidateCurrent, it increments on entry and stamps its result with the exit value.
        /// </summary>
        public async Task<LicenseValidationResult> ActivateAsync(string licenseKey, string licenseType, CancellationToken ct = default)
        {
            await Operations.WaitAsync(ct).ConfigureAwait(false);
            Interlocked.Increment(ref _operationRevision);
            try
            {
                var result = await ActivateCoreAsync(licenseKey, licenseType, ct).ConfigureAwait(false);
                result.OperationRevision = Interlocked.Increment(ref _operationRevision);
                return result;
            }
            finally { Operations.Release(); }
        }

        /// <summary>
        /// Steps, in order. Trim the key and reject a blank one. Validate it against the server
        /// with the primary fingerprint. Reject scope errors. Apply host-year scoping before
        /// reading the validation code, so a disallowed host year stops activation before any
        /// machine is created. Find or create this machine's activation according to the code. Only
        /// on success, save the key and write the cache.
        /// </summary>
        private async Task<LicenseValidationResult> ActivateCoreAsync(string licenseKey, string licenseType, CancellationToken ct)
        {
            // The trimmed key is what gets validated, saved and cached, so stored keys carry no
            // surrounding whitespace.
            licenseKey = licenseKey.Trim();
            if (string.IsNullOrWhiteSpace(licenseKey))
                return LicenseValidationResult.Invalid("License key cannot be empty.");

            var fingerprints = GetFingerprints();
            // The first entry identifies this machine in both the validate call and the
            // machine-creation call.
            var fingerprint = fingerprints[0];
            using var client = CreateClient();
            KeygenValidateResult validateResult;
            string resolvedLicenseType;
            try
            {
                validateResult = await client.ValidateKeyAsync(licenseKey, fingerprint, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Only transport failures and cancellation become a message here. Any other
                // exception from the client propagates to the caller.
                return LicenseValidationResult.Invalid(
                    "Could not reach the license server. Check your internet connection and try again.");
            }

            if (validateResult.ScopeError != null)
                return LicenseValidationResult.Invalid(validateResult.ScopeError);

            // Resolved once and reused for the cached state and the returned result.
            resolvedLicenseType = ResolveLicenseType(validateResult, licenseType);
            var baseResult = Plant3DLicenseScope.Apply(LicenseValidationResult.Valid(
                validateResult.LicenseName, validateResult.Expiry,
                validateResult.LicenseId, null,
                licenseType: resolvedLicenseType, policyId: validateResult.PolicyId,
                allowedPlant3DYears: validateResult.AllowedPlant3DYears), HostYearProvider());
            // An invalid scoped result is returned as it is, with no machine activated and nothing
            // saved.
            if (!baseResult.IsValid) return baseResult;

            string machineId = null;
            switch (validateResult.Constant)
            {
                case "VALID":
                    // The code and the server's validity flag must agree before this machine
                    // counts as already activated.
                    if (!validateResult.IsValid)
                        return LicenseValidationResult.Invalid(
                            "The license server did not confirm this license as valid.");
                    // Looks up an existing activation across all fingerprints. A null id still
                    // lets activation succeed; DeactivateCoreAsync later looks it up again.
                    machineId = await FindMachineIdAsync(client, licenseKey, fingerprints, ct);
                    break;
                case "NO_MACHINE":
                case "NO_MACHINES":
                case "NOT_ACTIVATED":
                case "MACHINE_NOT_FOUND":
                    // Creating a machine needs the license id from the response. Without it, the
                    // code is reported as not valid. The message strips trailing periods and adds
                    // one: code NO_MACHINE with detail "Machine missing." gives "License key is
                    // not valid (NO_MACHINE). Machine missing."
                    if (validateResult.LicenseId == null)
                        return LicenseValidationResult.Invalid(
                            $"License key is not valid ({validateResult.Constant}). {validateResult.Detail}".TrimEnd('.') + ".");
                    try
                    {
                        // Any exception, cancellation included, becomes a failed result whose
                        // message carries the exception text.
                        machineId = await client.ActivateMachineAsync(licenseKey, validateResult.LicenseId, fingerprint, _machineNameProvider(), ct);
                    }
                    catch (Exception ex)
                    {
                        return LicenseValidationResult.Invalid("Machine activation failed: " + ex.Message);
                    }
                    break;
                // An expired key is not saved, but the result still carries the expiry, ids,
                // resolved type and policy.
                case "EXPIRED":
                    return LicenseValidationResult.Invalid(
                        "This license has expired. Please renew.",
                        isExpired: true, expiresAtUtc: validateResult.Expiry,
                        licenseId: validateResult.LicenseId, licenseType: ResolveLicenseType(validateResult, licenseType),
                        policyId: validateResult.PolicyId);
                case "SUSPENDED":
                case "BANNED":
                    return LicenseValidationResult.Invalid(
                        "This license has been suspended. Contact support.");
                default:
                    // For these codes, activation goes ahead only if some candidate fingerprint
                    // already has a machine on this license. Otherwise the license is reported as
                    // active elsewhere.
                    if (validateResult.Constant == "TOO_MANY_MACHINES" || IsMachineFingerprintMismatch(validateResult.Constant))
                    {
                        machineId = await FindMachineIdAsync(client, licenseKey, fingerprints, ct);
                        if (string.IsNullOrWhiteSpace(machineId))
                            return LicenseValidationResult.Invalid(
                                "This license is already active on another machine. Deactivate it there first, then activate here.");
                        break;
                    }
                    // Any other code is rejected, with the code and the server detail in the
                    // message.
                    return LicenseValidationResult.Invalid(
                        $"License key is not valid ({validateResult.Constant}). {validateResult.Detail}".TrimEnd('.') + ".");
            }

            // Saving happens only after a branch breaks out of the switch, so every rejection
            // above leaves the stored key and the cache untouched.
            _keyStore.SaveKey(licenseKey);
            _cache.WriteForKey(new KeygenValidationCache.CachedLicenseState
            {
                CustomerName = validateResult.LicenseName,
                ExpiresAtUtc = validateResult.Expiry,
                LicenseId = validateResult.LicenseId,
                PolicyId = validateResult.PolicyId,
                MachineActivationId = machineId,
                LicenseType = resolvedLicenseType,
                AllowedPlant3DYears = validateResult.AllowedPlant3DYears,
                ValidatedAtUtc = DateTimeOffset.UtcNow
            }, licenseKey);

            string expiryWarning = null;
            // Warns when the expiry is 30 days or less from now, past dates included. An expiry 20
            // days away sets the warning; one 45 days away leaves it null.
            if (validateResult.Expiry.HasValue && validateResult.Expiry.Value - DateTimeOffset.UtcNow <= TimeSpan.FromDays(30))
                expiryWarning = $"License expires on {validateResult.Expiry.Value:yyyy-MM-dd} UTC.";
            // This result is not scoped again; the baseResult check has already accepted the host
            // year.
            return LicenseValidationResult.Valid(
                validateResult.LicenseName,
                validateResult.Expiry,
                validateResult.LicenseId,
                machineId,
                expiryWarning,
                resolvedLicenseType,
                validateResult.PolicyId,
                allowedPlant3DYears: validateResult.AllowedPlant3DYears);
        }

        /// <summary>
        /// Increments on entry and again in finally. Whether deactivation succeeds, fails or throws
        /// after the lock is taken, earlier results become stale. The returned tuple carries no
        /// stamp.
        /// </summary>
        public async Task<(bool success, string message)> DeactivateAsync(CancellationToken ct = default)
        {
            await Operations.WaitAsync(ct).ConfigureAwait(false);
            Interlocked.Increment(ref _operationRevision);
            try
            {
                return await DeactivateCoreAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Increment(ref _operationRevision);
                Operations.Release();
            }
        }

        /// <summary>
        /// Needs a stored key. Takes the activation id from the cache, or else looks it up on the
        /// server across the fingerprints. Asks the server to deactivate that id. Then, only if the
        /// stored key is unchanged, clears its cache and deletes it. Any return before that last
        /// step yields false and keeps both.
        /// </summary>
        private async Task<(bool success, string message)> DeactivateCoreAsync(CancellationToken ct)
        {
            var key = _keyStore.ReadKey();
            if (string.IsNullOrWhiteSpace(key))
                return (false, "No license key is stored on this machine.");

            // A cached id saves a lookup call and is replaced only when blank.
            var activationId = _cache.Read()?.MachineActivationId;
            if (string.IsNullOrWhiteSpace(activationId))
            {
                try
                {
                    using var resolveClient = CreateClient();
                    activationId = await FindMachineIdAsync(resolveClient, key, GetFingerprints(), ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
                {
                    return (false,
                        "Could not verify this machine's activation. The stored license has been retained; reconnect and try again.");
                }
            }
            // When no id is found, even online, there is nothing to release remotely, so the local
            // key and cache are removed without a server call.
            if (!string.IsNullOrWhiteSpace(activationId))
            {
                try
                {
                    using var client = CreateClient();
                    var deactivated = await client.DeactivateMachineAsync(key, activationId, ct);
                    if (!deactivated)
                        return (false,
                            "The license server did not confirm deactivation. The stored license has been retained; try again.");
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    // Transport failures keep the key and cache so the user can retry. Other
                    // exceptions propagate out of DeactivateAsync.
                    return (false, "Could not reach the license server to deactivate. Check your internet connection.");
                }
            }

            // Ordinal re-read after the network calls. A different key means the stored
            // credentials are not the ones just deactivated.
            if (!string.Equals(_keyStore.ReadKey(), key, StringComparison.Ordinal))
                return (false,
                    "The stored license changed during deactivation. Its credentials have been retained; check license status.");

            _cache.ClearForKey(key);
            _keyStore.DeleteKey();
            return (true, "This machine has been deactivated. The license key can now be used on another machine.");
        }

        /// <summary>
        /// Validates once per fingerprint, in order. Mismatch codes and TOO_MANY_MACHINES move on
        /// to the next fingerprint, and the first other answer decides the result. Example: with
        /// [A, B], if A gives FINGERPRINT_SCOPE_MISMATCH and B gives VALID, B's answer is used, and
        /// B is the fingerprint used to look up the machine id. Network exceptions propagate to
        /// ValidateCurrentCore, which falls back to the offline grace result.
        /// </summary>
        private async Task<LicenseValidationResult> ValidateOnlineAsync(string key)
        {
            var fingerprints = GetFingerprints();
            using var client = CreateClient();
            LicenseValidationResult notActivated = null;

            foreach (var fingerprint in fingerprints)
            {
                var result = await client.ValidateKeyAsync(key, fingerprint);

                if (result.Constant == "TOO_MANY_MACHINES" || IsMachineFingerprintMismatch(result.Constant))
                {
                    notActivated = LicenseValidationResult.Invalid(
                        "This machine is no longer activated. Run RKLICENSE_ACTIVATE to re-activate.");
                    continue;
                }

                if (result.Constant == "EXPIRED")
                {
                    // When server data does not decide the license type, the type cached from the
                    // last validation is the fallback.
                    var state = _cache.Read();
                    return LicenseValidationResult.Invalid(
                        FormatExpiredMessage(result.Expiry),
                        isExpired: true,
                        expiresAtUtc: result.Expiry,
                        licenseId: result.LicenseId,
                        licenseType: ResolveLicenseType(result, state?.LicenseType),
                        policyId: result.PolicyId);
                }

                // Both the flag and the code must say valid. Otherwise the server detail becomes
                // the message, or the bare code when the detail is null.
                if (!result.IsValid || result.Constant != "VALID")
                    return LicenseValidationResult.Invalid(result.Detail ?? result.Constant);

                var cachedState = _cache.Read();
                // The cache is read before this validation writes its own entry. The fallback type
                // and machine id therefore come from the previous successful validation.
                var licenseType = ResolveLicenseType(result, cachedState?.LicenseType);
                if (result.ScopeError != null)
                    return LicenseValidationResult.Invalid(result.ScopeError);
                var scoped = Plant3DLicenseScope.Apply(LicenseValidationResult.Valid(
                    result.LicenseName, result.Expiry, result.LicenseId, null,
                    licenseType: licenseType, policyId: result.PolicyId,
                    allowedPlant3DYears: result.AllowedPlant3DYears), HostYearProvider());
                if (!scoped.IsValid) return scoped;

                // Reuse the cached machine activation id from the last successful
                // online validation instead of re-resolving it with a list call on every
                // ValidateCurrent.
                var machineId = cachedState?.MachineActivationId;
                // The lookup uses only the fingerprint that validated and may still return null,
                // which is then cached as it is.
                if (string.IsNullOrWhiteSpace(machineId))
                    machineId = await client.FindMachineIdAsync(key, fingerprint);
                _cache.WriteForKey(new KeygenValidationCache.CachedLicenseState
                {
                    CustomerName = result.LicenseName,
                    ExpiresAtUtc = result.Expiry,
                    LicenseId = result.LicenseId,
                    PolicyId = result.PolicyId,
                    MachineActivationId = machineId,
                    LicenseType = licenseType,
                    AllowedPlant3DYears = result.AllowedPlant3DYears,
                    ValidatedAtUtc = DateTimeOffset.UtcNow
                }, key);

                string expiryWarning = null;
                // Same 30-day rule as in activation.
                if (result.Expiry.HasValue && result.Expiry.Value - DateTimeOffset.UtcNow <= TimeSpan.FromDays(30))
                    expiryWarning = $"License expires on {result.Expiry.Value:yyyy-MM-dd} UTC.";
                return LicenseValidationResult.Valid(
                    result.LicenseName,
                    result.Expiry,
                    result.LicenseId,
                    machineId,
                    expiryWarning,
                    licenseType,
                    result.PolicyId,
                    allowedPlant3DYears: result.AllowedPlant3DYears);
            }

            // Reached when every fingerprint mismatched or the list was empty. Both branches give
            // the same message.
            return notActivated ?? LicenseValidationResult.Invalid(
                "This machine is no longer activated. Run RKLICENSE_ACTIVATE to re-activate.");
        }

        /// <summary>
        /// Primary fingerprint first, then the candidates. Blanks are removed, and case-insensitive
        /// duplicates are dropped, keeping the first one seen. Example: primary "AB12" with
        /// candidates ["ab12", "", "CD34"] gives ["AB12", "CD34"].
        /// </summary>
        private IReadOnlyList<string> GetFingerprints()
        {
            return _fingerprintCandidatesProvider()
                .Prepend(_fingerprintProvider())
                .Where(fingerprint => !string.IsNullOrWhiteSpace(fingerprint))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Asks the server for each fingerprint in order and stops at the first non-blank machine
        /// id. Returns null when none matches or the list is empty. Client exceptions reach the
        /// caller.
        /// </summary>
        private static async Task<string> FindMachineIdAsync(
            KeygenClient client,
            string licenseKey,
            IEnumerable<string> fingerprints,
            CancellationToken ct)
        {
            foreach (var fingerprint in fingerprints)
            {
                var machineId = await client.FindMachineIdAsync(licenseKey, fingerprint, ct);
                if (!string.IsNullOrWhiteSpace(machineId))
                    return machineId;
            }

            return null;
        }

        /// <summary>
        /// The two scope-mismatch codes. Both callers treat them the same as TOO_MANY_MACHINES.
        /// </summary>
        private static bool IsMachineFingerprintMismatch(string constant)
            => constant == "FINGERPRINT_SCOPE_MISMATCH" || constant == "MACHINE_SCOPE_MISMATCH";

        /// <summary>
        /// Precedence: an exact, case-sensitive server type of "perpetual"; then a policy id
        /// matching the configured trial or paid policy; then the trial-to-paid rule below; then
        /// any non-blank server type; and last the normalized fallback. Example: the cache holds
        /// license L1 with policy P1 as "trial", and the server returns L1 with policy P2, which
        /// matches neither configured id, so the result is "paid".
        /// </summary>
        private string ResolveLicenseType(KeygenValidateResult result, string fallback)
        {
            if (result.LicenseType == "perpetual")
                return result.LicenseType;
            if (!string.IsNullOrWhiteSpace(result.PolicyId))
            {
                if (string.Equals(result.PolicyId, _trialPolicyId, StringComparison.OrdinalIgnoreCase))
                    return "trial";
                if (string.Equals(result.PolicyId, _paidPolicyId, StringComparison.OrdinalIgnoreCase))
                    return "paid";
                var cached = _cache.Read();
                if (cached != null &&
                    string.Equals(cached.LicenseId, result.LicenseId, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(cached.PolicyId) &&
                    !string.Equals(cached.PolicyId, result.PolicyId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(cached.LicenseType, "trial", StringComparison.OrdinalIgnoreCase))
                {
                    return "paid";
                }
            }

            if (!string.IsNullOrWhiteSpace(result.LicenseType))
                return result.LicenseType;

            return Plant3DLicenseScope.NormalizeLicenseType(fallback);
        }

        /// <summary>
        /// Without an expiry, the generic sentence is used; otherwise the date is formatted as
        /// yyyy-MM-dd.
        /// </summary>
        private static string FormatExpiredMessage(DateTimeOffset? expiresAtUtc)
            => expiresAtUtc.HasValue
                ? $"License expired on {expiresAtUtc.Value:yyyy-MM-dd} UTC."
                : "License has expired.";
    }
}
