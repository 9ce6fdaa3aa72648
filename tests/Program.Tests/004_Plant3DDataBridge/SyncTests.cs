/*
 * Tests the sync engine on drawings of a test project whose objects begin with Service set to old.
 * It covers matching against Excel, SQLite and geometric area sources, unmatched objects and
 * ClearValues, and planning a preview before applying only the accepted changes. It also covers
 * skips for acquired, read-only and empty values, own-value conditions, disabled configurations,
 * auto sync on save and the sync of every open drawing. Most tests call SyncEngine.Run directly,
 * passing false to write. A few go through the command line or the plugin's save handling, so the
 * saved setup file is found as the commands find it.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Plant3DDataBridge;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.Sync;
using Plant3DToolkit.Export;
using Xunit;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.DataBridge;

public class SyncTests : IDisposable
{
    private readonly BridgeProject _project = new();

    public void Dispose() => _project.Dispose();

    /// <summary>
    /// P-9 matches no object in these tests, while drawings holding P-3 or P-4 find no row for
    /// them.
    /// </summary>
    private static readonly (string Tag, string Service, string Spec)[] Rows =
    {
        ("P-1", "Cooling water", "CS150"),
        ("P-2", "Steam", "SS300"),
        ("P-9", "Nitrogen", "CS150"),
    };

    /// <summary>An Excel source: a title row above the header (header row 2), then the rows.</summary>
    private DataSourceDef ExcelSource()
    {
        var path = Path.Combine(_project.Folder, "lines.xlsx");
        // Row index r = 0 writes the real header under the title row, and r = 1 to 3 write Rows[0]
        // to Rows[2], so four rows follow the title.
        ExcelWorkbookExporter.Export(path,
        [
            new ExcelWorkbookColumn("Line list", r => r == 0 ? "Tag" : Rows[r - 1].Tag, 20),
            new ExcelWorkbookColumn("", r => r == 0 ? "Service" : Rows[r - 1].Service, 20),
            new ExcelWorkbookColumn("", r => r == 0 ? "Spec" : Rows[r - 1].Spec, 20),
        ], Rows.Length + 1, "Lines");
        // HeaderRowNumber = 2 skips the title row and takes Tag, Service and Spec from the second
        // row.
        return new DataSourceDef { Name = "Excel lines", DataSourceType = DataSourceType.Excel, ConnectionString = path, SheetName = "Lines", HeaderRowNumber = 2 };
    }

    private static BridgeConfig Config(DataSourceDef source, BridgeConfiguration configuration)
        => new() { DataSources = { source }, Configurations = { configuration } };

    [Fact]
    public void Sync_writes_mapped_properties_of_matched_objects_from_an_Excel_source_and_skips_the_rest()
    {
        // Worked case: P-1 and P-2 have rows, P-3 has none and P-9 has no object, which gives
        // Updated 2, three objects and one no-match.
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-2", "P-3");
        var source = ExcelSource();
        var config = Config(source, BridgeProject.TagConfiguration(source.Name));
        // With the preview suppressed, the command applies its changes at once rather than
        // stopping at a preview.
        config.SuppressSyncPreview = true;
        // The setup goes through the project's own file, as P3DBRIDGE_CONFIG saves it.
        ConfigManager.Save(config, ConfigManager.GetEffectiveConfigPath(doc));

        var output = BridgeProject.CommandLine(Commands.SyncCommand);

        Assert.Contains("Updated:            2", output);
        Assert.Contains("Plant 3D objects:   3", output);
        Assert.Contains("No match in external db: 1", output);
        Assert.DoesNotContain("ERROR", output);
        Assert.Equal(("Cooling water", "CS150"), (_project.Value("P-1", "Service"), _project.Value("P-1", "Spec")));
        Assert.Equal(("Steam", "SS300"), (_project.Value("P-2", "Service"), _project.Value("P-2", "Spec")));
        // Under this configuration's no-match action, P-3 is left as it was.
        Assert.Equal(("old", null), (_project.Value("P-3", "Service"), _project.Value("P-3", "Spec")));
    }

    [Fact]
    public void Sync_without_a_setup_says_so_and_writes_nothing()
    {
        _project.Drawing("Area1.dwg", "P-1");

        // Without any saved setup the command stops with a message and no object is written.
        Assert.Contains("No Data Bridge setup", BridgeProject.CommandLine(Commands.SyncCommand));
        Assert.Equal("old", _project.Value("P-1", "Service"));
    }

    [Fact]
    public void ClearValues_clears_unmatched_objects_and_a_preview_writes_nothing_until_accepted()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-3");
        var source = ExcelSource();
        var config = Config(source, BridgeProject.TagConfiguration(source.Name, NoMatchAction.ClearValues));

        // Passing true makes Run plan the changes without writing any of them.
        var preview = SyncEngine.Run(doc, config, true);

        Assert.Equal("old", _project.Value("P-1", "Service"));
        // With ClearValues, the unmatched P-3 gets a Clear for Service that records its current
        // value old.
        var clear = Assert.Single(preview.PlannedChanges, c => c.Action == "Clear");
        Assert.Equal(("P-3", "Service", "old"), (clear.Tag, clear.Property, clear.CurrentValue));
        Assert.Contains(preview.PlannedChanges, c => c.Tag == "P-1" && c.Property == "Service" && c.NewValue == "Cooling water" && c.KeyValue == "P-1");

        // Only the accepted changes are written, as after the review window.
        var applied = SyncEngine.ApplyChanges(preview.PlannedChanges.Where(c => c.Tag == "P-3").ToList(), preview);
        // Worked numbers: one change is applied (the clear for P-3), while the scan counts stay
        // those of the preview, two objects scanned and two found.
        Assert.Equal((1, 2, 2), (applied.Updated, applied.ObjectsScanned, applied.Plant3DObjectsFound));
        // A cleared value becomes an empty string, not null.
        Assert.Equal("", _project.Value("P-3", "Service"));
        Assert.Equal("old", _project.Value("P-1", "Service"));
    }

    [Fact]
    public void Acquired_read_only_and_empty_values_are_not_written()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var source = ExcelSource();
        var configuration = BridgeProject.TagConfiguration(source.Name);
        // With MapEmptyValues off, an empty cell leaves the property as it is rather than clearing
        // it.
        configuration.MapEmptyValues = false;
        configuration.PropertyMappings.Add(new PropertyMapping { LocalProperty = "Size", StaticValue = "80" });
        configuration.PropertyMappings.Add(new PropertyMapping { LocalProperty = "Area", StaticValue = "A1" });
        // Missing is not a column of the sheet, and the first run must report it.
        configuration.PropertyMappings.Add(new PropertyMapping { LocalProperty = "Spec", ExternalColumn = "Missing" });

        var result = SyncEngine.Run(doc, Config(source, configuration), false);

        // The unknown column stops the configuration before anything is read.
        Assert.Contains(result.Errors, e => e.Contains("'Missing'"));
        // With the bad mapping removed, the workbook is rewritten with one P-1 row whose Spec cell
        // is empty.
        configuration.PropertyMappings.RemoveAt(configuration.PropertyMappings.Count - 1);
        File.Delete(source.ConnectionString);
        ExcelWorkbookExporter.Export(source.ConnectionString,
        [
            new ExcelWorkbookColumn("Title", r => r == 0 ? "Tag" : "P-1", 10),
            new ExcelWorkbookColumn("", r => r == 0 ? "Service" : "Steam", 10),
            new ExcelWorkbookColumn("", r => r == 0 ? "Spec" : null!, 10),
        ], 2, "Lines");

        result = SyncEngine.Run(doc, Config(source, configuration), false);

        Assert.Empty(result.Errors);
        Assert.Equal("Steam", _project.Value("P-1", "Service"));
        // Size keeps 50 as an acquired value and Area keeps A0 as a read-only one. Spec stays null
        // because the empty cell is skipped, and each of these skips counts once below.
        Assert.Equal(("50", "A0", null), (_project.Value("P-1", "Size"), _project.Value("P-1", "Area"), _project.Value("P-1", "Spec")));
        Assert.Equal((1, 1, 1), (result.SkippedAcquired, result.SkippedReadOnly, result.SkippedEmptyValues));
        // The acquired skip is also reported as a block naming the class, the property and the
        // configuration.
        Assert.Contains(new AcquiredBlock("pipe", "size", configuration.Name), result.AcquiredBlocks);
    }

    [Fact]
    public void Own_value_conditions_and_disabled_configurations_decide_which_objects_are_written()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-2", "X-7");
        var source = ExcelSource();
        var byRegex = BridgeProject.TagConfiguration(source.Name);
        // This configuration writes only objects whose Tag is exactly P-1, so P-2 keeps old even
        // though it has a row.
        byRegex.ConditionMappings.Add(new ConditionMapping { LocalProperty = "Tag", Condition = ConditionOperator.Regex, RegexPattern = "^P-1$" });
        // With Or logic and a static value, this second configuration reaches X-7, the object
        // without a P- prefix, and sets only its Spec.
        var fixedValue = new BridgeConfiguration
        {
            Name = "All X lines", DataSourceName = source.Name, Priority = 200, ConditionLogic = ConditionLogic.Or,
            ConditionMappings = { new ConditionMapping { LocalProperty = "Tag", Condition = ConditionOperator.RegexNotMatch, RegexPattern = "^P-" } },
            PropertyMappings = { new PropertyMapping { LocalProperty = "Spec", StaticValue = "XX" } },
        };
        // A disabled configuration is counted but never applied, so no Service becomes never.
        var disabled = new BridgeConfiguration { Name = "Off", DataSourceName = source.Name, Enabled = false, PropertyMappings = { new PropertyMapping { LocalProperty = "Service", StaticValue = "never" } } };
        var config = Config(source, byRegex);
        config.Configurations.Add(fixedValue);
        config.Configurations.Add(disabled);

        var result = SyncEngine.Run(doc, config, false);

        Assert.Equal(1, result.DisabledConfigs);
        Assert.Equal("Cooling water", _project.Value("P-1", "Service"));
        Assert.Equal("old", _project.Value("P-2", "Service"));
        Assert.Equal(("XX", "old"), (_project.Value("X-7", "Spec"), _project.Value("X-7", "Service")));
    }

    [Fact]
    public void With_Or_a_passing_own_value_test_matches_without_a_row_and_writes_static_values_only()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-3", "P-4");
        var source = ExcelSource();
        var configuration = BridgeProject.TagConfiguration(source.Name);
        // With Or logic, an object that either matches a row or passes the P-3 test is written.
        configuration.ConditionLogic = ConditionLogic.Or;
        configuration.ConditionMappings.Add(new ConditionMapping { LocalProperty = "Tag", Condition = ConditionOperator.Regex, RegexPattern = "^P-3$" });
        // The second mapping becomes the static value ZZ, the only value an object without a row
        // can receive.
        configuration.PropertyMappings[1].StaticValue = "ZZ";

        var result = SyncEngine.Run(doc, Config(source, configuration), false);

        Assert.Equal(("Cooling water", "ZZ"), (_project.Value("P-1", "Service"), _project.Value("P-1", "Spec")));
        Assert.Equal(("old", "ZZ"), (_project.Value("P-3", "Service"), _project.Value("P-3", "Spec")));
        // P-4 has no row and fails the test, so it is untouched; in all, one object counts as a
        // no-match.
        Assert.Equal(("old", null), (_project.Value("P-4", "Service"), _project.Value("P-4", "Spec")));
        Assert.Equal(1, result.NoMatchInExternal);
    }

    [Fact]
    public void A_SQLite_source_syncs_by_a_join_on_two_columns()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-2");
        var path = Path.Combine(_project.Folder, "lines.sqlite");
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // P-1 has two rows, one for each plant, while P-2 has only the Other plant.
            command.CommandText = "CREATE TABLE Lines (Tag TEXT, Plant TEXT, Service TEXT, Spec TEXT);" +
                "INSERT INTO Lines VALUES ('P-1', 'Other', 'Wrong plant', 'X'), ('P-1', 'Main', 'Fuel gas', 'CS300'), ('P-2', 'Other', 'Wrong plant', 'X');";
            command.ExecuteNonQuery();
        }
        // Mode=ReadOnly keeps the sync from writing to the file, and Pooling=False closes it when
        // each connection is disposed.
        var source = new DataSourceDef { Name = "SQLite lines", DataSourceType = DataSourceType.Sqlite, ConnectionString = "Data Source=" + path + ";Mode=ReadOnly;Pooling=False", TableOrView = "Lines" };
        var configuration = BridgeProject.TagConfiguration(source.Name);
        // A fixed-value condition on the external Plant column narrows the join: P-1 matches its
        // Main row, while P-2, with only Other, has no match.
        configuration.ConditionMappings.Add(new ConditionMapping { ExternalColumn = "Plant", UseFixedValue = true, FixedValue = "Main", Condition = ConditionOperator.Equals });

        var result = SyncEngine.Run(doc, Config(source, configuration), false);

        Assert.Empty(result.Errors);
        Assert.Equal(("Fuel gas", "CS300"), (_project.Value("P-1", "Service"), _project.Value("P-1", "Spec")));
        Assert.Equal("old", _project.Value("P-2", "Service"));
        Assert.Equal(1, result.NoMatchInExternal);
    }

    [Fact]
    public void A_geometric_area_source_writes_the_properties_of_the_area_holding_each_object()
    {
        _project.Project.AddClass("Piping", "Room", null, "Name", "Service");
        var doc = _project.Drawing("Area1.dwg", "P-1", "P-2", "P-3");
        // Lines lie at x 0-5, 10-15 and 20-25: the room holds the first two.
        _project.Area(doc, "Room", -1, -1, 16, 1, ("Name", "Pump room"), ("Service", "Room service"));
        var source = new DataSourceDef { Name = "Rooms", DataSourceType = DataSourceType.GeometricArea, AreaClassName = "Room", SelectedClasses = { "Pipe" } };
        // The mappings read the area's own properties as columns: its Service into Service and its
        // Name into Spec.
        var configuration = new BridgeConfiguration
        {
            Name = "Room service", DataSourceName = source.Name,
            PropertyMappings = { new PropertyMapping { LocalProperty = "Service", ExternalColumn = "Service" }, new PropertyMapping { LocalProperty = "Spec", ExternalColumn = "Name" } },
        };

        var result = SyncEngine.Run(doc, Config(source, configuration), false);

        Assert.Empty(result.Errors);
        Assert.Equal(("Room service", "Pump room"), (_project.Value("P-1", "Service"), _project.Value("P-1", "Spec")));
        Assert.Equal("Room service", _project.Value("P-2", "Service"));
        Assert.Equal("old", _project.Value("P-3", "Service"));
        // P-1 and P-2 lie inside the room and are updated, while P-3 at x 20-25 is outside and
        // counts as the no-match.
        Assert.Equal((2, 1), (result.Updated, result.NoMatchInExternal));
    }

    [Fact]
    public void Auto_sync_runs_on_save_only_when_the_setup_asks_for_it()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var source = ExcelSource();
        var config = Config(source, BridgeProject.TagConfiguration(source.Name));
        var path = ConfigManager.GetEffectiveConfigPath(doc);
        ConfigManager.Save(config, path);
        // The plugin is initialised so its save handling runs, and terminated in finally so it
        // does not act on later tests.
        var plugin = new Plugin();
        plugin.Initialize();
        try
        {
            // This first save comes before SyncOnSave is set, so nothing is written.
            doc.Database.SaveAs(doc.Name, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
            Assert.Equal("old", _project.Value("P-1", "Service"));

            // The setup is read at each save, so saving the changed file is enough to turn auto
            // sync on for the next save.
            config.SyncOnSave = true;
            ConfigManager.Save(config, path);
            doc.Database.SaveAs(doc.Name, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
            Assert.Equal("Cooling water", _project.Value("P-1", "Service"));
        }
        finally
        {
            plugin.Terminate();
        }
    }

    [Fact]
    public void Auto_sync_on_save_waits_while_a_toolkit_batch_runs()
    {
        var doc = _project.Drawing("Area1.dwg", "P-1");
        var source = ExcelSource();
        var config = Config(source, BridgeProject.TagConfiguration(source.Name));
        config.SyncOnSave = true;
        ConfigManager.Save(config, ConfigManager.GetEffectiveConfigPath(doc));
        var plugin = new Plugin();
        plugin.Initialize();
        try
        {
            // While the batch scope is open, the save must not start a sync even though SyncOnSave
            // is on.
            using (Plant3DToolkit.Batch.ToolkitBatchScope.Begin())
                doc.Database.SaveAs(doc.Name, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
            Assert.Equal("old", _project.Value("P-1", "Service"));
        }
        finally
        {
            plugin.Terminate();
        }
    }

    [Fact]
    public void Sync_open_drawings_syncs_and_saves_every_open_drawing()
    {
        var first = _project.Drawing("Area1.dwg", "P-1");
        var second = _project.Drawing("Area2.dwg", "P-2");
        var source = ExcelSource();
        // One setup file saved beside the first drawing serves both drawings, since they belong to
        // the same project.
        ConfigManager.Save(Config(source, BridgeProject.TagConfiguration(source.Name)), ConfigManager.GetEffectiveConfigPath(first));
        var saved = File.GetLastWriteTimeUtc(first.Name);
        // The short pause lets a later save show a newer write time than the one recorded.
        System.Threading.Thread.Sleep(20);

        Commands.SyncOpenDrawingsCommand();

        Assert.Equal("Cooling water", _project.Value("P-1", "Service"));
        Assert.Equal("Steam", _project.Value("P-2", "Service"));
        // The first drawing must have been saved by the command.
        Assert.True(File.GetLastWriteTimeUtc(first.Name) > saved);
        // The test expects the second drawing to be the active one after the command has gone
        // through both.
        Assert.Same(second, AcApplication.DocumentManager.MdiActiveDocument);
    }
}
