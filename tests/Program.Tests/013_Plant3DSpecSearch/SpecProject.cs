/*
 * Sets up a spec search project. A CS150 spec sheet file and its SQLite parts file are written by
 * WriteSpec, and the Piping and PnId classes are added. The Piping side gets line group L-100 and
 * a pipe row related to it, and the P&ID side gets line L-100 carrying valve V-101. An empty
 * Area1.dwg is saved and registered, and then the project is opened. Host output is then routed
 * into Output and the drawing is opened as Document. A 4" pipe is added to it and linked to
 * PipeRow. Dispose resets host I/O and closes documents before disposing the project.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;
using Autodesk.ProcessPower.PartsRepository;
using Autodesk.ProcessPower.PnP3dObjects;
using Microsoft.Data.Sqlite;
using Program.Tests.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.SpecSearch;

/// <summary>
/// A project with spec CS150 (Spec Sheets/CS150.pspx registered in the Piping drawings table, its
/// parts in CS150.pspc: a 4" and a 6" gate valve, a 4" flange and a 4" pipe, each 100 mm long with
/// ports S1 and S2), the drawing
/// Area1.dwg open with a 4" CS150 pipe from (0,0,0) to (1000,0,0) on line group L-100, and on the
/// P&amp;ID side line L-100 with valve V-101 (Size 4) on one of its segments.
/// </summary>
internal sealed class SpecProject : IDisposable
{
    public readonly TestProject Project = new();
    /// <summary>
    /// Size record ids, new per fixture, that tests compare against. The two valves share Family,
    /// while the flange and the pipe get unrelated ids.
    /// </summary>
    public readonly Guid Valve4 = Guid.NewGuid(), Valve6 = Guid.NewGuid(), Flange4 = Guid.NewGuid(), Family = Guid.NewGuid();
    /// <summary>
    /// Collects every piece of text the host writes once the constructor hooks HostIO.Write.
    /// </summary>
    public readonly System.Text.StringBuilder Output = new();
    /// <summary>
    /// Set in the constructor; the null! only satisfies nullable analysis.
    /// </summary>
    public Document Document = null!;
    public ObjectId PipeId;
    public int PipeRow, LineGroupRow;

    public SpecProject()
    {
        // The drawings table gets a PnPType column so the spec sheet row can be marked SPEC.
        Project.Sql("Piping", "ALTER TABLE PnPDrawings ADD COLUMN PnPType TEXT");
        Directory.CreateDirectory(Path.Combine(Project.Folder, "Spec Sheets"));
        // The .pspx is written empty; the parts live in the .pspc file beside it.
        File.WriteAllText(Path.Combine(Project.Folder, "Spec Sheets", "CS150.pspx"), "");
        WriteSpec(Path.Combine(Project.Folder, "Spec Sheets", "CS150.pspc"));
        // The spec sheet is registered with an empty Path and a relative path under Spec Sheets.
        Project.Sql("Piping", "INSERT INTO PnPDrawings (Path, PnPRelativePath, PnPType) VALUES ('', 'Spec Sheets/CS150.pspx', 'SPEC')");

        Project.AddClass("Piping", "P3dLineGroup", null, "Tag");
        Project.AddClass("Piping", "Pipe", null, "Spec", "LineNumberTag");
        // Valve rows carry ItemCode and NominalDiameter, which inserted valves are checked
        // against.
        Project.AddClass("Piping", "Valve", null, "Spec", "Tag", "ItemCode", "NominalDiameter");
        Project.Sql("Piping", "INSERT INTO PnPTableAttributes VALUES ('P3dLineGroup','TagFormatName','LineTag')");
        Project.Sql("Piping", "INSERT INTO PnPTagFormats VALUES ('LineTag','#(P3dLineGroup.Tag)','Line')");
        Project.Sql("Piping", "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('P3dLineGroupPartRelationship', 'LineGroup', 'Part');" +
            "CREATE TABLE P3dLineGroupPartRelationship (PnPID INTEGER PRIMARY KEY, LineGroup INTEGER, Part INTEGER)");
        // The pipe row is then related to L-100, so a pick of the drawn pipe can report
        // LineGroupRow as its group.
        LineGroupRow = Project.AddRow("Piping", "P3dLineGroup", ("Tag", "L-100"));
        PipeRow = Project.AddRow("Piping", "Pipe", ("Spec", "CS150"), ("LineNumberTag", "L-100"));
        Project.Sql("Piping", "INSERT INTO P3dLineGroupPartRelationship (LineGroup, Part) VALUES (@p0, @p1)", LineGroupRow, PipeRow);

        Project.AddClass("PnId", "PipeLineGroup", null, "Tag");
        Project.AddClass("PnId", "PipeLine", null, "Tag");
        Project.AddClass("PnId", "HandValves", null, "Tag", "Size");
        Project.AddClass("PnId", "InlineInstruments", null, "Tag", "Size");
        Project.Sql("PnId", "INSERT INTO PnPTableAttributes VALUES ('PipeLineGroup','TagFormatName','LineTag')");
        Project.Sql("PnId", "INSERT INTO PnPTagFormats VALUES ('LineTag','#(PipeLineGroup.Tag)','Line')");
        Project.Sql("PnId", "CREATE TABLE PnPRelationshipTypes (Name TEXT, Role1 TEXT, Role2 TEXT);" +
            "INSERT INTO PnPRelationshipTypes VALUES ('PipeLineGroupRelationship', 'PipeLine', 'PipeLineGroup');" +
            "CREATE TABLE PipeLineGroupRelationship (PnPID INTEGER PRIMARY KEY, PipeLine INTEGER, PipeLineGroup INTEGER)");
        // Three asset-to-line relationship types with identical tables; only LineInlineAsset
        // receives a row below.
        foreach (var name in new[] { "LineInlineAsset", "LineStartAsset", "LineEndAsset" })
            Project.Sql("PnId", $"INSERT INTO PnPRelationshipTypes VALUES ('{name}', 'Asset', 'Line');" +
                $"CREATE TABLE {name} (PnPID INTEGER PRIMARY KEY, Asset INTEGER, Line INTEGER)");
        // P&ID chain: segment L-100 belongs to group L-100, and valve V-101 (Size 4) is inline on
        // that segment.
        int group = Project.AddRow("PnId", "PipeLineGroup", ("Tag", "L-100"));
        int segment = Project.AddRow("PnId", "PipeLine", ("Tag", "L-100"));
        int valve = Project.AddRow("PnId", "HandValves", ("Tag", "V-101"), ("Size", "4"));
        Project.Sql("PnId", "INSERT INTO PipeLineGroupRelationship (PipeLine, PipeLineGroup) VALUES (@p0, @p1)", segment, group);
        Project.Sql("PnId", "INSERT INTO LineInlineAsset (Asset, Line) VALUES (@p0, @p1)", valve, segment);

        string path = Path.Combine(Project.Folder, "Piping", "Area1.dwg");
        // An empty drawing is saved first so it can be registered and then opened through the
        // host.
        using (var database = new Database(true, true)) database.SaveAs(path, DwgVersion.Current);
        Project.Sql("Piping", "INSERT INTO PnPDrawings (Path, PnPRelativePath, Dwg) VALUES (@p0, 'Piping/Area1.dwg', 'Area1.dwg')", path);
        Project.Open();
        HostIO.Reset();
        // Write is set after Reset, so host output from here on lands in Output.
        HostIO.Write = text => Output.Append(text);
        Document = Application.DocumentManager.OpenForHost(path);

        // The pipe's size properties use spec CS150, type Pipe and 4 in, with ports S1 and S2 each
        // at 4 in, which matches GV-4 and not GV-6.
        var size = new NonSpecPart { Spec = "CS150", Type = "Pipe", NominalDiameter = new NominalDiameter(4, "in") };
        size.AddPort(new NonSpecPort { Name = "S1", NominalDiameter = new NominalDiameter(4, "in") });
        size.AddPort(new NonSpecPort { Name = "S2", NominalDiameter = new NominalDiameter(4, "in") });
        var pipe = new Pipe(Point3d.Origin, new Point3d(1000, 0, 0)) { PartSizeProperties = size };
        using (var transaction = Document.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Document.Database), OpenMode.ForWrite);
            space.AppendEntity(pipe);
            transaction.AddNewlyCreatedDBObject(pipe, true);
            transaction.Commit();
        }
        PipeId = pipe.ObjectId;
        // Linking needs the opened project and a committed pipe, since PipeId is only valid after
        // the transaction commits.
        Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject!.ProjectParts["Piping"]!.DataLinksManager.Link(PipeId, PipeRow);
    }

    /// <summary>
    /// Creates the spec parts database at path with the class tables, the inheritance chain and
    /// four parts.
    /// </summary>
    private void WriteSpec(string path)
    {
        // Pooling is off, so disposing the connection does not leave a pooled connection on the
        // file.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        // Binds values in order as @p0, @p1 and so on.
        void Sql(string sql, params object[] values)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            command.ExecuteNonQuery();
        }
        // PnPTables chains Valve, Flange and Pipe to PipeRunComponent, then EngineeringItems, then
        // PnPBase. This is the chain tests expect in the hierarchy value.
        Sql("CREATE TABLE PnPTables (TableName TEXT, BaseTable TEXT, PhysicalName TEXT);" +
            "CREATE TABLE PnPBase (PnPID INTEGER PRIMARY KEY, PnPClassName TEXT);" +
            "CREATE TABLE EngineeringItems (PnPID INTEGER PRIMARY KEY, PartFamilyId TEXT, SizeRecordId TEXT, ItemCode TEXT, NominalDiameter REAL, NominalUnit TEXT, PartSizeLongDesc TEXT," +
            " ConnectionPortCount INTEGER, ContentGeometryDomain TEXT, ContentGeometryParamDefinition TEXT, LengthUnit TEXT);" +
            "CREATE TABLE Port (PnPID INTEGER PRIMARY KEY, PortName TEXT, EndType TEXT, NominalDiameter REAL, NominalUnit TEXT);" +
            "CREATE TABLE PartPort (PnPID INTEGER PRIMARY KEY, Part INTEGER, Port INTEGER);" +
            "CREATE TABLE PipeRunComponent (PnPID INTEGER PRIMARY KEY);" +
            "CREATE TABLE Valve (PnPID INTEGER PRIMARY KEY, ValveBodyType TEXT);" +
            "CREATE TABLE Flange (PnPID INTEGER PRIMARY KEY);" +
            "CREATE TABLE Pipe (PnPID INTEGER PRIMARY KEY);" +
            "INSERT INTO PnPTables VALUES ('PnPBase', NULL, NULL), ('EngineeringItems', 'PnPBase', NULL), ('PipeRunComponent', 'EngineeringItems', NULL)," +
            " ('Valve', 'PipeRunComponent', NULL), ('Flange', 'PipeRunComponent', NULL), ('Pipe', 'PipeRunComponent', NULL)");
        // Counts parts from 1 and is written explicitly as the PnPID in PnPBase, EngineeringItems
        // and the class table.
        int id = 0;
        void Part(string cls, Guid size, Guid family, string code, double nd, string description)
        {
            id++;
            Sql("INSERT INTO PnPBase VALUES (@p0, @p1)", id, cls);
            // Every part gets unit in, two ports, domain P3D, geometry L=100,D=100 and length unit
            // mm, so each part is 100 mm long.
            Sql("INSERT INTO EngineeringItems VALUES (@p0, @p1, @p2, @p3, @p4, 'in', @p5, 2, 'P3D', 'L=100,D=100', 'mm')", id, family.ToString(), size.ToString(), code, nd, description);
            // cls is interpolated as a table name, so it must be one of the class tables created
            // above.
            Sql($"INSERT INTO {cls} (PnPID) VALUES (@p0)", id);
            foreach (var port in new[] { "S1", "S2" })
            {
                // Port ids are auto-assigned. PartPort picks each one up through
                // last_insert_rowid(), so the two inserts must run back to back on this
                // connection.
                Sql("INSERT INTO Port (PortName, EndType, NominalDiameter, NominalUnit) VALUES (@p0, 'FL', @p1, 'in')", port, nd);
                Sql("INSERT INTO PartPort (Part, Port) VALUES (@p0, last_insert_rowid())", id);
            }
        }
        // GV-4 and GV-6 differ only in size and code; WN-4 is the 4" part of another class.
        Part("Valve", Valve4, Family, "GV-4", 4, "GATE VALVE 4\" CL150 RF");
        Part("Valve", Valve6, Family, "GV-6", 6, "GATE VALVE 6\" CL150 RF");
        Part("Flange", Flange4, Guid.NewGuid(), "WN-4", 4, "FLANGE WN 4\" CL150");
        Part("Pipe", Guid.NewGuid(), Guid.NewGuid(), "P-4", 4, "PIPE 4\" SCH40");
    }

    public void Dispose()
    {
        // Host I/O is reset first, then documents are closed, then the project is disposed.
        HostIO.Reset();
        Application.DocumentManager.CloseAllForHost();
        Project.Dispose();
    }
}
