/*
 * Builds the portable palette package into a Build folder under the test project and checks the
 * files it writes. It also checks that publishing refuses bad destinations before any icon work
 * starts. Each test scans the project's symbols into a case-insensitive dictionary keyed by symbol
 * key, and the builder resolves items through it. The layouts hold only a header and a separator,
 * or an item that cannot resolve, so no symbol tool icon has to be drawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Plant3DPidPaletteBuilder.Core;
using Plant3DPidPaletteBuilder.Models;
using Xunit;

namespace Program.Tests.PidPaletteBuilder;

/// <summary>
/// Packages of headers and separators: the symbol tools' icons are drawn with WPF, which does not
/// run here.
/// </summary>
public class PortablePackageTests
{
    /// <summary>
    /// With only a header named Pumps and a separator, the built palette counts no items, so the
    /// first test expects an ItemCount of 0 next to a PaletteCount of 1.
    /// </summary>
    private static BuilderConfig Layout() => BuilderConfigTests.Config(
        new PaletteItemConfig { EntryKind = PaletteEntryKind.Header, DisplayName = "Pumps" },
        new PaletteItemConfig { EntryKind = PaletteEntryKind.Separator });

    [Fact]
    public void The_portable_package_is_written_with_catalog_palettes_config_report_and_readme()
    {
        using var world = new PidPaletteWorld();
        var symbols = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        var config = Layout();
        var output = Path.Combine(world.Project.Folder, "Build");

        var result = new PortablePaletteBuilder(new IconRenderer()).Build(config, symbols, output);
        // A second build into the same folder moves the first build's files under Previous Builds;
        // the result checked below is the first build's.
        new PortablePaletteBuilder(new IconRenderer()).Build(config, symbols, output);

        Assert.Equal((output, 1, 0), (result.OutputFolder, result.PaletteCount, result.ItemCount));
        foreach (var file in new[] { "AcTpCatalog.atc", "GarmeVia_PIDPalette.json", "PIDPaletteReport.html", "README.txt", "Palettes/01 - Common.xtp" })
            Assert.True(File.Exists(Path.Combine(output, file)), file);
        var palette = config.Palettes[0];
        // The native palette file is named from the palette Id in "N" format, 32 hex digits with
        // no hyphens, and holds one Tool per layout entry.
        var native = XDocument.Load(Path.Combine(output, "Palettes", "Palette_" + palette.Id.ToString("N") + ".atc"));
        Assert.Equal(new[] { "3", "4" }, native.Root!.Element("Tools")!.Elements("Tool").Select(t => t.Element("ToolType")!.Value));
        var catalog = XDocument.Load(Path.Combine(output, "AcTpCatalog.atc"));
        Assert.Equal("Test P&ID", catalog.Root!.Element("Properties")!.Element("ItemName")!.Value);
        var order = XDocument.Load(Path.Combine(output, "Palettes", "01 - Common.xtp")).Descendants("ToolOrder").Elements("Tool").Select(t => t.Attribute("ID")!.Value);
        // The tool order follows the configured items, each Id written in upper case inside
        // braces, for example {0F8FAD5B-D9CB-469F-A165-70867728950E}.
        Assert.Equal(palette.Items.Select(i => "{" + i.Id.ToString().ToUpperInvariant() + "}"), order);
        // Reading the copied configuration back through the store proves it is loadable and
        // carries the expected schema name.
        Assert.Equal("GarmeVia.PIDPalette", BuilderConfigStore.Load(Path.Combine(output, "GarmeVia_PIDPalette.json")).Schema);
        // The second build moved the first one's files aside.
        Assert.True(File.Exists(Directory.GetDirectories(Path.Combine(output, "Previous Builds")).Single() + "/AcTpCatalog.atc"));
    }

    [Fact]
    public void A_validation_error_stops_the_build_before_the_output_is_touched()
    {
        using var world = new PidPaletteWorld();
        var symbols = PidProjectScanner.Scan().Symbols.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);
        // No scanned symbol has class X with style Gone, so validation fails on this single item.
        var config = BuilderConfigTests.Config(new PaletteItemConfig { ClassName = "X", GraphicalStyle = "Gone", DisplayName = "Gone" });
        var output = Path.Combine(world.Project.Folder, "Build");

        var error = Assert.Throws<InvalidOperationException>(() => new PortablePaletteBuilder(new IconRenderer()).Build(config, symbols, output));
        Assert.StartsWith("Build stopped by validation", error.Message);
        // Validation runs before anything is created, so not even the Build folder exists
        // afterwards.
        Assert.False(Directory.Exists(output));
    }

    /// <summary>
    /// Publishing checks every icon with WPF's PNG decoder before it writes, so here only the
    /// refusals made before that check run.
    /// </summary>
    [Fact]
    public void Publishing_refuses_a_missing_shared_location_and_overlapping_folders()
    {
        using var world = new PidPaletteWorld();
        var build = Path.Combine(world.Project.Folder, "Build");
        Directory.CreateDirectory(build);

        // A shared location made only of whitespace counts as none.
        Assert.Contains("No Shared Location", Assert.Throws<InvalidOperationException>(() => new SharedPalettePublisher().Publish(build, " ")).Message);
        Assert.Throws<DirectoryNotFoundException>(() => new SharedPalettePublisher().Publish(build, Path.Combine(world.Project.Folder, "Nowhere")));
        // The source folder lies inside the shared location; this is refused even though that
        // source folder was never created.
        Assert.Contains("must be separate", Assert.Throws<InvalidOperationException>(() => new SharedPalettePublisher().Publish(Path.Combine(world.Project.Folder, "ToolPalettes", "b"), world.Project.Folder)).Message);
    }
}
