/*
 * Builds test palettes from the current configuration and shows them in AutoCAD through a preview
 * session. It journals which palettes this process created, so that a later instance can remove
 * them if the process ended without cleanup. Each controller owns a fresh session folder under the
 * project's "Live Preview" folder. Every Update first recovers other folders whose owner is gone,
 * then builds into a new subfolder and hands the generated .xtp files to the session. The session
 * calls Persist with its palette ids, and all work is tied to the AutoCAD profile captured at
 * construction.
 */
using Plant3DPidPaletteBuilder.Models;
using System.Diagnostics;
using System.Text.Json;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// Journals user-owned palettes created for a live preview so abnormal exits
/// cannot silently accumulate one palette per AutoCAD process.
/// </summary>
internal sealed class LivePreviewController
{
    /// <summary>
    /// Stored as session.json in each session folder. The user, profile, process id and start time
    /// together identify the owner.
    /// </summary>
    private sealed class PreviewJournal
    {
        public string User { get; set; } = "";
        public string Profile { get; set; } = "";
        public int ProcessId { get; set; }
        public DateTime ProcessStartedUtc { get; set; }
        public List<Guid> PaletteIds { get; set; } = new();
        /// <summary>
        /// Names let recovery register a palette before removing it. Ids absent here fall back to
        /// FindLegacyPaletteName.
        /// </summary>
        public Dictionary<Guid, string> PaletteNames { get; set; } = new();
    }

    private readonly IconRenderer _renderer;
    private readonly NativeToolPaletteHost _host = new();
    private readonly string _root;
    private readonly string _sessionFolder;
    private readonly string _profileIdentity;
    private readonly LivePreviewSession _session;
    /// <summary>
    /// Holds the name of every palette built by this controller, so Persist can write names
    /// alongside the ids the session reports.
    /// </summary>
    private readonly Dictionary<Guid, string> _paletteNames = new();
    public bool IsActive => _session.IsActive;

    public LivePreviewController(string projectPath, IconRenderer renderer)
    {
        _renderer = renderer;
        _root = Path.Combine(projectPath, "Related Files", "GarmeVia", "PID Palette Builder", "Live Preview");
        _sessionFolder = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        _profileIdentity = _host.ProfileIdentity;
        // The session invokes this callback with its palette ids, and Persist rewrites this
        // controller's journal from them.
        _session = new LivePreviewSession(_host, ids => Persist(ids));
    }

    public void Update(BuilderConfig config, IReadOnlyDictionary<string, PidSymbol> symbols, Guid? selectedId)
    {
        RequireProfile();
        RecoverAbandonedPreviews();
        var snapshot = new LivePreviewSnapshot(config, selectedId);
        // Each update builds into its own GUID subfolder, so files from an earlier update are not
        // overwritten.
        var output = Path.Combine(_sessionFolder, Guid.NewGuid().ToString("N"));
        new PortablePaletteBuilder(_renderer).Build(snapshot.Config, symbols, output, true);
        foreach (var palette in snapshot.Config.Palettes)
        {
            // Names are recorded and registered before Replace, so both the journal and the host
            // know each palette by the time the session acts on it.
            _paletteNames[palette.Id] = palette.Name;
            _host.RegisterPalette(palette.Id, palette.Name);
        }
        var paletteFiles = snapshot.Config.Palettes
            .Select(p => (p.Id, Path.Combine(output, "Palettes", BuilderConfigStore.PortableName(p.Name) + ".xtp")))
            .ToArray();
        _session.Replace(paletteFiles, snapshot.SelectedPaletteId);
    }

    public void Stop()
    {
        // A session that is not active can be stopped even after a profile change, but an active
        // one needs the original profile.
        if (IsActive) RequireProfile();
        _session.Stop();
    }

    private void RequireProfile()
    {
        if (!string.Equals(_profileIdentity, _host.ProfileIdentity, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The AutoCAD profile changed. Return to the original profile to update or remove its test palettes.");
    }

    public void RecoverAbandonedPreviews()
    {
        RequireProfile();
        if (!Directory.Exists(_root)) return;
        string profile = _host.ProfileIdentity;
        var recovery = new NativeToolPaletteHost();
        bool paletteStateCaptured = false;
        Exception? failure = null;
        try
        {
        foreach (var folder in Directory.EnumerateDirectories(_root))
        {
            // The controller's own folder is skipped so that its live palettes are not removed.
            if (string.Equals(folder, _sessionFolder, StringComparison.OrdinalIgnoreCase)) continue;
            var journalPath = Path.Combine(folder, "session.json");
            if (!File.Exists(journalPath)) continue;
            var journal = JsonSerializer.Deserialize<PreviewJournal>(File.ReadAllText(journalPath))
                ?? throw new InvalidDataException($"Invalid test palette recovery file: {journalPath}");
            // Journals of other users, of other profiles, or of owners still running are left
            // alone.
            if (journal.User != Environment.UserName || journal.Profile != profile || OwnerIsRunning(journal)) continue;
            // ToArray copies the ids because the loop removes entries from the journal's list.
            foreach (var id in journal.PaletteIds.ToArray())
            {
                // The palette state is captured once, before the first removal, so that it can be
                // restored after all removals.
                if (!paletteStateCaptured)
                {
                    recovery.CaptureState();
                    paletteStateCaptured = true;
                }
                if (!journal.PaletteNames.TryGetValue(id, out var name))
                    name = FindLegacyPaletteName(folder, id);
                if (name is not null)
                    recovery.RegisterPalette(id, name);
                recovery.Remove(id);
                journal.PaletteIds.Remove(id);
                journal.PaletteNames.Remove(id);
                // Rewriting the journal after each removal means an interruption leaves only the
                // ids not yet removed for the next recovery.
                WriteJournal(journalPath, journal);
            }
        }
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        // Restoring runs even when recovery failed. If restoring also fails, both errors are
        // combined; if only restoring fails, its exception escapes unchanged.
        if (paletteStateCaptured)
        {
            try { recovery.RestoreState(); }
            catch (Exception restoreFailure) when (failure is not null)
            {
                throw new AggregateException(
                    "Test palette recovery and restoration of the previous palette state both failed.",
                    failure,
                    restoreFailure);
            }
        }
        // Rethrows the recovery failure with its original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private void Persist(IReadOnlyCollection<Guid> ids)
    {
        // The process start time is stored with the id so that OwnerIsRunning can tell a reused
        // process id from the original owner.
        using var process = Process.GetCurrentProcess();
        WriteJournal(Path.Combine(_sessionFolder, "session.json"), new PreviewJournal
        {
            User = Environment.UserName,
            Profile = _profileIdentity,
            ProcessId = process.Id,
            ProcessStartedUtc = process.StartTime.ToUniversalTime(),
            PaletteIds = ids.ToList(),
            PaletteNames = ids.Where(_paletteNames.ContainsKey).ToDictionary(id => id, id => _paletteNames[id]),
        });
    }

    private static void WriteJournal(string path, PreviewJournal journal)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The journal is written to a fixed ".tmp" sibling and swapped in whole, with no backup,
        // instead of being rewritten in place.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(journal));
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }

    /// <summary>
    /// Searches each build subfolder of the given session folder for a configuration containing the
    /// id, and returns the first matching name, or null.
    /// </summary>
    private static string? FindLegacyPaletteName(string sessionFolder, Guid id)
    {
        // Journals generated before PaletteNames existed cannot restore an
        // overwritten user palette. Keep the deletion recoverable whenever
        // the same preview session also contains that palette's configuration.
        foreach (var folder in Directory.EnumerateDirectories(sessionFolder))
        {
            var configPath = Path.Combine(folder, BuilderConfigStore.ConfigFileName);
            if (!File.Exists(configPath)) continue;
            var config = JsonSerializer.Deserialize<BuilderConfig>(File.ReadAllText(configPath));
            var name = config?.Palettes.FirstOrDefault(p => p.Id == id)?.Name;
            if (name is not null) return name;
        }
        return null;
    }

    /// <summary>
    /// Returns true when the journal's owner is to be treated as still running, which keeps its
    /// palettes.
    /// </summary>
    private static bool OwnerIsRunning(PreviewJournal journal)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process exists, which counts as
            // not running. A Win32Exception or InvalidOperationException counts as running.
            using var process = Process.GetProcessById(journal.ProcessId);
            using var current = Process.GetCurrentProcess();
            // A journal naming the current process counts as abandoned. The caller has already
            // skipped this controller's own folder.
            if (process.Id == current.Id) return false;
            // Process identifiers can be reused. Any other running process
            // was never reported safe when its original start time differs.
            return !process.HasExited && process.StartTime.ToUniversalTime() == journal.ProcessStartedUtc;
        }
        catch (ArgumentException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return true; }
        catch (InvalidOperationException) { return true; }
    }
}
