/*
 * Implements Insert Model Image. The user picks a PNG, starting in the project's pictures folder
 * when one exists, and the file is passed to the -ATTACH command for the user to finish.
 * Cancelling that command is ignored, and other errors are written to the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;

namespace Plant3DQuickIso.ModelImages;

public static class ModelImageInsertion
{
    /// <summary>
    /// Because this method is async void, its exceptions are caught here; no caller observes them.
    /// </summary>
    public static async void Insert()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        Autodesk.AutoCAD.EditorInput.Editor editor = document.Editor;
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Insert Model Image",
                Filter = "PNG images (*.png)|*.png",
                CheckFileExists = true,
                InitialDirectory = GetInitialDirectory(document.Name)
            };
            if (dialog.ShowDialog() != true)
                return;
            // The extension is checked again because the dialog filter alone does not force it.
            if (!string.Equals(Path.GetExtension(dialog.FileName), ".png",
                               StringComparison.OrdinalIgnoreCase))
            {
                editor.WriteMessage("\nInsert Model Image: Select a PNG image.\n");
                return;
            }

            // Each backslash argument pauses the command for the user to answer the next prompt.
            await editor.CommandAsync("_.-ATTACH", dialog.FileName, "\\", "\\", "\\");
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == ErrorStatus.UserBreak)
        {
            // Command cancel is not a failure.
        }
        catch (System.Exception ex)
        {
            editor.WriteMessage($"\nInsert Model Image: {ex.Message}\n");
        }
    }

    private static string GetInitialDirectory(string drawingName)
    {
        var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
        // Tries the pictures folder, then the older Modelbilleder folder, then the project root,
        // and finally the drawing's own folder.
        if (project != null &&
            Plant3DToolkit.ProjectFiles.RelatedProjectFiles.GetCurrentRoot(project.ProjectFolderPath)
                is string root)
        {
            string pictures = ModelImageFiles.GetOutputDirectory(root);
            if (Directory.Exists(pictures))
                return pictures;
            string legacy = Path.Combine(root, "GarmeVia", "Modelbilleder");
            if (Directory.Exists(legacy))
                return legacy;
            if (Directory.Exists(root))
                return root;
        }

        // A drawing name without a rooted path has no folder to offer, so an empty string leaves
        // the dialog's default.
        return Path.IsPathRooted(drawingName)
            ? Path.GetDirectoryName(drawingName) ?? ""
            : "";
    }
}
