/*
 * Keeps process-wide UI state for the clipping palettes: a docked main palette set and a floating
 * quick-view set, each created on first use and then reused. It also maps each open drawing, keyed
 * by its database's UnmanagedObject pointer, to the saved view last activated in it. Entries are
 * removed when a drawing is about to be destroyed or on Shutdown. Static events let palettes react
 * to preset list changes, saved color changes and the start of drawing interaction. An activation
 * counter lets callers discard the results of superseded activations.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DClipper.Storage;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.Drawing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Plant3DClipper.UI;

/// <summary>Shared palette sets and the active saved view of each open drawing.</summary>
public static class ClipperPaletteManager
{
    /// <summary>
    /// The handler is subscribed in the static constructor, which runs before any member of the
    /// class is first used.
    /// </summary>
    static ClipperPaletteManager() => Application.DocumentManager.DocumentToBeDestroyed += DocumentClosing;

    private static void DocumentClosing(object sender, DocumentCollectionEventArgs e)
    {
        try
        {
            // The database may already be missing or disposed during close, leaving nothing to
            // remove, and exceptions are swallowed so they do not propagate into the close event.
            Database? database = e.Document?.Database;
            if (database is null || database.IsDisposed) return;
            ActiveViews.Remove(database.UnmanagedObject);
        }
        catch { }
    }

    /// <summary>
    /// Raises DrawingInteractionStarting, then returns a new version number. Callers keep that
    /// number and later call IsLatestActivation, which turns false once another BeginActivation
    /// runs: versions 3 then 4 make 3 stale.
    /// </summary>
    public static int BeginActivation()
    {
        DrawingInteractionStarting?.Invoke();
        return ++_activationVersion;
    }
    public static bool IsLatestActivation(int version) => version == _activationVersion;

    public static event System.Action? PresetsChanged;
    public static event System.Action<ClipPreset, ClipPresetStore>? SavedColorChanged;
    public static void NotifySavedColor(ClipPreset preset, ClipPresetStore store) => SavedColorChanged?.Invoke(preset, store);
    /// <summary>
    /// Zero means there is no usable active document, both when none is open and when reading its
    /// database throws. The setters then do nothing and lookups find no entry.
    /// </summary>
    private static nint DocumentKey
    {
        get
        {
            try { return Application.DocumentManager.MdiActiveDocument?.Database.UnmanagedObject ?? IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }
    }
    public static ActiveView? ActivePreset => ActiveViews.TryGetValue(DocumentKey, out ActiveView? active) ? active : null;
    public static string? ActivePresetId => ActivePreset?.Preset.Id;
    /// <summary>
    /// A shared preset is attributed to the shared file, or an empty string when the store has
    /// none; any other preset is attributed to the store's local file.
    /// </summary>
    public static string SourceFor(ClipPreset preset, ClipPresetStore store) => preset.Shared ? (store.SharedFilePath ?? "") : store.FilePath;
    /// <summary>
    /// A preset matches only if its id, shared flag and source file all equal the active view's, so
    /// the same id in the local and shared lists is not confused.
    /// </summary>
    public static bool MatchesActive(ClipPreset preset, ClipPresetStore store)
    {
        ActiveView? active = ActivePreset;
        return active != null && active.Preset.Id==preset.Id && active.Preset.Shared==preset.Shared &&
               string.Equals(active.SourcePath, SourceFor(preset, store), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only clearing is supported by id alone; a non-null id throws because recording an active
    /// view needs its preset and store.
    /// </summary>
    public static void SetActivePreset(string? id)
    {
        nint key = DocumentKey;
        if (key == IntPtr.Zero) return;
        if (id is null) ActiveViews.Remove(key);
        else throw new InvalidOperationException("Activate a saved view with its source context.");
    }
    public static void SetActivePreset(ClipPreset preset, ClipPresetStore store)
    {
        if (DocumentKey != IntPtr.Zero) ActiveViews[DocumentKey] = new ActiveView(preset, store);
    }

    /// <summary>
    /// Snapshot of an activated preset. Preset is a clone, so later edits to the listed preset do
    /// not change what ActiveModified compares against, while Store is kept by reference.
    /// </summary>
    public sealed class ActiveView
    {
        public ClipPreset Preset { get; internal set; }
        public ClipPresetStore Store { get; }
        public string SourcePath { get; }
        internal ActiveView(ClipPreset preset, ClipPresetStore store)
        {
            Preset=preset.Clone();Store=store;SourcePath=ClipperPaletteManager.SourceFor(preset,store);
        }
        /// <summary>
        /// The path is uppercased to match the case-insensitive comparison in MatchesActive:
        /// c:\p\x.json, True and id7 give C:\P\X.JSON|True|id7.
        /// </summary>
        public string Key => SourcePath.ToUpperInvariant() + "|" + Preset.Shared + "|" + Preset.Id;
    }
    /// <summary>
    /// Returns true when the given box differs from the active preset's box in any bound, the exact
    /// clipping flag, transparency or color. Comparisons are exact, so any coordinate change
    /// counts, and the result is false when either box is missing.
    /// </summary>
    public static bool ActiveModified(Models.ClipBox? box)
    {
        ActiveView? active = ActivePreset;
        if (box is null||active is null) return false;
        var preset=active.Preset.Box;
        return box.MinX!=preset.MinX||box.MinY!=preset.MinY||box.MinZ!=preset.MinZ||
               box.MaxX!=preset.MaxX||box.MaxY!=preset.MaxY||box.MaxZ!=preset.MaxZ||
               box.ExactClipping!=preset.ExactClipping||box.Transparency!=preset.Transparency||box.ColorIndex!=preset.ColorIndex;
    }
    public static void NotifyPresetsChanged() => PresetsChanged?.Invoke();
    private static readonly Dictionary<nint, ActiveView> ActiveViews=new();
    private static int _activationVersion;

    private static PaletteSet? _set;
    private static ClipperPalette? _view;
    private static PaletteSet? _quickSet;
    private static ClipperPalette? _quickView;

    /// <summary>
    /// Creates the docked set and its view only on the first call; later calls just show the set
    /// and refresh the view.
    /// </summary>
    public static void Show()
    {
        if (_set is null)
        {
            _view = new ClipperPalette();
            _set = new PaletteSet("Clipper by GarmeVia", new Guid("d0c6c4f7-6d73-4c3a-bb78-30d44c90fd85"))
            {
                MinimumSize = new Size(340, 400),
                Size = new Size(390, 850),
                KeepFocus = true,
                DockEnabled = DockSides.Left | DockSides.Right,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu  |
                        PaletteSetStyles.ShowAutoHideButton
            };
            _set.AddVisual("Clipper", _view);
        }
        _set.Visible = true;
        _view.Refresh(false);
    }

    /// <summary>
    /// Sends the message to whichever palettes currently exist.
    /// </summary>
    public static void Report(string message)
    {
        _view?.Report(message);
        _quickView?.Report(message);
    }

    /// <summary>Small free-floating list of reusable views.</summary>
    public static void ShowQuickViews()
    {
        if (_quickSet is null)
        {
            _quickView = new ClipperPalette(true);
            _quickSet = new PaletteSet("Clipper · Quick views", new Guid("08c926a7-b7a4-4381-9735-6f3234533659"))
            {
                MinimumSize = new Size(250, 320),
                Size = new Size(285, 450),
                KeepFocus = true,
                DockEnabled = DockSides.None,
                Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu
            };
            _quickSet.AddVisual("Quick views", _quickView);
            // Setting Dock to None keeps the quick set floating, matching its DockEnabled of None.
            _quickSet.Dock=DockSides.None;
        }
        _quickSet.Visible = true;
        _quickView.Refresh(false);
    }
    /// <summary>
    /// Hides the quick set when it is visible; otherwise shows it, creating it if needed.
    /// </summary>
    public static void ToggleQuickViews()
    {
        if (_quickSet?.Visible == true) _quickSet.Visible=false;
        else ShowQuickViews();
    }

    /// <summary>Raised before drawing interaction starts, so the palette cannot stay focused while AutoCAD accepts input.</summary>
    public static event System.Action? DrawingInteractionStarting;

    /// <summary>Temporarily release palette focus while drawing; restore focus afterwards.</summary>
    public static void DrawingInteraction(System.Action action)
    {
        DrawingInteractionStarting?.Invoke();
        // KeepFocus is turned off on both sets so input reaches the drawing, and the finally block
        // restores it even when the action throws.
        if (_set is not null) _set.KeepFocus = false;
        if (_quickSet is not null) _quickSet.KeepFocus = false;
        try { action(); }
        finally
        {
            if (_set is not null) _set.KeepFocus = true;
            if (_quickSet is not null) _quickSet.KeepFocus = true;
        }
    }

    /// <summary>
    /// Unsubscribes the close handler, shuts down both views before disposing their sets, and
    /// clears all active views. The nulled fields let Show and ShowQuickViews create the sets
    /// again.
    /// </summary>
    public static void Shutdown()
    {
        Application.DocumentManager.DocumentToBeDestroyed -= DocumentClosing;
        _view?.Shutdown();
        _quickView?.Shutdown();
        _set?.Dispose(); _set = null; _view = null;
        _quickSet?.Dispose(); _quickSet = null; _quickView = null;
        ActiveViews.Clear();
    }
}
