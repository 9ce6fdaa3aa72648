/*
 * Reads published palette IDs from a folder and changes AutoCAD's tool palette groups through
 * native exports of AcTcUi.dll. ReadPublishedIds returns IDs only when the folder's manifest names
 * the expected publisher, taking palette GUIDs from the catalog XML. Reconcile adds those palettes
 * to the active group and can show the window and activate one of them. RemoveFromGroups detaches
 * palettes from the all-palettes and root groups. Both return early unless the module is loaded,
 * and call EnsureExports before any native entry point.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace GarmeVia;

internal static class SharedToolPaletteVisibility
{
    /// <summary>
    /// Returns empty when the manifest is missing or names another publisher, or when the catalog
    /// has no Palettes element. The XML is read with DTDs prohibited and no resolver. ItemIDs that
    /// do not parse become Guid.Empty and are filtered out, and duplicates are removed.
    /// </summary>
    internal static Guid[] ReadPublishedIds(string path)
    {
        string manifest = Path.Combine(path, "palette-manifest.json");
        if (!File.Exists(manifest)) return Array.Empty<Guid>();
        using var json = JsonDocument.Parse(File.ReadAllText(manifest));
        if (!json.RootElement.TryGetProperty("publisher", out var publisher)
            || publisher.GetString() != "GarmeVia PaletteBuilder") return Array.Empty<Guid>();
        using var reader = XmlReader.Create(Path.Combine(path, "AcTpCatalog.atc"),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader).Root?.Element("Palettes")?.Elements("Palette")
            .Select(p => Guid.TryParse((string?)p.Element("ItemID")?.Attribute("idValue"), out Guid id)
                ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToArray() ?? Array.Empty<Guid>();
    }

    /// <summary>
    /// Returns false on an empty list, a 32-bit process, an unloaded module, any null native
    /// handle, or a failed show or activation. Otherwise it returns true when at least one
    /// published palette was found.
    /// </summary>
    internal static bool Reconcile(Guid[] published, bool activate)
    {
        if (published.Length == 0 || IntPtr.Size != 8
            || GetModuleHandle("AcTcUi.dll") == IntPtr.Zero) return false;
        EnsureExports();
        IntPtr manager = GetManager(); if (manager == IntPtr.Zero) return false;
        if (activate && Show(manager, 1) == 0) return false;
        IntPtr window = GetWindow(); if (window == IntPtr.Zero) return false;
        IntPtr active = GetActiveGroup(window); if (active == IntPtr.Zero) return false;
        // When the all-palettes group is active, palettes are found but never added.
        bool allGroup = active == GetAllGroup(window);
        // The selected palette index is stored so it can be restored after the group refresh
        // below.
        int paletteIndex = GetActivePalette(active); int added = 0;
        IntPtr visible = IntPtr.Zero;
        foreach (Guid id in published)
        {
            Guid pid = id;
            if (FindPalette(manager, ref pid, out IntPtr palette) == 0 || palette == IntPtr.Zero)
                continue;
            if (visible == IntPtr.Zero) visible = palette;
            if (allGroup) continue;
            bool exists = false;
            int count = GetItemCount(active);
            // Membership is a linear scan comparing item pointers with the found palette.
            for (int i = 0; i < count; i++)
                if (IsItemPalette(active, i) != 0 && GetItem(active, i, out IntPtr item) != 0
                    && item == palette) { exists = true; break; }
            if (!exists)
            {
                // A negative result throws; palettes added earlier in the loop stay in the group.
                if (AddItem(active, palette) < 0)
                    throw new InvalidOperationException(
                        "Could not add the published palette to the active group.");
                added++;
            }
        }
        if (added > 0)
        {
            // Re-setting the same group refreshes it so the additions show.
            if (SetGroup(window, active) == 0)
                throw new InvalidOperationException("Could not refresh the active palette group.");
            if (paletteIndex >= 0) SetPaletteIndex(window, paletteIndex);
            ToolkitLog.Info("ToolPalette", $"Added {added} published palette(s) to the active profile's palette group.");
        }
        // Activates the first published ID that resolved, in list order.
        if (activate && visible != IntPtr.Zero)
        {
            if (SetPalette(window, visible) == 0) return false;
            ToolkitLog.Info("ToolPalette", "Activated published P&ID palette for the current drawing/profile.");
        }
        return visible != IntPtr.Zero;
    }

    /// <summary>
    /// IDs the manager cannot find are skipped. The root group is fetched with create set to 0. The
    /// all-palettes group gets 0 as the last argument and the root group gets 1. Re-setting the
    /// active group afterwards refreshes the window. The log counts the requested IDs, not the ones
    /// found.
    /// </summary>
    internal static void RemoveFromGroups(Guid[] removed)
    {
        if (removed.Length == 0 || GetModuleHandle("AcTcUi.dll") == IntPtr.Zero) return;
        EnsureExports();
        IntPtr window = GetWindow(), manager = GetManager();
        if (window == IntPtr.Zero || manager == IntPtr.Zero) return;
        foreach (Guid row in removed)
        {
            Guid pid = row;
            if (FindPalette(manager, ref pid, out IntPtr p) == 0 || p == IntPtr.Zero) continue;
            IntPtr all = GetAllGroup(window), root = GetRootGroup(window, 0);
            if (all != IntPtr.Zero) RemoveGroupItem(all, p, 0);
            if (root != IntPtr.Zero && root != all) RemoveGroupItem(root, p, 1);
        }
        IntPtr active = GetActiveGroup(window);
        if (active != IntPtr.Zero) SetGroup(window, active);
        ToolkitLog.Info("ToolPalette", $"Detached {removed.Length} previous cached palette(s) from profile groups before publication reconciliation.");
    }

    /// <summary>
    /// Each export is bound by its exact decorated name. A missing one would throw
    /// EntryPointNotFoundException on first call, so EnsureExports checks them all beforehand.
    /// </summary>
    [DllImport("AcTcUi.dll", EntryPoint = "?AcTcUiGetToolPaletteWindow@@YAPEAVCAcTcUiToolPaletteSet@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetWindow();
    [DllImport("AcTcUi.dll", EntryPoint = "?AcTcUiGetManager@@YAPEAVCAcTcUiManager@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetManager();
    [DllImport("AcTcUi.dll", EntryPoint = "?GetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetActiveGroup(IntPtr window);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetAllPalettesGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@XZ", ExactSpelling = true)]
    private static extern IntPtr GetAllGroup(IntPtr window);
    [DllImport("AcTcUi.dll", EntryPoint = "?FindPalette@CAcTcUiManager@@QEBAHAEBU_GUID@@PEAPEAVCAcTcUiToolPalette@@@Z", ExactSpelling = true)]
    private static extern int FindPalette(IntPtr manager, ref Guid id, out IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetItemCount@CAcTcUiToolPaletteGroup@@QEBAHXZ", ExactSpelling = true)]
    private static extern int GetItemCount(IntPtr group);
    [DllImport("AcTcUi.dll", EntryPoint = "?IsItemPalette@CAcTcUiToolPaletteGroup@@QEBAHH@Z", ExactSpelling = true)]
    private static extern int IsItemPalette(IntPtr group, int index);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetItem@CAcTcUiToolPaletteGroup@@QEBAHHAEAPEAVCAcTcUiToolPalette@@@Z", ExactSpelling = true)]
    private static extern int GetItem(IntPtr group, int index, out IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?AddItem@CAcTcUiToolPaletteGroup@@QEAAHPEAVCAcTcUiToolPalette@@@Z", ExactSpelling = true)]
    private static extern int AddItem(IntPtr group, IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetActivePalette@CAcTcUiToolPaletteGroup@@QEBAHXZ", ExactSpelling = true)]
    private static extern int GetActivePalette(IntPtr group);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePaletteGroup@CAcTcUiToolPaletteSet@@QEAAHPEAVCAcTcUiToolPaletteGroup@@@Z", ExactSpelling = true)]
    private static extern int SetGroup(IntPtr window, IntPtr group);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePalette@CAcTcUiToolPaletteSet@@QEAAHH@Z", ExactSpelling = true)]
    private static extern int SetPaletteIndex(IntPtr window, int index);
    [DllImport("AcTcUi.dll", EntryPoint = "?SetActivePalette@CAcTcUiToolPaletteSet@@QEAAHPEAVCAdUiPalette@@@Z", ExactSpelling = true)]
    private static extern int SetPalette(IntPtr window, IntPtr palette);
    [DllImport("AcTcUi.dll", EntryPoint = "?ShowToolPaletteWindow@CAcTcUiManager@@QEAAHH@Z", ExactSpelling = true)]
    private static extern int Show(IntPtr manager, int show);
    [DllImport("AcTcUi.dll", EntryPoint = "?GetToolPaletteGroup@CAcTcUiToolPaletteSet@@QEAAPEAVCAcTcUiToolPaletteGroup@@H@Z", ExactSpelling = true)]
    private static extern IntPtr GetRootGroup(IntPtr window, int create);
    [DllImport("AcTcUi.dll", EntryPoint = "?RemoveItem@CAcTcUiToolPaletteGroup@@QEAAHPEAVCAcTcUiToolPalette@@H@Z", ExactSpelling = true)]
    private static extern int RemoveGroupItem(IntPtr group, IntPtr palette, int recursive);
    /// <summary>
    /// Only looks up an already-loaded module and never loads it.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>
    /// Reflects over this class's private static DllImport methods for AcTcUi.dll and checks each
    /// entry point with GetProcAddress. It throws NotSupportedException naming the first one
    /// missing, and runs on every Reconcile or RemoveFromGroups call that gets past the early
    /// checks.
    /// </summary>
    private static void EnsureExports()
    {
        IntPtr module = GetModuleHandle("AcTcUi.dll");
        foreach (var method in typeof(SharedToolPaletteVisibility).GetMethods(
            BindingFlags.NonPublic | BindingFlags.Static))
        {
            var attr = method.GetCustomAttribute<DllImportAttribute>();
            if (attr?.Value == "AcTcUi.dll" && GetProcAddress(module, attr.EntryPoint) == IntPtr.Zero)
                throw new NotSupportedException("Native palette group API unavailable: " + method.Name);
        }
    }
}
