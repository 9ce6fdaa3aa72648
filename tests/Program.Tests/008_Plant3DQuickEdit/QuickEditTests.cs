/*
 * Tests the Quick Edit add-in against a small test plant project. QuickEditWorld seeds a Piping
 * part with Equipment and Pump classes, two pump rows linked to lines in a saved drawing, and one
 * line with no link. Each test then drives the palette, a command or a helper and reads the stored
 * value back with Value. Private command and palette methods are reached by reflection through
 * Call and Invoke, which pick a method by name and argument count. Prompt answers are queued with
 * HostIO.Enqueue before a command runs, and everything written through HostIO.Write collects in
 * Output so tests can check messages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.ProjectManager;
using Plant3DQuickEdit;
using Plant3DQuickEdit.Config;
using Plant3DQuickEdit.Plant;
using Plant3DQuickEdit.UI;
using Program.Tests.Support;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.QuickEdit;

/// <summary>
/// A Piping part with Equipment (Tag read-only by attribute, Status from a picklist) and Pump
/// (Service acquired), a drawing saved in the project with two pumps linked through PnPDataLinks
/// and one unlinked line.
/// </summary>
public sealed class QuickEditWorld : IDisposable
{
    /// <summary>
    /// The steps run in a fixed order. The config folder is switched before ConfigStore is
    /// invalidated. Entities are created before their handles go into PnPDataLinks. The drawing is
    /// saved before its path is recorded in PnPDrawings. The project is opened only once all rows
    /// and links exist.
    /// </summary>
    public QuickEditWorld()
    {
        // Each world keeps its Quick Edit config under a folder of its own, not the user's.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "gv-qedit-" + Guid.NewGuid().ToString("N")));
        ConfigStore.Invalidate();
        Project = new TestProject("PnId", "Piping");
        // Equipment has no parent and holds Tag, Number, Description and Status. Pump adds only
        // Service and inherits the rest through its Equipment parent.
        Project.AddClass("Piping", "Equipment", null, "Tag", "Number", "Description", "Status");
        Project.AddClass("Piping", "Pump", "Equipment", "Service");
        // PicklistId is stored as text '7' and points at the EquipStatus picklist row with PnPID
        // 7. Its three values are inserted in the order New, Existing, Removed, which the grid and
        // value-list tests expect. The attribute rows make Tag read-only, tie Status to that
        // picklist and mark Service as acquired.
        Project.Sql("Piping", "CREATE TABLE PnPPicklists (PnPID INTEGER PRIMARY KEY, PicklistName TEXT, DisplayName TEXT);" +
            "CREATE TABLE PnPPicklistValues (PnPID INTEGER PRIMARY KEY, PicklistId TEXT, PicklistValue TEXT);" +
            "INSERT INTO PnPPicklists VALUES (7, 'EquipStatus', 'Equipment status');" +
            "INSERT INTO PnPPicklistValues VALUES (1, '7', 'New'), (2, '7', 'Existing'), (3, '7', 'Removed');" +
            "INSERT INTO PnPColumnAttributes VALUES ('Equipment', 'Status', 'PicklistName', 'EquipStatus');" +
            "INSERT INTO PnPColumnAttributes VALUES ('Equipment', 'Tag', 'ISREADONLY', 'true');" +
            "INSERT INTO PnPColumnAttributes VALUES ('Pump', 'Service', 'Acquisition', 'PipeLine.Service');");
        // Both pumps start with Status New and Service CW. Their descriptions differ, so a
        // two-pump selection shows "<varies>" for Description.
        PumpRow1 = Project.AddRow("Piping", "Pump", ("Tag", "P-101"), ("Number", "1"), ("Description", "Feed pump"), ("Status", "New"), ("Service", "CW"));
        PumpRow2 = Project.AddRow("Piping", "Pump", ("Tag", "P-102"), ("Number", "2"), ("Description", "Spare pump"), ("Status", "New"), ("Service", "CW"));

        Doc = AcApp.DocumentManager.NewForHost();
        var db = Doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Appends a 5-unit line starting at x to model space inside the open transaction and
            // returns its id. The lines only serve as entities whose handles get linked.
            ObjectId Add(double x)
            {
                var line = new Line(new Point3d(x, 0, 0), new Point3d(x + 5, 0, 0));
                var id = ms.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                return id;
            }
            // Unlinked never gets a PnPDataLinks row, so it stands for a picked object with no
            // plant data.
            Pump1 = Add(0); Pump2 = Add(10); Unlinked = Add(20);
            tr.Commit();
        }
        var dwg = Path.Combine(Project.Folder, "Piping", "Area1.dwg");
        // PnPDrawings row 1 stores the full saved path and the path relative to the project. Each
        // link row below pairs a pump row id with drawing 1 and the entity's handle value.
        db.SaveAs(dwg, DwgVersion.Current);
        Project.Sql("Piping", "INSERT INTO PnPDrawings VALUES (1, @p0, 'Piping/Area1.dwg', 'Area1.dwg')", dwg);
        foreach (var (row, id) in new[] { (PumpRow1, Pump1), (PumpRow2, Pump2) })
            Project.Sql("Piping", "INSERT INTO PnPDataLinks VALUES (@p0, 1, @p1, 0)", row, id.Handle.Value);
        Project.Open();
        // Write is redirected only after Reset, so the capture into Output is what stays in place
        // for the test.
        HostIO.Reset();
        Output = new System.Text.StringBuilder();
        HostIO.Write = text => Output.Append(text);
    }

    public TestProject Project { get; }
    public Document Doc { get; }
    public int PumpRow1 { get; }
    public int PumpRow2 { get; }
    public ObjectId Pump1 { get; }
    public ObjectId Pump2 { get; }
    public ObjectId Unlinked { get; }
    public System.Text.StringBuilder Output { get; }

    /// <summary>
    /// The column name is placed into the SQL text in double quotes, and the row id is passed as a
    /// parameter. Only the Pump table is read.
    /// </summary>
    public string Value(int row, string column) => Convert.ToString(Project.Scalar("Piping", $"SELECT \"{column}\" FROM Pump WHERE PnPID=@p0", row)) ?? "";

    public static object? Call(string name, params object?[] args) => Invoke(typeof(QuickEditCommand), name, null, args);

    /// <summary>
    /// Single throws if no method, or more than one method, has that name and parameter count, so
    /// overloads with equal counts cannot be reached this way. Static methods take a null target.
    /// Because args is handed to MethodInfo.Invoke as is, out and ref results land back in the
    /// caller's array, which the QEDITSET test relies on.
    /// </summary>
    public static object? Invoke(Type type, string name, object? target, object?[] args)
    {
        var method = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        return method.Invoke(target, args);
    }

    /// <summary>
    /// The palette and host IO are reset and all documents closed before the project is disposed.
    /// </summary>
    public void Dispose()
    {
        PaletteManager.ResetForProjectChange();
        HostIO.Reset();
        AcApp.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}

public class QuickEditTests
{
    /// <summary>
    /// Reads the palette's private dataGridView field by reflection. If the field is not found, the
    /// null-forgiving access fails with a NullReferenceException.
    /// </summary>
    private static DataGridView Grid(QuickEditPalette palette)
        => (DataGridView)typeof(QuickEditPalette).GetField("dataGridView", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(palette)!;

    /// <summary>
    /// Column 0 holds the property label and column 1 its value. Single fails when a label is
    /// missing or appears twice.
    /// </summary>
    private static DataGridViewRow Row(DataGridView grid, string label)
        => grid.Rows.Cast<DataGridViewRow>().Single(r => Equals(r.Cells[0].Value, label));

    [Fact]
    public void The_palette_loads_the_picked_pump_and_an_edit_writes_through_the_data_link()
    {
        using var world = new QuickEditWorld();
        // The pump is selected before the command runs, so the palette opens already loaded with
        // it.
        world.Doc.Editor.SetImpliedSelection(new[] { world.Pump1 });

        // QEDIT behind the licence check.
        Assert.Equal(true, QuickEditWorld.Call("OpenQuickEditPalette"));
        var palette = PaletteManager.GetExisting()!;
        Assert.True(palette.HasLoadedObjects);
        var grid = Grid(palette);
        Assert.Equal("Feed pump", Row(grid, "Description").Cells[1].Value);
        Assert.Equal("P-101", Row(grid, "Tag").Cells[1].Value);

        // The palette is hosted in a shown form so the grid has a window and can put a cell into
        // edit mode.
        using var form = new Form();
        palette.Dock = DockStyle.Fill;
        form.Controls.Add(palette);
        form.Show();
        grid.CurrentCell = Row(grid, "Description").Cells[1];
        // The grid edits on enter: making the cell current opens its editor.
        Assert.True(grid.IsCurrentCellInEditMode || grid.BeginEdit(true));
        grid.EditingControl!.Text = "Main feed pump";
        // The assertions below show the commit wrote only to Pump1's linked row: Pump2's
        // description is unchanged.
        palette.TryCommitPendingEdit();

        Assert.Equal("Main feed pump", world.Value(world.PumpRow1, "Description"));
        Assert.Equal("Spare pump", world.Value(world.PumpRow2, "Description"));
        Assert.Contains("Loaded 1 3D Piping object(s)", world.Output.ToString());
    }

    [Fact]
    public void Esc_on_an_override_edit_lets_the_next_edit_write_and_overrides_nothing()
    {
        using var world = new QuickEditWorld();
        world.Doc.Editor.SetImpliedSelection(new[] { world.Pump1 });
        QuickEditWorld.Call("OpenQuickEditPalette");
        var palette = PaletteManager.GetExisting()!;
        var grid = Grid(palette);
        using var form = new Form();
        palette.Dock = DockStyle.Fill;
        form.Controls.Add(palette);
        form.Show();

        // The override is started on the Service row, then cancelled by sending Escape through the
        // editing control's KeyDown handler. After that the cell is read-only again.
        QuickEditWorld.Invoke(typeof(QuickEditPalette), "BeginOverride", palette, new object?[] { Row(grid, "Service").Index });
        QuickEditWorld.Invoke(typeof(QuickEditPalette), "EditingControl_KeyDown", palette, new object?[] { grid.EditingControl, new KeyEventArgs(Keys.Escape) });
        Assert.True(Row(grid, "Service").Cells[1].ReadOnly);
        grid.CurrentCell = Row(grid, "Description").Cells[1];
        Assert.True(grid.IsCurrentCellInEditMode || grid.BeginEdit(true));
        grid.EditingControl!.Text = "Main feed pump";
        palette.TryCommitPendingEdit();

        Assert.Equal("Main feed pump", world.Value(world.PumpRow1, "Description"));
        // Service is still acquired after the Description write, so the cancelled override stored
        // nothing.
        Assert.True(PlantObjectLoader.Load(new[] { world.Pump1 }).Single().IsAcquired("Service"));
    }

    [Fact]
    public void The_selection_monitor_started_by_ExtApp_reloads_the_palette_when_the_selection_changes()
    {
        using var world = new QuickEditWorld();
        var app = new ExtApp();
        // Initialize starts the selection monitor. Terminate in the finally block stops it even
        // when an assertion fails.
        app.Initialize();
        try
        {
            var palette = PaletteManager.GetOrCreate();
            using var form = new Form();
            form.Controls.Add(palette);
            form.Show();
            Assert.False(palette.HasLoadedObjects);

            world.Doc.Editor.SetImpliedSelection(new[] { world.Pump2 });
            System.Threading.Thread.Sleep(200);   // past the idle throttle
            // RaiseIdle fires the host's Idle event that the monitor listens to. DoEvents then
            // pumps any queued UI work so the reload has happened before the asserts.
            AcApp.RaiseIdle();
            System.Windows.Forms.Application.DoEvents();

            Assert.True(palette.HasLoadedObjects);
            Assert.Equal("Spare pump", Row(Grid(palette), "Description").Cells[1].Value);
        }
        finally
        {
            app.Terminate();
        }
    }

    [Fact]
    public void A_picklist_column_is_offered_as_a_value_list_in_the_grid()
    {
        using var world = new QuickEditWorld();
        world.Doc.Editor.SetImpliedSelection(new[] { world.Pump1, world.Pump2 });
        QuickEditWorld.Call("OpenQuickEditPalette");
        var grid = Grid(PaletteManager.GetExisting()!);

        // Status is a picklist column, so its cell is a combo box holding the picklist values in
        // their stored order.
        var status = Assert.IsType<DataGridViewComboBoxCell>(Row(grid, "Status").Cells[1]);
        Assert.Equal(new[] { "New", "Existing", "Removed" }, status.Items.Cast<string>());
        // Two pumps with different descriptions show "<varies>", and a plain column stays text.
        Assert.IsNotType<DataGridViewComboBoxCell>(Row(grid, "Description").Cells[1]);
        Assert.Equal("<varies>", Row(grid, "Description").Cells[1].Value);
    }

    [Fact]
    public void Value_lists_come_from_literal_attributes_picklists_and_list_tables()
    {
        using var world = new QuickEditWorld();
        // Each inserted attribute exercises one value-list source. EnumValues is a literal list
        // split on semicolons, so "C,D" stays one item. ValueList names the NumberList table.
        // AllowedValues gives Service a single value.
        world.Project.Sql("Piping", "INSERT INTO PnPColumnAttributes VALUES ('Equipment', 'Description', 'EnumValues', 'A;B;C,D');" +
            "INSERT INTO PnPColumnAttributes VALUES ('Pump', 'Number', 'ValueList', 'NumberList');" +
            "CREATE TABLE NumberList (PnPID INTEGER PRIMARY KEY, Value TEXT); INSERT INTO NumberList (Value) VALUES ('10'), ('20');" +
            "INSERT INTO PnPColumnAttributes VALUES ('Pump', 'Service', 'AllowedValues', 'CW');");
        var db = PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager.GetPnPDatabase();
        // Reload follows the inserts, so the attribute rows and table added here are read.
        db.Reload();
        var pump = db.Tables["Pump"];

        Assert.Equal(new[] { "A", "B", "C,D" }, ValueListResolver.GetValueList(db, pump, "Description"));
        // Status has no attribute of its own on Pump; its list comes from the Equipment picklist
        // attribute.
        Assert.Equal(new[] { "New", "Existing", "Removed" }, ValueListResolver.GetValueList(db, pump, "Status"));
        Assert.Equal(new[] { "10", "20" }, ValueListResolver.GetValueList(db, pump, "Number"));
        // A single allowed value is no list.
        Assert.Null(ValueListResolver.GetValueList(db, pump, "Service"));
    }

    [Fact]
    public void QEDITSET_sets_the_chosen_property_of_the_picked_object_from_its_value_list()
    {
        using var world = new QuickEditWorld();
        // QEDITSET behind the licence check: load, list the writable properties, set one.
        var args = new object?[] { world.Doc, world.Pump1, "QEDITSET", null };
        Assert.Equal(true, QuickEditWorld.Call("TryLoadSingleObject", args));
        var obj = (PlantObjectData)args[3]!;
        var resolved = QuickEditWorld.Call("ResolveSettings", ConfigStore.LoadMergedForDocument(world.Doc), obj);
        var writable = (System.Collections.IList)QuickEditWorld.Call("GetWritableProperties", obj, resolved, false)!;
        // Each writable entry is a tuple, and its Item1 field is read by reflection to get the
        // property name.
        var names = writable.Cast<object>().Select(p => (string)p.GetType().GetField("Item1")!.GetValue(p)!).ToList();
        Assert.Contains("Status", names);
        Assert.DoesNotContain("Tag", names);

        // The answer "v2" picks the second listed value. With New, Existing, Removed that sets
        // Status to Existing.
        HostIO.Enqueue("v2");
        QuickEditWorld.Call("SetPropertyValue", world.Doc, obj, writable[names.IndexOf("Status")], resolved);
        Assert.Equal("Existing", world.Value(world.PumpRow1, "Status"));

        // Free text through the "free" keyword.
        HostIO.Enqueue("free");
        HostIO.Enqueue("Mothballed");
        QuickEditWorld.Call("SetPropertyValue", world.Doc, obj, writable[names.IndexOf("Status")], resolved);
        Assert.Equal("Mothballed", world.Value(world.PumpRow1, "Status"));

        // An object with no data link is no plant object.
        Assert.Equal(false, QuickEditWorld.Call("TryLoadSingleObject", new object?[] { world.Doc, world.Unlinked, "QEDITSET", null }));
        Assert.Contains("QEDITSET: No Plant 3D object with properties found.", world.Output.ToString());
    }

    [Fact]
    public void QEDITNUMBER_numbers_picked_objects_from_the_start_number_keeping_its_width()
    {
        using var world = new QuickEditWorld();
        // The answers are the start value "08", then three handle picks, then an empty line that
        // ends picking. Pump1 gets 08 and Pump2 gets 09, keeping the two-digit width.
        foreach (var line in new[] { "08", world.Pump1.Handle.ToString(), world.Unlinked.Handle.ToString(), world.Pump2.Handle.ToString(), "" })
            HostIO.Enqueue(line);
        QuickEditWorld.Call("QuickEditNumberProperty", "QEDITNUMBER", "Number", "Number");

        Assert.Equal("08", world.Value(world.PumpRow1, "Number"));
        // The unlinked pick did not use up 09.
        Assert.Equal("09", world.Value(world.PumpRow2, "Number"));

        // A start value with a letter is refused with a message.
        HostIO.Enqueue("4a");
        QuickEditWorld.Call("QuickEditNumberProperty", "QEDITNUMBER", "Number", "Number");
        Assert.Contains("Start value must contain digits only", world.Output.ToString());
    }

    [Fact]
    public void The_property_selection_is_saved_as_JSON_and_the_palette_shows_it()
    {
        using var world = new QuickEditWorld();
        // The palette's first load seeds Pump (Equipment's only child) an entry of its own.
        world.Doc.Editor.SetImpliedSelection(new[] { world.Pump1 });
        QuickEditWorld.Call("OpenQuickEditPalette");
        var objects = PlantObjectLoader.Load(new[] { world.Pump1 });
        var original = ConfigStore.LoadMergedForDocument(world.Doc);
        using var dialog = new PropertySelectionDialog(original, ClassScope.Plant3D, objects);
        Assert.Equal("Pump", dialog.ClassName);

        // Rows are keyed by the property name in column 1. Column 0 is the include flag, column 2
        // the label shown in the palette, and column 3 marks the property read-only, as the later
        // asserts show.
        var rows = dialog.gridProperties.Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells[1].Value);
        foreach (var row in rows.Values) row.Cells[0].Value = true;
        rows["Service"].Cells[0].Value = false;
        rows["Description"].Cells[2].Value = "Duty";
        rows["Number"].Cells[3].Value = true;
        // ApplySelection builds UpdatedConfig. The next line shows the passed-in config is left
        // unchanged.
        dialog.ApplySelection();
        Assert.DoesNotContain("\"Duty\"", System.Text.Json.JsonSerializer.Serialize(original));   // the caller's config is left as it was

        ConfigStore.SaveForDocument(world.Doc, dialog.UpdatedConfig);
        Assert.Contains("\"Duty\"", File.ReadAllText(ConfigStore.GetUserConfigPath(world.Doc)));
        // After the cache is invalidated, the second palette load reads the file just saved.
        // Description then shows under the label Duty, and Service is gone from the grid.
        ConfigStore.Invalidate();
        QuickEditWorld.Call("OpenQuickEditPalette");
        var grid = Grid(PaletteManager.GetExisting()!);
        Assert.Equal("Feed pump", Row(grid, "Duty").Cells[1].Value);
        Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => Equals(r.Cells[0].Value, "Service"));
        Assert.Contains("Number", ConfigStore.LoadMergedForDocument(world.Doc).Resolve(ClassMembershipResolver.GetChain("Pump", ClassScope.Plant3D), ClassScope.Plant3D).ReadOnly);
    }

    [Fact]
    public void Class_chains_of_P_and_ID_classes_come_from_the_PnId_part_and_spec_chains_from_Piping()
    {
        using var world = new QuickEditWorld();
        world.Project.AddClass("PnId", "Valve", null, "Tag");
        world.Project.AddClass("PnId", "GateValve", "Valve");
        PlantApplication.CurrentProject!.ProjectParts["PnId"]!.DataLinksManager.GetPnPDatabase().Reload();

        // Chains list the class itself first, then its ancestors.
        Assert.Equal(new[] { "GateValve", "Valve" }, ClassMembershipResolver.GetChain("GateValve", ClassScope.PnID));
        Assert.Equal(new[] { "Pump", "Equipment" }, ClassMembershipResolver.GetChain("Pump", ClassScope.Spec));
    }

    [Fact]
    public void Read_only_rules_follow_attributes_acquisition_and_the_write_target()
    {
        using var world = new QuickEditWorld();
        var context = ObjectPropertyResolver.GetActiveProjectContexts().Single(c => c.Scope == ClassScope.Plant3D);
        var pump = context.Db.Tables["Pump"];

        // Each kind of read-only reason is checked: Tag comes from the ISREADONLY attribute,
        // Service from acquisition (naming Pump), and PnPGuid is system managed. Description has
        // no reason at all.
        Assert.Equal(ReadOnlyKind.AttributeReadOnly, ColumnPolicy.GetReadOnlyReason(context.Project, pump, "Tag")!.Kind);
        Assert.Equal(new ReadOnlyReason(ReadOnlyKind.Acquired, "Pump"), ColumnPolicy.GetReadOnlyReason(context.Project, pump, "Service"));
        Assert.Equal(ReadOnlyKind.SystemManaged, ColumnPolicy.GetReadOnlyReason(context.Project, pump, "PnPGuid")!.Kind);
        Assert.Null(ColumnPolicy.GetReadOnlyReason(context.Project, pump, "Description"));

        var obj = PlantObjectLoader.Load(new[] { world.Pump1 }).Single();
        Assert.True(ColumnPolicy.IsHardReadOnlyForTarget(obj, obj.GetState("Tag")!));
        // An acquired value that can be overridden is not hard read-only; writing it overrides it.
        Assert.True(obj.IsAcquired("Service") && obj.CanOverride("Service"));
        Assert.False(ColumnPolicy.IsHardReadOnlyForTarget(obj, obj.GetState("Service")!));
        // Writing with overrideAcquired set turns the acquired Service into an overridden one.
        // After reload it can no longer be overridden but stays writable.
        DrawingLinkedPropertyWriter.SetProperties(obj, new StringCollection { "Service" }, new StringCollection { "HW" }, overrideAcquired: true);
        Assert.Equal("HW", world.Value(world.PumpRow1, "Service"));
        var reloaded = PlantObjectLoader.Load(new[] { world.Pump1 }).Single();
        Assert.True(reloaded.IsOverridden("Service") && !reloaded.IsAcquired("Service") && !reloaded.CanOverride("Service"));
        Assert.False(ColumnPolicy.IsHardReadOnlyForTarget(reloaded, reloaded.GetState("Service")!));

        // A row reached by row id that is neither a line group nor a linked weld cannot be written.
        var byRow = new PlantObjectData(world.Pump1, world.PumpRow1, world.PumpRow2, "Pump", ClassScope.Plant3D, context.Dlm, context.Project, obj.Properties);
        Assert.True(ColumnPolicy.IsHardReadOnlyForTarget(byRow, obj.GetState("Description")!));
        // For a target the policy calls hard read-only, SetProperties throws rather than writing.
        Assert.Throws<InvalidOperationException>(() =>
            DrawingLinkedPropertyWriter.SetProperties(byRow, new StringCollection { "Description" }, new StringCollection { "x" }));
    }
}
