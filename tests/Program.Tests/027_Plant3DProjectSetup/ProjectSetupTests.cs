/*
 * Builds small P&ID projects on disk, reads each one into a snapshot with ProjectSetupReader, and
 * checks how ProjectSetupComparer, ExceptionStore and SnapshotStore handle the result. MakeProject
 * produces projects that differ only in the values passed to it, so each difference the comparer
 * reports can be traced back to one argument. The exception test runs in a fixed order: compare,
 * create and save an exception, apply it, then apply it again to a changed snapshot that keeps the
 * same project identity. The remaining tests cover the snapshot file round trip, value encoding,
 * refused snapshot files, the atomic write, and the reader's handling of missing tables and a
 * journal file.
 */
using System;
using System.IO;
using System.Linq;
using Plant3DProjectSetup.Core;
using Program.Tests.Support;
using Xunit;

namespace Program.Tests.ProjectSetup;

public class ProjectSetupTests
{
    /// <summary>
    /// A P&amp;ID part with a Pump class (property Flow, default <paramref name="flowDefault"/>), an
    /// extra class and a "Status" pick list holding <paramref name="statusValue"/>.
    /// </summary>
    private static TestProject MakeProject(string flowDefault, string statusValue, string? extraClass = null)
    {
        // Only the PnId part is written, so this Project.xml names no Piping part.
        var project = new TestProject("PnId");
        // TestProject creates the class and attribute tables but not these three, so the property
        // and pick-list tables are added here. The reader test further down leaves them out on
        // purpose to see the area marked unsupported.
        project.Sql("PnId", "CREATE TABLE PnPProperties (TableName TEXT, PropertyName TEXT, PropertyType TEXT, DefaultValue TEXT, Length INTEGER, IsObjectId INTEGER, IsCounter INTEGER, IsSystem INTEGER, IsUnique INTEGER, CheckConstraint TEXT, IsExpression INTEGER, Expression TEXT);" +
            "CREATE TABLE PnPPicklists (PnPID INTEGER, PicklistName TEXT, DisplayName TEXT, IsReadOnly INTEGER, IsShared INTEGER, PicklistType TEXT);" +
            "CREATE TABLE PnPPicklistValues (PicklistId INTEGER, PicklistValue TEXT, PicklistValueDescription TEXT)");
        // EngineeringItems is the base class, and AddClass copies its Tag column into Pump, so the
        // Pump table ends up with Flow and Tag.
        project.AddClass("PnId", "EngineeringItems", null, "Tag");
        project.AddClass("PnId", "Pump", "EngineeringItems", "Flow");
        // The extra class inherits only Tag and gets no properties, so what it adds is a class row
        // that the other project lacks.
        if (extraClass != null) project.AddClass("PnId", extraClass, "EngineeringItems");
        project.Sql("PnId", "INSERT INTO PnPTableAttributes VALUES ('Pump','DisplayName','Pump')");
        // CheckConstraint is written as NULL and Expression as an empty string; these are the two
        // value states the first test checks apart.
        project.Sql("PnId", "INSERT INTO PnPProperties VALUES ('Pump','Flow','String',@p0,255,0,0,0,0,NULL,0,'')", flowDefault);
        // Links the Flow column to the Status pick list by name.
        project.Sql("PnId", "INSERT INTO PnPColumnAttributes VALUES ('Pump','Flow','PicklistName','Status')");
        // Pick list id 7 ties this list row to its value row below.
        project.Sql("PnId", "INSERT INTO PnPPicklists VALUES (7,'Status','Status',0,1,'Text')");
        // The value text is the only thing here that varies between projects, which is what
        // produces the New and Old value rows.
        project.Sql("PnId", "INSERT INTO PnPPicklistValues VALUES (7,@p0,'')", statusValue);
        return project;
    }

    /// <summary>
    /// Every read goes through the Project.xml that TestProject writes at the folder root.
    /// </summary>
    private static ProjectStandardSnapshot Read(TestProject project) => ProjectSetupReader.Read(Path.Combine(project.Folder, "Project.xml"));

    /// <summary>
    /// Assert.Single fails when no difference or several differences match, so each lookup also
    /// proves the comparer reports that key exactly once.
    /// </summary>
    private static SetupDifference Find(ProjectSetupComparison comparison, string area, string cls, string item, string field) =>
        Assert.Single(comparison.Differences, d => d.Area == area && d.ClassName == cls && d.ItemName == item && d.Field == field);

    [Fact]
    public void Compare_lists_a_class_a_property_and_a_pick_list_value_that_differ()
    {
        // The standard project has Flow default 10 and value New.
        using var standardProject = MakeProject("10", "New");
        // The checked project has 20, Old and an extra Valve class, which gives three different
        // kinds of difference.
        using var checkedProject = MakeProject("20", "Old", extraClass: "Valve");

        var comparison = ProjectSetupComparer.Compare(Read(standardProject), Read(checkedProject));

        // Class-level rows carry an empty ItemName.
        Assert.Equal(SetupDifferenceStatus.OnlyInProject, Find(comparison, "P&ID.Classes", "Valve", "", "Exists").Status);
        var flow = Find(comparison, "P&ID.Properties", "Pump", "Flow", "DefaultValue");
        Assert.Equal(SetupDifferenceStatus.Different, flow.Status);
        Assert.Equal(("10", "20"), (flow.StandardValue, flow.ProjectValue));
        // A changed pick list value shows up as two rows, one only in the standard and one only in
        // the project, rather than as one Different row.
        Assert.Equal(SetupDifferenceStatus.OnlyInStandard, Find(comparison, "P&ID.SelectionListValues", "Status", "New", "Exists").Status);
        Assert.Equal(SetupDifferenceStatus.OnlyInProject, Find(comparison, "P&ID.SelectionListValues", "Status", "Old", "Exists").Status);
        // Unchanged fields are still listed, with status Equal, so Differences holds every
        // compared field and not only the deviations.
        var display = Find(comparison, "P&ID.ClassAttributes", "Pump", "", "DisplayName");
        Assert.Equal((SetupDifferenceStatus.Equal, "Pump", "Pump"), (display.Status, display.StandardValue, display.ProjectValue));
        // NULL is Unknown (never Equal), "" is Empty, and an area the reader can't cover is Unresolved.
        Assert.Equal(SetupDifferenceStatus.Unresolved, Find(comparison, "P&ID.Properties", "Pump", "Flow", "CheckConstraint").Status);
        // Expression is an empty string in both projects and is shown as the [Empty] marker.
        Assert.Equal("[Empty]", Find(comparison, "P&ID.Properties", "Pump", "Flow", "Expression").StandardValue);
        Assert.Equal(SetupDifferenceStatus.Unresolved, Assert.Single(comparison.Differences, d => d.Area == "Piping").Status);
    }

    [Fact]
    public void A_documented_exception_shows_as_documented_until_the_finding_changes()
    {
        // Only the Flow default differs here (10 against 20), so that single deviation is the one
        // that gets documented.
        using var standardProject = MakeProject("10", "New");
        using var checkedProject = MakeProject("20", "New");
        var standard = Read(standardProject);
        var project = Read(checkedProject);
        var comparison = ProjectSetupComparer.Compare(standard, project);
        var flow = Find(comparison, "P&ID.Properties", "Pump", "Flow", "DefaultValue");
        // The exception file is kept beside the checked project.
        var file = Path.Combine(checkedProject.Folder, "ProjectStandardExceptions.json");

        // The author is passed with surrounding spaces; the Reason checked below shows the name
        // trimmed.
        ExceptionStore.Save(file, new[] { ExceptionStore.Create(standard, project, flow, " Anna ", "Site pumps run faster.") });
        // Load reads back what Save wrote, so this step also covers the file round trip; Apply
        // changes statuses inside the comparison it is given.
        ExceptionStore.Apply(standard, project, comparison, ExceptionStore.Load(file));

        flow = Find(comparison, "P&ID.Properties", "Pump", "Flow", "DefaultValue");
        Assert.Equal(SetupDifferenceStatus.DocumentedException, flow.Status);
        Assert.EndsWith("Documented by Anna: Site pumps run faster.", flow.Reason);
        // A matching exception produces no warning about saved exceptions.
        Assert.DoesNotContain(comparison.Warnings, w => w.Contains("saved exceptions"));

        // Another value in the same project invalidates the exception: Different again, with a warning.
        using var changedProject = MakeProject("30", "New");
        var changed = Read(changedProject);
        (changed.SourceProjectPath, changed.ProjectName) = (project.SourceProjectPath, project.ProjectName);
        // Apply runs on the same comparison object, whose Flow row is still DocumentedException,
        // and the row falls back to Different.
        ExceptionStore.Apply(standard, changed, comparison, ExceptionStore.Load(file));
        Assert.Equal(SetupDifferenceStatus.Different, Find(comparison, "P&ID.Properties", "Pump", "Flow", "DefaultValue").Status);
        Assert.Contains(comparison.Warnings, w => w.Contains("saved exceptions"));

        // Only a current deviation can be documented.
        var equal = Find(comparison, "P&ID.Classes", "Pump", "", "Exists");
        // Pump exists in both projects, so its Exists row is Equal and Create refuses it.
        Assert.Throws<InvalidOperationException>(() => ExceptionStore.Create(standard, project, equal, "Anna", "x"));
    }

    [Fact]
    public void A_saved_snapshot_loads_back_equal()
    {
        using var standardProject = MakeProject("10", "New");
        var standard = Read(standardProject);
        // StandardName and Revision are set by hand so the round trip covers them as well.
        standard.StandardName = "Company P&ID";
        standard.Revision = "B";
        // The Standards folder does not exist yet, so Save has to create it.
        var file = Path.Combine(standardProject.Folder, "Standards", "Company.json");

        SnapshotStore.Save(file, standard);
        var loaded = SnapshotStore.Load(file);

        // Besides the fingerprint, the metadata and every entry's identity, value and state are
        // compared field by field.
        Assert.Equal(SnapshotStore.Fingerprint(standard), SnapshotStore.Fingerprint(loaded));
        Assert.Equal((standard.StandardName, standard.Revision, standard.CapturedAtUtc, standard.SourceProjectPath), (loaded.StandardName, loaded.Revision, loaded.CapturedAtUtc, loaded.SourceProjectPath));
        Assert.Equal(standard.Entries.Select(e => (SnapshotStore.Identity(e), e.Value, e.ValueState)), loaded.Entries.Select(e => (SnapshotStore.Identity(e), e.Value, e.ValueState)));
        // Comparing a snapshot with its own reloaded copy may yield no deviation statuses at all.
        Assert.DoesNotContain(ProjectSetupComparer.Compare(standard, loaded).Differences, d => d.Status is SetupDifferenceStatus.Different or SetupDifferenceStatus.OnlyInProject or SetupDifferenceStatus.OnlyInStandard);
        // Only the target file remains, so saving leaves no temporary file in the folder.
        Assert.Equal(new[] { "Company.json" }, Directory.GetFiles(Path.GetDirectoryName(file)!).Select(Path.GetFileName));
    }

    [Fact]
    public void Encode_keeps_null_empty_and_boundaries_apart()
    {
        // Each pair would collide under plain joining: null against empty, a boundary moved by one
        // character, and one empty string against no strings.
        Assert.NotEqual(SnapshotStore.Encode(new string?[] { null }), SnapshotStore.Encode(new[] { "" }));
        Assert.NotEqual(SnapshotStore.Encode(new[] { "a", "bc" }), SnapshotStore.Encode(new[] { "ab", "c" }));
        Assert.NotEqual(SnapshotStore.Encode(new[] { "" }), SnapshotStore.Encode(Array.Empty<string>()));
    }

    /// <summary>
    /// Each input breaks one rule: JSON null, a duplicated key, an unknown schema version, an
    /// unknown property, a value paired with state Unknown, an empty value with state Set, and two
    /// entries with the same identity.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"SchemaVersion\":1,\"SchemaVersion\":1}")]
    [InlineData("{\"SchemaVersion\":2}")]
    [InlineData("{\"Unexpected\":true}")]
    [InlineData("{\"Entries\":[{\"Area\":\"A\",\"Field\":\"F\",\"Value\":\"x\",\"ValueState\":\"Unknown\"}]}")]
    [InlineData("{\"Entries\":[{\"Area\":\"A\",\"Field\":\"F\",\"Value\":\"\",\"ValueState\":\"Set\"}]}")]
    [InlineData("{\"Entries\":[{\"Area\":\"A\",\"Field\":\"F\",\"Value\":\"x\",\"ValueState\":\"Set\"},{\"Area\":\"A\",\"Field\":\"F\",\"Value\":\"y\",\"ValueState\":\"Set\"}]}")]
    public void Load_rejects_a_snapshot_the_comparer_cannot_trust(string json)
    {
        // A unique temp name keeps runs apart, and the finally block deletes the file whether or
        // not Load throws.
        var file = Path.Combine(Path.GetTempPath(), "gv-snapshot-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, json);
        // ThrowsAny accepts any exception type, so the test only fixes that Load refuses the file,
        // not how it fails.
        try { Assert.ThrowsAny<Exception>(() => SnapshotStore.Load(file)); }
        finally { File.Delete(file); }
    }

    [Fact]
    public void AtomicWrite_replaces_the_file_and_refuses_another_extension()
    {
        // The folder is not created first, so the first write has to create it.
        var folder = Path.Combine(Path.GetTempPath(), "gv-atomic-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "a.json");
        try
        {
            SnapshotStore.AtomicWrite(file, ".json", "one");
            SnapshotStore.AtomicWrite(file, ".json", "two");
            Assert.Equal("two", File.ReadAllText(file));
            // A single file after two writes means the replacement left no temporary file behind.
            Assert.Single(Directory.GetFiles(folder));
            // The expected extension is .json, so a .txt target throws ArgumentException.
            Assert.Throws<ArgumentException>(() => SnapshotStore.AtomicWrite(Path.Combine(folder, "a.txt"), ".json", "x"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Reader_marks_missing_tables_unsupported_and_refuses_a_project_with_a_journal()
    {
        using var project = new TestProject("PnId");
        // Pump has no base class here, and no PnPProperties table exists for the Properties area
        // to read.
        project.AddClass("PnId", "Pump", null, "Flow");

        var snapshot = Read(project);
        Assert.False(Assert.Single(snapshot.Coverage, c => c.Area == "P&ID.Properties").Supported);
        Assert.True(Assert.Single(snapshot.Coverage, c => c.Area == "P&ID.Classes").Supported);
        // A class is recorded as an Exists entry whose value is the string "true".
        Assert.Equal("true", Assert.Single(snapshot.Entries, e => e.ClassName == "Pump" && e.Field == "Exists").Value);

        // An empty file with SQLite's rollback journal name next to the database is enough to make
        // the reader refuse with an IOException.
        File.WriteAllText(project.DatabasePath("PnId") + "-journal", "");
        Assert.Throws<IOException>(() => Read(project));
    }
}
