using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PlantInstance;
using Plant3DDrawingRegister;
using Plant3DDrawingRegister.Config;
using Plant3DDrawingRegister.Core;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.DrawingRegister;

/// <summary>
/// Create Drawing on a project folder the test makes: numbering from the name segments, the
/// copy-register-open work under the create window, and the configuration store.
/// </summary>
public sealed class DrawingRegisterTests : IDisposable
{
    /// <summary>
    /// The project has PnId and Piping parts only, with no Ortho part.
    /// </summary>
    private readonly TestProject _project = new TestProject("PnId", "Piping").Open();

    public void Dispose()
    {
        // Documents are closed first, so no drawing holds a file while the folder is removed.
        Application.DocumentManager.CloseAll();
        HostIO.Reset();
        // The local and user settings files lie outside the project folder, so they are deleted to
        // keep saved settings out of later tests.
        foreach (var path in new[] { DrawingRegisterConfigStore.GetLocalPath(null!), DrawingRegisterConfigStore.GetUserPreferencesPath(null!) })
            if (File.Exists(path)) File.Delete(path);
        _project.Dispose();
    }

    private string PidFolder => Path.Combine(_project.Folder, "PnId");

    private static DrawingTypeConfig PidConfig(string? template = null, DrawingNumberScope scope = DrawingNumberScope.Project)
    {
        var config = DrawingTypeConfig.CreateDefault(DrawingKind.PnId);
        // The default configuration is disabled, and a disabled kind offers no Create Drawing.
        config.Enabled = true;
        config.Scope = scope;
        config.TemplatePath = template;
        return config;
    }

    private string Template()
    {
        var path = Path.Combine(_project.Folder, "Templates", "PID.dwt");
        // A blank new database saved as the template. Its file is later compared byte for byte
        // with the copy.
        using var db = new Database(true, true);
        db.SaveAs(path, DwgVersion.Newest);
        return path;
    }

    /// <summary>Registers a drawing as the project holds it: a file and a PnPDrawings row.</summary>
    private void Existing(string relativeToPart)
    {
        var path = Path.Combine(PidFolder, relativeToPart);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // An empty file is enough, since only the name and the PnPDrawings row count.
        File.WriteAllText(path, "");
        _project.Sql("PnId", "INSERT INTO PnPDrawings (Path, PnPRelativePath, Dwg) VALUES (@p0, @p1, @p2)",
            path, Path.Combine("PnId", relativeToPart), Path.GetFileName(path));
    }

    private static DrawingNumberSnapshot Scan(DrawingTypeConfig config, PlantProjectContext context, ProjectFolderInfo folder)
    {
        // The error text becomes the failure message if the pattern is refused.
        Assert.True(DrawingNamePattern.TryCreate(config, out var pattern, out var error), error);
        return DrawingNumberCatalog.Scan(config, context, folder, pattern, DateTime.Today);
    }

    [Fact]
    public void The_next_number_follows_the_highest_existing_drawing_and_gaps_are_offered_after_it()
    {
        // The highest PID number is 4, so 5 comes first, followed by the gaps 2 and 3. OTHER-0009
        // has another prefix and is ignored.
        Existing("PID-0001.dwg");
        Existing("PID-0004.dwg");
        Existing("OTHER-0009.dwg");
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        var root = Assert.Single(context.Folders);
        Assert.Equal(PidFolder, root.ResolvedPath);

        var snapshot = Scan(PidConfig(), context, root);

        Assert.Equal(new[] { "PID-0005.dwg", "PID-0002.dwg", "PID-0003.dwg" }, snapshot.Suggestions.Select(s => s.DrawingName));
        Assert.True(snapshot.Suggestions[0].IsNext);
        // A taken name is refused whatever its case.
        Assert.Throws<InvalidOperationException>(() => DrawingNumberCatalog.EnsureAvailable(snapshot, "pid-0004.dwg", DrawingKind.PnId));
    }

    [Fact]
    public void A_drawing_named_on_a_one_digit_day_and_month_still_counts_towards_the_next_number()
    {
        Existing("5.3-PID-0003.dwg");
        var config = PidConfig();
        // The existing file was named on 5 March as "5.3". The scan must still read its number 3
        // and suggest 4 under today's "23.11".
        config.Segments.Insert(0, new DrawingNameSegment { Type = DrawingNameSegmentType.Date, DateFormat = "d.M" });
        config.Segments.Insert(1, new DrawingNameSegment { Type = DrawingNameSegmentType.Separator, Value = "-" });
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        Assert.True(DrawingNamePattern.TryCreate(config, out var pattern, out var error), error);

        var snapshot = DrawingNumberCatalog.Scan(config, context, context.Folders[0], pattern, new DateTime(2024, 11, 23));

        Assert.Equal("23.11-PID-0004.dwg", snapshot.Suggestions[0].DrawingName);
    }

    [Fact]
    public void Creating_a_drawing_copies_the_template_registers_it_in_a_new_sub_folder_and_opens_it()
    {
        var template = Template();
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        // The returned context holds the new folder, and creation uses it rather than the stale
        // one.
        var (refreshed, area) = context.CreateChildFolder(context.Folders[0], "Area 1");

        var result = DrawingRegisterService.CreateDrawing(PidConfig(template), refreshed, area, "PID-0001.dwg");

        var target = Path.Combine(PidFolder, "Area 1", "PID-0001.dwg");
        Assert.Equal(target, result.DrawingPath);
        Assert.Equal(File.ReadAllText(template), File.ReadAllText(target));
        Assert.Same(result.Document, Application.DocumentManager.MdiActiveDocument);
        Assert.Equal(target, result.Document!.Name);
        Assert.Contains("_.REFRESHPMESW ", Autodesk.AutoCAD.ApplicationServices.Document.SentStrings);
        // Reopened, the project holds the folder and the drawing (in PnPDrawings).
        _project.Open();
        var reopened = PlantProjectContext.Resolve(DrawingKind.PnId);
        Assert.Contains(reopened.Folders, f => f.Name == "Area 1" && f.ResolvedPath == Path.Combine(PidFolder, "Area 1"));
        Assert.Equal("PID-0001.dwg", _project.Scalar("PnId", "SELECT Dwg FROM PnPDrawings"));
        Assert.Equal(result.DrawingGuid, _project.Scalar("PnId", "SELECT PnPGuid FROM PnPBase WHERE PnPClassName='PnPDrawings'"));
        // The new folder has its own numbering: PID-0001 is taken, so 2 is next.
        Assert.Equal(new[] { "PID-0002.dwg" }, Scan(PidConfig(), reopened, reopened.Folders.First(f => f.Name == "Area 1")).Suggestions.Select(s => s.DrawingName));
        // Folder names are compared case-insensitively.
        Assert.Throws<InvalidOperationException>(() => reopened.CreateChildFolder(reopened.Folders[0], "AREA 1"));
    }

    [Fact]
    public void A_failed_create_leaves_no_file_and_an_existing_target_or_missing_template_is_refused()
    {
        var template = Template();
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        var root = context.Folders[0];

        // A missing template is refused before any copy is made.
        Assert.Throws<FileNotFoundException>(() => DrawingRegisterService.CreateDrawing(PidConfig(), context, root, "PID-0001.dwg"));
        // A folder the project does not know: the copy is made, registration fails, the copy is removed.
        var unknown = root with { ProjectFolder = new Autodesk.ProcessPower.ProjectManager.PnPProjectFolder { Guid = Guid.NewGuid().ToString() } };
        var error = Assert.Throws<InvalidOperationException>(() => DrawingRegisterService.CreateDrawing(PidConfig(template), context, unknown, "PID-0001.dwg"));
        Assert.Contains("could not be registered", error.Message);
        Assert.False(File.Exists(Path.Combine(PidFolder, "PID-0001.dwg")));
        Existing("PID-0002.dwg");
        // An existing target is refused. The earlier failed create left no PnPDrawings row behind.
        Assert.Throws<IOException>(() => DrawingRegisterService.CreateDrawing(PidConfig(template), context, root, "PID-0002.dwg"));
        Assert.Null(_project.Scalar("PnId", "SELECT Dwg FROM PnPDrawings WHERE Dwg='PID-0001.dwg'"));
    }

    [Fact]
    public void Project_scope_counts_every_folder_and_prefix_scope_only_the_target_folder_but_names_stay_unique()
    {
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        (context, var area) = context.CreateChildFolder(context.Folders[0], "Area 1");
        var root = context.Folders.First(f => f.Name != "Area 1");
        Existing("PID-0001.dwg");
        Existing(Path.Combine("Area 1", "PID-0005.dwg"));

        // Project scope sees 1 at the root and 5 in Area 1, so 6 is next, followed by the gaps 2
        // to 4.
        Assert.Equal(new[] { "PID-0006.dwg", "PID-0002.dwg", "PID-0003.dwg", "PID-0004.dwg" },
            Scan(PidConfig(), context, root).Suggestions.Select(s => s.DrawingName));
        // Prefix scope sees only the root's 1, so 2 is next with no gaps.
        Assert.Equal(new[] { "PID-0002.dwg" },
            Scan(PidConfig(scope: DrawingNumberScope.Prefix), context, root).Suggestions.Select(s => s.DrawingName));
        // In Area 1 number 1 is a gap of its own sequence, but the name is taken elsewhere.
        Assert.Equal(new[] { "PID-0006.dwg", "PID-0002.dwg", "PID-0003.dwg", "PID-0004.dwg" },
            Scan(PidConfig(scope: DrawingNumberScope.Prefix), context, area).Suggestions.Select(s => s.DrawingName));
    }

    [Fact]
    public void Segments_build_names_from_inputs_and_project_values_and_bad_segments_are_refused()
    {
        // Project_Number P100 is added to Project.xml, and the project is reopened so the lookup
        // can read it.
        File.WriteAllText(Path.Combine(_project.Folder, "Project.xml"), File.ReadAllText(Path.Combine(_project.Folder, "Project.xml"))
            .Replace("</Project>", "<ProjectProperties><Category name=\"General\"><Property name=\"Project_Number\" value=\"P100\"/></Category></ProjectProperties></Project>"));
        _project.Open();
        var context = PlantProjectContext.Resolve(DrawingKind.PnId);
        var config = PidConfig();
        var area = new DrawingNameSegment { Type = DrawingNameSegmentType.Choice, Label = "Area", Choices = { new() { DisplayName = "North", Value = "N" }, new() { DisplayName = "South", Value = "S" } } };
        config.Segments.Insert(0, new DrawingNameSegment { Type = DrawingNameSegmentType.ProjectLookup, LookupSource = ProjectLookupSource.ProjectNumber });
        config.Segments.Insert(1, area);
        Assert.True(DrawingNamePattern.TryCreate(config, out var pattern, out _));
        var inputs = new System.Collections.Generic.Dictionary<string, string> { [area.Id] = "S" };

        // Project number, then the chosen value "S" (not the display name), then the counter 7
        // padded to four digits.
        Assert.Equal("P100SPID-0007.dwg", pattern.Render(7, "", DateTime.Today, inputs, context));
        // A value outside the choices is refused.
        Assert.Throws<InvalidOperationException>(() => pattern.Render(7, "", DateTime.Today, new System.Collections.Generic.Dictionary<string, string> { [area.Id] = "X" }, context));
        config.Segments.Add(new DrawingNameSegment { Type = DrawingNameSegmentType.Counter });
        Assert.False(DrawingNamePattern.TryCreate(config, out _, out var error));
        Assert.Contains("at most one Counter", error);
        // Names are trimmed and the extension is lowercased. Windows reserved device names and
        // names with a folder part are refused.
        Assert.Equal("A.dwg", DrawingNumberCatalog.NormalizeDrawingName(" A.DWG "));
        Assert.Throws<InvalidOperationException>(() => DrawingNumberCatalog.NormalizeDrawingName("CON"));
        Assert.Throws<InvalidOperationException>(() => DrawingNumberCatalog.NormalizeDrawingName(Path.Combine("sub", "A")));
    }

    [Fact]
    public void Settings_saved_locally_win_over_the_exported_shared_copy_which_applies_when_no_local_copy_exists()
    {
        // The pointer file lies in the user's profile, so it is kept here and restored in finally.
        var pointer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarmeVia", "SharedAdminLocation.json");
        var savedPointer = File.Exists(pointer) ? File.ReadAllText(pointer) : null;
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        DrawingRegisterConfigStore.ConfigurationChanged += count;
        try
        {
            if (File.Exists(pointer)) File.Delete(pointer);
            Assert.Equal("", DrawingRegisterConfigStore.GetSharedPath(null!));
            Assert.Null(DrawingRegisterConfigStore.LoadEffective(null!));
            Assert.False(DrawingRegisterConfigStore.LoadLocal(null!).For(DrawingKind.PnId).Enabled);
            Directory.CreateDirectory(Path.GetDirectoryName(pointer)!);
            var admin = Path.Combine(_project.Folder, "Admin share");
            // Backslashes are doubled so the folder path stays valid JSON.
            File.WriteAllText(pointer, "{\"Folder\": \"" + admin.Replace("\\", "\\\\") + "\"}");
            var shared = DrawingRegisterConfigStore.GetSharedPath(null!);
            Assert.StartsWith(admin, shared);

            var exported = new DrawingRegisterConfig();
            exported.For(DrawingKind.Ortho).Enabled = true;
            exported.For(DrawingKind.Ortho).Scope = DrawingNumberScope.Prefix;
            DrawingRegisterConfigStore.Export(null!, exported, shared);
            var effective = DrawingRegisterConfigStore.LoadEffective(null!)!;
            Assert.True(effective.For(DrawingKind.Ortho).Enabled);
            Assert.Equal(DrawingNumberScope.Prefix, effective.For(DrawingKind.Ortho).Scope);
            // The export keeps the default segments, which end with the Counter.
            Assert.Equal(DrawingNameSegmentType.Counter, effective.For(DrawingKind.Ortho).Segments.Last().Type);

            var local = DrawingRegisterConfigStore.LoadLocal(null!);
            local.For(DrawingKind.PnId).Enabled = true;
            DrawingRegisterConfigStore.SaveLocal(null!, local);
            Assert.True(DrawingRegisterConfigStore.LoadEffective(null!)!.For(DrawingKind.PnId).Enabled);
            // The export and the local save each raise ConfigurationChanged once.
            Assert.Equal(2, changes);
            // A damaged local copy falls back to the shared one.
            File.WriteAllText(DrawingRegisterConfigStore.GetLocalPath(null!), "{ not json");
            // The shared copy has PnId disabled.
            Assert.False(DrawingRegisterConfigStore.LoadEffective(null!)!.For(DrawingKind.PnId).Enabled);
        }
        finally
        {
            DrawingRegisterConfigStore.ConfigurationChanged -= count;
            if (savedPointer != null) File.WriteAllText(pointer, savedPointer);
            else if (File.Exists(pointer)) File.Delete(pointer);
        }
    }

    [Fact]
    public void Create_Drawing_is_available_only_for_an_enabled_kind_with_a_usable_template_and_a_project_part()
    {
        // No saved settings means no kind is complete.
        Assert.False(DrawingRegisterAvailability.HasCompleteConfiguration(null!, DrawingKind.PnId));
        var config = new DrawingRegisterConfig();
        config.PnId = PidConfig(Template());
        config.Ortho = PidConfig();
        DrawingRegisterConfigStore.SaveLocal(null!, config);

        Assert.True(DrawingRegisterAvailability.HasCompleteConfiguration(null!, DrawingKind.PnId));
        Assert.False(DrawingRegisterAvailability.HasCompleteConfiguration(null!, DrawingKind.Ortho)); // no Ortho part
        Assert.False(DrawingRegisterAvailability.HasCompleteConfiguration(null!, DrawingKind.Plant3D)); // not enabled
        // Once the template path points to no file, PnId is incomplete too, and no kind is left
        // complete.
        config.PnId.TemplatePath = Path.Combine(_project.Folder, "missing.dwt");
        DrawingRegisterConfigStore.SaveLocal(null!, config);
        Assert.False(DrawingRegisterAvailability.HasAnyCompleteConfiguration(null!));
    }
}
