// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): whether the part's database has a class.
namespace Autodesk.ProcessPower.DataLinks
{
    public partial class DataLinksManager
    {
        public bool HasTable(string name) => GetPnPDatabase().Tables.Contains(name);
    }
}
