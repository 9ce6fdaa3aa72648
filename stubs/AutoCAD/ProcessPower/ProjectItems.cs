// Stand-in for the host's plant project API (Autodesk.ProcessPower.ProjectManager): items of a project
// part's tree (folders, drawings) and the property categories of a project.
namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>An entry of a project part's tree: a folder (PnPProjectFolder) or a drawing.</summary>
    public class PnPProjectItem
    {
    }

    /// <summary>A drawing registered in a project part.</summary>
    public class PnPProjectDrawing : PnPProjectItem
    {
        public string ResolvedFilePath { get; set; } = "";
    }

    public enum CategoryType
    {
        DataLinks
    }
}
