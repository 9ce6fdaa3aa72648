/*
 * Tests saving and loading clip presets through ClipPresetContext and ClipPresetStore in three
 * scopes: one drawing, one user within a project, and a shared folder. The constructor opens a
 * TestProject, makes a unique temp folder and points ConfigManager.UserSettingsRoot into it.
 * Dispose closes the documents, resets HostIO, puts the settings root back and deletes the folder.
 * SavedDrawing and View build an opened, saved drawing and a preset whose Box.MaxX tells presets
 * apart. The tests check round trips, file locations, and refusals of duplicates, scope changes,
 * files from another project and a broken shared file.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Plant3DClipper.Models;
using Plant3DClipper.Storage;
using Plant3DDataBridge.Config;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace Program.Tests.Clipper;

/// <summary>Saved clip views: per drawing, per user in the project, and in the shared project folder.</summary>
public sealed class ClipPresetTests : IDisposable
{
    private readonly TestProject _project = new TestProject("Piping");
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "gv-019-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The static root is captured before the constructor overwrites it, so Dispose can restore it
    /// and later tests see the usual settings.
    /// </summary>
    private readonly string _savedSettings = ConfigManager.UserSettingsRoot;

    public ClipPresetTests()
    {
        Directory.CreateDirectory(_temp);
        ConfigManager.UserSettingsRoot = Path.Combine(_temp, "settings");
        _project.Open();
    }

    public void Dispose()
    {
        AcApp.DocumentManager.CloseAllForHost();
        HostIO.Reset();
        ConfigManager.UserSettingsRoot = _savedSettings;
        _project.Dispose();
        // A locked or vanished file during cleanup is ignored, so it cannot fail a test that has
        // already passed.
        try { Directory.Delete(_temp, true); } catch (IOException) { }
    }

    /// <summary>
    /// Creates a document, saves it to path (creating its folder first) and reopens the file. The
    /// tests then read MdiActiveDocument and rely on the reopened file being the active document.
    /// </summary>
    private static Document SavedDrawing(string path)
    {
        var doc = AcApp.DocumentManager.NewForHost();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        doc.Database.SaveAs(path, DwgVersion.Current);
        return AcApp.DocumentManager.OpenForHost(path);
    }

    /// <summary>
    /// Both scope flags default to false, so a bare call makes a drawing-only preset. Only MaxX
    /// varies between calls.
    /// </summary>
    private static ClipPreset View(string name, bool project = false, bool shared = false, double maxX = 10) => new ClipPreset
    {
        Name = name, ProjectScope = project, Shared = shared,
        Box = new ClipBox { MaxX = maxX, MaxY = 5, MaxZ = 3, ColorIndex = 3 },
        Camera = new ClipViewCamera { DirectionZ = 1, Width = 20, Height = 10 },
    };

    [Fact]
    public void ViewsRoundTripPerScope_AndDrawingViewsStayWithTheirDrawing()
    {
        // Giving the drawing a custom config root sends shared presets to temp/shared. This is why
        // the context then reports shared support.
        ConfigManager.SetCustomConfigRoot(SavedDrawing(Path.Combine(_project.Folder, "Piping", "A.dwg")), Path.Combine(_temp, "shared"));
        var a = ClipPresetContext.Create(AcApp.DocumentManager.MdiActiveDocument, _project.Folder);
        Assert.True(a.SupportsProjectScope && a.SupportsShared);

        a.Save(View("Drawing view"));
        a.Save(View("Project view", project: true, maxX: 20));
        a.Save(View("Shared view", shared: true, maxX: 30));

        var reloaded = ClipPresetContext.Create(AcApp.DocumentManager.MdiActiveDocument, _project.Folder).Load();
        // A preset saved with only Shared set comes back with ProjectScope true as well. So the
        // expected tuple for "Shared view" is (true, true, 30).
        Assert.Equal(new[] { ("Drawing view", false, false, 10.0), ("Project view", true, false, 20.0), ("Shared view", true, true, 30.0) },
            reloaded.Select(p => (p.Name, p.ProjectScope, p.Shared, p.Box.MaxX)).OrderBy(p => p.Name));
        Assert.Equal(20, reloaded.Single(p => p.Name == "Project view").Camera!.Width);
        // The per-user file sits under the project's Related Files/Custom plugins/Users folder.
        Assert.StartsWith(Path.Combine(_project.Folder, "Related Files", "Custom plugins", "Users"), a.FilePath);
        Assert.StartsWith(Path.Combine(_temp, "shared"), a.SharedFilePath);

        // Opening B makes it the active drawing. Its load keeps the project and shared views but
        // not A's drawing-only view.
        SavedDrawing(Path.Combine(_project.Folder, "Piping", "B.dwg"));
        var b = ClipPresetContext.Create(AcApp.DocumentManager.MdiActiveDocument, _project.Folder).Load();
        Assert.Equal(new[] { "Project view", "Shared view" }, b.Select(p => p.Name).OrderBy(n => n));
    }

    [Fact]
    public void WithoutAProject_ViewsAreKeptBesideTheDrawing()
    {
        string drawing = Path.Combine(_temp, "Loose", "C.dwg");
        // A null project folder means there is no project, so only drawing scope can work.
        var store = new ClipPresetStore(drawing, null, "DOMAIN\\someone");
        var view = View("Loose view");
        store.Save(view);
        view.Box.MaxZ = 7;
        // Saving the same preset again after changing MaxZ replaces the entry; Assert.Single below
        // shows there is one entry, and it has MaxZ 7.
        store.Save(view);

        var loaded = Assert.Single(new ClipPresetStore(drawing, null, "DOMAIN\\someone").Load());
        Assert.Equal(7, loaded.Box.MaxZ);
        Assert.StartsWith(Path.Combine(_temp, "Loose", ".GarmeVia", "Clipper"), store.FilePath);
        // With no project, a project-scoped preset is refused on save.
        Assert.Throws<InvalidOperationException>(() => store.Save(View("Project view", project: true)));
        // A bare relative drawing path is refused when the store is built, since there is no
        // folder to keep views beside.
        Assert.Throws<InvalidOperationException>(() => new ClipPresetStore("C.dwg", null, "someone"));
    }

    [Fact]
    public void DuplicateNamesAndScopeChanges_AreRefused()
    {
        var store = new ClipPresetStore(Path.Combine(_project.Folder, "Piping", "A.dwg"), _project.Folder, "someone");
        var first = View("Pumps", project: true);
        store.Save(first);

        // Names clash regardless of case and trailing spaces: "PUMPS " collides with "Pumps".
        Assert.Throws<InvalidOperationException>(() => store.Save(View("PUMPS ", project: true)));
        first.ProjectScope = false;
        // A saved preset cannot switch from project to drawing scope by being saved again.
        Assert.Throws<InvalidOperationException>(() => store.Save(first));
        // A blank name fails as InvalidDataException, not InvalidOperationException.
        Assert.Throws<InvalidDataException>(() => store.Save(View(" ")));
    }

    [Fact]
    public void FileOfAnotherProject_IsRefusedAndLeftAlone()
    {
        var store = new ClipPresetStore(Path.Combine(_project.Folder, "Piping", "A.dwg"), _project.Folder, "someone");
        store.Save(View("Here", project: true));
        string other = Path.Combine(_temp, "Other");
        var copied = new ClipPresetStore(Path.Combine(other, "Piping", "A.dwg"), other, "someone");
        Directory.CreateDirectory(Path.GetDirectoryName(copied.FilePath)!);
        // The copy gives the second project a preset file that belongs to the first project.
        File.Copy(store.FilePath, copied.FilePath);

        Assert.Throws<InvalidDataException>(() => copied.Load());
        Assert.Throws<InvalidDataException>(() => copied.Save(View("There", project: true)));
        // The refused save leaves the copied file byte for byte as it was.
        Assert.Equal(File.ReadAllText(store.FilePath), File.ReadAllText(copied.FilePath));
    }

    [Fact]
    public void UnreadableSharedFile_LeavesPersonalViewsLoading()
    {
        // The shared folder and "Folder:x" are passed as given. The store's SharedFilePath then
        // lies under temp/shared.
        var store = new ClipPresetStore(Path.Combine(_project.Folder, "Piping", "A.dwg"), _project.Folder, "someone",
            Path.Combine(_temp, "shared"), "Folder:x");
        store.Save(View("Mine", project: true));
        Directory.CreateDirectory(Path.GetDirectoryName(store.SharedFilePath)!);
        // Writes text that is not valid JSON into the shared file.
        File.WriteAllText(store.SharedFilePath, "{ not json");

        Assert.Equal("Mine", Assert.Single(store.Load()).Name);
        // The shared failure is kept in SharedLoadError rather than thrown, so Load still returns
        // the personal view.
        Assert.NotNull(store.SharedLoadError);
    }
}
