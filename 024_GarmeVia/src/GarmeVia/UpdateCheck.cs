/*
 * Looks for a newer release by fetching a small JSON manifest over HTTPS. When the manifest's
 * version is higher than this assembly's, it prints a notice and asks whether to open the download
 * page. Schedule starts the fetch in the background, no more often than the interval recorded in a
 * per-user state file, and hands the result to OnIdle. OnIdle waits for a completed task and an
 * idle editor before prompting. GARMEVIA_CHECKUPDATES runs the same fetch synchronously on demand.
 * Network, file and registry failures are logged or swallowed rather than raised to AutoCAD.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GarmeVia
{
    // Discovers a newer GarmeVia build at most once a day, and only on installations
    // made by the published installer (identified by its uninstall registration). On a
    // self-built install this stays silent.
    public static class UpdateCheck
    {
        private const string ManifestUrl = "https://garmevia.example/updates/latest.json";
        private const string DisableVariable = "GARMEVIA_DISABLE_UPDATE_CHECK";
        /// <summary>
        /// The presence of this uninstall key, under the current user or the machine, is what
        /// enables the automatic check.
        /// </summary>
        private const string InstallerUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{96D6459C-EFE8-4440-96BE-4F1107EB2850}_is1";

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Per-user state file under local application data. It holds only the time of the last
        /// check.
        /// </summary>
        private static readonly string StatePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarmeVia", "update-check.json");

        /// <summary>
        /// Non-null while a scheduled fetch is waiting to be handled, which also stops Schedule
        /// from starting a second one.
        /// </summary>
        private static Task<UpdateManifest?>? _pending;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// Standard Win32 MessageBox values: MB_YESNO, MB_ICONINFORMATION and the IDYES result.
        /// </summary>
        private const uint MbYesNo = 0x00000004;
        private const uint MbIconInformation = 0x00000040;
        private const int IdYes = 6;

        public static Version CurrentVersion
        {
            // Missing build and revision parts count as zero, so every release compares in order.
            get { return Normalize(typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0)); }
        }

        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0),
                               Math.Max(version.Revision, 0));
        }

        // The request runs in the background and the result is acted on from AutoCAD's
        // Idle event, which fires on the UI thread: no window is shown while the user is
        // mid-command.
        public static void Schedule()
        {
            try
            {
                if (_pending != null || !IsAutomaticCheckEnabled())
                    return;

                UpdateCheckState state = ReadState();
                // For example, a check made 20 hours ago means this one is skipped, while one made
                // 25 hours ago lets it proceed. A missing timestamp always proceeds.
                if (state.LastCheckUtc.HasValue
                    && DateTimeOffset.UtcNow - state.LastCheckUtc.Value < CheckInterval)
                {
                    return;
                }

                // Recorded before the request: a slow or failing network is retried
                // tomorrow, not on every start of AutoCAD in the meantime.
                state.LastCheckUtc = DateTimeOffset.UtcNow;
                WriteState(state);

                // Runs the fetch on the thread pool, so AutoCAD start-up does not wait on the
                // network.
                _pending = Task.Run(FetchManifestAsync);
                Application.Idle += OnIdle;
            }
            catch (System.Exception exception)
            {
                ToolkitLog.Error("UpdateCheck", exception);
            }
        }

        private static void OnIdle(object? sender, EventArgs e)
        {
            Task<UpdateManifest?>? task = _pending;
            // The handler keeps firing on each idle until the fetch finishes and no command is
            // running in the active document.
            if (task is not { IsCompleted: true })
                return;

            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document != null && !document.Editor.IsQuiescent)
                return;

            // Unsubscribed and cleared before prompting, so the result is handled once and a later
            // Schedule call can start a new check.
            Application.Idle -= OnIdle;
            _pending = null;

            // A faulted or cancelled task counts as no update.
            UpdateManifest? manifest = task.Status == TaskStatus.RanToCompletion
                                       ? task.Result
                                       : null;
            // An equal or older manifest version is ignored silently.
            if (manifest == null || manifest.ParsedVersion <= CurrentVersion)
                return;

            WriteLine($"GarmeVia {manifest.Version} is available (installed: {FormatVersion(CurrentVersion)}). " +
                      "Run GARMEVIA_CHECKUPDATES to download it.");
            OfferDownload(manifest);
        }

        // Runs the check immediately and reports the result, regardless of the daily schedule.
        [CommandMethod("GARMEVIA_CHECKUPDATES", CommandFlags.Modal)]
        public static void CheckNow()
        {
            WriteLine("Checking for GarmeVia updates...");

            // Blocks until the fetch finishes. Task.Run keeps the awaited continuation off
            // AutoCAD's UI context, so waiting here does not deadlock.
            UpdateManifest? manifest = Task.Run(FetchManifestAsync).GetAwaiter().GetResult();
            if (manifest == null)
            {
                WriteLine("Could not check for updates. Check the internet connection or visit https://garmevia.example/.");
                return;
            }

            // The timestamp is updated only after a successful fetch, which also pushes the next
            // automatic check back by the interval.
            UpdateCheckState state = ReadState();
            state.LastCheckUtc = DateTimeOffset.UtcNow;
            WriteState(state);

            if (manifest.ParsedVersion <= CurrentVersion)
            {
                WriteLine($"GarmeVia {FormatVersion(CurrentVersion)} is the latest version.");
                return;
            }

            WriteLine($"GarmeVia {manifest.Version} is available (installed: {FormatVersion(CurrentVersion)}).");
            OfferDownload(manifest);
        }

        private static void OfferDownload(UpdateManifest manifest)
        {
            string prompt = $"GarmeVia {manifest.Version} is available. You have {FormatVersion(CurrentVersion)}.";
            if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
                prompt += Environment.NewLine + Environment.NewLine + manifest.ReleaseNotes.Trim();
            prompt += Environment.NewLine + Environment.NewLine + "Open the download page now? " +
                      "Close AutoCAD before you run the installer.";

            IntPtr owner = IntPtr.Zero;
            try
            {
                owner = Application.MainWindow.Handle;
            }
            catch
            {
                // The prompt is still shown, unowned, if the window cannot be located.
            }

            // Any answer other than Yes, including closing the box, does nothing.
            if (MessageBoxW(owner, prompt, "GarmeVia update", MbYesNo | MbIconInformation) != IdYes)
                return;

            try
            {
                // UseShellExecute opens the URL in the user's default browser instead of treating
                // it as a program path.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(manifest.DownloadUrl) { UseShellExecute = true });
            }
            catch (System.Exception exception)
            {
                ToolkitLog.Error("UpdateCheck", exception);
                WriteLine("Could not open the download page. Visit " + manifest.DownloadUrl);
            }
        }

        private static async Task<UpdateManifest?> FetchManifestAsync()
        {
            try
            {
                using HttpClient client = new() { Timeout = RequestTimeout };
                // Identifies the client by the installed version, for example "GarmeVia/1.4.2".
                client.DefaultRequestHeaders.UserAgent.ParseAdd("GarmeVia/" + FormatVersion(CurrentVersion));

                string text = await client.GetStringAsync(ManifestUrl).ConfigureAwait(false);
                UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(text);
                // A manifest that fails IsValid is treated the same as no manifest.
                return manifest?.IsValid() == true ? manifest : null;
            }
            catch (System.Exception exception)
            {
                // No network, DNS failure, timeout or a malformed document: the scheduled
                // check simply waits for the next day.
                ToolkitLog.Info("UpdateCheck", "Update check failed: " + exception.Message);
                return null;
            }
        }

        private static bool IsAutomaticCheckEnabled()
        {
            // Only the exact strings "1" or "true" disable the check; "TRUE" or "yes" do not.
            if (Environment.GetEnvironmentVariable(DisableVariable) is "1" or "true")
                return false;

            // A per-user install records its key under HKCU, a per-machine install under HKLM.
            return HasInstallerKey(Registry.CurrentUser) || HasInstallerKey(Registry.LocalMachine);
        }

        private static bool HasInstallerKey(RegistryKey root)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(InstallerUninstallKey);
                return key != null;
            }
            catch
            {
                return false;
            }
        }

        private static string FormatVersion(Version version)
            => version.Revision > 0 ? version.ToString() : version.ToString(3);

        private static UpdateCheckState ReadState()
        {
            try
            {
                // A missing file, an unreadable file and a JSON null all give a fresh state with
                // no timestamp, which lets the next check run.
                return File.Exists(StatePath)
                    ? JsonSerializer.Deserialize<UpdateCheckState>(File.ReadAllText(StatePath)) ?? new UpdateCheckState()
                    : new UpdateCheckState();
            }
            catch
            {
                return new UpdateCheckState();
            }
        }

        private static void WriteState(UpdateCheckState state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
            }
            catch
            {
                // Failing to record the check only costs a redundant request tomorrow.
            }
        }

        private static void WriteLine(string message)
        {
            try
            {
                Document? document = Application.DocumentManager.MdiActiveDocument;
                document?.Editor.WriteMessage("\n" + message);
            }
            catch
            {
                // Console output is accessory; no messages from this check may stop it.
            }
        }

        private sealed class UpdateCheckState
        {
            public DateTimeOffset? LastCheckUtc { get; set; }
        }

        private sealed class UpdateManifest
        {
            [JsonPropertyName("version")]
            public string? Version { get; set; }

            [JsonPropertyName("downloadUrl")]
            public string? DownloadUrl { get; set; }

            [JsonPropertyName("releaseNotes")]
            public string? ReleaseNotes { get; set; }

            [JsonIgnore]
            public Version ParsedVersion { get; private set; } = new(0, 0);

            public bool IsValid()
            {
                if (!System.Version.TryParse(Version, out Version? parsed))
                    return false;

                // Set even when the URL checks below fail, so a manifest with a good version but a
                // bad URL still returns false.
                ParsedVersion = UpdateCheck.Normalize(parsed);

                // The download URL must be absolute HTTPS, and its host must be the site's own
                // domain or a subdomain of it. The leading dot in the suffix test rejects a host
                // that merely ends with the same letters.
                if (!Uri.TryCreate(DownloadUrl, UriKind.Absolute, out Uri? uri) ||
                    uri.Scheme != Uri.UriSchemeHttps)
                {
                    return false;
                }

                // A download belongs to the website, never to an arbitrary host
                // whose manifest happens to be reachable.
                return uri.Host == "garmevia.example" ||
                       uri.Host.EndsWith(".garmevia.example", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
