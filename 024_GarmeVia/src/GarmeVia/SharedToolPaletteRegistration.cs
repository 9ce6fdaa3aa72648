/*
 * Keeps AutoCAD's tool palette path variable pointing at a local cache of shared palette folders
 * for P&ID drawings, and records which path entry it owns for each profile in a JSON state file.
 * Document, profile and PROJECTAWARE changes only queue work. The Idle handler does that work once
 * the editor is quiescent, keyed by a publication context built from product root key, profile,
 * project folder, configured location and PROJECTAWARE. Each context gets one Publication per
 * session: it applies any folder recorded for the same context, then chains a background probe
 * onto _background, and a later Idle applies the probe's result. Applying detaches stale palette
 * IDs from groups, rewrites the path under a file lock, and reconciles which published palettes
 * are visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DToolkit.ToolPalettes;
using GarmeVia.Ribbon;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GarmeVia;

internal static class SharedToolPaletteRegistration
{
    /// <summary>
    /// Per-context session state. Sources lists candidate folders with the project location first.
    /// Probe is the pending background check, and Attempted limits each context to one probe.
    /// Folder and Ids are the cache folder and palette IDs last applied.
    /// </summary>
    private sealed class Publication
    {
        public string Key { get; init; } = "";
        public string Profile { get; init; } = "";
        public string[] Sources { get; init; } = Array.Empty<string>();
        public Task<(bool Ok, string Folder, Guid[] Ids)>? Probe { get; set; }
        public bool Attempted { get; set; }
        public string Folder { get; set; } = "";
        public Guid[] Ids { get; set; } = Array.Empty<Guid>();
    }

    private const string Variable = "*_TOOLPALETTEPATH";
    private static bool _started;
    private static bool _idleAttached;
    /// <summary>
    /// Set by QueueActivation and consumed by the next quiescent Idle. _activeDocument and
    /// _activePublication tie a pending probe to the document and context that started it.
    /// </summary>
    private static bool _activationPending;
    private static Publication? _activePublication;
    private static Document? _activeDocument;
    /// <summary>
    /// Keyed by context string, case-insensitive, and cleared only by Stop, so a context is set up
    /// at most once per session.
    /// </summary>
    private static readonly Dictionary<string, Publication> _publications =
        new(StringComparer.OrdinalIgnoreCase);
    private static string StatePath =>
        Path.Combine(SharedToolPaletteSettings.SettingsFolder, "ToolPaletteRegistration.json");
    private static SharedToolPaletteCache CreateCache() =>
        new(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "GarmeVia", "ToolPaletteCache"));
    /// <summary>
    /// Tail of the background chain. Probes and cleanups are appended with ContinueWith, so cache
    /// work runs one task at a time, in queue order.
    /// </summary>
    private static Task _background = Task.CompletedTask;
    private static SharedToolPaletteCache _cache = CreateCache();
    /// <summary>
    /// _publishedIds, _currentContext and _registeredFolder describe what ApplyPublication last
    /// registered; it compares against them to skip repeat work.
    /// </summary>
    private static Guid[] _publishedIds = Array.Empty<Guid>();
    private static string _currentContext = "";
    private static string _registeredFolder = "";

    /// <summary>
    /// Idempotent through _started. Queues an activation so the already-open document is handled at
    /// the first Idle.
    /// </summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        _cache = CreateCache();
        _background = Task.CompletedTask;
        Application.DocumentManager.DocumentCreated += OnDocumentChanged;
        Application.DocumentManager.DocumentActivated += OnDocumentChanged;
        Application.SystemVariableChanged += OnSystemVariableChanged;
        QueueActivation();
    }

    public static void Stop()
    {
        _started = false;
        Application.DocumentManager.DocumentCreated -= OnDocumentChanged;
        Application.DocumentManager.DocumentActivated -= OnDocumentChanged;
        Application.SystemVariableChanged -= OnSystemVariableChanged;
        DetachIdle();
        // When background work is still queued, leases are released only after it finishes, so a
        // running probe or cleanup keeps its cache until it is done.
        Task background = _background; var retiredCache = _cache;
        if (!background.IsCompleted) background.ContinueWith(_ => retiredCache.ReleaseLeases(), TaskScheduler.Default);
        else retiredCache.ReleaseLeases();
        _publications.Clear();
        _activePublication = null;
        _activeDocument = null; _activationPending = false;
        _publishedIds = Array.Empty<Guid>(); _registeredFolder = ""; _currentContext = "";
    }

    private static void OnDocumentChanged(object sender, DocumentCollectionEventArgs args)
    {
        QueueActivation();
    }

    private static void OnSystemVariableChanged(
        object sender, SystemVariableChangedEventArgs args)
    {
        if (args.Name.Equals("CPROFILE", StringComparison.OrdinalIgnoreCase)
            || args.Name.Equals("PROJECTAWARE", StringComparison.OrdinalIgnoreCase))
            QueueActivation();
    }

    /// <summary>
    /// Clears the active document and publication so a probe result from an earlier context is not
    /// applied after a change; Idle rebuilds both. The Idle handler is attached at most once.
    /// </summary>
    private static void QueueActivation()
    {
        if (!_started) return;
        _activationPending = true;
        _activeDocument = null; _activePublication = null;
        if (_idleAttached) return;
        _idleAttached = true;
        Application.Idle += OnIdle;
    }

    private static void DetachIdle()
    {
        if (!_idleAttached) return;
        Application.Idle -= OnIdle;
        _idleAttached = false;
    }

    /// <summary>
    /// While a command runs it returns without detaching, so the work retries on a later Idle.
    /// </summary>
    private static void OnIdle(object? sender, EventArgs args)
    {
        if (!_started) { DetachIdle(); return; }
        try
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null) { DetachIdle(); return; }
            if (!document.Editor.IsQuiescent
                || !string.IsNullOrEmpty(document.CommandInProgress)) return;

            // The activation step runs only on the first quiescent Idle after a queue; later Idles
            // go straight to polling the probe.
            if (_activationPending)
            {
                _activationPending = false;
                // Drawings outside the PnId project part register nothing.
                if (!RibbonSetup.IsActiveDrawingInProjectPart("PnId"))
                { DetachIdle(); return; }
                _activeDocument = document;
                string currentFolder = SharedToolPaletteSettings.GetCurrentProjectFolder();
                string configuredLocation = SharedToolPaletteSettings.GetPaletteLocation();
                string displayProfile = Convert.ToString(Application.GetSystemVariable("CPROFILE")) ?? "";
                // For example, root key K and profile P give profile key K|P and context
                // K|P|folder|location|False.
                string profileKey = HostApplicationServices.Current.UserRegistryProductRootKey
                    + "|" + displayProfile;
                bool projectAware = IsProjectAware();
                string publicationContext = profileKey + "|" + currentFolder + "|"
                    + configuredLocation + "|" + projectAware;
                // With PROJECTAWARE=1 the path is left untouched. The context is stored with no
                // sources and Attempted set, so the message is logged once per context.
                if (projectAware)
                {
                    if (!_publications.ContainsKey(publicationContext))
                    {
                        _publications.Add(publicationContext, new() {
                            Key = publicationContext, Attempted = true });
                        ToolkitLog.Info("ToolPalette", "PROJECTAWARE=1: Tool Palette paths are "
                            + "read-only. Configure the shared location in Autodesk project "
                            + "support-file settings. Existing paths preserved.");
                    }
                    DetachIdle(); return;
                }
                if (!_publications.TryGetValue(publicationContext, out Publication? publication))
                {
                    string sharedLocation = SharedToolPaletteSettings.GetProjectPaletteLocation(currentFolder);
                    // Blank locations are dropped and case-insensitive duplicates removed, so a
                    // project location equal to the configured one yields a single source.
                    string[] sources = new[] { sharedLocation, configuredLocation }
                        .Where(p => p.Length != 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    publication = new Publication {
                        Key = publicationContext, Profile = profileKey, Sources = sources };
                    // The recorded folder is reused only when the recorded context matches this
                    // one exactly. A session in the same setup can then register the existing
                    // cache at once instead of waiting for the probe.
                    var ownershipAtStart = ReadOwnership();
                    ownershipAtStart.TryGetValue(profileKey, out string? previous);
                    ownershipAtStart.TryGetValue(profileKey + "|publication-context", out string? previousContext);
                    if (string.Equals(previousContext, publicationContext, StringComparison.OrdinalIgnoreCase)) {
                        publication.Folder = previous ?? "";
                        if (publication.Folder.Length != 0) _cache.RetainExisting(publication.Folder);
                        publication.Ids = _cache.ReadPreviousIds(publication.Folder);
                    }
                    _publications.Add(publicationContext, publication);
                }
                _activePublication = publication;
                // Registers whatever Folder holds now, before any probe runs.
                ApplyPublication(publication);
                if (!publication.Attempted)
                {
                    publication.Attempted = true;
                    if (publication.Sources.Length != 0)
                    {
                        ToolkitLog.Info("ToolPalette", "Palette sources (one check this session; project first): "
                            + string.Join(";", publication.Sources));
                        // The lambda uses captured locals rather than the statics, which Stop and
                        // later Idles reassign.
                        var probeCache = _cache; string registeredFolder = publication.Folder;
                        string[] paths = publication.Sources;
                        publication.Probe = _background.ContinueWith(
                            _ => Probe(probeCache, paths, profileKey, registeredFolder),
                            TaskScheduler.Default);
                        _background = publication.Probe;
                    }
                }
            }
            // If no activation has run for this document, polling stops; a later queued activation
            // re-enters through the pending path.
            if (!ReferenceEquals(document, _activeDocument) || _activePublication == null)
            { DetachIdle(); return; }
            var active = _activePublication;
            var probe = active.Probe;
            if (probe != null)
            {
                // Stays attached to Idle and polls on each Idle until the probe completes.
                if (!probe.IsCompleted) return;
                active.Probe = null;
                // GetResult rethrows a probe exception, which the catch below logs. Probe is
                // already null by then, so that context is not probed again.
                var result = probe.GetAwaiter().GetResult();
                if (result.Ok)
                {
                    // Applies the new folder, then queues cleanup of retired cache folders behind
                    // any other background work.
                    active.Folder = result.Folder; active.Ids = result.Ids; ApplyPublication(active);
                    var cacheToClean = _cache;
                    _background = _background.ContinueWith(_ =>
                    {
                        try { cacheToClean.CleanupRetired(result.Folder); }
                        catch (Exception ex) { ToolkitLog.Error("ToolPalette retired local cache cleanup", ex); }
                    }, TaskScheduler.Default);
                }
                else ToolkitLog.Info("ToolPalette", "Shared palette folder unavailable or not yet "
                    + "published: " + string.Join(";", active.Sources)
                    + ". Existing local cache preserved; no automatic retries this session.");
            }
            if (_publishedIds.Length != 0)
            {
                SharedToolPaletteVisibility.Reconcile(_publishedIds, activate: true);
            }
            DetachIdle();
        }
        catch (Exception ex)
        {
            ToolkitLog.Error("ToolPalette registration", ex); DetachIdle();
        }
    }

    /// <summary>
    /// Returns an empty map when no state file exists. A file holding JSON null throws
    /// InvalidDataException. This read takes no lock.
    /// </summary>
    private static Dictionary<string, string> ReadOwnership() =>
        File.Exists(StatePath) ? JsonSerializer.Deserialize<Dictionary<string,string>>(
            File.ReadAllText(StatePath)) ?? throw new InvalidDataException("Invalid Tool Palette ownership settings.") : new();

    /// <summary>
    /// Skips the work when the context and folder are already registered. If the folder changed,
    /// every previously owned or published ID is detached. If it is the same folder, IDs still in
    /// the publication are kept: previous {A,B} and new {B,C} detach only A.
    /// </summary>
    private static void ApplyPublication(Publication publication)
    {
        if (_currentContext == publication.Key
            && _registeredFolder == publication.Folder) return;
        var ownership = ReadOwnership();
        ownership.TryGetValue(publication.Profile, out string? previousFolder);
        var detach = _cache.ReadPreviousIds(previousFolder ?? "")
            .Concat(_publishedIds).Distinct().ToArray();
        SharedToolPaletteVisibility.RemoveFromGroups(!string.Equals(
            previousFolder ?? "", publication.Folder,
            StringComparison.OrdinalIgnoreCase) ? detach : detach.Except(
            publication.Ids).ToArray());
        Register(publication.Profile, publication.Folder, publication.Sources, publication.Key);
        _currentContext = publication.Key; _registeredFolder = publication.Folder;
        _publishedIds = publication.Ids;
    }

    /// <summary>
    /// Keeps only sources that exist and contain a catalog file, and fails when none remain. It
    /// also fails when the registered folder's recorded source list names a path that is
    /// unavailable now, for example recorded [S1,S2] with only S1 present. On failure Folder and
    /// the current cache stay as they are.
    /// </summary>
    private static (bool Ok, string Folder, Guid[] Ids) Probe(
        SharedToolPaletteCache cache, string[] paths, string profile,
        string registeredFolder)
    {
        string[] available = paths.Where(path => Directory.Exists(path)
            && File.Exists(Path.Combine(path, "AcTpCatalog.atc"))).ToArray();
        if (available.Length == 0) return (false, "", Array.Empty<Guid>());
        if (registeredFolder.Length != 0
            && File.Exists(Path.Combine(registeredFolder, "rk-palette-sources.json"))
            && (JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(
                registeredFolder, "rk-palette-sources.json"))) ?? Array.Empty<string>())
                .Any(path => !available.Contains(path, StringComparer.OrdinalIgnoreCase)))
            return (false, "", Array.Empty<Guid>());
        var result = cache.Prepare(available, profile);
        return (true, result.Folder, result.PreviousIds);
    }

    /// <summary>
    /// A runtime error while reading the variable is treated as not project-aware.
    /// </summary>
    private static bool IsProjectAware()
    {
        try { return Convert.ToInt32(Application.GetSystemVariable("PROJECTAWARE")) == 1; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    /// <summary>
    /// Does nothing when there is nothing to register and no state file exists. The lock file is
    /// opened with FileShare.None, so other processes are serialized; if another process holds it,
    /// opening throws and the Idle catch logs the error.
    /// </summary>
    private static void Register(string profileKey, string desired, string[]? sharedSources = null,
        string context = "")
    {
        if (string.IsNullOrEmpty(desired) && !File.Exists(StatePath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        using var guard = new FileStream(StatePath + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        RegisterLocked(profileKey, desired, sharedSources ?? Array.Empty<string>(), context);
    }

    /// <summary>
    /// Re-reads the state inside the lock, because another process may have changed it since
    /// ReadOwnership.
    /// </summary>
    private static void RegisterLocked(string profileKey, string desired, string[] sharedSources, string context)
    {
        var ownership = File.Exists(StatePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(StatePath)) ?? throw new InvalidDataException("Invalid Tool Palette ownership settings.")
            : new Dictionary<string, string>();
        ownership.TryGetValue(profileKey, out string? previous);
        string currentValue = Convert.ToString(Application.GetSystemVariable(Variable)) ?? "";
        // Drops current entries that ToolPalettePathPlan.Same matches to a shared source and keeps
        // blank entries, so the raw shared folders do not stay on the path next to the cache.
        string protectedValue = sharedSources.Length == 0 ? currentValue
            : string.Join(";", currentValue.Split(';')
                .Where(entry => string.IsNullOrWhiteSpace(entry)
                    || !sharedSources.Any(source => ToolPalettePathPlan.Same(entry, source))));
        // The plan combines the remaining entries, the previously owned entry and the desired
        // folder into the new PathValue and the Owned entry.
        var plan = ToolPalettePathPlan.Create(protectedValue, previous ?? "", desired);
        try
        {
            if (plan.PathValue != currentValue)
            {
                Application.SetSystemVariable(Variable, plan.PathValue);
                // Reads the variable back; a mismatch throws before the state file is touched.
                if (!string.Equals(Convert.ToString(
                    Application.GetSystemVariable(Variable)) ?? "", plan.PathValue,
                    StringComparison.Ordinal))
                    throw new InvalidOperationException("AutoCAD did not retain the requested "
                        + "Tool Palette paths. Ownership settings were not changed.");
            }
            // The owned entry and its context entry are added or removed together, so a context is
            // never recorded without an owned folder.
            if (plan.Owned.Length == 0) ownership.Remove(profileKey);
            else ownership[profileKey] = plan.Owned;
            ownership.TryGetValue(profileKey + "|publication-context", out string? previousContext);
            if (plan.Owned.Length == 0) ownership.Remove(profileKey + "|publication-context");
            else ownership[profileKey + "|publication-context"] = context;
            // The file is rewritten only when the owned entry or context changed. The temporary
            // file is swapped in with Replace or Move, and finally deletes it if it is left over.
            if ((previous ?? "") != plan.Owned || (previousContext ?? "")
                != (plan.Owned.Length == 0 ? "" : context))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
                string temporaryPath = StatePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temporaryPath,
                        JsonSerializer.Serialize(ownership, new JsonSerializerOptions { WriteIndented = true }));
                    if (File.Exists(StatePath)) File.Replace(temporaryPath, StatePath, null);
                    else File.Move(temporaryPath, StatePath);
                }
                finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            }
        }
        catch
        {
            // On any failure the variable is restored to its earlier value if it was changed, and
            // the exception is rethrown.
            if (plan.PathValue != currentValue)
            {
                try { Application.SetSystemVariable(Variable, currentValue); }
                catch (Exception ex) { ToolkitLog.Error("ToolPalette path rollback", ex); }
            }
            throw;
        }
        ToolkitLog.Info("ToolPalette", plan.PathValue == currentValue
            ? "Existing AutoCAD palette path detected. No changes required."
            : $"Registered palette path: {desired}; previous GarmeVia-owned path: {previous ?? ""}. "
            + "Other entries preserved.");
    }
}
