/*
 * User settings are kept as a plain object with defaults, plus a store that fixes the per-user
 * folders and reads and writes the settings as JSON. Load and Save swallow errors, so a bad or
 * unwritable file falls back to defaults. TryGetLoopbackStudioUri accepts the configured page
 * address only if it is an absolute http(s) loopback URL.
 */
using System.IO;
using System.Text.Json;

namespace Plant3DScriptStudio.Core
{
    /// <summary>
    /// Persistent settings, stored at
    /// %AppData%\GarmeVia\ScriptStudio.settings.json.
    /// </summary>
    internal sealed class ScriptStudioSettings
    {
        public const string DefaultStudioUrl = "http://127.0.0.1:8765/";

        public string StudioUrl { get; set; } = DefaultStudioUrl;
        public string PythonExe { get; set; } = "";
        public string ServerScript { get; set; } = "";
        public bool AutoStartServer { get; set; } = true;
        /// <summary>
        /// The value is a number of seconds.
        /// </summary>
        public int ServerStartTimeoutSeconds { get; set; } = 20;
        public string CustomScriptsFolder { get; set; } = "";
    }

    internal static class ScriptStudioSettingsStore
    {
        /// <summary>
        /// The folder actually used is GarmeVia under roaming AppData.
        /// </summary>
        public static string UserFolder { get; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "GarmeVia");

        public static string SettingsPath { get; } = Path.Combine(UserFolder, "ScriptStudio.settings.json");
        public static string ManagedCatalogFolder { get; } = Path.Combine(UserFolder, "ScriptStudio", "PythonCatalog");
        public static string BackupFolder { get; } = Path.Combine(UserFolder, "ScriptStudio", "Backups");
        public static string WebViewDataFolder { get; } = Path.Combine(
            // Keep WebView2's browser profile in LocalAppData rather than in the
            // roaming settings folder above.
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "GarmeVia", "WebView2");

        /// <summary>
        /// Indented output keeps the seeded file readable for hand editing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// A missing file is seeded with defaults and returned. A JSON null also gives defaults,
        /// and any read or parse error returns defaults without overwriting the existing file.
        /// </summary>
        public static ScriptStudioSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Properties absent from the file keep their initializer defaults; no options
                    // are passed, so names match case-sensitively, which is the same PascalCase
                    // that Save writes.
                    return JsonSerializer.Deserialize<ScriptStudioSettings>(File.ReadAllText(SettingsPath))
                        ?? new ScriptStudioSettings();
                }
                // Seed a defaults file so the user can see what they can edit.
                var seed = new ScriptStudioSettings();
                Save(seed);
                return seed;
            }
            catch
            {
                return new ScriptStudioSettings();
            }
        }

        /// <summary>
        /// Failures are swallowed, so callers cannot tell whether the file was written.
        /// </summary>
        public static void Save(ScriptStudioSettings settings)
        {
            try
            {
                Directory.CreateDirectory(UserFolder);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Returns null with a message for three cases: a URL that is not absolute, a scheme other
        /// than http or https, and a host that is not loopback. A null StudioUrl is treated as
        /// empty and fails the first check.
        /// </summary>
        public static System.Uri TryGetLoopbackStudioUri(
            ScriptStudioSettings settings,
            out string error)
        {
            error = "";
            if (!System.Uri.TryCreate((settings.StudioUrl ?? "").Trim(),
                System.UriKind.Absolute, out System.Uri uri) ||
                (uri.Scheme != System.Uri.UriSchemeHttp &&
                 uri.Scheme != System.Uri.UriSchemeHttps))
            {
                error = "StudioUrl '" + settings.StudioUrl + "' is not an absolute " +
                    "http(s) URL (" + SettingsPath + ").";
                return null;
            }
            if (!uri.IsLoopback)
            {
                error = "StudioUrl '" + settings.StudioUrl + "' must be a loopback address " +
                    "(127.0.0.1/localhost), because the page can deploy scripts and run " +
                    "Plant commands (" + SettingsPath + ").";
                return null;
            }
            return uri;
        }
    }
}
