/*
 * Tests how the Data Bridge setup is stored and found for a drawing of a test project. The tests
 * cover the JSON round trip and the merge of a per-user file over the project file. They also
 * cover a shared admin folder with its identity check, read-only and broken files, and the preview
 * toggle. The last tests check the licence gate on the ribbon command and how relative workbook
 * paths are resolved. Each test makes its drawing through a fresh BridgeProject, which Dispose
 * releases afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Plant3DDataBridge;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataBridge;

public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own project folder and
    /// nothing carries over between tests.
    /// </summary>
    private readonly BridgeProject _project = new();

    public void Dispose() => _project.Dispose();

    [Fact]
    public void A_saved_setup_loads_back_with_every_setting()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        // At least one member of each nested part is set: source, authentication, configuration,
        // filter and display columns. A part that failed to save or load would then show in the
        // assertions below.
        var config = new BridgeConfig
        {
            SyncOnSave = true,
            DataSources =
            {
                new DataSourceDef
                {
                    Name = "Lines", DataSourceType = DataSourceType.OData, ConnectionString = "https://plant.example/odata", EntitySet = "Lines",
                    Scope = ClassScope.PnID, SelectedClasses = { "Pipe" }, ODataAuthentication = { Mode = ODataAuthenticationMode.Entra, TenantId = "t", ClientId = "c" },
                },
            },
            Configurations =
            {
                new BridgeConfiguration
                {
                    Name = "Lookup", Mode = ConfigurationMode.InteractiveLookup, NoMatchAction = NoMatchAction.ClearValues, Priority = 7,
                    InteractiveFilters = { new InteractiveFilter { ExternalColumn = "Area", Source = InteractiveFilterSource.ComponentProperty, LocalProperty = "Area" } },
                    DisplayColumns = { "Tag", "Area" },
                },
            },
        };
        // No custom root is set, so the effective path is the default one beside the project, as
        // the path assertion below checks.
        var path = ConfigManager.GetEffectiveConfigPath(doc);

        ConfigManager.Save(config, path);
        var loaded = ConfigManager.Load(path);

        // Enums are written by name, so the file reads as the setup window shows it.
        Assert.Contains("\"InteractiveLookup\"", File.ReadAllText(path));
        Assert.Equal(Path.Combine(_project.Folder, "Related Files", "Custom plugins", "Plant3DDataBridge.json"), path);
        Assert.True(loaded.SyncOnSave);
        var source = Assert.Single(loaded.DataSources);
        Assert.Equal((ClassScope.PnID, "Pipe", ODataAuthenticationMode.Entra, "c"), (source.Scope, source.SelectedClasses.Single(), source.ODataAuthentication.Mode, source.ODataAuthentication.ClientId));
        var configuration = Assert.Single(loaded.Configurations);
        Assert.Equal((ConfigurationMode.InteractiveLookup, NoMatchAction.ClearValues, 7), (configuration.Mode, configuration.NoMatchAction, configuration.Priority));
        Assert.Equal(InteractiveFilterSource.ComponentProperty, configuration.InteractiveFilters.Single().Source);
        Assert.Equal(new[] { "Tag", "Area" }, configuration.DisplayColumns);
    }

    [Fact]
    public void The_user_file_lays_its_sources_configurations_and_flags_over_the_project_file()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        // With neither the project file nor the user file present there is nothing to merge, so
        // the merged setup is null rather than empty.
        Assert.Null(ConfigManager.LoadMergedForDocument(doc));
        ConfigManager.Save(new BridgeConfig
        {
            SyncOnOpen = true,
            DataSources = { new DataSourceDef { Name = "Lines", ConnectionString = "project.xlsx" }, new DataSourceDef { Name = "Areas" } },
            Configurations = { new BridgeConfiguration { Name = "Pipes" } },
        }, ConfigManager.GetEffectiveConfigPath(doc));
        // Only the project file exists at this point, so its flag comes through unchanged.
        Assert.True(ConfigManager.LoadMergedForDocument(doc)!.SyncOnOpen);

        ConfigManager.Save(new BridgeConfig
        {
            SuppressSyncPreview = true,
            DataSources = { new DataSourceDef { Name = "lines", ConnectionString = "mine.xlsx" } },
            Configurations = { new BridgeConfiguration { Name = "Mine" } },
        }, ConfigManager.GetUserConfigPath(doc));
        // Worked case: the project file has sources Lines and Areas, and the user file has lines.
        // The names match without regard to case, so the user's lines replaces Lines and goes
        // after Areas, giving Areas, lines. Configurations with distinct names are appended,
        // giving Pipes, Mine.
        var merged = ConfigManager.LoadMergedForDocument(doc)!;

        // The flags come from the user file as a whole: its SyncOnOpen, left false, wins over the
        // project's true.
        Assert.Equal((false, true), (merged.SyncOnOpen, merged.SuppressSyncPreview));
        Assert.Equal(new[] { "Areas", "lines" }, merged.DataSources.Select(d => d.Name));
        Assert.Equal("mine.xlsx", merged.DataSources.Single(d => d.Name == "lines").ConnectionString);
        Assert.Equal(new[] { "Pipes", "Mine" }, merged.Configurations.Select(c => c.Name));
    }

    [Fact]
    public void A_shared_admin_folder_holds_the_project_file_and_a_name_taken_by_another_project_gets_a_suffix()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var root = Path.Combine(_project.Folder, "shared-admin");
        // Before a custom root is set there is no shared resolution to report.
        Assert.Null(ConfigManager.GetConfiguredSharedProjectResolution(doc));

        // The returned path lies under Projects in a folder named after the project, and from here
        // on it is also the document's effective path.
        var configPath = ConfigManager.SetCustomConfigRoot(doc, root);

        Assert.Equal(Path.Combine(root, "Projects", "TestProject", "Plant3DDataBridge.json"), configPath);
        Assert.Equal(configPath, ConfigManager.GetEffectiveConfigPath(doc));
        Assert.Equal(SharedProjectIdentityStatus.Verified, ConfigManager.GetConfiguredSharedProjectResolution(doc)!.IdentityStatus);

        // Another project of the same name marked the folder first.
        File.WriteAllText(Path.Combine(root, "Projects", "TestProject", "ProjectIdentity.json"), "{\"IdentityKind\":\"Local\",\"IdentityValue\":\"other\"}");
        // Resolving again finds a different identity in the folder. It reports a collision and
        // moves to a folder named after the project plus this project's ShortId.
        var resolution = ConfigManager.GetSharedProjectResolution(doc, root);
        Assert.Equal(SharedProjectIdentityStatus.NameCollision, resolution.IdentityStatus);
        Assert.Equal(Path.Combine(root, "Projects", "TestProject_" + ConfigManager.GetProjectIdentity(doc).ShortId), resolution.ProjectFolderPath);

        // Clearing the custom root brings the effective path back to the default.
        ConfigManager.ClearCustomConfigPath(doc);
        Assert.Equal(ConfigManager.GetDefaultConfigPath(doc), ConfigManager.GetEffectiveConfigPath(doc));
    }

    [Fact]
    public void A_read_only_user_file_makes_setup_read_only_and_a_broken_file_says_where_it_is()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var userPath = ConfigManager.GetUserConfigPath(doc);
        // Without a user file the setup is editable and the user file is reported as not
        // available.
        Assert.False(ConfigManager.IsConfigReadOnly(doc));
        Assert.False(ConfigManager.GetUserConfigFileState(doc).IsAvailable);

        ConfigManager.Save(new BridgeConfig(), userPath);
        // The attribute is reset in finally because a read-only file would block the overwrite
        // below and the deletion of the folder in Dispose.
        File.SetAttributes(userPath, FileAttributes.ReadOnly);
        try { Assert.True(ConfigManager.IsConfigReadOnly(doc)); }
        finally { File.SetAttributes(userPath, FileAttributes.Normal); }

        File.WriteAllText(userPath, "{ not json");
        // The error message must name the broken file so the user can find it.
        Assert.Contains(userPath, Assert.Throws<InvalidOperationException>(() => ConfigManager.LoadMergedForDocument(doc)).Message);
    }

    [Fact]
    public void Toggling_the_preview_keeps_the_other_flags_in_force()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        ConfigManager.Save(new BridgeConfig { SyncOnSave = true }, ConfigManager.GetEffectiveConfigPath(doc));

        // The call returns the new SuppressSyncPreview state, and the second call turns it back
        // off.
        Assert.True(Commands.TogglePreview(doc));
        var merged = ConfigManager.LoadMergedForDocument(doc)!;
        Assert.Equal((true, true), (merged.SyncOnSave, merged.SuppressSyncPreview));
        Assert.False(Commands.TogglePreview(doc));
    }

    [Fact]
    public void The_ribbon_commands_stay_behind_the_licence_check()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        // Run through the command line, the command stops at the licence check before any user
        // file is written, unlike the direct TogglePreview call above.
        Assert.Contains("license required", BridgeProject.CommandLine(Commands.TogglePreviewCommand));
        Assert.False(File.Exists(ConfigManager.GetUserConfigPath(doc)));
    }

    [Fact]
    public void A_relative_workbook_path_is_taken_from_the_bridge_folder()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var folder = Path.GetDirectoryName(ConfigManager.GetEffectiveConfigPath(doc))!;

        // A bare file name is resolved against the folder holding the effective config file, while
        // an address is left as written.
        Assert.Equal(Path.Combine(folder, "lines.xlsx"), PathResolver.Resolve("lines.xlsx"));
        Assert.Equal("https://plant.example/odata", PathResolver.Resolve("https://plant.example/odata"));
        // A server name in Data Source is not a file beside the bridge folder and stays as written.
        Assert.Contains("SQLPLANT01", PathResolver.Resolve("Data Source=SQLPLANT01;Initial Catalog=Plant"));
    }
}
