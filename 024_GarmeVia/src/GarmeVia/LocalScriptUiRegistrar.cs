/*
 * Schedules AutoCAD idle-time startup work and keeps a small JSON record of license-monitor state.
 * One handler walks the loaded customization (.cuix) file tree from the main and enterprise menus
 * and unloads partial menus that ClipperShortcutPolicy marks as retired. Another hides two palette
 * sets at startup and hides them again on the next idle. A third waits for a passive license
 * result and shows an activation dialog only when it is needed. Each idle handler detaches itself
 * once it has done its work, and static flags keep Schedule from attaching a handler twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Plant3DToolkit.Licensing;
using Plant3DUtilities.UI;

namespace GarmeVia;

/// <summary>
/// Schedule and Shutdown share _queued, so at most one Idle subscription exists at a time. Clearing
/// the flag allows a later Schedule to attach the handler again.
/// </summary>
internal static class ClipperShortcutSetup
{
    private static bool _queued;

    internal static void Schedule()
    {
        if (_queued) return;
        _queued = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += RemoveLegacyMenusOnIdle;
    }

    /// <summary>
    /// Returns early on every idle until a document exists, the editor is quiescent and no command
    /// is running. Only then does it detach itself and do the menu work, once per Schedule.
    /// </summary>
    private static void RemoveLegacyMenusOnIdle(object sender, EventArgs e)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null || !doc.Editor.IsQuiescent ||
            !string.IsNullOrEmpty(doc.CommandInProgress)) return;

        // The handler detaches before the try, so any failure below is reported once and is not
        // retried on later idles.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= RemoveLegacyMenusOnIdle;
        _queued = false;
        try
        {
            string root = Convert.ToString(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ROAMABLEROOTPREFIX")) ?? "";
            if (string.IsNullOrWhiteSpace(root))
                throw new InvalidOperationException("AutoCAD user support folder is unavailable.");

            string folder = Path.Combine(root, "Support", "GarmeVia");
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var legacyMenus = new List<string>();

            // Recursive walk of a menu and its partial menus. A name without an extension gets
            // ".cuix". A relative name is first tried beside its parent file and then found
            // through the AutoCAD search path. For example, "Extras" nested in C:\M\main.cuix is
            // checked as C:\M\Extras.cuix first. For top-level calls the parent is null, so the
            // candidate is "" and the search path is used.
            void Discover(string file, string parent = null)
            {
                if (string.IsNullOrWhiteSpace(file) || file == ".") return;
                if (!Path.HasExtension(file)) file += ".cuix";
                if (!Path.IsPathRooted(file))
                {
                    string relative = parent == null
                        ? ""
                        : Path.Combine(Path.GetDirectoryName(parent), file);
                    file = File.Exists(relative)
                        ? relative
                        : HostApplicationServices.Current.FindFile(file, doc.Database, FindFileHint.Default);
                }
                file = Path.GetFullPath(file);
                // Full paths are compared without regard to case, so a file reached twice, or
                // partial menus that reference each other, are inspected only once.
                if (!visited.Add(file)) return;

                var customization = new CustomizationSection(file, true, false);
                // One unparsable file throws and ends the whole walk, so nothing is unloaded in
                // that run.
                if (customization.CUIParseError?.Count > 0)
                    throw new InvalidDataException(
                        "Cannot inspect Clipper shortcut menus in " + Path.GetFileName(file));
                // A retired menu is recorded and its own partial menus are not walked.
                if (ClipperShortcutPolicy.IsRetiredMenu(file, folder, customization.MenuGroupName))
                {
                    legacyMenus.Add(file);
                    return;
                }
                foreach (string nested in customization.PartialCuiFiles.Cast<string>())
                    Discover(nested, file);
            }

            Discover(Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("MENUNAME")) ?? "");
            Discover(Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ENTERPRISEMENU")) ?? "");

            // Unloading starts only after the walk has finished. The first unload that fails
            // throws, so any remaining retired menus stay loaded.
            foreach (string file in legacyMenus)
                if (!Autodesk.AutoCAD.ApplicationServices.Application.UnloadPartialMenu(file))
                    throw new InvalidOperationException("AutoCAD could not unload the retired Clipper shortcut menu.");
        }
        catch (Exception ex)
        {
            // Failures are logged and echoed on the command line and are not rethrown out of the
            // Idle handler.
            ToolkitLog.Error("Remove legacy Clipper shortcuts", ex);
            doc.Editor.WriteMessage("\nCould not remove the retired Clipper shortcut menu: " + ex.Message);
        }
    }

    /// <summary>
    /// Detaches the handler whether or not it is attached and clears the flag so Schedule can
    /// attach it again.
    /// </summary>
    internal static void Shutdown()
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= RemoveLegacyMenusOnIdle;
        _queued = false;
    }
}

/// <summary>
/// Suppress the standalone Data Manager and Data Validator palettes that
/// can appear in the detached window bank on Plant 3D startup. The regular
/// ribbon and context menu still reopen these tools explicitly.
/// </summary>
internal static class LegacyPaletteVisibilitySuppressor
{
    /// <summary>
    /// Each title and GUID pair is used by both the startup pass and the idle pass, so the two call
    /// sites must stay matched.
    /// </summary>
    private static readonly Guid DataManagerPaletteGuid = new("8B3F5B9E-CEB2-4B44-9B6D-5C8E8A1C7F33");
    private static readonly Guid DataValidatorPaletteGuid = new("4E232FD9-A9E2-4E49-8895-7FD32D3C4B7A");

    public static void HideDataToolPalettesOnStartup()
    {
        HideLegacyPalette("Data Manager by GarmeVia", DataManagerPaletteGuid);
        HideLegacyPalette("Plant3D Data Validator", DataValidatorPaletteGuid);

        // Some enterprise workspaces restore their last palette state after
        // the toolkit finishes loading. Re-apply once on the next idle cycle.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdleHideLegacyDataToolPalettes;
    }

    /// <summary>
    /// Builds a PaletteSet from the title and GUID and sets it invisible. Any exception is
    /// swallowed, so a missing palette never stops startup.
    /// </summary>
    private static void HideLegacyPalette(string title, Guid guid)
    {
        try
        {
            var paletteSet = new Autodesk.AutoCAD.Windows.PaletteSet(title, guid);
            paletteSet.Visible = false;
        }
        catch
        {
            // Diagnostic palettes are optional and may not exist in headless startup.
        }
    }

    /// <summary>
    /// Removes one subscription each time it runs, so every HideDataToolPalettesOnStartup call
    /// leads to exactly one extra hide on idle.
    /// </summary>
    internal static void OnIdleHideLegacyDataToolPalettes(object sender, EventArgs args)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdleHideLegacyDataToolPalettes;
        HideLegacyPalette("Data Manager by GarmeVia", DataManagerPaletteGuid);
        HideLegacyPalette("Plant3D Data Validator", DataValidatorPaletteGuid);
    }
}

/// <summary>
/// Stores LicenseMonitorState as indented JSON under LocalApplicationData\GarmeVia. Every I/O or
/// parse failure turns into a default state on read or a silent no-op on write.
/// </summary>
internal sealed class LicenseMonitorStateStore
{
    private const string ApplicationName = "GarmeVia";
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ApplicationName,
        "license-monitor.json");

    public LicenseMonitorState Read()
    {
        try
        {
            // A missing file, a JSON "null" or invalid content each produce a new default state.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<LicenseMonitorState>(File.ReadAllText(_path)) ?? new()
                : new LicenseMonitorState();
        }
        catch
        {
            return new LicenseMonitorState();
        }
    }

    public void Write(LicenseMonitorState state)
    {
        try
        {
            // The folder is created first because File.WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
        }
        catch
        {
            // Persistence must never block a background license check or command.
        }
    }
}

/// <summary>
/// Property names become the JSON keys. A key absent from an older file leaves its property at the
/// default: null for the timestamps, 0 for ReminderLevel.
/// </summary>
internal sealed class LicenseMonitorState
{
    public DateTimeOffset? LastAutomaticAttemptUtc { get; set; }
    public DateTimeOffset? ReminderExpiryUtc { get; set; }
    public int ReminderLevel { get; set; }
    public DateTimeOffset? LastReminderUtc { get; set; }
}

internal static class LicenseStartupPrompt
{
    /// <summary>
    /// Never cleared, so the prompt is scheduled at most once while the assembly stays loaded.
    /// </summary>
    private static bool _scheduled;

    public static void Schedule()
    {
        if (_scheduled) return;
        _scheduled = true;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
    }

    /// <summary>
    /// Polls the passive license result on each idle. Once the result is settled, it detaches and
    /// shows the activation dialog only for an invalid result that is not a connectivity failure
    /// covered by a stored key.
    /// </summary>
    private static void OnIdle(object sender, EventArgs e)
    {
        // Never consume Autodesk Network license seats at startup.
        var result = ToolkitLicense.GetPassiveResult();
        // Stays subscribed while the result is pending, so the check repeats on the next idle.
        if (result.IsPending) return;

        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
        if (result.IsValid) return;

        // A saved serial that cannot reach the server must not prevent GarmeVia
        // from starting. Network checks retry automatically while Plant runs.
        if (result.IsConnectivityFailure && ToolkitLicense.HasStoredKey) return;

        var dialog = new ActivateLicenseDialog(result);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog);
        // DialogResult is a nullable bool, so only an explicit true refreshes the ribbon state.
        if (dialog.DialogResult == true)
            GarmeVia.Ribbon.RibbonSetup.RefreshState();
    }
}
