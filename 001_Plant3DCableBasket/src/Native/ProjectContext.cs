/*
 * Checks that the active drawing is a saved, registered model in the open Plant project, and
 * locates the project and content folders. Each failed check throws InvalidOperationException with
 * a message for the user.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using PlantApp = Autodesk.ProcessPower.PlantInstance.PlantApplication;
using PnpProject = Autodesk.ProcessPower.ProjectManager.Project;

namespace Plant3DCableBasket.Native;

/// <summary>Validates current Plant context using only documented platform properties.</summary>
internal static class ProjectContext
{
    /// <summary>Requires a saved, registered Piping drawing; unit rules stay explicit per component.</summary>
    internal static void Require(Document document, bool allowInches = false)
    {
        // Rejects a document other than the active one, or one whose name is not an existing file
        // with a fully qualified path.
        if (document != Application.DocumentManager.MdiActiveDocument ||
            !Path.IsPathFullyQualified(document.Name) || !File.Exists(document.Name))
            throw new InvalidOperationException("Open a saved Plant 3D model drawing in the current project.");
        // A null project, a missing or differently typed Piping part, or a drawing id of zero or
        // less all fail here, so later steps can rely on a registered model drawing.
        if ((PlantApp.CurrentProject ?? throw new InvalidOperationException("Open a Plant 3D project first.")).ProjectParts["Piping"] is not PnpProject pipingProject ||
            pipingProject.DataLinksManager.GetDrawingId(document.Database) <= 0)
            throw new InvalidOperationException("The active drawing must be registered as a 3D model in the current Plant project.");
        // With allowInches false only millimetres pass; with it true, millimetres or inches pass,
        // so an inch drawing fails only the legacy path.
        if (document.Database.Insunits != UnitsValue.Millimeters && (!allowInches || document.Database.Insunits != UnitsValue.Inches))
            throw new InvalidOperationException(allowInches
                ? "Cable Tray requires a millimetre or inch drawing (INSUNITS = 4 or 1)."
                : "Legacy native cable basket routing requires a millimetre drawing.");
    }

    internal static string ProjectFolder => PlantApp.CurrentProject?.ProjectFolderPath is { Length: > 0 } folder &&
        Path.IsPathFullyQualified(folder) && Directory.Exists(folder)
        ? Path.GetFullPath(folder)
        : throw new InvalidOperationException("Open a local Plant project with an accessible project folder.");

    /// <summary>Uses Plant's canonical content folder.</summary>
    internal static string CustomScriptsFolder
    {
        get
        {
            string? variable = null;
            // A failed read leaves the variable null, so resolution falls through to the registry
            // and default-folder sources.
            try { variable = Application.GetSystemVariable("PLANTCONTENTFOLDER") as string; }
            catch { }
            // The system drive is the root of the system directory, for example C:\ when that
            // directory is C:\Windows\System32.
            var resolved = ContentFolderResolver.Resolve(variable, HostApplicationServices.Current.MachineRegistryProductRootKey, Application.Version,
                Path.GetPathRoot(Environment.SystemDirectory)!, ReadContentRegistry, Directory.Exists);
            if (resolved is null)
                throw new InvalidOperationException("Plant's content folder could not be resolved from this product's PLANTCONTENTFOLDER registration or its release-specific default folder.");
            var folder = Path.Combine(resolved, "CPak Common", "CustomScripts");
            if (!Directory.Exists(folder)) throw new InvalidOperationException($"Install and register the basket scripts in this Plant installation's CustomScripts folder: {folder}");
            return folder;
        }
    }

    /// <summary>Degrades an unavailable/protected exact key to the built-in resolver decision.</summary>
    private static string? ReadContentRegistry(string path)
    {
        // Reads the key's default value; a missing key or a non-string value gives null, and
        // access errors are swallowed the same way.
        try { using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path); return key?.GetValue("") as string; }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
}
