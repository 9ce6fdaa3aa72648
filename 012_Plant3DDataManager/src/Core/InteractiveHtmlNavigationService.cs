/*
 * Finds the tag of a selected Plant 3D component and opens it in an exported interactive HTML
 * viewer through the default browser. The HTML path is stored per project and per Windows user
 * under the project folder, and is read from an older AppData file keyed by project when no
 * per-user file exists. FindSelectedComponent runs the whole path: it takes the selection, reads
 * the tag through the data links of contexts matching the drawing's scope, and resolves the stored
 * HTML path. When that path is missing or stale, it can call the host's OpenConfigurationSettings
 * callback and then re-read the path. Configure and SaveConfiguredPath check a path before the
 * settings store writes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Specialized;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PlantInstance;
using Microsoft.Win32;
using Plant3DDataManager.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace Plant3DDataManager.Core
{
    public static class InteractiveHtmlNavigationService
    {
        /// <summary>
        /// Only names the old AppData file; the settings store keeps its own constant with the same
        /// value for the per-project file.
        /// </summary>
        private const string SettingsFileName = "InteractiveHtmlNavigation.user.json";

        /// <summary>
        /// Set by the host to show the settings UI; while it is null, FindSelectedComponent shows
        /// an OK-only message and returns an error instead of offering to open settings.
        /// </summary>
        public static Action OpenConfigurationSettings { get; set; }

        /// <summary>
        /// Tried in this order, and the first property whose sanitized value is non-empty wins, so
        /// Tag takes precedence over TagNo, TagNumber and LineNumber.
        /// </summary>
        private static readonly string[] TagProperties = new[] { "Tag", "TagNo", "TagNumber", "LineNumber" };
        /// <summary>
        /// Domain and user joined by an underscore, such as "DOMAIN_user"; SettingsPath later
        /// replaces any characters not allowed in a folder name.
        /// </summary>
        private static string UserKey => Environment.UserDomainName + "_" + Environment.UserName;
        /// <summary>
        /// Only ever read, as a fallback by Load; nothing here writes to it.
        /// </summary>
        private static string LegacyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia", SettingsFileName);
        /// <summary>
        /// ProjectFolder returns "" both when no project is open and when reading it throws, so
        /// either case counts as no active project.
        /// </summary>
        public static bool HasActiveProject => !string.IsNullOrWhiteSpace(ProjectFolder());

        public static string GetConfiguredPath() =>
            InteractiveHtmlNavigationSettingsStore.Load(ProjectFolder(), UserKey, LegacyPath);

        /// <summary>
        /// Checks run in order: open project, normalizable path, existing file, then write.
        /// Exceptions from the store, such as the ArgumentException from SettingsPath or IO errors,
        /// become a failure message instead of propagating.
        /// </summary>
        public static (bool Success, string Message) SaveConfiguredPath(string value)
        {
            if (!HasActiveProject)
                return (false, "Open a Plant project before saving its interactive HTML address.");
            if (!InteractiveHtmlNavigationContract.TryNormalizeHtmlPath(value, out var normalized, out var pathError))
                return (false, pathError);
            if (!File.Exists(normalized))
                return (false, "The interactive HTML file was not found: " + normalized);
            try
            {
                InteractiveHtmlNavigationSettingsStore.Save(ProjectFolder(), UserKey, normalized);
                return (true, "Interactive HTML saved for this project. P&ID and 3D use the same file.");
            }
            catch (Exception ex)
            {
                return (false, "Could not save the HTML address: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the four P&amp;ID and piping scopes count; a null scope or any other scope gives
        /// false.
        /// </summary>
        public static bool IsAvailableForActiveDocument() =>
            DataManagerScanner.ResolveProjectScopeForDocument(Application.DocumentManager.MdiActiveDocument) is
            ProjectScope.PnId or ProjectScope.PnIdPipelineGroups or ProjectScope.Piping or ProjectScope.PipingPipelineGroups;

        /// <summary>
        /// Pre-selects the current file only if it still exists. Cancelling returns an error and
        /// leaves the stored path unchanged.
        /// </summary>
        internal static OperationResult Configure()
        {
            var current = GetConfiguredPath();
            var dialog = new OpenFileDialog
            {
                Title = "Select exported interactive P&ID HTML",
                Filter = "Interactive HTML (*.html;*.htm)|*.html;*.htm|HTML files (*.html)|*.html|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                FileName = File.Exists(current) ? current : "",
            };
            // ShowDialog returns a nullable bool, so this treats both false and null as a cancel.
            if (dialog.ShowDialog() != true)
                return OperationResult.Error("Interactive HTML configuration was cancelled.");
            var saved = SaveConfiguredPath(dialog.FileName);
            return new OperationResult(saved.Success, saved.Message);
        }

        internal static OperationResult FindSelectedComponent()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
                return OperationResult.Error("No active drawing.");
            if (!TryGetSelectedObject(document, out var objectId))
                return OperationResult.Error("Select one P&ID or 3D component first.");
            if (!TryReadComponentTag(objectId, out var tag, out var tagError))
                return OperationResult.Error(tagError);
            var path = GetConfiguredPath();
            // A path that fails normalization and a path to a missing file lead to the same
            // prompt; only the wording differs between an empty setting and a stale one.
            if (!InteractiveHtmlNavigationContract.TryNormalizeHtmlPath(
                    path, out var normalizedPath, out var pathError) ||
                !File.Exists(normalizedPath))
            {
                var unavailable = string.IsNullOrWhiteSpace(path)
                    ? "No interactive HTML is configured for this project."
                    : "The configured interactive HTML file is unavailable or has moved.";
                var prompt = unavailable + "\n\nOpen GarmeVia Settings -> Overview -> Interactive HTML, select the exported HTML file, and click Save address. The same file is used from P&ID and 3D.";
                if (OpenConfigurationSettings is null)
                {
                    System.Windows.MessageBox.Show(prompt, "Interactive HTML",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return OperationResult.Error(unavailable + " Configure it in Settings -> Overview -> Interactive HTML or run P3DINTERACTIVEHTML_CONFIG.");
                }
                var open = System.Windows.MessageBox.Show(
                    prompt + "\n\nOpen these settings now?",
                    "Interactive HTML",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Information);
                if (open != System.Windows.MessageBoxResult.Yes)
                {
                    return OperationResult.Error(unavailable +
                                                 " Configure it in Settings -> Overview -> Interactive HTML.");
                }
                // The settings UI may save a new address, so the path is read again after the
                // callback returns and checked again; if it is still invalid, a final error is
                // returned without prompting a second time.
                OpenConfigurationSettings();
                path = GetConfiguredPath();
                if (!InteractiveHtmlNavigationContract.TryNormalizeHtmlPath(
                        path, out normalizedPath, out pathError) ||
                    !File.Exists(normalizedPath))
                {
                    return OperationResult.Error("Interactive HTML is still unavailable. Save a valid address in Settings -> Overview -> Interactive HTML.");
                }
            }
            // The URI is built from the normalized form, not from the raw stored text.
            path = normalizedPath;
            try
            {
                var uri = InteractiveHtmlNavigationContract.BuildViewerUri(path, tag);
                // Shell execution hands the file URI to the default browser association; any
                // failure to start is reported in a warning box and in the returned error.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true,
                });
                return OperationResult.Ok("Opening '" + tag + "' in the interactive P&ID.");
            }
            catch (Exception ex)
            {
                var error = "Could not open the interactive P&ID: " + ex.Message +
                            "\n\nCheck the address in GarmeVia Settings -> Overview -> Interactive HTML " +
                            "and your default browser's HTML file association.";
                System.Windows.MessageBox.Show(error, "Interactive HTML",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return OperationResult.Error(error);
            }
        }

        /// <summary>
        /// An existing pick-first selection is used when it holds exactly one object. More than one
        /// object fails without prompting. With no usable implied selection, the user is asked to
        /// pick a single entity.
        /// </summary>
        internal static bool TryGetSelectedObject(Document document, out ObjectId objectId)
        {
            objectId = ObjectId.Null;
            var editor = document.Editor;
            var selection = editor.SelectImplied();
            if (selection.Status == PromptStatus.OK && selection.Value is not null)
            {
                var ids = selection.Value.GetObjectIds();
                if (ids.Length == 1)
                {
                    objectId = ids[0];
                    return !objectId.IsNull;
                }
                if (ids.Length > 1)
                    return false;
            }
            var entity = editor.GetEntity("\nSelect P&ID or 3D component: ");
            if (entity.Status != PromptStatus.OK)
                return false;
            objectId = entity.ObjectId;
            return !objectId.IsNull;
        }

        /// <summary>
        /// Tries each context whose scope matches the active drawing. A context that throws or has
        /// no linked row is skipped. The first context with a positive row id decides the result:
        /// either the first non-empty tag property or the "no Tag value" error, and no later
        /// context is tried.
        /// </summary>
        private static bool TryReadComponentTag(ObjectId objectId, out string tag, out string error)
        {
            tag = "";
            error = "The selected object is not a tagged P&ID or 3D component.";
            var scope = DataManagerScanner.ResolveProjectScopeForDocument(Application.DocumentManager.MdiActiveDocument);
            if (scope is null)
            {
                error = "The drawing's Plant project part could not be determined. Open the component's P&ID or 3D drawing.";
                return false;
            }
            foreach (var context in DataManagerScanner.GetAvailableContexts(false)
                         .Where(candidate => candidate.Scope == scope.Value))
            {
                int rowId;
                try { rowId = context.DataLinksManager.FindAcPpRowId(objectId); }
                catch { continue; }
                // A non-positive row id means the object has no data link row in this context.
                if (rowId <= 0) continue;

                foreach (var property in TagProperties)
                {
                    var value = ReadProperty(context, rowId, property);
                    value = InteractiveHtmlNavigationContract.SanitizeTag(value);
                    if (value.Length == 0) continue;
                    tag = value;
                    error = "";
                    return true;
                }
                error = "The selected P&ID or 3D component has no Tag value.";
                return false;
            }
            // No matching context linked the object, so the default "not a tagged component" error
            // remains.
            return false;
        }

        /// <summary>
        /// Has two strategies: first the data links property lookup, which counts only if its first
        /// value is not blank. Otherwise it queries the class table row by PnPID directly. Any
        /// failure in the second step yields "".
        /// </summary>
        private static string ReadProperty(ProjectPartContext context, int rowId, string property)
        {
            try
            {
                var props = new StringCollection { property };
                var values = context.DataLinksManager.GetProperties(rowId, props, true);
                if (values != null && values.Count > 0 && !string.IsNullOrWhiteSpace(values[0]))
                    return values[0] ?? "";
            }
            catch { }
            try
            {
                var table = context.DataLinksManager.GetObjectClassname(rowId);
                // The table is named after the row's object class name, and a missing table leaves
                // row null instead of throwing.
                var row = context.Database.Tables[table]?.Select($"PnPID={rowId}").FirstOrDefault();
                var value = row?[property];
                // Both null and DBNull map to "", which TryReadComponentTag then skips.
                return value is null || value == DBNull.Value ? "" : value.ToString() ?? "";
            }
            catch { return ""; }
        }

        private static string ProjectFolder()
        {
            try { return PlantApplication.CurrentProject?.ProjectFolderPath ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary>
    /// Reads and writes the HTML path as JSON under the project's Related Files folder, one file
    /// per user.
    /// </summary>
    internal static class InteractiveHtmlNavigationSettingsStore
    {
        private const string FileName = "InteractiveHtmlNavigation.user.json";

        private sealed class ProjectSettings
        {
            /// <summary>
            /// Written as 2 on each save but never checked when loading.
            /// </summary>
            public int Version { get; set; } = 2;
            public string HtmlPath { get; set; } = "";
        }

        private sealed class LegacySettings
        {
            /// <summary>
            /// Maps ProjectKey(projectFolder) to an HTML path; Load copies it into a
            /// case-insensitive dictionary before the lookup.
            /// </summary>
            public Dictionary<string, string> ProjectFiles { get; set; }
        }

        /// <summary>
        /// Throws when the project folder is blank or the cleaned user name is empty. For example,
        /// "DOM:user." becomes "DOM_user", giving &lt;project&gt;\Related Files\Custom
        /// plugins\Users\DOM_user\InteractiveHtmlNavigation.user.json.
        /// </summary>
        internal static string SettingsPath(string projectFolder, string user)
        {
            if (string.IsNullOrWhiteSpace(projectFolder))
                throw new ArgumentException("Open a Plant project first.");
            var safeUser = new string(user.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray())
                .TrimEnd('.', ' ');
            if (safeUser.Length == 0)
                throw new ArgumentException("A Windows user is required.");
            return Path.Combine(projectFolder, "Related Files", "Custom plugins", "Users",
                safeUser, FileName);
        }

        /// <summary>
        /// The per-user file wins whenever it exists, even if its HtmlPath is empty. The old
        /// AppData file is consulted only when the per-user file does not exist. Any exception,
        /// including bad JSON, returns "".
        /// </summary>
        internal static string Load(string projectFolder, string user, string legacyPath)
        {
            if (string.IsNullOrWhiteSpace(projectFolder)) return "";
            try
            {
                var path = SettingsPath(projectFolder, user);
                if (File.Exists(path))
                {
                    return JsonSerializer.Deserialize<ProjectSettings>(File.ReadAllText(path))?.HtmlPath ?? "";
                }
                if (!File.Exists(legacyPath)) return "";
                var legacy = JsonSerializer.Deserialize<LegacySettings>(File.ReadAllText(legacyPath))?.ProjectFiles
                             ?? new Dictionary<string, string>();
                var values = new Dictionary<string, string>(legacy, StringComparer.OrdinalIgnoreCase);
                return values.TryGetValue(InteractiveHtmlNavigationContract.ProjectKey(projectFolder), out var value) ? value : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Creates missing folders and overwrites any existing file. Exceptions propagate to the
        /// caller, which in SaveConfiguredPath reports them as a message.
        /// </summary>
        internal static void Save(string projectFolder, string user, string htmlPath)
        {
            var path = SettingsPath(projectFolder, user);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(new ProjectSettings { HtmlPath = htmlPath }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
