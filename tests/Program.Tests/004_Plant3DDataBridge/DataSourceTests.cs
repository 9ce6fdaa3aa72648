/*
 * Tests data source helpers that need no drawing: the worksheet preview, publishing and reading a
 * bolt lookup snapshot in SQLite, and the login each SQL Server sign-in mode produces. Each test
 * works in its own temporary folder, created in the constructor and deleted with all its contents
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plant3DDataBridge.Config;
using Plant3DDataBridge.DataAccess;
using Plant3DDataBridge.UI;
using Plant3DToolkit.Export;
using Xunit;

namespace Program.Tests.DataBridge;

public class DataSourceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "gv-bridge-" + Guid.NewGuid().ToString("N"));

    public DataSourceTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void The_data_source_preview_shows_the_first_rows_of_a_worksheet_and_names_a_missing_one()
    {
        var path = Path.Combine(_folder, "tags.xlsx");
        // Five data rows follow the header, and row r holds T-r and 25 * (r + 1), so the second
        // row is T-1 and 50.
        ExcelWorkbookExporter.Export(path, [new ExcelWorkbookColumn("Tag", r => "T-" + r, 10), new ExcelWorkbookColumn("Size", r => 25.0 * (r + 1), 10)], 5, "Tags");
        var source = new DataSourceDef { Name = "Tags", DataSourceType = DataSourceType.Excel, ConnectionString = path };

        // Asking for three rows limits the preview table to three, although the sheet has five.
        var table = DataSourceEditing.LoadPreview(source, 3);

        Assert.Equal(new[] { "Tag", "Size" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
        Assert.Equal(3, table.Rows.Count);
        Assert.Equal(("T-1", "50"), ((string)table.Rows[1]["Tag"], (string)table.Rows[1]["Size"]));
        // The same source pointed at a sheet the workbook lacks must fail with that sheet's name
        // in the message.
        source.SheetName = "Lines";
        Assert.Contains("'Lines' does not exist", Assert.Throws<InvalidOperationException>(() => DataSourceEditing.LoadPreview(source, 3)).Message);
    }

    [Fact]
    public void A_bolt_lookup_snapshot_publishes_once_and_is_read_back()
    {
        var local = Path.Combine(_folder, "local", BoltLookupSnapshot.SharedFileName);
        // The pairs go in unsorted, and Read returns them ordered by key, M12x70 before M16x90.
        BoltLookupSnapshot.Create(local, new List<KeyValuePair<string, string>> { new("M16x90", "B-0016"), new("M12x70", "B-0012") });
        var shared = Path.Combine(_folder, "shared");

        var published = BoltLookupSnapshot.Publish(local, shared);

        Assert.Equal(new[] { new KeyValuePair<string, string>("M12x70", "B-0012"), new("M16x90", "B-0016") }, BoltLookupSnapshot.Read(published));
        // Publishing again to the same shared folder is refused with an IOException rather than
        // replacing the file.
        Assert.Throws<IOException>(() => BoltLookupSnapshot.Publish(local, shared));
        // Any other SQLite file is refused.
        File.Copy(published, Path.Combine(_folder, "other.sqlite"));
        // With pooling off, disposing the connection closes the file before Read opens it.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(_folder, "other.sqlite") + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The copy differs from the published file only in its application_id header, and Read
            // must reject it.
            command.CommandText = "PRAGMA application_id=1";
            command.ExecuteNonQuery();
        }
        Assert.Throws<InvalidOperationException>(() => BoltLookupSnapshot.Read(Path.Combine(_folder, "other.sqlite")));
    }

    [Theory]
    [InlineData(SqlServerAuthenticationMode.Windows, "Server=s;Database=d;User ID=u;Password=p", true, "")]
    [InlineData(SqlServerAuthenticationMode.ConnectionString, "Server=s;Database=d;Integrated Security=true", true, "")]
    [InlineData(SqlServerAuthenticationMode.SqlPassword, "Server=s;Database=d;Integrated Security=true;User ID=u", false, "u")]
    public void The_chosen_SQL_Server_sign_in_mode_decides_the_login(SqlServerAuthenticationMode mode, string connection, bool integrated, string user)
    {
        // Worked rows: Windows mode gives integrated login and no user, although the string names
        // one. ConnectionString mode keeps the string's own Integrated Security. SqlPassword mode
        // turns integrated login off and keeps user u.
        var settings = SqlServerAuthentication.Settings(new DataSourceDef { ConnectionString = connection, SqlAuthentication = mode });

        Assert.Equal((integrated, user), (settings.IntegratedSecurity, settings.UserID));
    }
}
