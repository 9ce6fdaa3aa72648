/*
 * Registers files written under a project's Misc folder with RelatedProjectFiles and checks what
 * the Misc part records after the project is opened again. SaveOutput writes a placeholder file
 * below Misc and returns its full path. The first test follows one file through registration,
 * reopening, folder lookup and a repeat registration. The second collects the refusals: a path
 * outside Misc, a missing file, a folder other than the open project's, and a project with no Misc
 * part.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DToolkit.ProjectFiles;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.Shared;

public class RelatedProjectFilesTests
{
    private static string SaveOutput(TestProject project, string relative)
    {
        var path = Path.Combine(project.Folder, "Misc", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "image");
        return path;
    }

    [Fact]
    public void A_registered_file_is_found_again_in_its_folder_after_the_project_reopens()
    {
        // Registered files must sit inside the Misc part's folder.
        using var project = new TestProject("PnId", "Piping", "Misc").Open();
        var image = SaveOutput(project, Path.Combine("Model Images", "Area 1", "view.png"));

        Assert.True(RelatedProjectFiles.TryRegister(PlantApplication.CurrentProject!, image, out var error), error);

        // Opening the folder again reloads the project, so the lookups below see the saved
        // registration.
        project.Open();
        var misc = (MiscProject)PlantApplication.CurrentProject!.ProjectParts["Misc"]!;
        var file = misc.FindProjectFileByPath(image);
        Assert.NotNull(file);
        // Model Images/Area 1 maps to a child folder under a root-level child folder (null
        // parent), and the file must sit in the inner one.
        var area = misc.GetChildFolder(misc.GetChildFolder(null, "Model Images")!.Guid, "Area 1");
        Assert.Equal(area!.Guid, file!.Folder);
        // Registering again finds the existing link: no error and no second entry.
        Assert.Null(RelatedProjectFiles.RegisterOutputs(project.Folder, image));
        Assert.Equal("", RelatedProjectFiles.OutputWarning(image));
        // A single File element in the part XML shows the repeat registration added nothing.
        Assert.Single(XDocument.Load(misc.ProjectXmlFile).Descendants("File"));
    }

    [Fact]
    public void Files_outside_the_root_missing_files_and_another_project_are_refused()
    {
        using var project = new TestProject("PnId", "Piping", "Misc").Open();
        // Piping lies inside the project folder but outside Misc, which counts as outside the
        // root.
        var outside = Path.Combine(project.Folder, "Piping", "out.pdf");
        File.WriteAllText(outside, "pdf");

        Assert.False(RelatedProjectFiles.TryRegister(PlantApplication.CurrentProject!, outside, out var error));
        Assert.Contains("outside", error);
        Assert.False(RelatedProjectFiles.TryRegister(PlantApplication.CurrentProject!, Path.Combine(project.Folder, "Misc", "gone.pdf"), out error));
        Assert.Contains("unavailable", error);
        // The folder passed in is not the open project's folder, so the output is not registered.
        Assert.Equal("The project that owns the output is no longer active.",
            RelatedProjectFiles.RegisterOutputs(Path.Combine(project.Folder, "other"), SaveOutput(project, "a.pdf")));
        // Without a Related Files part the warning names the failure.
        using var bare = new TestProject("PnId", "Piping").Open();
        // This project has only PnId and Piping, so there is no Misc part to register into.
        Assert.False(RelatedProjectFiles.TryRegister(PlantApplication.CurrentProject!, Path.Combine(bare.Folder, "x.pdf"), out error));
        Assert.Contains("Related Files", error);
    }
}
