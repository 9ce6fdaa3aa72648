/*
 * Fronts a licensing service and a feature guard: activation, deactivation and forced online
 * refresh build a fresh service over a shared key store, validation cache and options, and push
 * results into the guard's in-memory cache. StartAutomaticMonitoring subscribes to the guard's
 * passive-state event, decides from cached validation and stored monitor state whether to start
 * one background refresh, and otherwise considers queuing an expiry reminder. Follow-up work runs
 * on Application.Idle, where state changes trigger startup services, a ribbon refresh and another
 * monitoring pass, and a queued reminder is shown if its history allows. SyncRoot guards the
 * monitoring flags, idle subscription and pending reminder; the remaining methods print status to
 * the active command line.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DToolkit.Licensing;


namespace GarmeVia
{
    internal static class ToolkitLicense
    {
        private const string AccountId = "YOUR-KEYGEN-ACCOUNT-ID";
        private const string ApplicationName = "GarmeVia";

        private static readonly LicenseKeyStore KeyStore =
            new(ApplicationName);
        private static readonly KeygenValidationCache Cache =
            new(ApplicationName);
        private static readonly LicensingOptions Options =
            LicensingOptions.Load();
        /// <summary>
        /// Holds the last automatic refresh attempt and the last reminder shown; each use reads it
        /// fresh and writes the whole state back.
        /// </summary>
        private static readonly LicenseMonitorStateStore MonitorStateStore = new();
        private static readonly object SyncRoot = new();
        private static bool _monitoringStarted;
        /// <summary>
        /// Volatile because the guard's event sets it and the idle handler reads and clears it
        /// without taking SyncRoot.
        /// </summary>
        private static volatile bool _passiveStateChanged;
        /// <summary>
        /// Set once and never reset, stopping calls here included, so at most one background
        /// refresh is started.
        /// </summary>
        private static bool _automaticRefreshStarted;
        private static bool _idleHandlerAttached;
        /// <summary>
        /// Reminder waiting for the next idle tick; the idle handler takes and clears it under
        /// SyncRoot.
        /// </summary>
        private static LicenseValidationResult _pendingReminder;

        /// <summary>
        /// A new service is built per operation over the shared store, cache and options, with
        /// machine id, machine name and id list passed as delegates rather than values.
        /// </summary>
        private static KeygenLicenseService CreateService()
        {
            return new KeygenLicenseService(
                AccountId,
                KeyStore,
                Cache,
                HardwareIdProvider.GetMachineId,
                () => Environment.MachineName,
                HardwareIdProvider.GetMachineIds,
                Options.TrialPolicyId,
                Options.PaidPolicyId);
        }

        public static string MachineId => HardwareIdProvider.GetMachineId();
        public static bool HasStoredKey => KeyStore.HasKey;

        public static bool HasValidLicense()
        {
            return GetPassiveResult().IsValid;
        }

        public static LicenseValidationResult GetPassiveResult()
        {
            return FeatureLicenseGuard.GetPassiveResult();
        }

        public static LicenseValidationResult ValidateCurrent()
        {
            return FeatureLicenseGuard.ValidateCurrent();
        }

        /// <summary>
        /// Clears the guard's memory cache before forcing online validation, then caches the new
        /// result so later passive checks return it.
        /// </summary>
        public static LicenseValidationResult RefreshOnline()
        {
            InvalidateMemoryCaches();
            LicenseValidationResult result =
                CreateService().ValidateCurrent(forceOnline: true);
            CacheValidationResult(result);
            return result;
        }

        public static void InvalidateMemoryCaches()
        {
            FeatureLicenseGuard.InvalidateMemoryCache();
        }

        public static void InvalidateAllCaches()
        {
            // Clears the service's cached validation as well as the guard's memory cache.
            CreateService().ClearCachedValidation();
            InvalidateMemoryCaches();
        }

        public static LicenseValidationResult Activate(string licenseKey)
        {
            InvalidateMemoryCaches();
            // The async activation runs on the thread pool and the caller blocks for it, so its
            // continuations do not need the caller's synchronization context.
            LicenseValidationResult result = Task.Run(() =>
                CreateService().ActivateAsync(licenseKey)).GetAwaiter().GetResult();
            CacheValidationResult(result);
            return result;
        }

        public static void CacheValidationResult(LicenseValidationResult result)
        {
            FeatureLicenseGuard.CacheValidationResult(result);
        }

        public static void StartAutomaticMonitoring()
        {
            lock (SyncRoot)
            {
                // Subscription and idle hook happen only on the first call; later calls, including
                // those from the idle handler, go straight to the refresh decision.
                if (!_monitoringStarted)
                {
                    _monitoringStarted = true;
                    FeatureLicenseGuard.PassiveStateChanged += OnPassiveStateChanged;
                    AttachIdleHandlerLocked();
                }
            }

            LicenseValidationResult current = GetPassiveResult();
            // Nothing is decided while validation is pending; the next passive-state change brings
            // the idle handler back here.
            if (current.IsPending)
            {
                return;
            }

            bool shouldRefresh = ShouldRefreshAutomatically(current);
            lock (SyncRoot)
            {
                // Once a refresh has started, or when none is due, the current result is only
                // considered for an expiry reminder.
                if (_automaticRefreshStarted || !shouldRefresh)
                {
                    QueueReminderLocked(current);
                    return;
                }
                _automaticRefreshStarted = true;
                AttachIdleHandlerLocked();
            }

            // Recorded before the refresh begins, so the one-day attempt limit applies whatever
            // the refresh's outcome.
            RecordAutomaticAttempt();
            FeatureLicenseGuard.RefreshInBackground();
        }

        public static void StopAutomaticMonitoring()
        {
            lock (SyncRoot)
            {
                // _automaticRefreshStarted is left as is, so monitoring started again later does
                // not launch a second refresh.
                _monitoringStarted = false;
                FeatureLicenseGuard.PassiveStateChanged -= OnPassiveStateChanged;
                if (_idleHandlerAttached)
                {
                    Application.Idle -= OnApplicationIdle;
                    _idleHandlerAttached = false;
                }
                _pendingReminder = null;
            }
        }

        private static void OnPassiveStateChanged()
        {
            _passiveStateChanged = true;
        }

        private static bool ShouldRefreshAutomatically(LicenseValidationResult current)
        {
            // Invalid results and a missing key never refresh; a trial licence skips the interval
            // checks below and always qualifies.
            if (!current.IsValid || !KeyStore.HasKey)
            {
                return false;
            }
            if (string.Equals(current.LicenseType, "trial", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            KeygenValidationCache.CachedLicenseState cache = Cache.Read();
            if (cache == null)
            {
                return true;
            }

            TimeSpan? remaining = cache.ExpiresAtUtc.HasValue
                ? cache.ExpiresAtUtc.Value - now
                : null;
            // The interval shrinks near expiry: with 20 days left a cache validated 2 days ago is
            // due (interval 1 day), with 90 days left it must be 30 days old; no expiry counts as
            // far off.
            TimeSpan minimumRefreshInterval =
                remaining.HasValue && remaining.Value <= TimeSpan.FromDays(30)
                    ? TimeSpan.FromDays(1)
                    : TimeSpan.FromDays(30);
            if (now - cache.ValidatedAtUtc < minimumRefreshInterval)
            {
                return false;
            }

            LicenseMonitorState monitorState = MonitorStateStore.Read();
            // Even when due, automatic attempts are limited to one per day; with no recorded
            // attempt one is allowed.
            return !monitorState.LastAutomaticAttemptUtc.HasValue ||
                   now - monitorState.LastAutomaticAttemptUtc.Value >= TimeSpan.FromDays(1);
        }

        private static void RecordAutomaticAttempt()
        {
            LicenseMonitorState state = MonitorStateStore.Read();
            state.LastAutomaticAttemptUtc = DateTimeOffset.UtcNow;
            MonitorStateStore.Write(state);
        }

        private static void QueueReminderLocked(LicenseValidationResult result)
        {
            // Only valid results expiring within 30 days queue a reminder; 31 days left returns
            // here.
            if (!result.IsValid || !result.ExpiresAtUtc.HasValue)
            {
                return;
            }
            if (result.ExpiresAtUtc.Value - DateTimeOffset.UtcNow > TimeSpan.FromDays(30))
            {
                return;
            }
            _pendingReminder = result;
            AttachIdleHandlerLocked();
        }

        private static void AttachIdleHandlerLocked()
        {
            if (_idleHandlerAttached)
            {
                return;
            }
            Application.Idle += OnApplicationIdle;
            _idleHandlerAttached = true;
        }

        private static void OnApplicationIdle(object sender, EventArgs e)
        {
            // The guard's event only sets a flag, so startup services and the ribbon are touched
            // from this idle tick.
            if (_passiveStateChanged)
            {
                _passiveStateChanged = false;
                LicenseValidationResult passiveState = GetPassiveResult();
                if (!passiveState.IsPending)
                {
                    if (passiveState.IsValid)
                    {
                        ToolkitModules.TryInitializeStartupServices();
                    }
                    Ribbon.RibbonSetup.RefreshState();
                    // Reruns monitoring with the settled state; a reminder it queues is read by
                    // this same tick below.
                    StartAutomaticMonitoring();
                }
            }

            LicenseValidationResult reminder;
            lock (SyncRoot)
            {
                reminder = _pendingReminder;
                _pendingReminder = null;
                // The handler detaches itself only once monitoring has stopped; while monitoring
                // it stays attached to watch for state changes.
                if (!_monitoringStarted)
                {
                    Application.Idle -= OnApplicationIdle;
                    _idleHandlerAttached = false;
                }
            }

            // A queued reminder is checked again against the current time and reminder history, so
            // it can still be skipped here.
            if (reminder is not { IsValid: true } ||
                !reminder.ExpiresAtUtc.HasValue ||
                !ShouldShowReminder(reminder.ExpiresAtUtc.Value))
            {
                return;
            }

            TimeSpan remaining = reminder.ExpiresAtUtc.Value - DateTimeOffset.UtcNow;
            // Days round up and clamp at zero: 2.1 days left shows 3 days, and an expiry already
            // passed shows "expires today".
            int days = Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
            string message = days == 0
                ? $"Your GarmeVia license expires today ({reminder.ExpiresAtUtc:yyyy-MM-dd} UTC)."
                : $"Your GarmeVia license expires in {days} day{(days == 1 ? string.Empty : "s")} " +
                  $"({reminder.ExpiresAtUtc:yyyy-MM-dd} UTC).";

            WriteLine(message);
            Application.ShowAlertDialog(
                "GarmeVia license warning\n\n" +
                message +
                "\n\nPlease renew the license to avoid interruption.");
            // Stores expiry, level and time so ShouldShowReminder can hold back repeats.
            RecordReminder(reminder.ExpiresAtUtc.Value, GetReminderLevel(remaining));
        }

        private static bool ShouldShowReminder(DateTimeOffset expiryUtc)
        {
            int level = GetReminderLevel(expiryUtc - DateTimeOffset.UtcNow);
            if (level == 0)
            {
                return false;
            }

            LicenseMonitorState state = MonitorStateStore.Read();
            // Same expiry within a minute and no higher level than last shown: level 4 repeats on
            // every check, level 3 once per UTC day, levels 1 and 2 not again; a new expiry or
            // higher level always shows.
            if (state.ReminderExpiryUtc.HasValue &&
                Math.Abs((state.ReminderExpiryUtc.Value - expiryUtc).TotalMinutes) < 1 &&
                level <= state.ReminderLevel)
            {
                if (level == 4)
                {
                    return true;
                }
                if (level == 3)
                {
                    if (state.LastReminderUtc.HasValue)
                    {
                        return state.LastReminderUtc.Value.UtcDateTime.Date < DateTime.UtcNow.Date;
                    }
                    return true;
                }
                return false;
            }
            return true;
        }

        private static int GetReminderLevel(TimeSpan remaining)
        {
            // One day or less, including an expiry already passed, gives 4, up to 7 days 3, up to
            // 14 days 2, up to 30 days 1, else 0; 10 days left gives 2.
            if (remaining <= TimeSpan.FromDays(1))
            {
                return 4;
            }
            if (remaining <= TimeSpan.FromDays(7))
            {
                return 3;
            }
            if (remaining <= TimeSpan.FromDays(14))
            {
                return 2;
            }
            if (remaining <= TimeSpan.FromDays(30))
            {
                return 1;
            }
            return 0;
        }

        private static void RecordReminder(DateTimeOffset expiryUtc, int level)
        {
            LicenseMonitorState state = MonitorStateStore.Read();
            state.ReminderExpiryUtc = expiryUtc;
            state.ReminderLevel = level;
            state.LastReminderUtc = DateTimeOffset.UtcNow;
            MonitorStateStore.Write(state);
        }

        public static (bool Success, string Message) Deactivate()
        {
            // The guard's memory cache is cleared both before and after, so its next check is not
            // based on the pre-deactivation state.
            InvalidateMemoryCaches();
            (bool Success, string Message) result = Task.Run(() =>
                CreateService().DeactivateAsync()).GetAwaiter().GetResult();
            InvalidateMemoryCaches();
            return result;
        }

        public static bool EnsureLicensed()
        {
            // A valid result still passes when it carries a warning; the warning is only printed.
            LicenseValidationResult result = ValidateCurrent();
            if (result.IsValid)
            {
                if (!string.IsNullOrWhiteSpace(result.Warning))
                {
                    WriteLine("GarmeVia license warning: " + result.Warning);
                }
                return true;
            }

            WriteLine("GarmeVia license required: " + result.Error);
            WriteLine("Use RKLICENSE_ACTIVATE to activate your license, or RKLICENSE_STATUS to check status.");
            return false;
        }

        public static void WriteStatus(LicenseValidationResult result = null)
        {
            // Without a supplied result the current one is validated; WriteOnlineStatus passes its
            // refreshed result instead.
            result ??= ValidateCurrent();

            if (!result.IsValid)
            {
                WriteLine("GarmeVia license status: INVALID");
                WriteLine("  Reason: " + result.Error);
                return;
            }

            WriteLine("GarmeVia license status: VALID");
            if (!string.IsNullOrWhiteSpace(result.LicenseType))
            {
                WriteLine("  Type:    " + result.LicenseType);
            }
            if (result.Plant3DScopeDescription != null)
            {
                WriteLine("  Covers:  " + result.Plant3DScopeDescription);
            }
            if (!string.IsNullOrWhiteSpace(result.CustomerName))
            {
                WriteLine("  Name:    " + result.CustomerName);
            }
            if (result.ExpiresAtUtc.HasValue)
            {
                WriteLine($"  Expires: {result.ExpiresAtUtc:yyyy-MM-dd} UTC");
            }
            else
            {
                WriteLine("  Expires: never");
            }
            if (!string.IsNullOrWhiteSpace(result.Warning))
            {
                WriteLine("  Warning: " + result.Warning);
            }
        }

        public static void WriteOnlineStatus()
        {
            WriteLine("Refreshing GarmeVia license online...");
            LicenseValidationResult result = RefreshOnline();
            WriteStatus(result);
        }

        public static void WriteMachineId()
        {
            WriteLine("GarmeVia machine fingerprint:");
            WriteLine(MachineId);
        }

        public static void OpenBuyPage()
        {
            try
            {
                // Shell execute passes the buy URI to the system's default handler; a failure in
                // building the URI or starting the process falls through to the message below.
                var psi = new ProcessStartInfo
                {
                    FileName = Options.GetBuyUri().AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch
            {
                WriteLine("Could not open the purchase page. Visit https://toolkit-store.example/ to buy GarmeVia.");
            }
        }

        public static string PromptForLicenseKey()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return null;
            }
            Editor editor = doc.Editor;
            var options = new PromptStringOptions("\nPaste your GarmeVia license key: ")
            {
                AllowSpaces = true,
            };
            PromptResult result = editor.GetString(options);
            // Cancel or any other non-OK status returns null, as does having no active drawing;
            // otherwise the key is trimmed.
            if (result.Status != PromptStatus.OK)
            {
                return null;
            }
            return result.StringResult?.Trim();
        }

        private static void WriteLine(string message)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // Does nothing when no drawing is active.
            doc?.Editor.WriteMessage("\n" + message);
        }
    }
}
