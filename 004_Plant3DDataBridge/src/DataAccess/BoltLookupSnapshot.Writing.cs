using Microsoft.Data.Sqlite;

namespace Plant3DDataBridge.DataAccess;

public static partial class BoltLookupSnapshot
{
    /// <summary>
    /// Writes a new snapshot file: the BoltLookup table (BoltCombi, ItemCode) and the toolkit's
    /// application_id. An existing file is not replaced.
    /// </summary>
    public static void Create(string path, IReadOnlyCollection<KeyValuePair<string, string>> rows)
    {
        if (rows == null || rows.Count == 0) throw new InvalidOperationException("The bolt lookup snapshot is empty.");
        var full = Path.GetFullPath(path);
        if (File.Exists(full)) throw new IOException("The bolt lookup snapshot '" + full + "' already exists.");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp = full + ".tmp";
        if (File.Exists(temp)) File.Delete(temp);
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ConnectionString))
        {
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA application_id=" + ApplicationId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                "CREATE TABLE " + TableName + " (BoltCombi TEXT NOT NULL PRIMARY KEY, ItemCode TEXT NOT NULL)";
            command.ExecuteNonQuery();
            command.CommandText = "INSERT INTO " + TableName + " (BoltCombi, ItemCode) VALUES (@combi, @code)";
            var combi = command.Parameters.Add("@combi", SqliteType.Text);
            var code = command.Parameters.Add("@code", SqliteType.Text);
            foreach (var row in rows)
            {
                combi.Value = row.Key;
                code.Value = row.Value;
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        // The finished file appears under its name only once complete.
        File.Move(temp, full);
    }
}
