// Stand-in for the host's P&ID off-page connection API (Autodesk.ProcessPower.PnIDObjects): connecting
// two off-page connectors of two project drawings records a ConnectorsRelationship row (roles
// Connector1 = target, Connector2 = original) in the project part's database, which both drawings'
// data share; disconnecting deletes the connector's rows of that relationship.
using System;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.PnIDObjects
{
    public class OffpageConnectionManager
    {
        private const string Relationship = "ConnectorsRelationship";
        private readonly DataLinksManager _dlm;

        public OffpageConnectionManager(DataLinksManager dlm) { _dlm = dlm ?? throw new ArgumentNullException(nameof(dlm)); }

        private int RowOf(ObjectId connector)
        {
            var rowId = _dlm.FindAcPpRowId(connector);
            if (rowId <= 0) throw new ArgumentException("The off-page connector is not linked to the project.");
            return rowId;
        }

        /// <summary>Connects the original connector to the target connector (of another drawing).</summary>
        public void Connect(ObjectId originalConnector, ObjectId targetConnector)
        {
            int original = RowOf(originalConnector), target = RowOf(targetConnector);
            if (original == target) throw new ArgumentException("A connector cannot be connected to itself.");
            var db = _dlm.GetPnPDatabase();
            if (!db.HasTable(Relationship)) throw new InvalidOperationException("The project has no " + Relationship + " relationship.");
            if (IsConnected(original) || IsConnected(target)) throw new InvalidOperationException("The off-page connector is already connected.");
            var table = db.Tables[Relationship];
            var row = table.NewRow();
            row["Connector1"] = target;
            row["Connector2"] = original;
            table.Add(row);
        }

        /// <summary>Removes every connection of the connector.</summary>
        public void Disconnect(ObjectId connector)
        {
            var rowId = RowOf(connector);
            var db = _dlm.GetPnPDatabase();
            if (!db.HasTable(Relationship)) return;
            foreach (var id in db.Query("SELECT PnPID FROM " + Relationship + " WHERE Connector1=@r OR Connector2=@r", ("@r", rowId)).Select(r => Convert.ToInt64(r[0], CultureInfo.InvariantCulture)).ToList())
            {
                db.Execute("DELETE FROM " + Relationship + " WHERE PnPID=@id", ("@id", id));
                if (db.HasTable("PnPBase")) db.Execute("DELETE FROM PnPBase WHERE PnPID=@id", ("@id", id));
            }
        }

        private bool IsConnected(int rowId) =>
            _dlm.GetPnPDatabase().Query("SELECT COUNT(*) FROM " + Relationship + " WHERE Connector1=@r OR Connector2=@r", ("@r", rowId))
                .Select(r => Convert.ToInt64(r[0], CultureInfo.InvariantCulture)).First() > 0;
    }
}
