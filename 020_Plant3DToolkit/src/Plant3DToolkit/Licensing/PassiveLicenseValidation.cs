using System;
using System.Threading.Tasks;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// Holds the last licence result in memory. GetPassive never goes online on the caller's
    /// thread: it answers from memory or from the local check, and on a miss reports pending and
    /// starts one online check on a worker thread, whose result raises StateChanged.
    /// ValidateCurrent is the foreground check used by commands.
    /// </summary>
    public sealed class PassiveLicenseValidation
    {
        /// <summary>A connectivity failure is kept this long before the worker tries again.</summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        private readonly Func<LicenseValidationResult> _local;
        private readonly Func<LicenseValidationResult> _online;
        private readonly Func<DateTimeOffset?> _onlineDueAt;
        private readonly object _sync = new object();
        private LicenseValidationResult _stored;
        private DateTimeOffset _storedAtUtc;
        private Task _background;
        private DateTimeOffset? _lastBackgroundStartUtc;

        public PassiveLicenseValidation(
            Func<LicenseValidationResult> localValidation,
            Func<LicenseValidationResult> onlineValidation,
            Func<DateTimeOffset?> onlineValidationDueAt)
        {
            _local = localValidation;
            _online = onlineValidation;
            _onlineDueAt = onlineValidationDueAt;
        }

        /// <summary>
        /// Raised, possibly off the UI thread, when a new result is stored.
        /// </summary>
        public event Action StateChanged;

        public LicenseValidationResult GetPassive()
        {
            var now = DateTimeOffset.UtcNow;
            lock (_sync)
            {
                if (IsUsable(_stored, _storedAtUtc, now)) return _stored;
            }

            var local = _local();
            if (local != null)
            {
                lock (_sync)
                {
                    _stored = local;
                    _storedAtUtc = now;
                }
                return local;
            }

            lock (_sync)
            {
                bool running = _background != null && !_background.IsCompleted;
                bool retryAllowed = !_lastBackgroundStartUtc.HasValue || now - _lastBackgroundStartUtc.Value >= RetryInterval;
                if (!running && retryAllowed) StartBackgroundLocked(_online, now);
            }
            return LicenseValidationResult.Pending();
        }

        /// <summary>
        /// Returns the stored result while it is valid and current; otherwise runs the online
        /// delegate here (which uses a fresh local cache first) and stores its result.
        /// </summary>
        public LicenseValidationResult ValidateCurrent()
        {
            var now = DateTimeOffset.UtcNow;
            lock (_sync)
            {
                if (_stored?.IsValid == true && IsUsable(_stored, _storedAtUtc, now)) return _stored;
            }
            var result = _online();
            Store(result);
            return result;
        }

        public void Store(LicenseValidationResult result)
        {
            if (result == null) return;
            lock (_sync)
            {
                _stored = result;
                _storedAtUtc = DateTimeOffset.UtcNow;
            }
            StateChanged?.Invoke();
        }

        public void Invalidate()
        {
            lock (_sync)
            {
                _stored = null;
                _lastBackgroundStartUtc = null;
            }
        }

        /// <summary>
        /// Runs the given check on a worker thread unless one is already running.
        /// </summary>
        public void RefreshInBackground(Func<LicenseValidationResult> validation)
        {
            lock (_sync)
            {
                if (_background != null && !_background.IsCompleted) return;
                StartBackgroundLocked(validation, DateTimeOffset.UtcNow);
            }
        }

        private void StartBackgroundLocked(Func<LicenseValidationResult> validation, DateTimeOffset now)
        {
            _lastBackgroundStartUtc = now;
            _background = Task.Run(() =>
            {
                LicenseValidationResult result;
                try
                {
                    result = validation();
                }
                catch (Exception ex)
                {
                    result = LicenseValidationResult.Invalid("License check failed: " + ex.Message);
                }
                Store(result);
            });
        }

        /// <summary>
        /// A stored result stops counting once a later licence operation has run, a valid one once
        /// it has expired or (after the retry interval) its online validation is due, and a
        /// connectivity failure after the retry interval.
        /// </summary>
        private bool IsUsable(LicenseValidationResult result, DateTimeOffset storedAtUtc, DateTimeOffset now)
        {
            if (result == null || result.IsPending) return false;
            if (!KeygenLicenseService.IsCurrentResult(result)) return false;
            if (result.IsConnectivityFailure && now - storedAtUtc >= RetryInterval) return false;
            if (!result.IsValid) return true;
            if (result.ExpiresAtUtc.HasValue && result.ExpiresAtUtc.Value <= now) return false;
            // An offline-grace result has its online check already due; it is kept for the retry
            // interval so that each command does not wait on the unreachable server again.
            if (now - storedAtUtc < RetryInterval) return true;
            var dueAt = _onlineDueAt();
            return dueAt.HasValue && now < dueAt.Value;
        }
    }
}
