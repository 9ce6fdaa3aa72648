using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DDrawingRegister.Config;

namespace Plant3DDrawingRegister.Core;

public sealed record DrawingCreationResult(
    string DrawingGuid,
    string DrawingPath,
    string DrawingName,
    Document? Document);

public static class DrawingRegisterService
{
    public static DrawingCreationResult CreateDrawing(
        DrawingTypeConfig config,
        PlantProjectContext context,
        ProjectFolderInfo folder,
        string finalDrawingName)
    {
        var templatePath = ResolveTemplate(config, context, folder);
        // The target is always the resolved folder path joined with the exact file name, so the
        // caller must pass a name already normalized with its .dwg extension.
        var targetPath = Path.Combine(folder.ResolvedPath, finalDrawingName);

        // The file check is deliberately re-run immediately before the write.
        if (File.Exists(targetPath))
            throw new IOException("The target drawing already exists: " + targetPath);

        // Creates any missing folders on the path; this is a no-op when the folder already exists.
        Directory.CreateDirectory(folder.ResolvedPath);

        // Set only after Plant returns a GUID; until then, any failure deletes the partly created
        // file so the drawing number stays free.
        var fileCreated = false;
        try
        {
            // Read the template into a side database, save it as the exact
            // drawing number, then register that new DWG.
            using (var database = new Database(false, true))
            {
                database.ReadDwgFile(templatePath, FileShare.Read, true, null);
                // Loads the whole template into memory and releases the template file before the
                // save.
                database.CloseInput(true);
                database.SaveAs(targetPath, DwgVersion.Newest);
            }

            var reportedAsAlreadyRegistered = false;
            var referencePolicyBlocksRegister = false;
            // The two ref flags are only read when no GUID comes back, to explain why registration
            // failed.
            var drawingGuid = context.ProjectPart.AddPnPDrawingFile(
                targetPath,
                folder.RegistrationGuid,
                "",
                false,
                ref reportedAsAlreadyRegistered,
                ref referencePolicyBlocksRegister);

            // A null GUID is treated as a failure even when Plant reports no
            // specific condition and the file exists on disk.
            if (string.IsNullOrWhiteSpace(drawingGuid))
            {
                var reason = reportedAsAlreadyRegistered
                    ? "Plant reports that the drawing is already registered."
                    : referencePolicyBlocksRegister
                        ? "The template contains project-incompatible external references."
                        : "Plant 3D did not return a drawing GUID.";
                throw new InvalidOperationException(
                    "The drawing was created but could not be registered. " + reason);
            }

            fileCreated = true;
            // Runs after fileCreated is set, so a failing project save leaves the registered file
            // on disk.
            context.ProjectPart.Save();

            // Opening is optional. Registration must remain successful even if
            // AutoCAD declines to open this drawing.
            // If AutoCAD opened the created drawing, pass that concrete Document
            // back to the caller. Otherwise keep the null result.
            Document? openedDocument = null;
            try
            {
                openedDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(targetPath, false);
            }
            catch
            {
                // Keep the created and registered drawing successful even if
                // AutoCAD cannot open it.
            }

            // Ask the project explorer to rescan so the new drawing shows up.
            try
            {
                // Falls back to the active document when opening failed, so the refresh can still
                // be sent.
                var document = openedDocument ?? Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The trailing space completes the command; activate must be true for the command
                // to run in that document.
                document?.SendStringToExecute("_.REFRESHPMESW ", activate: true, wrapUpInactiveDoc: false,
                    echoCommand: false);
            }
            catch
            {
                // The refresh is a convenience only; the drawing is already registered.
            }

            return new DrawingCreationResult(drawingGuid, targetPath, finalDrawingName, openedDocument);
        }
        catch
        {
            // Once the drawing is registered, the file is kept even if a later step throws.
            if (!fileCreated)
            {
                try
                {
                    if (File.Exists(targetPath))
                        File.Delete(targetPath);
                }
                catch
                {
                    // The original failure is more useful than a cleanup failure.
                }
            }

            // Rethrows the original exception with its stack trace, not any cleanup error.
            throw;
        }
    }

    /// <summary>
    /// Each candidate is skipped when it is blank or missing on disk; the first usable one is
    /// returned as a full path.
    /// </summary>
    private static string ResolveTemplate(
        DrawingTypeConfig config,
        PlantProjectContext context,
        ProjectFolderInfo folder)
    {
        // Configured template first, then the folder's template, then the
        // project default template.
        foreach (var candidate in new[]
                 {
                     config.TemplatePath,
                     folder.TemplatePath,
                     context.ProjectPart.DwtTemplateFile
                 })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                return Path.GetFullPath(candidate);
        }

        // Reached only when all three candidates are blank or inaccessible.
        throw new FileNotFoundException(
            "No accessible " + context.Kind.DisplayName() +
            " drawing template was found for the selected project folder.");
    }
}
