/*
 * Writes a SQLite catalog file in a new temporary folder, with the tables the preview and
 * placement code read: PnPBase for class names, EngineeringItems for size data, and Port and
 * PartPort linking each part to its ports. The constructor creates the schema and adds two sizes
 * through AddSize. Exact builds a request for one size id, Sql runs one statement on a fresh
 * connection, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using SpecEditorPreview.Protocol;

namespace Program.Tests.SpecEditorPreview;

/// <summary>
/// A saved catalog (.pcat) as the parts repository stand-in reads it: family "Gate Valve, Class 150"
/// with a 2" size (L=200, D=60 mm) and a 3" size (L=250, D=90 mm), each with flanged ports S1 and S2.
/// </summary>
internal sealed class TestCatalog : IDisposable
{
    public const string FamilyDescription = "Gate Valve, Class 150";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "p016-" + Guid.NewGuid().ToString("N"));
    public readonly string Path_;
    /// <summary>
    /// New Guids for each instance, so tests never share family or size ids.
    /// </summary>
    public readonly Guid Family = Guid.NewGuid(), Size2 = Guid.NewGuid(), Size3 = Guid.NewGuid();
    /// <summary>
    /// One counter numbers parts and ports together. In the constructor, Size2 takes part 1 with
    /// ports 2 and 3, and Size3 takes part 4 with ports 5 and 6.
    /// </summary>
    private int _next = 1;

    public TestCatalog()
    {
        Directory.CreateDirectory(Folder);
        Path_ = Path.Combine(Folder, "Valves.pcat");
        Sql("CREATE TABLE PnPBase (PnPID INTEGER PRIMARY KEY, PnPClassName TEXT);" +
            "CREATE TABLE EngineeringItems (PnPID INTEGER PRIMARY KEY, SizeRecordId TEXT, PartFamilyId TEXT, PartFamilyLongDesc TEXT, PartSizeLongDesc TEXT, " +
            "ContentGeometryDomain TEXT, ContentGeometryTemplate TEXT, ContentGeometryParamDefinition TEXT, LengthUnit TEXT, NominalDiameter REAL, NominalUnit TEXT);" +
            "CREATE TABLE Port (PnPID INTEGER PRIMARY KEY, PortName TEXT, EndType TEXT, NominalDiameter REAL, NominalUnit TEXT);" +
            "CREATE TABLE PartPort (Part INTEGER, Port INTEGER)");
        AddSize(Size2, "GATE VALVE 2\" CL150 RF", "L=200,D=60", 2);
        AddSize(Size3, "GATE VALVE 3\" CL150 RF", "L=250,D=90", 3);
    }

    public void AddSize(Guid size, string description, string definition, double inches)
    {
        int part = _next++;
        Sql("INSERT INTO PnPBase VALUES (@p0, 'Valve')", part);
        // Each size is stored with geometry domain 'P3D', template 'GateValve', the parameter
        // definition string, length unit mm and nominal size in inches.
        Sql("INSERT INTO EngineeringItems VALUES (@p0, @p1, @p2, @p3, @p4, 'P3D', 'GateValve', @p5, 'mm', @p6, 'in')",
            part, size.ToString(), Family.ToString(), FamilyDescription, description, definition, inches);
        foreach (var name in new[] { "S1", "S2" })
        {
            int port = _next++;
            Sql("INSERT INTO Port VALUES (@p0, @p1, 'FL', @p2, 'in')", port, name, inches);
            Sql("INSERT INTO PartPort VALUES (@p0, @p1)", part, port);
        }
    }

    /// <summary>
    /// The request has a new id, this catalog's path, the size id, a true flag and no parameter
    /// overrides; family and part type are set to match the saved rows.
    /// </summary>
    public NativePreviewRequest Exact(Guid size) =>
        new(Guid.NewGuid(), Path_, size.ToString(), true, new Dictionary<string, string>()) { FamilyId = Family.ToString(), PartType = "Valve" };

    public void Sql(string sql, params object[] values)
    {
        // Pooling is off so each connection really closes when disposed, which lets Dispose delete
        // the file.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path_, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Values are bound by position as @p0, @p1 and so on, matching the names in the SQL text.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Deletion errors are ignored, so a locked file does not fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
