/*
 * Tests the JSON store that saves and loads the builder configuration, the validator's rules, and
 * how style names are read from a selection of P&ID objects. Each test builds its own
 * PidPaletteWorld project and disposes it when the test ends. The Config and Pump helpers build
 * the small configurations used here and in LivePaletteTests. The first two tests cover the file
 * format: where it is saved, which members are written, and which schemas Load and Save refuse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.ProcessPower.PnIDObjects;
using Autodesk.ProcessPower.Styles;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;
using Xunit;

namespace Program.Tests.PidPaletteBuilder;

public class BuilderConfigTests
{
    /// <summary>
    /// Builds group "Test P&amp;ID" at version "1.0" with one palette, "01 - Common", that holds
    /// the given items in order; with no arguments that palette is empty.
    /// </summary>
    internal static BuilderConfig Config(params PaletteItemConfig[] items)
    {
        var config = new BuilderConfig { PaletteGroup = "Test P&ID", PaletteVersion = "1.0" };
        config.Palettes.Add(new PaletteConfig { Name = "01 - Common" });
        foreach (var item in items) config.Palettes[0].Items.Add(item);
        return config;
    }

    /// <summary>
    /// The validation test needs this class and style pair to be found in the scanned symbols,
    /// because a config holding only this item gives a single Info issue.
    /// </summary>
    internal static PaletteItemConfig Pump() => new() { ClassName = "CentrifugalPump", GraphicalStyle = "Centrifugal Pump Style", DisplayName = "Pump" };

    [Fact]
    public void The_builder_config_saves_in_related_files_and_loads_back_with_schema_v2()
    {
        using var world = new PidPaletteWorld();
        var config = Config(new PaletteItemConfig { EntryKind = PaletteEntryKind.Header, DisplayName = "Pumps" }, Pump(),
            new PaletteItemConfig { EntryKind = PaletteEntryKind.Separator });
        // Status is set on index 1, the pump, so the JSON check below can prove a view-only value
        // is not written.
        config.Palettes[0].Items[1].Status = "Ready";
        var path = BuilderConfigStore.ProjectConfigPath(world.Project.Folder);

        BuilderConfigStore.Save(config, path);
        // The second save finds the file from the first one, so it leaves a ".bak" copy that is
        // checked further down.
        BuilderConfigStore.Save(config, path);

        // The file sits under the project's Related Files folder, in a fixed subfolder path with a
        // fixed file name.
        Assert.Equal(Path.Combine(world.Project.Folder, "Related Files", "GarmeVia", "PID Palette Builder", "GarmeVia_PIDPalette.json"), path);
        Assert.True(BuilderConfigStore.Exists(world.Project.Folder));
        Assert.True(File.Exists(path + ".bak"));
        using (var json = JsonDocument.Parse(File.ReadAllText(path)))
        {
            Assert.Equal("GarmeVia.PIDPalette", json.RootElement.GetProperty("Schema").GetString());
            Assert.Equal(2, json.RootElement.GetProperty("SchemaVersion").GetInt32());
            var item = json.RootElement.GetProperty("Palettes")[0].GetProperty("Items")[1];
            // The pump never sets EntryKind, so its default kind is written by name as
            // "ProjectObject".
            Assert.Equal("ProjectObject", item.GetProperty("EntryKind").GetString());
            // Derived and view-only members are not saved.
            Assert.False(item.TryGetProperty("Key", out _) || item.TryGetProperty("Status", out _) || item.TryGetProperty("IsSymbol", out _));
        }
        var loaded = BuilderConfigStore.Load(path);
        // GeneratedBy comes back as the current user name even though Config never sets it.
        Assert.Equal(("Test P&ID", "1.0", Environment.UserName), (loaded.PaletteGroup, loaded.PaletteVersion, loaded.GeneratedBy));
        Assert.Equal(config.Palettes[0].Id, loaded.Palettes[0].Id);
        // Key is compared here although it is not saved, so Load must compute it again from the
        // saved fields.
        Assert.Equal(config.Palettes[0].Items.Select(i => (i.Id, i.EntryKind, i.Key, i.DisplayName)),
            loaded.Palettes[0].Items.Select(i => (i.Id, i.EntryKind, i.Key, i.DisplayName)));
    }

    [Fact]
    public void Load_accepts_a_v2_file_with_numeric_kinds_and_missing_items_and_refuses_other_schemas()
    {
        using var world = new PidPaletteWorld();
        var folder = Path.Combine(world.Project.Folder, "cfg");
        Directory.CreateDirectory(folder);
        var v2 = Path.Combine(folder, "v2.json");
        // Uses camelCase names and a numeric entryKind, where 1 loads as a header. The second
        // palette has no id and no items, which must load as an empty list.
        File.WriteAllText(v2, "{\"schema\":\"GarmeVia.PIDPalette\",\"schemaVersion\":2,\"paletteGroup\":\"G\",\"palettes\":[" +
            "{\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"A\",\"items\":[{\"entryKind\":1,\"displayName\":\"Head\"}]},{\"name\":\"B\"}]}");
        var loaded = BuilderConfigStore.Load(v2);
        Assert.True(loaded.Palettes[0].Items.Single().IsHeader);
        Assert.Empty(loaded.Palettes[1].Items);

        var v1 = Path.Combine(folder, "v1.json");
        File.WriteAllText(v1, "{\"Schema\":\"GarmeVia.PIDPalette\",\"SchemaVersion\":1}");
        // A file of the right schema at version 1 is refused, and the message names that version.
        Assert.Contains("version '1'", Assert.Throws<InvalidDataException>(() => BuilderConfigStore.Load(v1)).Message);
        var other = Path.Combine(folder, "other.json");
        File.WriteAllText(other, "{\"Schema\":\"Something.Else\",\"SchemaVersion\":2}");
        Assert.Throws<InvalidDataException>(() => BuilderConfigStore.Load(other));
        // Saving over a file of another schema is refused and leaves it as it was.
        Assert.Throws<InvalidDataException>(() => BuilderConfigStore.Save(Config(), other));
        // The refused save left the other schema's content in place.
        Assert.Contains("Something.Else", File.ReadAllText(other));
    }

    [Fact]
    public void Validation_flags_an_item_whose_style_is_missing_and_the_other_rules()
    {
        using var world = new PidPaletteWorld();
        // The symbols are keyed by Key, ignoring case; ToDictionary throws if two symbols share a
        // key.
        var symbols = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

        var clean = Config(Pump());
        // A config with nothing wrong still yields exactly one issue, at Info level.
        Assert.Equal(ValidationSeverity.Info, PaletteValidator.Validate(clean, symbols).Single().Severity);

        var missing = new PaletteItemConfig { ClassName = "CentrifugalPump", GraphicalStyle = "Deleted Style", DisplayName = "Gone" };
        // Items are a pump, an item with a missing style, a second pump that causes the duplicate
        // warning, a header with no text, and a valve with a custom icon path that does not exist.
        var config = Config(Pump(), missing, Pump(), new PaletteItemConfig { EntryKind = PaletteEntryKind.Header },
            new PaletteItemConfig { ClassName = "GateValve", GraphicalStyle = "Gate Valve Style", DisplayName = "Valve", CustomLightIcon = "/nonexistent/icon.png" });
        // This name differs from "01 - Common" only in case, yet it triggers the duplicate output
        // filenames error, so filenames are compared without regard to case.
        config.Palettes.Add(new PaletteConfig { Name = "01 - COMMON" });
        // A group name that is only whitespace counts as missing.
        config.PaletteGroup = " ";
        var issues = PaletteValidator.Validate(config, symbols);

        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.Item == "Gone" && i.Message.Contains("no longer present"));
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.Message == "Palette group name is required.");
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Error && i.Message.Contains("duplicate output filenames"));
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Warning && i.Message == "Duplicate symbol in this palette.");
        Assert.Contains(issues, i => i.Severity == ValidationSeverity.Warning && i.Message == "A palette header has no text.");
        // One of the valve's issues names its block, VALVE_BLK.
        Assert.Contains(issues, i => i.Item == "Valve" && i.Message.Contains("VALVE_BLK"));
        Assert.Contains(issues, i => i.Item == "Valve" && i.Message.StartsWith("Custom Light icon does not exist"));
        // The Info issue seen for the clean config does not appear once there are other issues.
        Assert.DoesNotContain(issues, i => i.Severity == ValidationSeverity.Info);
    }

    [Fact]
    public void A_selection_seeds_the_builder_with_each_graphical_style_of_its_P_ID_objects_once()
    {
        using var world = new PidPaletteWorld();
        var path = Path.Combine(world.Project.Folder, "PnId", "PID-002.dwg");
        using (var db = new Database())
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The styles dictionary is stored under "PNP_STYLES" in the named objects
                // dictionary, with one style in it.
                var styles = new DBDictionary();
                ((DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite)).SetAt("PNP_STYLES", styles);
                var style = new Style { ClassName = "CentrifugalPump", SymbolName = "PUMP_BLK" };
                styles.SetAt("Centrifugal Pump Style", style);
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                // Two assets share the style, one asset has no style, and the Line is not a P&ID
                // object; the single expected name shows that duplicates are merged and the other
                // two add nothing.
                foreach (var entity in new Entity[] { new Asset { StyleId = style.ObjectId }, new Asset { StyleId = style.ObjectId }, new Asset(), new Line() })
                    space.AppendEntity(entity);
                tr.Commit();
            }
            // The drawing is saved into the project's PnId folder before it is opened as a
            // document.
            db.SaveAs(path, DwgVersion.Current);
        }
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.OpenForHost(path);
        using var transaction = doc.TransactionManager.StartOpenCloseTransaction();
        // Every entity id in the current space is passed, the Line included.
        var ids = ((BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().ToArray();
        Assert.Equal(new[] { "Centrifugal Pump Style" }, PidSelectionStyles.StyleNames(transaction, SelectionSet.FromObjectIds(ids)));
    }
}
