// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): whether the project
// part's database has a class table.
namespace Autodesk.ProcessPower.DataLinks
{
    public partial class DataLinksManager
    {
        public bool HasTable(string tableName) => GetPnPDatabase().Tables.Contains(tableName);
    }
}
