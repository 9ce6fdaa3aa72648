/*
 * Reads bolt lookup pairs from a SQLite snapshot file and publishes a copy under a fixed name in a
 * shared folder. Read opens the file read-only, checks its application_id tag before querying, and
 * returns rows sorted by BoltCombi. Publish goes through Read, so a snapshot that is untagged or
 * empty never reaches the shared folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Plant3DDataBridge.DataAccess;

/// <summary>
/// Toolkit-created BoltLookup snapshot contract.
/// </summary>
public static partial class BoltLookupSnapshot
{
    public const string TableName = "BoltLookup";
    public const string SharedFileName = "BoltLookup.sqlite";

    // SQLite application_id, big-endian bytes "RKRL". This is an identifier only.
    private const int ApplicationId = 0x524B524C;

    public static string LocalFolder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "GarmeVia", "DataBridge", "Sources");

    /// <summary>
    /// Pooling is off so that disposing the connection does not leave a pooled handle holding the
    /// file open.
    /// </summary>
    public static string ReadOnlyConnectionString(string path)
        => new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(path), Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ConnectionString;

    public static List<KeyValuePair<string, string>> Read(string path)
    {
        using var connection = new SqliteConnection(ReadOnlyConnectionString(path));
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA application_id";
        // A new SQLite file has application_id 0, so it is rejected here as well.
        if (Convert.ToInt32(command.ExecuteScalar()) != ApplicationId) throw new InvalidOperationException("Select a toolkit-created bolt lookup snapshot.");
        command.CommandText = "SELECT BoltCombi, ItemCode FROM BoltLookup ORDER BY BoltCombi";
        using var reader = command.ExecuteReader();
        var rows = new List<KeyValuePair<string, string>>();
        while (reader.Read()) rows.Add(new(reader.GetString(0), reader.GetString(1)));
        // An empty table throws instead of returning an empty list.
        return rows.Count == 0 ? throw new InvalidOperationException("The bolt lookup snapshot is empty.") : rows;
    }

    /// <summary>Publish does not overwrite an existing shared lookup.</summary>
    public static string Publish(string localPath, string sharedSourcesFolder)
    {
        var destination = Path.Combine(Path.GetFullPath(sharedSourcesFolder), SharedFileName);
        if (File.Exists(destination))
            throw new IOException("The shared bolt lookup already exists and was not overwritten. Use the existing shared lookup, or ask the administrator to archive it before publishing a replacement.");
        // Rows are read before the destination is written, so a failed read creates no shared
        // file.
        Create(destination, Read(localPath));
        return destination;
    }
}
