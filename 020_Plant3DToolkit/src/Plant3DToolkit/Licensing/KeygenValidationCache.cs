using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Plant3DDataBridge.DataAccess;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// The last successful online validation, kept in one file per user under local app data
    /// (%LOCALAPPDATA%\{appName}\license-cache.json), protected for this Windows user with its own
    /// entropy (ProtectedUserFile), so an entry that does not unprotect, such as one written by hand,
    /// is not used. An entry is bound to the key it was written for (by hash) and to this machine's
    /// fingerprint: it is used only while both still match, the licence has not expired and the
    /// validation is recent enough.
    /// </summary>
    public sealed class KeygenValidationCache
    {
        /// <summary>A valid entry is used without going online for this long after validation.</summary>
        private static readonly TimeSpan OnlineValidationInterval = TimeSpan.FromDays(30);
        /// <summary>Once expiry is this close, the entry must be revalidated online daily.</summary>
        private static readonly TimeSpan NearExpiryInterval = TimeSpan.FromDays(1);
        /// <summary>When the server cannot be reached, an entry validated within this time still counts.</summary>
        private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(45);
        /// <summary>A validation time further ahead than this means the clock was turned back.</summary>
        private static readonly TimeSpan ClockSkewAllowance = TimeSpan.FromMinutes(5);
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarmeVia.Licensing.KeygenValidationCache.v1");

        private readonly string _path;
        private readonly object _sync = new object();
        private Func<string> _fingerprintProvider;
        private Func<string> _keyProvider;

        public KeygenValidationCache(string appName)
        {
            _path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                appName,
                "license-cache.json");
        }

        public sealed class CachedLicenseState
        {
            public string CustomerName { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            public string LicenseId { get; set; }
            public string PolicyId { get; set; }
            public string MachineActivationId { get; set; }
            public string LicenseType { get; set; }
            public int[] AllowedPlant3DYears { get; set; }
            public DateTimeOffset ValidatedAtUtc { get; set; }
            /// <summary>SHA-256 of the key the entry was written for (set by WriteForKey).</summary>
            public string KeyHash { get; set; }
            /// <summary>The machine fingerprint at the time of writing (set by WriteForKey).</summary>
            public string Fingerprint { get; set; }
        }

        /// <summary>
        /// Sets the live fingerprint and stored-key readers that entries are checked against.
        /// Without a binding no entry is ever used.
        /// </summary>
        public void ConfigureBinding(Func<string> fingerprintProvider, Func<string> keyProvider)
        {
            lock (_sync)
            {
                _fingerprintProvider = fingerprintProvider;
                _keyProvider = keyProvider;
            }
        }

        /// <summary>
        /// The stored entry as written, whatever its binding or age; null when there is none or it
        /// cannot be read or unprotected.
        /// </summary>
        public CachedLicenseState Read()
        {
            lock (_sync)
            {
                try
                {
                    return File.Exists(_path)
                        ? JsonSerializer.Deserialize<CachedLicenseState>(ProtectedUserFile.Read(_path, Entropy))
                        : null;
                }
                catch
                {
                    return null;
                }
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                if (File.Exists(_path)) File.Delete(_path);
            }
        }

        /// <summary>
        /// Removes the entry only when it was written for this key.
        /// </summary>
        public void ClearForKey(string licenseKey)
        {
            lock (_sync)
            {
                var state = Read();
                if (state != null && string.Equals(state.KeyHash, HashKey(licenseKey), StringComparison.Ordinal))
                    Clear();
            }
        }

        public void WriteForKey(CachedLicenseState state, string licenseKey)
        {
            lock (_sync)
            {
                state.KeyHash = HashKey(licenseKey);
                state.Fingerprint = _fingerprintProvider?.Invoke();
                ProtectedUserFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(state), Entropy);
            }
        }

        /// <summary>
        /// A valid result from an entry bound to this machine and the stored key that is not past
        /// its online validation interval; otherwise null.
        /// </summary>
        public LicenseValidationResult TryGetCachedResultForUse(DateTimeOffset now)
        {
            var state = ReadBound(now);
            if (state == null || now - state.ValidatedAtUtc >= GetInterval(state, now)) return null;
            return ToResult(state, ExpiryWarning(state, now));
        }

        /// <summary>
        /// For use when the server cannot be reached: a valid result, carrying the message as its
        /// warning, from a bound entry validated within the offline grace period; otherwise null.
        /// </summary>
        public LicenseValidationResult TryGetOfflineGraceResult(DateTimeOffset now, string message)
        {
            var state = ReadBound(now);
            if (state == null || now - state.ValidatedAtUtc >= OfflineGracePeriod) return null;
            return ToResult(state, message);
        }

        /// <summary>
        /// When the bound entry must next be validated online; null when there is no usable entry.
        /// </summary>
        public DateTimeOffset? GetOnlineValidationDueAt()
        {
            var now = DateTimeOffset.UtcNow;
            var state = ReadBound(now);
            return state == null ? (DateTimeOffset?)null : state.ValidatedAtUtc + GetInterval(state, now);
        }

        private CachedLicenseState ReadBound(DateTimeOffset now)
        {
            Func<string> fingerprintProvider, keyProvider;
            lock (_sync)
            {
                fingerprintProvider = _fingerprintProvider;
                keyProvider = _keyProvider;
            }
            if (fingerprintProvider == null || keyProvider == null) return null;

            var state = Read();
            if (state == null) return null;
            var key = keyProvider();
            var fingerprint = fingerprintProvider();
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(fingerprint)) return null;
            if (!string.Equals(state.KeyHash, HashKey(key), StringComparison.Ordinal)) return null;
            if (!string.Equals(state.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)) return null;
            if (state.ValidatedAtUtc > now + ClockSkewAllowance) return null;
            if (state.ExpiresAtUtc.HasValue && state.ExpiresAtUtc.Value <= now) return null;
            return state;
        }

        private static TimeSpan GetInterval(CachedLicenseState state, DateTimeOffset now)
            => state.ExpiresAtUtc.HasValue && state.ExpiresAtUtc.Value - now <= TimeSpan.FromDays(30)
                ? NearExpiryInterval
                : OnlineValidationInterval;

        private static string ExpiryWarning(CachedLicenseState state, DateTimeOffset now)
            => state.ExpiresAtUtc.HasValue && state.ExpiresAtUtc.Value - now <= TimeSpan.FromDays(30)
                ? $"License expires on {state.ExpiresAtUtc.Value:yyyy-MM-dd} UTC."
                : null;

        private static LicenseValidationResult ToResult(CachedLicenseState state, string warning)
            => LicenseValidationResult.Valid(
                state.CustomerName,
                state.ExpiresAtUtc,
                state.LicenseId,
                state.MachineActivationId,
                warning,
                state.LicenseType,
                state.PolicyId,
                state.AllowedPlant3DYears);

        private static string HashKey(string licenseKey)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(licenseKey ?? ""));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }
}
