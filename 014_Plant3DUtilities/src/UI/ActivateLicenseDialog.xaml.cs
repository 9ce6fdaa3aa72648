/*
 * Lets the user get a working license in one of three ways: start a trial through
 * WordPressTrialClient, type a license key, or redeem an activation code through
 * WordPressActivationClaimClient; it can also force an online re-check of the stored key. Each
 * path runs in the same order: SetBusy(true), drop the in-memory license caches, save the key
 * where one is issued, activate it through a fresh KeygenLicenseService from CreateService, push
 * the result into the toolkit's cache, refresh the ribbon, then show success or an error and
 * finally SetBusy(false). The constructor uses ApplyCurrentState to change the intro text when the
 * caller passes a result that is expired, could not be verified, or is for another Plant 3D year.
 * ShowSuccess sets _activationSucceeded, and Close_Click returns it as DialogResult. The toolkit's
 * cache and ribbon types are found by name among the loaded assemblies, and any failure in those
 * calls is ignored.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Plant3DToolkit.Licensing;

namespace Plant3DUtilities.UI
{
    public partial class ActivateLicenseDialog : Window
    {
        /// <summary>
        /// Passed as the account argument to every KeygenLicenseService that CreateService builds.
        /// </summary>
        private const string AccountId = "YOUR_KEYGEN_ACCOUNT_ID";
        /// <summary>
        /// Loaded once in the constructor, then read for the trial and paid policy ids, the two web
        /// clients and the purchase address.
        /// </summary>
        private readonly LicensingOptions _options;
        /// <summary>
        /// Becomes true only in ShowSuccess and is never reset, so a later failed attempt still
        /// closes with DialogResult true.
        /// </summary>
        private bool _activationSucceeded;

        /// <summary>
        /// With a null result, none of the ApplyCurrentState branches match, so the XAML intro text
        /// stays and only the Refresh button's visibility is set.
        /// </summary>
        public ActivateLicenseDialog(LicenseValidationResult? current = null)
        {
            InitializeComponent();
            _options = LicensingOptions.Load();
            PrivacyPolicyLink.NavigateUri =
                new Uri("https://vendor.example/privacy-policy/");
            ApplyCurrentState(current);
            // Focus is deferred to Loaded because controls cannot take keyboard focus before the
            // window is shown; the activation-code box gets it first.
            Loaded += (_, _) => ClaimBox.Focus();
        }

        /// <summary>
        /// Builds a new service on each call. Its key store and validation cache use the same store
        /// name as every LicenseKeyStore here, so it finds a key saved moments earlier. The machine
        /// id, machine name and id list are passed as delegates, so they are evaluated only when
        /// the service invokes them.
        /// </summary>
        private KeygenLicenseService CreateService() =>
            new KeygenLicenseService(
                AccountId,
                new LicenseKeyStore("GarmeVia"),
                new KeygenValidationCache("GarmeVia"),
                HardwareIdProvider.GetMachineId,
                () => Environment.MachineName,
                () => HardwareIdProvider.GetMachineIds(),
                _options.TrialPolicyId,
                _options.PaidPolicyId);

        /// <summary>
        /// The checks run in priority order: expiry first, then a connectivity failure, then a
        /// version mismatch. Each matching branch hides TrialPanel, so no trial is offered in those
        /// states.
        /// </summary>
        private void ApplyCurrentState(LicenseValidationResult? current)
        {
            var hasKey = new LicenseKeyStore("GarmeVia").HasKey;
            RefreshButton.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
            // Comparing with true treats a null result the same as false.
            if (current?.IsExpired == true)
            {
                IntroTitle.Text = string.Equals(current.LicenseType, "trial", StringComparison.OrdinalIgnoreCase)
                    ? "Your trial has ended"
                    : "Your license has expired";
                IntroText.Text = current.ExpiresAtUtc.HasValue
                    ? $"It expired on {current.ExpiresAtUtc.Value:yyyy-MM-dd}. Buy GarmeVia or refresh after purchasing."
                    : "Buy GarmeVia or refresh after purchasing.";
                TrialPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // This message tells the user to refresh, which needs a stored key, so it is shown
            // only when hasKey is true.
            if (current?.IsConnectivityFailure == true && hasKey)
            {
                IntroTitle.Text = "License could not be verified";
                IntroText.Text = "Check your internet connection, then refresh the license.";
                TrialPanel.Visibility = Visibility.Collapsed;
                return;
            }

            if (current?.IsVersionMismatch == true)
            {
                IntroTitle.Text = "License does not cover this Plant 3D year";
                // Shows the service's own Error text, which describes the year mismatch.
                IntroText.Text = current.Error;
                TrialPanel.Visibility = Visibility.Collapsed;
            }
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Creating and activating your trial…");
            try
            {
                using var client = new WordPressTrialClient(_options, handler: null);
                var request = new TrialRequest
                {
                    Name = NameBox.Text,
                    Company = CompanyBox.Text,
                    Email = EmailBox.Text,
                    MachineFingerprint = HardwareIdProvider.GetMachineId(),
                    Plant3DVersion = GetPlant3DVersion()
                };

                // Sends the name, company, email, machine fingerprint and Plant 3D version entered
                // or found above. The result must report success and also carry a non-blank key.
                var trial = await client.StartTrialAsync(request);
                if (!trial.Success || string.IsNullOrWhiteSpace(trial.LicenseKey))
                {
                    ShowError(trial.Message ?? "The trial could not be started.");
                    return;
                }

                // Cached results from any earlier key are dropped before the new key is stored and
                // activated.
                InvalidateToolkitLicenseCaches();
                // Persist immediately — even if activation fails below, the key is
                // safe and the user only needs to click Refresh License.
                new LicenseKeyStore("GarmeVia").SaveKey(trial.LicenseKey);
                // The key is already saved, so Refresh is offered right away as a retry if the
                // activation below fails.
                RefreshButton.Visibility = Visibility.Visible;

                // Passes the license type the server returned along with the key.
                var result = await CreateService().ActivateAsync(
                    trial.LicenseKey,
                    trial.LicenseType);

                if (!result.IsValid)
                {
                    ShowError(result.Error ?? "The trial was created but could not be activated. Try Refresh License.");
                    return;
                }

                // The result is cached before the ribbon refresh runs, so the refresh happens
                // after the toolkit holds the new result.
                CacheToolkitLicenseResult(result);
                RefreshToolkitRibbon();
                ShowSuccess(result, "Trial activated successfully");
            }
            catch (InvalidOperationException ex)
            {
                // Messages from InvalidOperationException are shown as they are; any other
                // exception gets the generic text below.
                ShowError(ex.Message);
            }
            catch
            {
                ShowError("An unexpected error occurred while starting the trial. Please try again.");
            }
            finally
            {
                // Runs on every exit, including the early returns after ShowError, so the controls
                // are always re-enabled.
                SetBusy(false);
            }
        }

        /// <summary>
        /// The Activate button and the Enter key in KeyBox both call TryActivateAsync.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e) =>
            await TryActivateAsync();

        private async void KeyBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await TryActivateAsync();
        }

        private async void Claim_Click(object sender, RoutedEventArgs e) =>
            await TryRedeemClaimAsync();

        private async void ClaimBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await TryRedeemClaimAsync();
        }

        /// <summary>
        /// Unlike the trial and code paths, this one does not save the key itself and does not pass
        /// a license type to ActivateAsync.
        /// </summary>
        private async System.Threading.Tasks.Task TryActivateAsync()
        {
            // Surrounding spaces are trimmed, so a pasted key with extra spaces still matches.
            var key = KeyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                ShowError("Please enter your license key.");
                return;
            }

            SetBusy(true, "Activating — please wait…");
            try
            {
                InvalidateToolkitLicenseCaches();
                var result = await CreateService().ActivateAsync(key);
                if (!result.IsValid)
                {
                    ShowError(result.Error ?? "Activation failed.");
                    return;
                }

                CacheToolkitLicenseResult(result);
                RefreshToolkitRibbon();
                ShowSuccess(result, "License activated successfully");
            }
            catch
            {
                // This path has no separate InvalidOperationException branch, so every failure
                // gets this text.
                ShowError("An unexpected activation error occurred. Please try again.");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Follows the same steps as StartTrial_Click. The code is exchanged for a key, bound to
        /// this machine's id, name and Plant 3D version.
        /// </summary>
        private async System.Threading.Tasks.Task TryRedeemClaimAsync()
        {
            var code = ClaimBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                ShowError("Please enter your activation code.");
                return;
            }

            SetBusy(true, "Redeeming activation code — please wait…");
            try
            {
                using var client = new WordPressActivationClaimClient(_options, handler: null);
                var claim = await client.RedeemAsync(
                    code,
                    HardwareIdProvider.GetMachineId(),
                    Environment.MachineName,
                    GetPlant3DVersion());

                if (!claim.Success || string.IsNullOrWhiteSpace(claim.LicenseKey))
                {
                    ShowError(claim.Message ?? "The activation code is invalid or has expired.");
                    return;
                }

                InvalidateToolkitLicenseCaches();
                // The key is saved before activation, so if activation fails the user can still
                // click Refresh License.
                new LicenseKeyStore("GarmeVia").SaveKey(claim.LicenseKey);
                RefreshButton.Visibility = Visibility.Visible;

                var result = await CreateService().ActivateAsync(
                    claim.LicenseKey,
                    claim.LicenseType);

                if (!result.IsValid)
                {
                    ShowError(result.Error ?? "The code was accepted, but the license could not be verified. Try Refresh License.");
                    return;
                }

                CacheToolkitLicenseResult(result);
                RefreshToolkitRibbon();
                ShowSuccess(result, "License activated successfully");
            }
            catch (InvalidOperationException ex)
            {
                ShowError(ex.Message);
            }
            catch
            {
                ShowError("An unexpected activation error occurred. Please try again.");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// ValidateCurrent is synchronous, so it runs on the thread pool to keep the dialog
        /// responsive. forceOnline asks for a server check instead of a cached answer.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            SetBusy(true, "Refreshing license…");
            try
            {
                InvalidateToolkitLicenseCaches();
                var result = await System.Threading.Tasks.Task.Run(() =>
                    CreateService().ValidateCurrent(forceOnline: true));

                // The result is cached and the ribbon refreshed even when the result is invalid,
                // so the toolkit's state matches the latest check.
                CacheToolkitLicenseResult(result);
                RefreshToolkitRibbon();

                if (result.IsValid)
                {
                    ShowSuccess(result, "License refreshed successfully");
                }
                else
                {
                    ShowError(result.Error ?? "The license is not active yet.");
                }
            }
            catch
            {
                ShowError("GarmeVia could not refresh the license. Check your internet connection and try again.");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute must be true to open a web address in the default browser; it
                // defaults to false on .NET Core and later.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _options.GetBuyUri().AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                ShowError("The purchase page could not be opened. Visit vendor.example to buy GarmeVia.");
            }
        }

        private void PrivacyPolicy_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                ShowError("The privacy policy could not be opened. Visit https://vendor.example/privacy-policy/");
            }

            // Marks the event handled whether or not the browser opened, so the Hyperlink does not
            // try to navigate on its own.
            e.Handled = true;
        }

        /// <summary>
        /// The text depends on the result. With an expiry date, a trial or paid sentence is
        /// followed by the date as yyyy-MM-dd. With no expiry, only the exact lowercase "perpetual"
        /// gets the scope text; the trial check ignores case. The form body and Refresh are hidden,
        /// Buy stays only for trials, and Close becomes Continue.
        /// </summary>
        private void ShowSuccess(LicenseValidationResult result, string title)
        {
            _activationSucceeded = true;
            IntroTitle.Text = title;
            var isTrial = string.Equals(result.LicenseType, "trial", StringComparison.OrdinalIgnoreCase);
            IntroText.Text = result.ExpiresAtUtc.HasValue
                ? $"{(isTrial ? "Your trial is ready." : "GarmeVia is ready to use.")} Expires {result.ExpiresAtUtc.Value:yyyy-MM-dd}."
                : result.LicenseType switch
                {
                    "perpetual" => $"Perpetual license for {result.Plant3DScopeDescription}. No expiry.",
                    _ => "GarmeVia is ready to use."
                };
            BodyPanel.Visibility = Visibility.Collapsed;
            BuyButton.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
            RefreshButton.Visibility = Visibility.Collapsed;
            CloseButton.Content = "Continue";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = _activationSucceeded;
            Close();
        }

        /// <summary>
        /// Disables every input and button while work runs and shows the status text in place of
        /// the privacy note. An old error is hidden when work starts but not when it ends, so an
        /// error shown inside the try stays visible after SetBusy(false).
        /// </summary>
        private void SetBusy(bool busy, string? text = null)
        {
            foreach (var control in new Control[]
                     {
                         StartTrialButton, ActivateButton, ClaimButton, BuyButton, RefreshButton,
                         CloseButton, NameBox, CompanyBox, EmailBox, KeyBox, ClaimBox
                     })
            {
                control.IsEnabled = !busy;
            }

            StatusText.Text = busy ? text ?? "Please wait…" : string.Empty;
            StatusText.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            PrivacyText.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            if (busy) ErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does not hide itself; the panel is cleared only by the next SetBusy(true).
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Tries three sources in turn: the year from Plant3DHostVersion, then ReleaseMajorVersion
        /// on HostApplicationServices.Current read by reflection, then the version of the assembly
        /// that holds the AutoCAD Application type. It returns "unknown" only if that assembly has
        /// no version. Reflection errors are swallowed so the next source is tried.
        /// </summary>
        private static string GetPlant3DVersion()
        {
            var year = Plant3DHostVersion.GetCurrentYear();
            if (year != null) return year.ToString();

            try
            {
                var hostType = System.Type.GetType(
                    "Autodesk.AutoCAD.DatabaseServices.HostApplicationServices, AcDbMgd");
                var current = hostType?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                var release = current?.GetType()
                    .GetProperty("ReleaseMajorVersion")?.GetValue(current)?.ToString();
                if (!string.IsNullOrWhiteSpace(release)) return release;
            }
            catch
            {
            }

            return typeof(Autodesk.AutoCAD.ApplicationServices.Application).Assembly
                .GetName().Version?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Searches the loaded assemblies in the order the AppDomain returns them and takes the
        /// first match. throwOnError false makes a missing type yield null instead of an exception,
        /// so the result is null when the toolkit is not loaded.
        /// </summary>
        private static Type? FindToolkitType(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name, throwOnError: false))
                .FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// Clears the guard's cache directly and the toolkit's caches by reflection. Errors are
        /// swallowed, so a failed invalidation never stops an activation.
        /// </summary>
        private static void InvalidateToolkitLicenseCaches()
        {
            try
            {
                Plant3DToolkit.Licensing.FeatureLicenseGuard.InvalidateMemoryCache();

                var toolkit = FindToolkitType("GarmeVia.ToolkitLicense");
                var invalidate = toolkit?.GetMethod("InvalidateMemoryCaches",
                    BindingFlags.Public | BindingFlags.Static);
                invalidate?.Invoke(null, null);
            }
            catch
            {
            }
        }

        private static void CacheToolkitLicenseResult(LicenseValidationResult result)
        {
            try
            {
                var toolkit = FindToolkitType("GarmeVia.ToolkitLicense");
                var cache = toolkit?.GetMethod("CacheValidationResult",
                    BindingFlags.Public | BindingFlags.Static);
                // The result is passed as the only argument. A signature that does not match
                // throws inside Invoke, and the catch below absorbs it.
                cache?.Invoke(null, new object[] { result });
            }
            catch
            {
            }
        }

        private static void RefreshToolkitRibbon()
        {
            try
            {
                // Ribbon state is refreshed the same way by reflection; if RibbonSetup is not
                // loaded, nothing happens.
                var setup = FindToolkitType("GarmeVia.Ribbon.RibbonSetup");
                var refresh = setup?.GetMethod("RefreshState",
                    BindingFlags.Public | BindingFlags.Static);
                refresh?.Invoke(null, null);
            }
            catch
            {
            }
        }
    }
}
