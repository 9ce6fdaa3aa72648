/*
 * Builds and opens a documentation address for the selected Plant object from a configured base
 * address and one property value. Settings are read from a per-user JSON file or, when that is
 * absent, from a shared exported file; the contract class validates them and builds the address.
 * The property catalog lists column names from the project parts' class tables for the settings
 * window to choose from. At open time, the service loads settings, validates them, finds the
 * object's linked row, reads the property value and passes the built address to the shell.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.DataObjects;
using Plant3DDataManager.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Plant3DDataManager.Core
{
    /// <summary>
    /// The "Find documentation" link: a base address and the Plant property whose value the
    /// address is completed with.
    /// </summary>
    public sealed class ExternalLinkNavigationSettings
    {
        public const string DefaultMenuText = "Find documentation";

        public bool Enabled { get; set; }
        public string MenuText { get; set; } = DefaultMenuText;
        public string BaseUrl { get; set; } = "";
        public string PropertyName { get; set; } = "";
    }

    /// <summary>
    /// Validation and address building shared by the settings window and the navigation.
    /// </summary>
    public static class ExternalLinkNavigationContract
    {
        /// <summary>
        /// Matched without regard to case, so "{VALUE}" in a base address is also replaced.
        /// </summary>
        public const string ValuePlaceholder = "{value}";

        /// <summary>
        /// A base address must be an absolute http or https address. The escaped value replaces
        /// {value} when the address holds it, otherwise it is appended.
        /// </summary>
        public static bool TryBuildUrl(string baseUrl, string value, out Uri url, out string message)
        {
            url = null;
            message = "";
            var text = (baseUrl ?? "").Trim();
            if (text.Length == 0)
            {
                message = "Enter the base address of the documentation system.";
                return false;
            }

            // The value is checked before the address, so a missing value reports that problem
            // even when the base address is also wrong.
            var trimmedValue = (value ?? "").Trim();
            if (trimmedValue.Length == 0)
            {
                message = "The selected object has no value for the link property.";
                return false;
            }

            // Escaping comes first so spaces, slashes or '#' in the value cannot change the
            // address's structure; e.g. "P 101/A" becomes "P%20101%2FA".
            var escaped = Uri.EscapeDataString(trimmedValue);
            var address = text.IndexOf(ValuePlaceholder, StringComparison.OrdinalIgnoreCase) >= 0
                ? ReplaceIgnoreCase(text, ValuePlaceholder, escaped)
                : text + escaped;
            // Any address that does not parse as absolute, or that uses another scheme such as
            // file or ftp, gets the same http/https message.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var candidate)
                || (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps))
            {
                message = "The base address must start with http:// or https://.";
                return false;
            }

            url = candidate;
            return true;
        }

        /// <summary>A disabled link is always valid; an enabled one needs a menu text, a property and a base address.</summary>
        public static bool TryValidate(ExternalLinkNavigationSettings settings, out string message)
        {
            message = "";
            // Returns true without checking anything else when the link is off, so callers must
            // check Enabled themselves before treating the settings as usable.
            if (settings == null || !settings.Enabled) return true;
            if (string.IsNullOrWhiteSpace(settings.MenuText))
            {
                message = "Enter the context menu text.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(settings.PropertyName))
            {
                message = "Select the property whose value completes the address.";
                return false;
            }

            // A fixed non-empty sample value is passed only so that TryBuildUrl gets past its
            // value check and tests the base address alone; the built address is discarded.
            return TryBuildUrl(settings.BaseUrl, "220009", out _, out message);
        }

        /// <summary>
        /// Replaces every occurrence, case-insensitively.
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string token, string replacement)
        {
            var index = text.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            while (index >= 0)
            {
                text = text.Substring(0, index) + replacement + text.Substring(index + token.Length);
                // The next search starts after the inserted text, so a replacement that itself
                // contained the token would not be replaced again and the loop cannot run forever.
                index = text.IndexOf(token, index + replacement.Length, StringComparison.OrdinalIgnoreCase);
            }
            return text;
        }
    }

    /// <summary>
    /// A personal file in the user's profile overrides the shared file an administrator exports to
    /// the Shared Admin Folder; without either the link is disabled.
    /// </summary>
    public static class ExternalLinkNavigationSettingsStore
    {
        private const string ApplicationName = "GarmeVia";
        private const string UserFileName = "ExternalLinkNavigation.user.json";
        private const string SharedFileName = "ExternalLinkNavigation.json";
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public static string UserSettingsPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationName, UserFileName);

        /// <summary>"" when no Shared Admin Folder is set.</summary>
        public static string SharedSettingsPath
        {
            get
            {
                // An empty root means no shared folder is set; that gives "" rather than a
                // relative path.
                var root = Plant3DToolkit.ToolPalettes.SharedToolPaletteSettings.ReadSharedAdminFolder();
                return root.Length == 0 ? "" : Path.Combine(root, "Admin", "Plant3DDataManager", SharedFileName);
            }
        }

        public static bool HasUserOverride => File.Exists(UserSettingsPath);

        public static bool HasSharedConfiguration
        {
            get
            {
                var path = SharedSettingsPath;
                return path.Length > 0 && File.Exists(path);
            }
        }

        public static ExternalLinkNavigationSettings Load()
        {
            // The user file replaces the shared one entirely; no fields are merged. An unreadable
            // or missing file, or one holding JSON null, falls through to the next source, and the
            // final default has Enabled false.
            return TryRead(UserSettingsPath)
                ?? TryRead(SharedSettingsPath)
                ?? new ExternalLinkNavigationSettings();
        }

        public static void SaveUser(ExternalLinkNavigationSettings settings) => Write(UserSettingsPath, settings);

        /// <summary>
        /// The caller chooses the target path; it is usually SharedSettingsPath, which is "" when
        /// no shared folder is set, and that empty value is what triggers the exception.
        /// </summary>
        public static void ExportShared(ExternalLinkNavigationSettings settings, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("Set the Shared Admin Folder before exporting a shared configuration.");
            Write(path, settings);
        }

        public static void DeleteUserOverride()
        {
            if (File.Exists(UserSettingsPath))
                File.Delete(UserSettingsPath);
        }

        /// <summary>
        /// Returns null for an empty path, a missing file, a file that fails to deserialize, or a
        /// file whose content deserializes to null.
        /// </summary>
        private static ExternalLinkNavigationSettings TryRead(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                    ? JsonSerializer.Deserialize<ExternalLinkNavigationSettings>(File.ReadAllText(path), Options)
                    : null;
            }
            catch
            {
                // An unreadable file counts as absent.
                return null;
            }
        }

        private static void Write(string path, ExternalLinkNavigationSettings settings)
        {
            // Resolving the full path first ensures a relative path still yields a directory name;
            // creating a directory that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, Options));
        }
    }

    /// <summary>A property the link can use, with the project parts that have it.</summary>
    public sealed class ExternalLinkPropertyOption
    {
        public string PropertyName { get; set; } = "";
        public string ScopeText { get; set; } = "";
        public bool IsAvailable { get; set; } = true;

        /// <summary>
        /// An empty or blank filter matches every option; otherwise the trimmed text is matched as
        /// a case-insensitive substring of either the property name or the scope text.
        /// </summary>
        public bool Matches(string filter)
        {
            var text = (filter ?? "").Trim();
            return text.Length == 0
                || PropertyName.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || ScopeText.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override string ToString() => PropertyName;
    }

    /// <summary>
    /// The properties of the active project's P&amp;ID and 3D Piping parts: every column of their
    /// class tables, by name, with the parts that have it.
    /// </summary>
    public static class ExternalLinkPropertyCatalog
    {
        public static IReadOnlyList<ExternalLinkPropertyOption> Build()
        {
            // The case-insensitive key comparer merges names such as "Tag" and "TAG" into one
            // option under the first spelling seen. Sorting keys and scopes gives a stable,
            // alphabetical list.
            var scopesByProperty = new SortedDictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var context in DataManagerScanner.GetAvailableContexts(false))
            {
                try
                {
                    foreach (PnPTable table in context.Database.Tables)
                    {
                        foreach (PnPColumn column in table.AllColumns)
                        {
                            // Blank names and columns whose names start with "PnP" are not
                            // offered.
                            if (string.IsNullOrWhiteSpace(column.Name) || column.Name.StartsWith("PnP", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (!scopesByProperty.TryGetValue(column.Name, out var scopes))
                                scopesByProperty[column.Name] = scopes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                            // Each part's display name is recorded once per property, however many
                            // of its tables have that column.
                            scopes.Add(context.DisplayName);
                        }
                    }
                }
                catch
                {
                    // A project part that cannot be read adds no properties.
                }
            }

            // Scope text lists the part names sorted and comma-separated, e.g. "3D Piping, P&ID".
            return scopesByProperty
                .Select(pair => new ExternalLinkPropertyOption
                {
                    PropertyName = pair.Key,
                    ScopeText = string.Join(", ", pair.Value)
                })
                .ToList();
        }
    }

    /// <summary>
    /// Opens the documentation address of the selected P&amp;ID or 3D object: the configured base
    /// address completed with the object's value of the configured property.
    /// </summary>
    public static class ExternalLinkNavigationService
    {
        /// <summary>The menu text while a valid link is configured; otherwise null (no menu item).</summary>
        public static string GetContextMenuText()
        {
            var settings = ExternalLinkNavigationSettingsStore.Load();
            // Enabled is checked here because TryValidate accepts a disabled link as valid.
            return settings.Enabled && ExternalLinkNavigationContract.TryValidate(settings, out _)
                ? settings.MenuText.Trim()
                : null;
        }

        internal static OperationResult OpenSelectedObject()
        {
            // Settings are checked before the drawing and selection, so configuration errors are
            // reported even when nothing is selected.
            var settings = ExternalLinkNavigationSettingsStore.Load();
            if (!settings.Enabled)
                return OperationResult.Error("No external documentation link is configured. Set it up in GarmeVia Settings.");
            if (!ExternalLinkNavigationContract.TryValidate(settings, out var settingsError))
                return OperationResult.Error(settingsError);

            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                return OperationResult.Error("No active drawing.");
            if (!InteractiveHtmlNavigationService.TryGetSelectedObject(document, out var objectId))
                return OperationResult.Error("Select one P&ID or 3D component first.");
            if (!TryReadPropertyValue(document, objectId, settings.PropertyName, out var value, out var readError))
                return OperationResult.Error(readError);
            if (!ExternalLinkNavigationContract.TryBuildUrl(settings.BaseUrl, value, out var url, out var urlError))
                return OperationResult.Error(urlError);

            try
            {
                // Shell execution hands the address to the system's default handler for
                // http/https, usually the browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url.AbsoluteUri,
                    UseShellExecute = true
                });
                return OperationResult.Ok($"Opened {url.AbsoluteUri}");
            }
            catch (Exception ex)
            {
                return OperationResult.Error($"Could not open {url.AbsoluteUri}: {ex.Message}");
            }
        }

        /// <summary>The first project part that links the object to a row gives the value.</summary>
        private static bool TryReadPropertyValue(Document document, ObjectId objectId, string property, out string value, out string error)
        {
            // This default error remains when no context in scope links the object to a row.
            value = "";
            error = "The selected object is not linked to a P&ID or 3D project row.";
            // With no resolved scope, every available context is tried; otherwise only contexts of
            // that scope are tried.
            var scope = DataManagerScanner.ResolveProjectScopeForDocument(document);
            foreach (var context in DataManagerScanner.GetAvailableContexts(false)
                         .Where(candidate => scope is null || candidate.Scope == scope.Value))
            {
                int rowId;
                // A context that throws while looking up the row is skipped, as is a row id of
                // zero or less.
                try { rowId = context.DataLinksManager.FindAcPpRowId(objectId); }
                catch { continue; }
                if (rowId <= 0) continue;

                // The first context that links the object decides the result: a read error or an
                // empty value returns false there without trying later contexts.
                try
                {
                    var values = context.DataLinksManager.GetProperties(rowId, new StringCollection { property }, true);
                    // Only the first returned value is used, and a null value counts as empty.
                    value = values != null && values.Count > 0 ? (values[0] ?? "").Trim() : "";
                }
                catch (Exception ex)
                {
                    error = $"Could not read {property}: {ex.Message}";
                    return false;
                }

                if (value.Length == 0)
                {
                    error = $"The selected object has no {property} value.";
                    return false;
                }

                error = "";
                return true;
            }

            return false;
        }
    }
}
