/*
 * Runs a temporary live preview of palettes inside Plant 3D's Tool Palettes. LivePreviewSnapshot
 * deep-copies a configuration and gives every palette and item fresh IDs and an "RK Preview" name
 * prefix. LivePreviewSession drives an ILivePaletteHost through capture, import, select and
 * removal, and hands its owned palette IDs to a persist callback after each change so an
 * interrupted cleanup can be retried. NativeToolPaletteHost implements that host with native
 * AcTcUi.dll exports plus the managed ToolPaletteManager catalogs; CaptureState must run before
 * imports so RestoreState can bring back the earlier group, palette and window visibility.
 * NativeSymbolToolDefinition builds the Tool XML for one symbol.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows.ToolPalette;
using Exception = System.Exception;
using Plant3DPidPaletteBuilder.Models;

namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// Tracks which preview palettes it has loaded through the host and whether host UI state has been
/// captured. It restores that state only once nothing it owns remains loaded.
/// </summary>
internal sealed class LivePreviewSession
{
    private readonly ILivePaletteHost _host;
    /// <summary>
    /// IDs imported through the host and not yet removed. Membership changes only after a host call
    /// succeeds (import is the exception, see Replace), so a failed removal leaves the ID here for
    /// Stop to retry.
    /// </summary>
    private readonly HashSet<Guid> _owned = new();
    /// <summary>
    /// Receives the owned set after every add or remove; the set passed is the live collection, not
    /// a copy.
    /// </summary>
    private readonly Action<IReadOnlyCollection<Guid>> _persist;
    /// <summary>
    /// True between a successful CaptureState and a successful RestoreState; guards against
    /// capturing twice and overwriting the saved state with preview state.
    /// </summary>
    private bool _captured;
    private Guid? _selectedId;

    /// <summary>
    /// Stays true after palettes are gone if RestoreState failed, so callers can still call Stop to
    /// retry.
    /// </summary>
    public bool IsActive => _captured || _owned.Count > 0;

    public LivePreviewSession(ILivePaletteHost host, Action<IReadOnlyCollection<Guid>> persist)
    {
        _host = host;
        _persist = persist;
    }

    /// <summary>
    /// Loads the given palettes, selects one, then unloads the palettes that were loaded before.
    /// Old palettes stay visible until the new set is fully in place, and a failure rolls back only
    /// the new set.
    /// </summary>
    public void Replace(IReadOnlyList<(Guid Id, string Name)> palettes, Guid selectedId)
    {
        if (palettes.Count == 0)
        {
            throw new InvalidOperationException("Create at least one palette first.");
        }
        var previous = _owned.ToArray();
        var previousSelection = _selectedId;
        // Capture happens only for the first preview of a session, so later replacements keep the
        // state from before any preview.
        if (!_captured)
        {
            _host.CaptureState();
            _captured = true;
        }
        try
        {
            foreach (var palette in palettes)
            {
                // The ID is recorded and persisted before the host import is attempted, so a crash
                // during import still leaves a record for later cleanup. Remove in the catch block
                // relies on this to clean up a half-imported palette.
                _owned.Add(palette.Id);
                _persist(_owned);
                // Hands the second tuple element to the host's Import as its first argument.
                _host.Import(palette.Name, palette.Id);
            }
            _host.Select(selectedId);
            _selectedId = selectedId;
        }
        catch (Exception error)
        {
            var errors = new List<Exception> { error };
            // Removes every new ID, including ones never reached by the loop; Remove skips IDs not
            // in the owned set, and any that were already owned before this call are removed as
            // well.
            Remove(palettes.Select(p => p.Id), errors);
            // Reselects the earlier palette only if it is still owned, since Remove may have just
            // dropped it when the same ID was in the new list.
            if (previousSelection is { } restore && _owned.Contains(restore))
            {
                try { _host.Select(restore); }
                catch (Exception restoreError) { errors.Add(restoreError); }
            }
            // Host state is restored only when this was the first preview and nothing is left
            // loaded; otherwise earlier palettes are still showing and the capture must be kept.
            if (previous.Length == 0 && _owned.Count == 0)
            {
                Restore(errors);
            }
            throw new AggregateException(
                "Test palette could not be loaded. " + string.Join(" ", errors.Select(e => e.Message)),
                errors);
        }

        var removalErrors = new List<Exception>();
        // Runs only after a successful import and select. IDs that fail to remove stay owned,
        // which is why the message points the user to End test.
        Remove(previous, removalErrors);
        if (removalErrors.Count > 0)
        {
            throw new AggregateException(
                "The new test palette is loaded, but earlier test palettes could not all be removed. Use End test to retry cleanup.",
                removalErrors);
        }
    }

    /// <summary>
    /// Ends the preview by removing every owned palette. Host state is restored only when all
    /// removals succeed, so a partial failure keeps the capture for a retry. All errors are
    /// reported together.
    /// </summary>
    public void Stop()
    {
        var errors = new List<Exception>();
        Remove(_owned.ToArray(), errors);
        if (_owned.Count == 0)
        {
            Restore(errors);
        }
        if (errors.Count > 0)
        {
            throw new AggregateException(
                "Test palette cleanup failed. Retry End test. " + string.Join(" ", errors.Select(e => e.Message)),
                errors);
        }
    }

    /// <summary>
    /// Removes each owned ID through the host, collecting errors instead of stopping, so one
    /// failure does not block the rest. The IDs are copied first because the owned set may be the
    /// same collection being enumerated.
    /// </summary>
    private void Remove(IEnumerable<Guid> ids, List<Exception> errors)
    {
        foreach (var id in ids.ToArray())
        {
            // Skips IDs not owned, so unknown or repeated IDs are ignored rather than sent to the
            // host.
            if (!_owned.Contains(id))
            {
                continue;
            }
            try
            {
                _host.Remove(id);
                // Forgotten only after the host removal succeeds; on failure the ID stays owned
                // and is persisted as still pending.
                _owned.Remove(id);
                _persist(_owned);
            }
            catch (Exception error)
            {
                errors.Add(error);
            }
        }
    }

    /// <summary>
    /// Does nothing if no state was captured. On failure _captured stays true, so a later Stop can
    /// try again.
    /// </summary>
    private void Restore(List<Exception> errors)
    {
        if (!_captured)
        {
            return;
        }
        try
        {
            _host.RestoreState();
            _captured = false;
            _selectedId = null;
        }
        catch (Exception error)
        {
            errors.Add(error);
        }
    }
}

/// <summary>
/// Builds the XML Tool element that places one P&amp;ID symbol on a palette as a stock-tool
/// reference plus its style name.
/// </summary>
internal static class NativeSymbolToolDefinition
{
    internal const string AssetStockTool = "{538F8891-A6A2-4B9A-9906-8A131C5B93A8}";
    internal const string LineStockTool = "{1F339E2A-599C-4A89-87F8-D376342FFB11}";

    /// <summary>
    /// Kind "Line", compared exactly, selects the line stock tool; every other kind, including
    /// null, selects the asset stock tool.
    /// </summary>
    internal static XElement StockReference(PidSymbol symbol) =>
        new("StockToolRef",
            new XAttribute("idValue", symbol.Kind == "Line" ? LineStockTool : AssetStockTool));

    internal static XElement Data(PidSymbol symbol) =>
        new("Data",
            new XElement("Asset",
                new XElement("StyleName", new XAttribute("Value", symbol.StyleName))));

    /// <summary>
    /// Each call produces a new ItemID in braced, upper-case form, so two calls for the same symbol
    /// give two distinct tools.
    /// </summary>
    internal static XDocument Create(PidSymbol symbol) =>
        new(new XElement("Tool",
            new XAttribute("Revision", "25.1.1"),
            new XAttribute("option", "0"),
            new XElement("ItemID", new XAttribute("idValue", Guid.NewGuid().ToString("B").ToUpperInvariant())),
            new XElement("Properties",
                new XElement("ItemName", symbol.DisplayName)),
            new XElement("ToolType", "1"),
            StockReference(symbol),
            Data(symbol)));
}

/// <summary>
/// Holds an isolated copy of a configuration whose palette group, palette names and all palette and
/// item IDs differ from the source, so loading it cannot overwrite or collide with the real
/// palettes.
/// </summary>
internal sealed class LivePreviewSnapshot
{
    public BuilderConfig Config { get; }
    /// <summary>
    /// Built from Config on each access, so it reflects any later change to Config.Palettes.
    /// </summary>
    public IReadOnlyList<Guid> PaletteIds =>
        Config.Palettes.Select(p => p.Id).ToArray();
    public Guid SelectedPaletteId { get; }
    public LivePreviewSnapshot(BuilderConfig source, Guid? selectedPaletteId)
    {
        // A JSON round trip gives a deep copy, so renaming and re-ID'ing below leave the source
        // untouched; only members System.Text.Json serializes are carried over.
        Config = System.Text.Json.JsonSerializer.Deserialize<BuilderConfig>(
            System.Text.Json.JsonSerializer.Serialize(source))
            ?? throw new InvalidOperationException("Could not copy the palette configuration.");
        // The first eight hex digits of a new GUID, e.g. "ab12cd34", turn a palette named "Valves"
        // into "RK Preview ab12cd34 - Valves". The host accepts only names with the "RK Preview "
        // prefix.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        Config.PaletteGroup = $"RK Preview {suffix}";
        foreach (var palette in Config.Palettes)
        {
            var oldId = palette.Id;
            palette.Id = Guid.NewGuid();
            palette.Name = $"RK Preview {suffix} - {palette.Name}";
            foreach (var item in palette.Items)
            {
                item.Id = Guid.NewGuid();
            }
            // Maps the caller's selected palette onto its new ID; with a null or unmatched
            // selection nothing is set here.
            if (oldId == selectedPaletteId)
            {
                SelectedPaletteId = palette.Id;
            }
        }
        // Falls back to the first palette when no selection matched. With no palettes
        // SelectedPaletteId remains Guid.Empty.
        if (SelectedPaletteId == Guid.Empty && Config.Palettes.Count > 0)
        {
            SelectedPaletteId = Config.Palettes[0].Id;
        }
    }
}

/// <summary>Talks directly to Plant 3D's native manager for temporary palettes.</summary>
internal sealed class NativeToolPaletteHost : ILivePaletteHost
{
    /// <summary>
    /// The two kernel32 functions are used only by EnsureAvailable to check that the AcTcUi.dll
    /// exports exist before any of them is called.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// AcTcUi.dll entry points are bound by exact export name. Most int results are nonzero on
    /// success, and Require turns zero into an exception.
    /// </summary>
    [DllImport("AcTcUi.dll", EntryPoint = "?AcTcUiGetManager@@YAPEAVCAcTcUiManager@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetManager();
    [DllImport("AcTcUi.dll", EntryPoint = "?AcTcUiGetToolPaletteWindow@@YAPEAVCAcTcUiToolPaletteSet@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetWindow();
    [DllImport("AcTcUi.dll", EntryPoint = "?Import@CAcTcUiManager@@QEAAHPEB_W@Z", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int ImportPalette(IntPtr manager, string path);
    [DllImport("AcTcUi.dll", EntryPoint = "?FindPalette@CAcTcUiManager@@QEBAHAEBU_GUID@@PEAPEAVCAcTcUiToolPalette@@@Z", ExactSpelling = true)]
    private static extern int FindPalette(IntPtr manager, ref Guid id, out IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?FindPalette@CAcTcUiToolPaletteSet@@QEBAPEAVCAcTcUiToolPalette@@PEB_WPEAPEAVCAcTcUiToolPaletteGroup@@H@Z", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr FindPaletteByName(IntPtr window, string name, out IntPtr group, int searchOnlyCurrentGroup);
    [DllImport("AcTcUi.dll", EntryPoint = "?RemoveItem@CAcTcUiToolPaletteGroup@@QEAAHPEAVCAcTcUiToolPalette@@H@Z", ExactSpelling = true)]
    private static extern int RemoveGroupItem(IntPtr group, IntPtr palette, int recursive);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetToolPaletteGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@H@Z", ExactSpelling = true)]
    private static extern IntPtr GetRootGroup(IntPtr window, int create);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetAllPalettesGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetAllGroup(IntPtr window);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetActiveGroup(IntPtr window);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEBAHPEA_WH@Z", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetGroupName(IntPtr window, System.Text.StringBuilder name, int size);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetActivePalette@CAcTcUiToolPaletteGroup@@QEBAHXZ", ExactSpelling = true)]
    private static extern int GetGroupActivePalette(IntPtr group);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEAAHPEAVCAcTcUiToolPaletteGroup@@@Z", ExactSpelling = true)]
    private static extern int SetGroup(IntPtr window, IntPtr group);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEAAHPEB_W@Z", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetGroupName(IntPtr window, string name);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePalette@CAcTcUiToolPaletteSet@@QEAAHPEAVCAdUiPalette@@@Z", ExactSpelling = true)]
    private static extern int SetPalette(IntPtr window, IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePalette@CAcTcUiToolPaletteSet@@QEAAHH@Z", ExactSpelling = true)]
    private static extern int SetPaletteIndex(IntPtr window, int index);
    [DllImport("AcTcUi.dll", EntryPoint = "?ShowToolPaletteWindow@CAcTcUiManager@@QEAAHH@Z", ExactSpelling = true)]
    private static extern int Show(IntPtr manager, int show);
    [DllImport("AcTcUi.dll", EntryPoint = "?IsToolPaletteWindowVisible@CAcTcUiManager@@QEBAHXZ", ExactSpelling = true)]
    private static extern int IsVisible(IntPtr manager);

    /// <summary>
    /// Palette names registered for preview IDs; used as a name-based fallback when the native
    /// manager cannot find a palette by its GUID.
    /// </summary>
    private readonly Dictionary<Guid, string> _paletteNames = new();
    /// <summary>
    /// Catalogs changed by a deletion but not yet saved, keyed by catalog ID with the file location
    /// seen at delete time; entries survive a failed save so the next Remove retries it.
    /// </summary>
    private readonly Dictionary<Guid, Uri> _catalogsNeedingSave = new();
    /// <summary>
    /// Group name and palette index saved by CaptureState; an empty name or -1 means none could be
    /// read.
    /// </summary>
    private string _previousGroup = "";
    private int _previousPalette = -1;
    private bool _wasVisible;

    /// <summary>
    /// Only names beginning with "RK Preview " are accepted, so name lookups and the removal guards
    /// can only ever target preview palettes.
    /// </summary>
    public void RegisterPalette(Guid id, string name)
    {
        if (!name.StartsWith("RK Preview ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only RK Preview palettes may be registered for testing.");
        }
        _paletteNames[id] = name;
    }

    /// <summary>
    /// Joins the catalog path, the CPROFILE and ACADVER system variables with "|"; a null variable
    /// leaves an empty segment, e.g. "path|&lt;&lt;Unnamed Profile&gt;&gt;|" with no version.
    /// </summary>
    public string ProfileIdentity => ToolPaletteManager.Manager.CatalogPath + "|" +
        Application.GetSystemVariable("CPROFILE")?.ToString() + "|" +
        Application.GetSystemVariable("ACADVER")?.ToString();

    /// <summary>
    /// Records window visibility, the active group name and the active palette index, then leaves
    /// the palette window shown. If anything fails the window is put back to its earlier visibility
    /// and the error is rethrown.
    /// </summary>
    public void CaptureState()
    {
        EnsureAvailable();
        var manager = Manager();
        _wasVisible = IsVisible(manager) != 0;
        try
        {
            Require(Show(manager, 1), "Could not open Plant 3D Tool Palettes.");
            var window = Window();
            var groupName = new System.Text.StringBuilder(4096);
            var group = GetActiveGroup(window);
            var named = GetGroupName(window, groupName, groupName.Capacity);
            // A missing name is accepted only when there is no active group or the active group is
            // All Palettes, which can go unnamed; any other unnamed group would not be restorable
            // by name.
            if (named == 0 && group != IntPtr.Zero && group != GetAllGroup(window))
            {
                throw new InvalidOperationException("Could not read the active palette group.");
            }
            _previousGroup = named != 0 ? groupName.ToString() : "";
            // The index is relative to the active group and is reapplied only after that group is
            // restored by name.
            _previousPalette = group == IntPtr.Zero ? -1 : GetGroupActivePalette(group);
        }
        catch
        {
            Show(manager, _wasVisible ? 1 : 0);
            throw;
        }
    }

    /// <summary>
    /// Loads a palette export file after checking it holds exactly one PaletteContent entry, its
    /// ItemID matches the expected ID and its name has the preview prefix. The palette must then be
    /// findable, otherwise the import counts as failed.
    /// </summary>
    public void Import(string path, Guid id)
    {
        // Single throws if the file has zero or several PaletteContent elements, so multi-palette
        // exports are rejected.
        var content = XDocument.Load(path).Descendants("PaletteContent").Single().Element("Palette")
            ?? throw new InvalidDataException("The test export has no palette content.");
        if (!Guid.TryParse((string?)content.Element("ItemID")?.Attribute("idValue"), out var exportedId) || exportedId != id)
        {
            throw new InvalidDataException("The test export does not match its recorded palette ID.");
        }
        var exportedName = (string?)content.Element("Properties")?.Element("ItemName")
            ?? throw new InvalidDataException("The test export has no palette name.");
        // Registers before importing so FindPreviewPalette can fall back to the name right after
        // the import; this throws for names without the preview prefix.
        RegisterPalette(id, exportedName);
        Require(ImportPalette(Manager(), path), "Plant 3D rejected the test palette: " +
            Path.GetFileName(path));
        if (FindPreviewPalette(id) == IntPtr.Zero)
        {
            throw new InvalidOperationException("Plant 3D did not load the test palette: " +
                exportedName);
        }
    }

    /// <summary>
    /// Switches to the All Palettes group first, so the palette can be activated even if it belongs
    /// to no other group, then activates it and shows the window.
    /// </summary>
    public void Select(Guid id)
    {
        var window = Window();
        var all = GetAllGroup(window);
        if (all == IntPtr.Zero)
        {
            throw new InvalidOperationException("Plant 3D's All Palettes group is unavailable.");
        }
        Require(SetGroup(window, all), "Could not display the test palette.");
        var palette = FindPreviewPalette(id);
        if (palette == IntPtr.Zero)
        {
            throw new InvalidOperationException("The test palette is no longer loaded.");
        }
        Require(SetPalette(window, palette), "Could not activate the test palette.");
        Require(Show(Manager(), 1), "Could not show the test palette window.");
    }

    /// <summary>
    /// Removes a preview palette from the palette window groups and from its catalog, saves the
    /// catalog, then checks that neither the GUID nor the registered name still finds it. A palette
    /// already gone from both passes without error.
    /// </summary>
    public void Remove(Guid id)
    {
        EnsureAvailable();
        var window = Window();
        var all = GetAllGroup(window);
        if (all == IntPtr.Zero)
        {
            throw new InvalidOperationException("Plant 3D's All Palettes group is unavailable.");
        }
        Require(SetGroup(window, all), "Could not display All Palettes for test cleanup.");
        var catalogItem = FindPreviewCatalogItem(id);
        // A found item must be a Palette with the preview prefix, so a GUID that matches some
        // other catalog item is never removed.
        if (catalogItem != null && (catalogItem is not Palette || !catalogItem.Name.StartsWith("RK Preview ", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Refusing to remove a palette that is not an RK Preview palette.");
        }
        var palette = FindPreviewPalette(id);
        if (palette != IntPtr.Zero)
        {
            // Removed non-recursively from All Palettes, then recursively from the root group when
            // that is a separate group; the root removal's result is not checked.
            Require(RemoveGroupItem(all, palette, 0),
                "Plant 3D could not remove the test palette from All Palettes.");
            var root = GetRootGroup(window, 0);
            if (root != IntPtr.Zero && root != all)
            {
                RemoveGroupItem(root, palette, 1);
            }
        }
        // Looked up again because removing the palette from the groups may already have changed
        // the catalog.
        catalogItem = FindPreviewCatalogItem(id);
        if (catalogItem != null)
        {
            DeletePreviewCatalogItem(catalogItem);
        }
        SavePendingCatalogs();
        if (FindPreviewPalette(id) != IntPtr.Zero || FindPreviewCatalogItem(id) != null)
        {
            throw new InvalidOperationException("The test palette is still registered in Plant 3D.");
        }
    }

    /// <summary>
    /// Finds the catalog that contains the item, notes it for saving, then deletes the item from
    /// its direct parent. The catalog is recorded before deletion so that a save happens on this or
    /// a later Remove.
    /// </summary>
    private void DeletePreviewCatalogItem(CatalogItem item)
    {
        if (item is not Palette || !item.Name.StartsWith("RK Preview ", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Refusing to delete a palette that is not an RK Preview palette.");
        }
        CatalogItem? catalog = null;
        CatalogItem? parent = null;
        foreach (CatalogItem candidate in ToolPaletteManager.Manager.Catalogs)
        {
            parent = FindCatalogParent(candidate, item.ID);
            if (parent != null) { catalog = candidate; break; }
        }
        if (catalog == null || parent == null)
        {
            throw new InvalidOperationException("The test palette has no owning catalog.");
        }
        var url = catalog.Url;
        // Only absolute file URLs can be saved back, so remote or relative catalog locations are
        // refused before anything is deleted.
        if (url == null || !url.IsAbsoluteUri || !url.IsFile)
        {
            throw new InvalidOperationException("The test palette's catalog has no local save location.");
        }
        _catalogsNeedingSave[catalog.ID] = url;
        parent.DeleteChild(item);
    }

    /// <summary>
    /// Depth-first search for the item that directly contains the given ID; returns null when no
    /// descendant has it.
    /// </summary>
    private static CatalogItem? FindCatalogParent(CatalogItem parent, Guid id)
    {
        for (var i = 0; i < parent.ChildCount; i++)
        {
            var child = parent.GetChild(i);
            if (child.ID == id) { return parent; }
            var nested = FindCatalogParent(child, id);
            if (nested != null) { return nested; }
        }
        return null;
    }

    /// <summary>
    /// Saves each noted catalog only if it is still loaded at the same location. An entry is
    /// dropped only after its save succeeds, so a failure leaves it and the rest for the next call.
    /// </summary>
    private void SavePendingCatalogs()
    {
        foreach (var entry in _catalogsNeedingSave.ToArray())
        {
            CatalogItem? catalog = null;
            foreach (CatalogItem candidate in ToolPaletteManager.Manager.Catalogs)
            {
                if (candidate.ID == entry.Key) { catalog = candidate; break; }
            }
            if (catalog == null || catalog.Url != entry.Value)
            {
                throw new InvalidOperationException("The changed test palette catalog is no longer available for saving.");
            }
            catalog.Save(entry.Value, default(SaveFlags));
            _catalogsNeedingSave.Remove(entry.Key);
        }
    }

    /// <summary>
    /// Reactivates the saved group by name; if that fails, including when no name was saved, it
    /// falls back to All Palettes and skips the palette index, because the index belongs to the
    /// original group. Visibility is restored last.
    /// </summary>
    public void RestoreState()
    {
        var window = Window();
        var restored = SetGroupName(window, _previousGroup) != 0;
        if (!restored)
        {
            Require(SetGroup(window, GetAllGroup(window)),
                "Could not restore the palette group.");
        }
        if (restored && _previousPalette >= 0)
        {
            // The result is ignored, so an index no longer valid in the restored group does not
            // stop visibility from being restored.
            SetPaletteIndex(window, _previousPalette);
        }
        Require(Show(Manager(), _wasVisible ? 1 : 0),
            "Could not restore Tool Palettes visibility.");
    }

    /// <summary>
    /// Looks up by GUID through the manager first, then by registered name across all groups (last
    /// argument 0). Returns zero when neither finds it or the ID was never registered.
    /// </summary>
    private IntPtr FindPreviewPalette(Guid id)
    {
        if (FindPalette(Manager(), ref id, out var palette) != 0 && palette != IntPtr.Zero)
        {
            return palette;
        }
        if (!_paletteNames.TryGetValue(id, out var name))
        {
            return IntPtr.Zero;
        }
        return FindPaletteByName(Window(), name, out _, 0);
    }

    /// <summary>
    /// Searches every catalog tree by ID first; only if that fails and a name was registered does
    /// it search again for a Palette with exactly that name.
    /// </summary>
    private CatalogItem? FindPreviewCatalogItem(Guid id)
    {
        foreach (CatalogItem catalog in ToolPaletteManager.Manager.Catalogs)
        {
            var child = FindCatalogChild(catalog, id, null);
            if (child != null)
            {
                return child;
            }
        }
        if (!_paletteNames.TryGetValue(id, out var name))
        {
            return null;
        }
        foreach (CatalogItem catalog in ToolPaletteManager.Manager.Catalogs)
        {
            var child = FindCatalogChild(catalog, id, name);
            if (child != null)
            {
                return child;
            }
        }
        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search; with a null name it matches by ID, otherwise only Palette
    /// items whose name matches ordinally, ignoring the ID.
    /// </summary>
    private static CatalogItem? FindCatalogChild(CatalogItem parent, Guid id, string? name)
    {
        for (var i = 0; i < parent.ChildCount; i++)
        {
            var child = parent.GetChild(i);
            if (name == null ? child.ID == id : child is Palette && string.Equals(child.Name, name, StringComparison.Ordinal))
            {
                return child;
            }
            var nested = FindCatalogChild(child, id, name);
            if (nested != null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Converts a null native pointer into an exception so callers never pass zero into the other
    /// exports.
    /// </summary>
    private static IntPtr Manager()
    {
        var manager = GetManager();
        if (manager == IntPtr.Zero)
        {
            throw new InvalidOperationException("The native palette manager is unavailable.");
        }
        return manager;
    }

    private static IntPtr Window()
    {
        var window = GetWindow();
        if (window == IntPtr.Zero)
        {
            throw new InvalidOperationException("The native Tool Palettes window is unavailable.");
        }
        return window;
    }

    /// <summary>
    /// Treats zero as failure; every nonzero value passes.
    /// </summary>
    private static void Require(int result, string message)
    {
        if (result == 0)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Checks for a 64-bit process, then resolves each AcTcUi.dll export declared in this class, so
    /// a missing export is reported by method name before any is called.
    /// </summary>
    private static void EnsureAvailable()
    {
        if (IntPtr.Size != 8)
        {
            throw new NotSupportedException("Live palette testing requires 64-bit Plant 3D.");
        }
        // The kernel32 imports appear in this scan too but are skipped by the library check below.
        foreach (var method in typeof(NativeToolPaletteHost).GetMethods(
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
        {
            var import = (DllImportAttribute?)Attribute.GetCustomAttribute(
                method, typeof(DllImportAttribute));
            if (import?.Value != "AcTcUi.dll")
            {
                continue;
            }
            // If the DLL is not yet loaded, calling GetManager makes the runtime load it through
            // P/Invoke, and the handle is read again; a DLL that cannot be found makes that call
            // throw.
            var module = GetModuleHandle("AcTcUi.dll");
            if (module == IntPtr.Zero)
            {
                GetManager();
                module = GetModuleHandle("AcTcUi.dll");
            }
            // EntryPoint carries the exact export name from each attribute, so each declared
            // export is checked as it is named.
            if (module == IntPtr.Zero ||
                GetProcAddress(module, import.EntryPoint) == IntPtr.Zero)
            {
                throw new NotSupportedException(
                    "This Plant 3D version does not expose the required native palette API: " +
                    method.Name);
            }
        }
    }
}
