/*
 * Runs the Save Model Image command. It checks for a Plant 3D model drawing and takes the line
 * number from the pickfirst set or a picked entity. It then lets the user capture the current view
 * or an isolated line, and shows a preview that saves into the project's pictures folder. If the
 * line lookup fails, the command falls back to the drawing name and a whole-view capture. The
 * isolated path changes the view and selection and waits for the user. It then captures and
 * restores view, selection and display in finally blocks. The saved file is registered with
 * Project Manager, and a registration failure is reported without losing the file.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Plant3DQuickIso.ModelImages;

/// <summary>
/// Holds a resolved line number, its components in this drawing and how many other drawings the
/// project links the line to.
/// </summary>
internal sealed record ModelImageLine(
    string Number,
    IReadOnlyList<ObjectId> Objects,
    int OtherDrawingCount)
{
    /// <summary>
    /// Example: 12 objects and 2 other drawings give "12 line components in the active model
    /// drawing. Project data links the line to 2 other drawing(s)."; with 0 other drawings the
    /// second sentence is left out.
    /// </summary>
    internal string Scope =>
        $"{Objects.Count} line components in the active model drawing." +
        (OtherDrawingCount == 0
            ? ""
            : $" Project data links the line to {OtherDrawingCount} other drawing(s).");
}

public static class ModelImageCommands
{
    public static void Save(bool clippingActive)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        Editor editor = document.Editor;
        try
        {
            var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
            var dataLinks = project?.ProjectParts?["Piping"]?.DataLinksManager;
            // Requires a current project, model space as the active layout (TileMode) and a
            // positive Piping drawing id for this database.
            if (project == null ||
                !document.Database.TileMode ||
                dataLinks == null ||
                dataLinks.GetDrawingId(document.Database) <= 0)
            {
                editor.WriteMessage("\nSave Model Image: Open a model drawing in the active Plant 3D project.\n");
                return;
            }

            string root = Plant3DToolkit.ProjectFiles.RelatedProjectFiles.GetRoot(project);
            string directory = ModelImageFiles.GetOutputDirectory(root);

            // A pickfirst selection serves as the owner candidates and is also kept so it can be
            // reapplied after an isolated capture.
            PromptSelectionResult sameCommandSelection = editor.SelectImplied();
            ObjectId[] preselection = sameCommandSelection.Status == PromptStatus.OK
                ? sameCommandSelection.Value.GetObjectIds()
                : Array.Empty<ObjectId>();
            ObjectId[] ownerCandidates = preselection;
            if (ownerCandidates.Length == 0)
            {
                var target = new PromptEntityOptions(
                    "\nSelect a pipe, fitting or valve for the line number, or press Enter to use the drawing name: ")
                { AllowNone = true };
                PromptEntityResult pick = editor.GetEntity(target);
                // Enter (None) leaves the candidates empty and goes on; any other status, such as
                // Esc, ends the command.
                if (pick.Status == PromptStatus.OK)
                    ownerCandidates = new[] { pick.ObjectId };
                else if (pick.Status != PromptStatus.None)
                    return;
            }

            ModelImageLine line;
            // A lookup error is reported and becomes a null line, which leads to the drawing-name,
            // whole-view path.
            try
            {
                line = PipelineGroupSelection.ResolveModelImageLine(
                    document.Database, dataLinks, ownerCandidates);
            }
            catch (Exception ex)
            {
                editor.WriteMessage($"\nCould not look up the line number. Using the drawing name. {ex.Message}\n");
                line = null;
            }

            if (!TryChooseScope(editor, line, out bool isolate))
                return;

            string suggestion = ModelImageFiles.SuggestCaptureName(directory, document.Name, line?.Number, isolate);
            // isolate can only be true for a non-null line (see TryChooseScope), so line is
            // dereferenced only on that branch.
            string scopeText = isolate ? $"{line.Number} · {line.Scope}" : "Current model view";
            BitmapSource image = isolate
                ? CaptureIsolatedLine(
                    document, line, preselection, clippingActive)
                : ModelImageCapture.Capture(document, clippingActive);
            // CaptureIsolatedLine returns null when its capture prompt is cancelled, and nothing
            // is shown or saved.
            if (image == null)
                return;

            var preview = new ModelImagePreview(image, scopeText, directory, suggestion);
            // Nothing counts as saved unless the preview closes with true and reports a saved
            // path.
            if (Application.ShowModalWindow(preview) != true ||
                preview.SavedPath is not string path)
            {
                return;
            }

            editor.WriteMessage("\nModel image saved to \"" + path + "\". " +
                                "Use Insert Model Image (RKINSERTMODELIMAGE) to place it in a drawing.\n");
            // Registration runs after the file is on disk, so a failure here leaves the image in
            // place.
            if (!Plant3DToolkit.ProjectFiles.RelatedProjectFiles.TryRegister(project, path, out string error))
            {
                editor.WriteMessage($"\nThe image was saved, but could not be added to Project Manager: {error}\n");
            }
        }
        catch (Exception ex)
        {
            editor.WriteMessage($"\nSave Model Image: {ex.Message}\n");
        }
    }

    private static BitmapSource CaptureIsolatedLine(
        Document document,
        ModelImageLine line,
        ObjectId[] preselection,
        bool clippingActive)
    {
        Editor editor = document.Editor;
        // The current view is kept so the finally block can put the camera back after isolation
        // and zoom.
        using var originalView = editor.GetCurrentView();

        try
        {
            // The pickfirst set is cleared while the line is isolated; the original preselection
            // is reapplied in the finally block.
            editor.SetImpliedSelection(Array.Empty<ObjectId>());
            // The using declaration ends the isolation when the try block exits, before the view
            // and selection are restored.
            using var isolation = new ModelImageLineIsolation(document, line.Objects);
            ModelImageCapture.ApplyCaptureStyle(document, clippingActive);
            isolation.Zoom();
            // Regenerates after isolating and zooming so the screen shows that state before the
            // user is prompted.
            RebuildDisplay(editor);

            editor.WriteMessage(
                $"\nIsolated {line.Number}. {line.Scope} " +
                "Existing visibility and Clipper still apply.");
            var options = new PromptKeywordOptions(
                "\nAdjust the view with Shift + middle mouse button to orbit and the wheel to zoom. " +
                "Press Enter to capture")
            { AllowNone = true };
            options.Keywords.Add("Capture");
            options.Keywords.Default = "Capture";
            PromptStatus action = editor.GetKeywords(options).Status;
            // Enter or the Capture keyword captures; any other status, such as Esc, returns null.
            return action == PromptStatus.None || action == PromptStatus.OK
                ? ModelImageCapture.Capture(document, clippingActive)
                : null;
        }
        finally
        {
            // The nested finally still restores the selection and rebuilds the display if
            // restoring the view throws.
            try
            {
                editor.SetCurrentView(originalView);
            }
            finally
            {
                editor.SetImpliedSelection(preselection);
                RebuildDisplay(editor);
            }
        }
    }

    private static void RebuildDisplay(Editor editor)
    {
        // A normal Regen, followed by the REGEN3 command, which also regenerates the 3D graphics.
        editor.Regen();
        editor.Command("_.REGEN3");
    }

    /// <summary>
    /// Prompts only for a resolved line, so ownership lookup failures retain
    /// the established whole-drawing capture path without adding a dialog.
    /// </summary>
    private static bool TryChooseScope(Editor editor, ModelImageLine line, out bool isolate)
    {
        isolate = false;
        if (line is null)
            return true;

        var options = new PromptKeywordOptions($"\nLine {line.Number}. {line.Scope} Capture current view or isolate line {line.Number}")
        { AllowNone = true };
        options.Keywords.Add("Current");
        options.Keywords.Add("Isolate");
        options.Keywords.Default = "Current";
        PromptResult result = editor.GetKeywords(options);

        // Enter accepts the default Current and comes back as None, so isolate stays false; only
        // an explicit Isolate keyword sets it. A cancel returns false, and the command stops.
        isolate = result.Status == PromptStatus.OK && result.StringResult == "Isolate";
        return result.Status == PromptStatus.OK || result.Status == PromptStatus.None;
    }
}
