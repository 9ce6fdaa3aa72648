using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace Plant3DDataManager.Core
{
    internal static partial class DataManagerCacheStore
    {
        /// <summary>
        /// Reads only the metadata table of a cache file, read-only, so candidate files can be
        /// compared without loading their rows. A file that cannot be opened or has no metadata
        /// gives false.
        /// </summary>
        private static bool TryReadProbeMetadata(string path, out Dictionary<string, string> metadata)
        {
            metadata = new Dictionary<string, string>();
            try
            {
                SqliteConnectionStringBuilder builder = new()
                {
                    DataSource = path,
                    Mode = SqliteOpenMode.ReadOnly,
                    Cache = SqliteCacheMode.Shared
                };
                using SqliteConnection connection = new(builder.ToString());
                connection.Open();
                if (!TableExists(connection, "metadata"))
                {
                    return false;
                }

                metadata = ReadMetadata(connection);
                return metadata.Count > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
