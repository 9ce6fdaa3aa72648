// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): rows related to a
// row through one named relationship type, from one role to another.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.DataLinks
{
    public partial class DataLinksManager
    {
        /// <summary>The rows in targetRole of the relationshipType rows that hold rowId in sourceRole.</summary>
        public List<int> GetRelatedRowIds(string relationshipType, string sourceRole, int rowId, string targetRole)
        {
            var db = GetPnPDatabase();
            if (!db.HasTable(relationshipType)) return new List<int>();
            return db.Query("SELECT " + PnPDatabase.Quote(targetRole) + " FROM " + PnPDatabase.Quote(relationshipType) + " WHERE " + PnPDatabase.Quote(sourceRole) + "=@r", ("@r", rowId))
                .Where(r => r[0] != null)
                .Select(r => Convert.ToInt32(r[0], CultureInfo.InvariantCulture))
                .Where(id => id > 0).Distinct().ToList();
        }
    }
}
