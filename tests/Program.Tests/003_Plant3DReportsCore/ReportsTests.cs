/*
 * Runs the Reports core against a temporary plant project. It lists report templates, builds
 * reports through the report creator, keeps each run in a history folder, compares a run with the
 * previous one of the same scope, and chooses where reports are stored. Each test instance opens
 * its own project and document and points the user settings root at a fresh temporary folder.
 * Dispose puts the previous root back, disposes the project and deletes that folder. Templates are
 * XML files written into the project's ReportFiles folder, and drawings are empty files registered
 * as rows of the PnId part's PnPDrawings table.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Plant3DDataBridge.Config;
using Plant3DReports.Core;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.Reports;

public sealed class ReportsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a freshly opened
    /// project and document.
    /// </summary>
    private readonly TestProject _project = new TestProject().Open();
    private readonly Document _doc = AcApp.DocumentManager.NewForHost();
    /// <summary>
    /// A random Guid in "N" format makes the folder name unique to this instance; the folder is not
    /// created here.
    /// </summary>
    private readonly string _userSettings = Path.Combine(Path.GetTempPath(), "gv-reports-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is read before the constructor changes the root, so Dispose can restore the value that
    /// was set before the test.
    /// </summary>
    private readonly string _savedUserSettingsRoot = ConfigManager.UserSettingsRoot;

    public ReportsTests()
    {
        // The shared admin folder pointer lives in the user's settings: keep it apart from the machine's.
        ConfigManager.UserSettingsRoot = _userSettings;
        // Template writes into this folder, and the catalogue lists the templates it finds there.
        Directory.CreateDirectory(Path.Combine(_project.Folder, "ReportFiles"));
    }

    public void Dispose()
    {
        ConfigManager.UserSettingsRoot = _savedUserSettingsRoot;
        _project.Dispose();
        // An IOException while deleting the temporary folder is swallowed, so cleanup cannot fail
        // the test.
        try { Directory.Delete(_userSettings, true); } catch (IOException) { }
    }

    /// <summary>
    /// The default XML is a minimal configuration with OneReportPerDrawing output; one test passes
    /// other XML to get a broken template.
    /// </summary>
    private string Template(string name, string xml = "<ReportConfiguration><OutputType>OneReportPerDrawing</OutputType></ReportConfiguration>")
    {
        var path = Path.Combine(_project.Folder, "ReportFiles", name);
        File.WriteAllText(path, xml);
        return path;
    }

    /// <summary>A drawing file registered in the P&amp;ID part.</summary>
    private string Drawing(string name)
    {
        var path = Path.Combine(_project.Folder, "PnId", name);
        File.WriteAllText(path, "");
        // The Path column stays empty; the relative path, for example PnId/P-001.dwg, is what the
        // drawing catalogue shows after "P&ID: ".
        _project.Sql("PnId", "INSERT INTO PnPDrawings (Path, PnPRelativePath, Dwg) VALUES ('', @p0, @p1)", "PnId/" + name, name);
        return path;
    }

    /// <summary>
    /// The template must be in the workspace's list, or Single throws. A build with no drawings and
    /// a build naming drawings have different scopes, which the previous-run lookup keeps apart.
    /// </summary>
    private static Task<ReportRun> Build(ReportWorkspace workspace, string template, params string[] drawings) =>
        ReportCreatorService.BuildAsync(workspace.History, workspace.CreatorExe, workspace.ProjectFolder,
            workspace.Templates().Single(t => t.FilePath == template), drawings);

    [Fact]
    public void TemplateCatalogue_ListsProjectTemplatesAndTheUsersOwn()
    {
        Template("Valves.rcfx");
        Template("Lines.rcf");
        File.WriteAllText(Path.Combine(_project.Folder, "ReportFiles", "readme.txt"), "");
        var fakeInstall = Path.Combine(_project.Folder, "AutoCAD 2026", "PLNT3D", "PnPReportCreator.exe");
        // Only .rcfx and .rcf files are listed, named without their extension, so readme.txt is
        // skipped; Lines comes before Valves although Valves was written first.
        Assert.Equal(new[] { "Lines", "Valves" }, ReportCreatorService.Catalog(_project.Folder, fakeInstall).Select(t => t.Name));

        // The Reports window's catalogue: the creator stand-in is found in PLNT3D beside the host API,
        // and templates the user added join the list while their files exist.
        var workspace = ReportWorkspace.Open(_doc);
        // Opening the workspace locates the creator executable beside the host.
        Assert.True(File.Exists(workspace.CreatorExe));
        var own = Path.Combine(_userSettings, "Mine.rcfx");
        Directory.CreateDirectory(_userSettings);
        File.WriteAllText(own, "<ReportConfiguration/>");
        // User templates are recorded in the history; Gone.rcfx has no file, so only Mine joins
        // the list, after the project templates.
        workspace.History.AddTemplate(own);
        workspace.History.AddTemplate(Path.Combine(_userSettings, "Gone.rcfx"));
        Assert.Equal(new[] { "Lines", "Valves", "Mine" }, workspace.Templates().Select(t => t.Name));
    }

    [Fact]
    public async Task Build_ThroughTheReportCreator_LandsInHistory()
    {
        var template = Template("Drawings.rcfx");
        var selected = Drawing("P-001.dwg");
        // The second drawing is registered but not passed to the build.
        Drawing("P-002.dwg");
        Assert.Equal(new[] { "P&ID: PnId/P-001.dwg", "P&ID: PnId/P-002.dwg" }, ReportDrawingCatalog.Load().Select(d => d.DisplayName));

        var workspace = ReportWorkspace.Open(_doc);
        var run = await Build(workspace, template, selected);

        // Without storage settings, the history lives under the project's Related Files folder.
        Assert.Equal(Path.Combine(_project.Folder, "Related Files", "GarmeVia", "Reports"), workspace.History.Root);
        Assert.Equal("report.xlsx", Path.GetFileName(run.ReportFile));
        Assert.Equal(run.DirectoryPath, workspace.History.Load().Single().DirectoryPath);
        // The run records the selected drawing by its full path.
        Assert.Equal(new[] { Path.GetFullPath(selected) }, run.Drawings);
        // The creator reported only the selected drawing.
        var rows = ReportComparison.Compare(run.ReportFile, run.ReportFile, new ComparisonSettings { Keys = new[] { "Drawing" } });
        Assert.Equal(1, rows.Unchanged);
    }

    [Fact]
    public async Task PreviousRun_IsFoundAndComparedByKey()
    {
        var template = Template("Drawings.rcfx");
        Drawing("P-001.dwg");
        var workspace = ReportWorkspace.Open(_doc);
        var first = await Build(workspace, template);
        // The first run of a scope has no previous run.
        Assert.Null(workspace.History.Previous(first));
        Drawing("P-002.dwg");
        var second = await Build(workspace, template);
        // Another scope is another baseline.
        var scoped = await Build(workspace, template, Path.Combine(_project.Folder, "PnId", "P-001.dwg"));

        Assert.Equal(first.DirectoryPath, workspace.History.Previous(second)!.DirectoryPath);
        Assert.Null(ReportComparison.CompareWithPrevious(workspace.History, scoped, new ComparisonSettings(), ""));
        // Columns listed as Ignored are left out when the runs are compared.
        var settings = new ComparisonSettings { Keys = new[] { "Drawing" }, Ignored = new[] { "Relative Path" } };
        var result = ReportComparison.CompareWithPrevious(workspace.History, second, settings, "checked");

        // P-002 is the only key that is new in the second run; P-001 appears in both runs and
        // counts as unchanged.
        Assert.Equal(new[] { "P-002" }, result!.Added);
        Assert.Empty(result.Removed);
        Assert.Equal(1, result.Unchanged);
        var comparison = File.ReadAllText(Path.Combine(second.DirectoryPath, "comparison.json"));
        // comparison.json is JSON, so each backslash of the first run's path appears doubled in
        // it.
        Assert.Contains(first.DirectoryPath.Replace("\\", "\\\\"), comparison);
        Assert.Contains("checked", comparison);
        // The comparison settings used are saved for the template and read back by its path.
        Assert.Equal(new[] { "Drawing" }, workspace.History.LoadSettings(template).Keys);
        // Tag is not a column of these reports, so a comparison keyed on it is refused.
        Assert.Throws<InvalidDataException>(() => ReportComparison.Compare(first.ReportFile, second.ReportFile, new ComparisonSettings { Keys = new[] { "Tag" } }));
    }

    [Fact]
    public async Task FailedOrCancelledBuild_LeavesNoHistory()
    {
        var workspace = ReportWorkspace.Open(_doc);
        var broken = Template("Broken.rcfx", "<Other/>");
        // A template whose root is <Other/> is rejected with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => Build(workspace, broken));
        var template = Template("Drawings.rcfx");
        using var cancel = new CancellationTokenSource();
        cancel.Cancel();
        // The token is cancelled before the call, and ThrowsAny also accepts
        // TaskCanceledException, a subclass. The template is built directly, so it need not be in
        // the catalogue.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ReportCreatorService.BuildAsync(workspace.History,
            workspace.CreatorExe, workspace.ProjectFolder, new ReportTemplate { FilePath = template }, null, cancel.Token));
        // A drawing path with no file behind it makes the build fail with FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Build(workspace, template, Path.Combine(_project.Folder, "missing.dwg")));

        Assert.Empty(workspace.History.Load());
        // GetDirectories needs the History folder to exist, and none of the three failed builds
        // may have left a run folder in it.
        Assert.Empty(Directory.GetDirectories(Path.Combine(workspace.History.Root, "History")));
    }

    [Fact]
    public void StorageSettings_SaveAndResolvePerMode()
    {
        var storage = PlantReportStorage.ForDocument(_doc);
        var (settings, source) = storage.Load();
        // With no saved settings, the mode defaults to the project's Related Files.
        Assert.Equal(ReportStorageMode.RelatedFiles, settings.Mode);
        Assert.Equal("Default: project Related Files", source);
        // No shared admin folder is configured yet, so there is no shared settings path, and
        // SharedProject mode cannot be resolved.
        Assert.Null(storage.SharedSettingsPath);
        Assert.Throws<InvalidOperationException>(() => storage.Resolve(new ReportStorageSettings { Mode = ReportStorageMode.SharedProject }));

        // Personal folder: absolute only, one folder per project inside it.
        var personal = Path.Combine(_userSettings, "MyReports");
        // A relative personal folder is refused, and nothing is written to the user settings file.
        Assert.Throws<InvalidDataException>(() => storage.SaveUser(new ReportStorageSettings { Mode = ReportStorageMode.PersonalFolder, PersonalFolder = "relative" }));
        Assert.False(File.Exists(storage.UserSettingsPath));
        storage.SaveUser(new ReportStorageSettings { Mode = ReportStorageMode.PersonalFolder, PersonalFolder = personal });
        (settings, source) = storage.Load();
        Assert.Equal("Personal settings for this project", source);
        // The path resolves to personal/ProjectKey/Reports, and a newly opened workspace uses that
        // same root for its history.
        Assert.Equal(Path.Combine(personal, storage.ProjectKey, "Reports"), storage.Resolve(settings));
        Assert.Equal(storage.Resolve(settings), ReportWorkspace.Open(_doc).History.Root);

        // Shared project folder, once the shared admin folder is configured; personal settings win.
        var shared = Path.Combine(_userSettings, "Admin");
        ConfigManager.SetCustomConfigRoot(_doc, shared);
        // The storage is made again so that it sees the shared admin folder just configured.
        storage = PlantReportStorage.ForDocument(_doc);
        // Personal-folder mode cannot be exported as the shared settings.
        Assert.Throws<InvalidOperationException>(() => storage.ExportShared(new ReportStorageSettings { Mode = ReportStorageMode.PersonalFolder, PersonalFolder = personal }));
        storage.ExportShared(new ReportStorageSettings { Mode = ReportStorageMode.SharedProject });
        // After the export, the personal settings saved earlier still decide the source.
        Assert.Equal("Personal settings for this project", storage.Load().Source);
        // FollowShared makes the shared settings the source, which resolves to Reports under the
        // shared project folder.
        storage.FollowShared();
        (settings, source) = storage.Load();
        Assert.Equal("Shared project settings", source);
        Assert.Equal(Path.Combine(ConfigManager.GetConfiguredSharedProjectResolution(_doc)!.ProjectFolderPath, "Reports"), storage.Resolve(settings));
    }

    [Fact]
    public void Storage_NeedsAnOpenProject()
    {
        PlantApplicationClose();
        // Without a project, both the storage and the drawing catalogue refuse to start.
        Assert.Throws<InvalidOperationException>(() => PlantReportStorage.ForDocument(_doc));
        Assert.Throws<InvalidOperationException>(() => ReportDrawingCatalog.Load());
    }

    /// <summary>
    /// Opening a null project leaves no current project; Dispose still disposes the test project.
    /// </summary>
    private static void PlantApplicationClose() => Autodesk.ProcessPower.PlantInstance.PlantApplication.OpenProject(null);
}
