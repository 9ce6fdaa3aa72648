// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): the notification a
// DataLinksManager raises after an operation on the part's data (DataLinkOperationOccurred), and the
// members the Color Rules read rows through.
using System;

namespace Autodesk.ProcessPower.DataLinks
{
    public enum DataLinkAction
    {
        CustomDatabaseValueChanged,
        ProjectFilesInserted,
        MtoDataChanged,
        AfterCreateIn,
        AfterUpdateTransaction,
        AfterDelete,
    }

    public class DataLinkEventArgs : EventArgs
    {
        public DataLinkEventArgs(DataLinkAction action, int rowId, PpObjectId objectId)
        {
            Action = action; RowId = rowId; ObjectId = objectId;
        }

        public DataLinkAction Action { get; }

        /// <summary>The row the operation concerns (row-based actions).</summary>
        public int RowId { get; }

        /// <summary>The drawing object the operation concerns (object-based actions).</summary>
        public PpObjectId ObjectId { get; }
    }

    public delegate void DataLinkEventHandler(object sender, DataLinkEventArgs e);
}

namespace Autodesk.ProcessPower.DataLinks
{
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.ProcessPower.DataObjects;

    public partial class DataLinksManager
    {
        /// <summary>Raised after the part's data changed through this manager (SetProperties: CustomDatabaseValueChanged with the row).</summary>
        public event DataLinkEventHandler? DataLinkOperationOccurred;

        /// <summary>The entity in whichever open drawing the id names; null when that drawing is not open or has no such entity.</summary>
        public ObjectId MakeAcDbObjectId(PpObjectId ppObjectId)
        {
            foreach (var doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                var id = MakeAcDbObjectId(ppObjectId, doc.Database);
                if (!id.IsNull) return id;
            }
            return ObjectId.Null;
        }

        /// <summary>Whether the row's class has the property (a column of its class table).</summary>
        public bool HasProperty(int rowId, string propertyName)
        {
            var row = Row(rowId) ?? throw new ArgumentException("No row " + rowId + ".");
            return row.Table.AllColumns.Any(c => string.Equals(c.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Rows are read from the part database when asked for, so there is nothing to load ahead.</summary>
        public void EnsureRowsLoaded(PnPRowIdArray rowIds) { }
    }
}
