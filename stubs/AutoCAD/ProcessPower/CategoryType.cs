// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): the categories of
// project properties (Project.GetPropertyValue).
namespace Autodesk.ProcessPower.ProjectManager
{
    public enum CategoryType
    {
        DataLinks
    }
}
