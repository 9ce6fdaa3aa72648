using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.PnP3dObjects;
using Plant3DColorRules;
using Plant3DColorRules.Core;
using Plant3DColorRules.Engine;
using Plant3DColorRules.Models;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.ColorRules;

public sealed class ColorRulesTests : IDisposable
{
    /// <summary>
    /// The "N" GUID format gives 32 hex digits without hyphens, so each instance gets a distinct
    /// folder name; Dispose deletes the folder.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "gv-015-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so Dispose can put it back; if the variable was unset this is null, and setting null
    /// again removes it.
    /// </summary>
    private readonly string? _savedHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly TestProject _project = new TestProject("Piping");

    public ColorRulesTests()
    {
        // Local color sets live under the user's application data: a folder of the test's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
        // Declares the Pipe class with its Material property before Open, so the rows that
        // PipingDrawing links to pipes have that column.
        _project.AddClass("Piping", "Pipe", null, "Material");
        _project.Open();
    }

    public void Dispose()
    {
        // Runs first so no active set or idle work outlives the documents and project closed
        // below.
        ColorRuleService.Off();
        AcApp.DocumentManager.CloseAllForHost();
        HostIO.Reset();
        _project.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedHome);
        // Only IOException is swallowed, so a locked file left behind does not fail the test,
        // while other errors still surface.
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }

    /// <summary>Piping drawing: pipes with Material CS, SS, empty and PVC, an unlinked pipe and a plain line (color 5 each).</summary>
    private (ObjectId Cs, ObjectId Ss, ObjectId Empty, ObjectId Pvc, ObjectId Unlinked, ObjectId Line) PipingDrawing()
    {
        var doc = AcApp.DocumentManager.NewForHost();
        var db = doc.Database;
        var ids = new ObjectId[6];
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            for (int i = 0; i < ids.Length; i++)
            {
                // Indexes 0 to 4 become pipes and index 5 a plain line; each is set to ACI 5 so
                // any other drawn color can only come from a rule.
                Entity entity = i < 5 ? new Pipe(new Point3d(0, i, 0), new Point3d(5, i, 0)) : new Line(new Point3d(0, i, 0), new Point3d(5, i, 0));
                entity.ColorIndex = 5;
                ids[i] = space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
            }
            tr.Commit();
        }
        // Saving into the project's Piping folder and inserting the PnPDrawings row below is what
        // makes this a project drawing the service will color.
        db.SaveAs(Path.Combine(_project.Folder, "Piping", "Model.dwg"), DwgVersion.Current);
        _project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (1, NULL, @p0, 'Model.dwg')", Path.Combine("Piping", "Model.dwg"));
        var dlm = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
        string[] materials = { "CS", "SS", "", "PVC" };
        // Only the first four pipes get rows, so ids[4] stays a Plant object without a data link.
        for (int i = 0; i < materials.Length; i++) dlm.Link(ids[i], _project.AddRow("Piping", "Pipe", ("Material", materials[i])));
        return (ids[0], ids[1], ids[2], ids[3], ids[4], ids[5]);
    }

    /// <summary>
    /// "cs " is lower case with a trailing space on purpose, while the drawing's value is "CS". PVC
    /// matches no listed value and so takes OtherValuesColor. ColorOthers applies only when
    /// colorOthers is true.
    /// </summary>
    private static ColorSet PipeSet(bool colorOthers = false) => new ColorSet
    {
        Name = "Materials",
        PropertyName = "Material",
        Values =
        {
            new ValueColor { Value = "cs ", Color = RuleColor.FromAci(1) },
            new ValueColor { Value = "SS", Color = RuleColor.FromRgb(0, 128, 255) },
        },
        EmptyValueColor = RuleColor.FromAci(9),
        OtherValuesColor = RuleColor.FromAci(8),
        ColorOthers = new ColorOthersOptions { Enabled = colorOthers, Color = RuleColor.FromAci(252), TransparencyPercent = 40 },
    };

    /// <summary>What the display draws the object with: its primitives' one color.</summary>
    private static string Drawn(ObjectId id, bool plot = false)
    {
        var primitives = StandInDisplay.Draw((Entity)id.GetObject(OpenMode.ForRead), plot).Primitives;
        Assert.NotEmpty(primitives);
        // Primitives are reduced to one string each, "RGB r,g,b" for a true color and "ACI n"
        // otherwise; Assert.Single then fails if the object was drawn in mixed colors.
        var colors = primitives.Select(p => p.TrueColor.IsByColor ? $"RGB {p.TrueColor.Red},{p.TrueColor.Green},{p.TrueColor.Blue}" : "ACI " + p.Color).Distinct().ToList();
        return Assert.Single(colors);
    }

    [Fact]
    public void Applying_a_saved_set_draws_each_object_in_the_color_of_its_value_and_off_restores_them()
    {
        var o = PipingDrawing();
        // A null second argument saves a new file, and the store lists it under its name with a "
        // (Local)" suffix.
        string path = ColorSetStore.SaveLocal(PipeSet(), null);
        var entry = ColorRuleService.FindByName("Materials (Local)");
        Assert.Equal(path, entry!.FilePath);
        int changes = 0;
        ColorRuleService.ActiveChanged += Count;
        try
        {
            var messages = new System.Collections.Generic.List<string>();
            Assert.True(ColorRuleService.ApplyByKey(entry.Key, messages.Add), string.Join(" | ", messages));
            // The count is 4 of 4 because only the four linked pipes carry Material; the unlinked
            // pipe and the line are not counted.
            Assert.Contains("4 of 4 objects with 'Material' colored in 1 drawing(s)", messages.Single());
            Assert.Equal(entry.Key, ColorRuleService.ActiveKey);

            Assert.Equal("ACI 1", Drawn(o.Cs));                 // listed value, matched trimmed and ignoring case
            Assert.Equal("RGB 0,128,255", Drawn(o.Ss));
            Assert.Equal("ACI 9", Drawn(o.Empty));
            Assert.Equal("ACI 8", Drawn(o.Pvc));
            Assert.Equal("ACI 5", Drawn(o.Unlinked));           // no data link: own color
            Assert.Equal("ACI 5", Drawn(o.Line));               // not a Plant object
            Assert.Equal(5, ((Entity)o.Cs.GetObject(OpenMode.ForRead)).ColorIndex); // the drawing itself is unchanged

            ColorRuleService.Off();
            Assert.False(ColorRuleService.IsActive);
            Assert.Null(ColorRuleService.ActiveKey);
            Assert.Equal(new[] { "ACI 5", "ACI 5", "ACI 5" }, new[] { Drawn(o.Cs), Drawn(o.Ss), Drawn(o.Pvc) });
            // One event for ApplyByKey and one for Off.
            Assert.Equal(2, changes);
        }
        finally { ColorRuleService.ActiveChanged -= Count; }

        // A local function gives the same delegate instance to both += and -=, so the handler
        // really detaches in finally.
        void Count(object? sender, EventArgs e) => changes++;
    }

    [Fact]
    public void The_legend_counts_objects_per_kind_and_follows_data_changes_and_erasing()
    {
        var o = PipingDrawing();
        Assert.True(ColorRuleService.Apply(new ColorSetEntry { Set = PipeSet() }));
        var legend = ColorRuleService.GetLegend();
        // Listed values come first in set order, with the label trimmed from "cs " to "cs",
        // followed by the empty and other buckets.
        Assert.Equal(new[] { "Value cs:1", "Value SS:1", "EmptyValues Empty values:1", "OtherValues Other values:1" },
            legend.Items.Select(i => i.Kind + " " + i.Label + ":" + i.Count));
        // The other-values item records which unlisted values fell into it.
        Assert.Equal("PVC", legend.Items[3].Values.Single());

        // A value changed through the data links recolors its object on the next idle.
        var dlm = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager;
        dlm.SetProperties(dlm.FindAcPpRowId(o.Pvc), new StringCollection { "Material" }, new StringCollection { "SS" });
        // The data change alone does not redraw; the new color appears only after the idle event
        // is raised.
        Assert.Equal("ACI 8", Drawn(o.Pvc));
        AcApp.RaiseIdle();
        Assert.Equal("RGB 0,128,255", Drawn(o.Pvc));

        // An erased object leaves the legend.
        using (var tr = o.Cs.Database.TransactionManager.StartTransaction())
        {
            tr.GetObject(o.Cs, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        AcApp.RaiseIdle();
        legend = ColorRuleService.GetLegend();
        // PVC moved to SS and CS was erased, so SS counts 2, cs 0 and other values 0.
        Assert.Equal(new[] { "cs:0", "SS:2", "Empty values:1", "Other values:0" }, legend.Items.Select(i => i.Label + ":" + i.Count));
    }

    [Fact]
    public void Non_plant_objects_get_the_others_color_and_plots_keep_their_colors_unless_included()
    {
        var o = PipingDrawing();
        Assert.True(ColorRuleService.Apply(new ColorSetEntry { Set = PipeSet(colorOthers: true) }));
        Assert.Equal("ACI 252", Drawn(o.Line));
        var line = StandInDisplay.Draw((Entity)o.Line.GetObject(OpenMode.ForRead)).Primitives[0];
        // 40 % transparency leaves 60 % opacity, and 255 × 0.6 = 153.
        Assert.Equal(153, line.Transparency.Alpha);            // 40 % transparent
        Assert.Equal("ACI 5", Drawn(o.Unlinked));              // a Plant object is never "other"

        // While a plot is in progress, rules are not drawn into plot output unless the set has
        // IncludeInPlot.
        PlotReactorManager.RaiseBeginPlot();
        try
        {
            Assert.Equal("ACI 5", Drawn(o.Cs, plot: true));
            var included = PipeSet();
            included.IncludeInPlot = true;
            // A second Apply replaces the active set rather than adding to it.
            Assert.True(ColorRuleService.Apply(new ColorSetEntry { Set = included }));
            Assert.Equal("ACI 1", Drawn(o.Cs, plot: true));
        }
        finally { PlotReactorManager.RaiseEndPlot(); }
        Assert.Equal("ACI 5", Drawn(o.Line));                  // others off again
    }

    [Fact]
    public void Scanning_lists_each_value_with_its_count_and_the_export_snapshot_buckets_objects()
    {
        var o = PipingDrawing();
        var doc = AcApp.DocumentManager.MdiActiveDocument;
        var scan = ColorRuleService.Engine.ScanDistinctValues(doc, "Material");
        // The scan keys on raw values, so the empty string appears as its own key and sorts first.
        Assert.Equal(new[] { ":1", "CS:1", "PVC:1", "SS:1" }, scan.Values.OrderBy(v => v.Key).Select(v => v.Key + ":" + v.Value));
        // 5 plant objects are the five pipes; 4 carry the property; 1 pipe has no link.
        Assert.Equal((5, 4, 1), (scan.PlantObjects, scan.ObjectsWithProperty, scan.ObjectsWithoutLink));

        var snapshot = ColorRuleExportSnapshot.Capture(doc, PipeSet(colorOthers: true));
        Assert.Equal(new[] { "value:CS", "value:SS", "empty", "other", "uncolored", "nonplant" },
            new[] { o.Cs, o.Ss, o.Empty, o.Pvc, o.Unlinked, o.Line }.Select(id => snapshot.Resolve(id).Key));
        // Opacity 0.6 is the same 40 % transparency, expressed as 1 − 0.4.
        Assert.Equal(0.6, snapshot.Resolve(o.Line).Opacity, 3);
    }

    [Fact]
    public void Applying_fails_cleanly_without_a_property_a_project_or_a_piping_drawing()
    {
        var messages = new System.Collections.Generic.List<string>();
        AcApp.DocumentManager.NewForHost();                                    // an unsaved drawing with no Plant objects
        Assert.False(ColorRuleService.Apply(new ColorSetEntry { Set = PipeSet() }, messages.Add));
        Assert.StartsWith("No Piping (3D model) drawing is open.", messages.Last());

        // This message still shows although no Piping drawing is open, so the property check comes
        // before the drawing check.
        Assert.False(ColorRuleService.Apply(new ColorSetEntry { Set = new ColorSet { Name = "Blank" } }, messages.Add));
        Assert.Contains("has no property to color by", messages.Last());

        // Opening a null project leaves no project open for the next Apply.
        PlantApplication.OpenProject(null);
        Assert.False(ColorRuleService.Apply(new ColorSetEntry { Set = PipeSet() }, messages.Add));
        Assert.Equal("No Plant 3D project with a Piping part is open.", messages.Last());
        // None of the failed applies leaves a set active.
        Assert.False(ColorRuleService.IsActive);

        // A key naming no catalog entry fails with its own message instead of throwing.
        Assert.False(ColorRuleService.ApplyByKey("Local|missing", messages.Add));
        Assert.Equal("The selected color set no longer exists.", messages.Last());
    }

    [Fact]
    public void The_store_saves_renames_and_deletes_local_sets_and_lists_them_before_project_sets()
    {
        string projectSets = Path.Combine(_project.Folder, "Related Files", "GarmeVia", "ColorRules");
        Directory.CreateDirectory(projectSets);
        File.WriteAllText(Path.Combine(projectSets, "Areas.json"), "{ \"Name\": \"Areas\", \"PropertyName\": \"Area\", \"PropertySource\": \"PipelineGroup\" }");
        // The malformed file is expected to be skipped quietly; the catalog below lists only Areas
        // from the project folder.
        File.WriteAllText(Path.Combine(projectSets, "Broken.json"), "{ not json");
        int changed = 0;
        ColorSetStore.CatalogChanged += Count;
        try
        {
            var set = PipeSet();
            string first = ColorSetStore.SaveLocal(set, null);
            Assert.Equal(ColorSetStore.GetLocalPath("Materials"), first);
            Assert.StartsWith(_home, first);
            // A name containing a slash still saves and is listed as "B/W (Local)".
            ColorSetStore.SaveLocal(new ColorSet { Name = "B/W", PropertyName = "Size" }, null);
            set.Name = "Zones";
            // Passing the old path with a new name writes the new file and deletes the old one.
            string renamed = ColorSetStore.SaveLocal(set, first);
            Assert.False(File.Exists(first));

            var catalog = ColorSetStore.LoadCatalog();
            // Local sets are listed before project sets.
            Assert.Equal(new[] { "B/W (Local)", "Zones (Local)", "Areas (Project)" }, catalog.Select(e => e.DisplayName));
            Assert.Equal(ColorPropertySource.PipelineGroup, catalog[2].Set.PropertySource);
            Assert.True(catalog[2].IsReadOnly);
            Assert.Equal(2, catalog[1].Set.Values.Count);
            Assert.Equal(renamed, catalog[1].FilePath);

            // Project sets are read-only, so deleting one throws and does not raise
            // CatalogChanged.
            Assert.Throws<InvalidOperationException>(() => ColorSetStore.DeleteLocal(catalog[2]));
            ColorSetStore.DeleteLocal(catalog[1]);
            Assert.Equal(new[] { "B/W (Local)", "Areas (Project)" }, ColorSetStore.LoadCatalog().Select(e => e.DisplayName));
            // Three saves and one delete raise the event, which gives 4.
            Assert.Equal(4, changed);
        }
        finally { ColorSetStore.CatalogChanged -= Count; }

        void Count(object? sender, EventArgs e) => changed++;
    }
}
