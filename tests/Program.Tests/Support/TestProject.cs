/*
 * Creates a temporary project folder with a Project.xml listing each part, a part XML per part
 * naming its .dcf file, and a SQLite database per part holding the catalog tables. Tests then add
 * classes and objects through AddClass and AddRow, which build SQL and run it through Sql, Scalar
 * and Query. Each of those calls opens its own unpooled connection and closes it, so no database
 * file stays open between calls. Open makes the folder the host's current project, and Dispose
 * clears the current project before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.ProcessPower.PlantInstance;
using Microsoft.Data.Sqlite;

namespace Program.Tests.Support;

/// <summary>
/// Makes a plant project folder as the host stand-in reads it: Project.xml, one part XML and one
/// SQLite database per part (PnId, Piping), with the class tree in PnPTables.
/// </summary>
public sealed class TestProject : IDisposable
{
    public TestProject(params string[] parts)
    {
        Folder = Path.Combine(Path.GetTempPath(), "gv-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        // With no parts given, PnId and Piping are used.
        if (parts.Length == 0) parts = new[] { "PnId", "Piping" };
        // Each part is listed with a path to its part XML relative to the project folder.
        File.WriteAllText(Path.Combine(Folder, "Project.xml"),
            "<Project><ProjectName>TestProject</ProjectName><ProjectParts>" +
            string.Concat(parts.Select(p => $"<ProjectPart name=\"{p}\" relativeFileName=\"{p}/{p}Part.xml\"/>")) +
            "</ProjectParts></Project>");
        foreach (var part in parts)
        {
            Directory.CreateDirectory(Path.Combine(Folder, part));
            // The part XML names the data cache file, the same name DatabasePath builds.
            File.WriteAllText(Path.Combine(Folder, part, part + "Part.xml"),
                $"<Project><ProjectFiles><DataCacheFile relativeFileName=\"{part}.dcf\"/></ProjectFiles></Project>");
            // This first Sql call also creates the .dcf file, because SQLite creates a missing
            // database when the connection opens.
            Sql(part, "CREATE TABLE PnPTables (TableName TEXT, BaseTable TEXT, Abstract INTEGER);" +
                "CREATE TABLE PnPTableAttributes (TableName TEXT, AttributeName TEXT, AttributeValue TEXT);" +
                "CREATE TABLE PnPColumnAttributes (TableName TEXT, ColumnName TEXT, AttributeName TEXT, AttributeValue TEXT);" +
                "CREATE TABLE PnPBase (PnPID INTEGER PRIMARY KEY, PnPClassName TEXT, PnPTimestamp INTEGER, PnPGuid TEXT);" +
                "CREATE TABLE PnPDrawings (PnPID INTEGER PRIMARY KEY, Path TEXT, PnPRelativePath TEXT, Dwg TEXT);" +
                "CREATE TABLE PnPDataLinks (RowId INTEGER, DwgId INTEGER, DwgHandleLow INTEGER, DwgHandleHigh INTEGER);" +
                "CREATE TABLE PnPTagFormats (Name TEXT, FormatString TEXT, DisplayName TEXT);");
        }
    }

    public string Folder { get; }

    public string DatabasePath(string part) => Path.Combine(Folder, part, part + ".dcf");

    /// <summary>Declares a class (a table holding its own and inherited columns).</summary>
    public void AddClass(string part, string name, string? baseClass, params string[] columns)
    {
        var all = columns.ToList();
        // Walks up the base chain by reading BaseTable for each ancestor and copying columns not
        // already listed. For Pump(Flow) under EngineeringItems(Tag) the list becomes Flow, PnPID,
        // Tag, then Flow, Tag after PnPID is removed. A root's NULL BaseTable comes back as
        // DBNull, which "as string" turns into null to end the loop.
        for (var b = baseClass; b != null; b = Scalar(part, "SELECT BaseTable FROM PnPTables WHERE TableName=@p0", b) as string)
            foreach (var r in Query(part, $"PRAGMA table_info(\"{b}\")")) if (!all.Contains((string)r[1]!)) all.Add((string)r[1]!);
        all.Remove("PnPID");
        // Every declared column is TEXT; PnPID is the integer key shared with PnPBase.
        Sql(part, $"CREATE TABLE \"{name}\" (PnPID INTEGER PRIMARY KEY{string.Concat(all.Select(c => $", \"{c}\" TEXT"))})");
        // A null baseClass becomes DBNull in Command, which makes this a root class.
        Sql(part, "INSERT INTO PnPTables VALUES (@p0, @p1, 0)", name, baseClass);
    }

    /// <summary>Adds an object of a class with its values; returns its row id.</summary>
    public int AddRow(string part, string className, params (string Column, string Value)[] values)
    {
        // The next id is one past the highest in PnPBase, or 1 for an empty table, so ids are
        // unique across all classes of the part.
        var id = Convert.ToInt32(Scalar(part, "SELECT IFNULL(MAX(PnPID),0)+1 FROM PnPBase"));
        // The id is also used as the timestamp.
        Sql(part, "INSERT INTO PnPBase VALUES (@p0, @p1, @p2, @p3)", id, className, id, Guid.NewGuid().ToString());
        // Columns and parameters are built in the same order: PnPID is @p0 and value i is @p(i+1).
        // With two values, the SQL ends in VALUES (@p0, @p1, @p2).
        Sql(part, $"INSERT INTO \"{className}\" (PnPID{string.Concat(values.Select(v => $", \"{v.Column}\""))}) VALUES (@p0{string.Concat(values.Select((_, i) => ", @p" + (i + 1)))})",
            new object?[] { id }.Concat(values.Select(v => (object?)v.Value)).ToArray());
        return id;
    }

    public void Sql(string part, string sql, params object?[] values)
    {
        using var connection = Open(part);
        using var command = Command(connection, sql, values);
        command.ExecuteNonQuery();
    }

    public object? Scalar(string part, string sql, params object?[] values)
    {
        using var connection = Open(part);
        using var command = Command(connection, sql, values);
        return command.ExecuteScalar();
    }

    private System.Collections.Generic.List<object?[]> Query(string part, string sql)
    {
        using var connection = Open(part);
        using var command = Command(connection, sql, Array.Empty<object?>());
        using var reader = command.ExecuteReader();
        var rows = new System.Collections.Generic.List<object?[]>();
        // GetValues fills the array in column order, and each row gets a fresh array because the
        // list keeps them.
        while (reader.Read()) { var row = new object?[reader.FieldCount]; reader.GetValues(row!); rows.Add(row); }
        return rows;
    }

    private SqliteConnection Open(string part)
    {
        // Pooling is off so disposing the connection really closes the file, which lets Dispose
        // delete the folder afterwards.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath(part), Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, object?[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Parameters are named @p0, @p1 and so on in order; null becomes DBNull.Value, the form
        // ADO.NET uses for SQL NULL.
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return command;
    }

    /// <summary>Makes this project the host's current project.</summary>
    public TestProject Open()
    {
        PlantApplication.OpenProject(Folder);
        return this;
    }

    public void Dispose()
    {
        // Clears the current project before its folder is removed, so the next test starts with no
        // project open.
        PlantApplication.OpenProject(null);
        // Delete failures are swallowed so cleanup never fails a test, at the cost of possibly
        // leaving the temp folder behind.
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
