/*
 * Exposes the clipper's command entry points and runs each through Guard, which checks the feature
 * license first (Restore skips it) and reports any exception to the palette and to the active
 * drawing's command line instead of rethrowing it. Dispatch and DispatchAsync remember the active
 * document, then run the action inside AutoCAD's command context and refuse to run it if a
 * different drawing has become active by then. SameDocument decides whether two document
 * references denote the same drawing.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Plant3DClipper.Core;
using Plant3DClipper.UI;
using Plant3DToolkit.Licensing;
using Exception = System.Exception;

namespace Plant3DClipper;

public static class Commands
{
    public static string DragFaceShortcutLabel { get; set; } = "RKCLIPPER_EDIT";

    /// <summary>
    /// Two nulls count as the same and one null does not; otherwise the documents match if they are
    /// the same object or share a non-zero native database pointer, and any exception while reading
    /// Database yields false.
    /// </summary>
    internal static bool SameDocument(Autodesk.AutoCAD.ApplicationServices.Document? left, Autodesk.AutoCAD.ApplicationServices.Document? right)
    {
        if (left is null || right is null) return ReferenceEquals(left, right);
        if (ReferenceEquals(left, right)) return true;
        try { return left.Database.UnmanagedObject != IntPtr.Zero && left.Database.UnmanagedObject == right.Database.UnmanagedObject; }
        catch { return false; }
    }

    public static void Show() => Guard(ClipperPaletteManager.Show);
    /// <summary>
    /// BeginActivation runs before the selection, and the active preset is cleared only when
    /// FromSelection returns true.
    /// </summary>
    public static void FromSelection() => Guard(() => { ClipperPaletteManager.BeginActivation(); if (ClipperService.FromSelection()) ClipperPaletteManager.SetActivePreset(null); });
    public static void ShowQuickViews() => Guard(ClipperPaletteManager.ShowQuickViews);
    public static void DrawBox() => Guard(() => { ClipperPaletteManager.BeginActivation(); ClipperPaletteManager.DrawingInteraction(() => { if (ClipperService.DrawBox()) ClipperPaletteManager.SetActivePreset(null); }); });
    public static void EditBox() => Guard(() => ClipperPaletteManager.DrawingInteraction(ClipperService.EditBox));
    /// <summary>
    /// Does nothing when no current box exists.
    /// </summary>
    public static void Apply() => Guard(() => { var box = ClipperService.CurrentBox; if (box != null) ClipperService.Apply(box); });
    /// <summary>
    /// Runs without a license check, so a clip can still be restored when the license is
    /// unavailable.
    /// </summary>
    public static void Restore() => Guard(() => { ClipperPaletteManager.BeginActivation(); ClipperService.Restore(); }, requireLicense: false);
    public static void Zoom() => Guard(ClipperService.Zoom);
    public static bool DrawingHasFocus()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // False when no drawing is open or its window handle lacks input focus.
        return doc is not null && DrawingInputFocus.HasFocus(doc.Window.Handle);
    }

    internal static bool CheckLicense()
    {
        // Failure messages go to the active drawing's command line on a new line, and are dropped
        // if no drawing is open.
        return FeatureLicenseGuard.EnsureLicensed(message =>
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);
        });
    }

    /// <summary>
    /// A failed license check returns without running the action.
    /// </summary>
    internal static void Guard(Action action, bool requireLicense = true)
    {
        if (requireLicense && !CheckLicense())
            return;

        try { action(); }
        catch (Exception exception)
        {
            ClipperPaletteManager.Report(exception.Message);
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\nClipper: " + exception.Message);
        }
    }
    internal static async void Dispatch(Action action, bool requireLicense = true) => await DispatchAsync(action, requireLicense);
    internal static async Task DispatchAsync(Action action, bool requireLicense = true)
    {
        // Captured before the await so the lambda can detect a switch of the active drawing.
        var intended = Application.DocumentManager.MdiActiveDocument;
        if (intended is null) { ClipperPaletteManager.Report("Open a model drawing first."); return; }

        try
        {
            // Command methods must execute inside AutoCAD's command context.
            await Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                // The exception is caught below and reported to the palette only.
                if (!SameDocument(intended, Application.DocumentManager.MdiActiveDocument))
                    throw new InvalidOperationException("The active drawing changed. Repeat the action in the intended drawing.");
                Guard(action, requireLicense);
                return Task.CompletedTask;
            }, null);
        }
        catch (Exception exception) { ClipperPaletteManager.Report(exception.Message); }
    }
}
