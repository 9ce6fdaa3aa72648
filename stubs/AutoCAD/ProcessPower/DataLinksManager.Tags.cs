// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): tag registries
// (which class column holds the counter of a tag, from the part's PnPTagRegistry table:
// RegistryName, ClassName, ColumnName) and rows related through a named relationship type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.ProcessPower.DataLinks
{
    public partial class DataLinksManager
    {
        /// <summary>The names of the part's tag registries.</summary>
        public List<string> TagRegistryNames
        {
            get
            {
                var db = GetPnPDatabase();
                if (!db.HasTable("PnPTagRegistry")) return new List<string>();
                return db.Query("SELECT DISTINCT RegistryName FROM PnPTagRegistry ORDER BY RegistryName")
                    .Select(r => Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? "").Where(n => n.Length > 0).ToList();
            }
        }

        /// <summary>The (class, column) pairs a tag registry enlists.</summary>
        public List<KeyValuePair<string, string>> GetTagEnlistedColumns(string registryName)
        {
            var db = GetPnPDatabase();
            if (!db.HasTable("PnPTagRegistry")) return new List<KeyValuePair<string, string>>();
            return db.Query("SELECT ClassName, ColumnName FROM PnPTagRegistry WHERE RegistryName=@r ORDER BY rowid", ("@r", registryName))
                .Select(r => new KeyValuePair<string, string>(Convert.ToString(r[0], CultureInfo.InvariantCulture) ?? "", Convert.ToString(r[1], CultureInfo.InvariantCulture) ?? ""))
                .ToList();
        }
    }
}
