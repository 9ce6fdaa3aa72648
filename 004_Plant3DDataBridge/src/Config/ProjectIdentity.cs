using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Plant3DDataBridge.Config;

/// <summary>
/// Who a Plant project is, independent of its name: the collaboration (server) id when the project
/// has one, else its local project id, else its folder. Shared folders and caches are keyed on it.
/// </summary>
public sealed class ProjectIdentity
{
    public string ProjectName { get; set; } = "";
    /// <summary>"Server", "Local" or "Folder": which value identifies the project.</summary>
    public string IdentityKind { get; set; } = "";
    public string IdentityValue { get; set; } = "";
    public string ServerProjectId { get; set; } = "";
    public string LocalProjectId { get; set; } = "";
    public string ProjectFolderPath { get; set; } = "";

    /// <summary>First 8 hex characters of the identity's hash, for display and folder suffixes.</summary>
    public string ShortId => Hash(IdentityKind + ":" + IdentityValue).Substring(0, 8);

    internal static ProjectIdentity Read(string projectName, string projectXmlPath, string projectFolder)
    {
        string serverId = "", localId = "";
        try
        {
            var root = XDocument.Load(projectXmlPath).Root;
            serverId = ((string?)root?.Element("ServerProjectId") ?? "").Trim();
            localId = ((string?)root?.Element("ProjectId") ?? (string?)root?.Element("ProjectGuid") ?? "").Trim();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException)
        {
            // An unreadable Project.xml leaves the folder as the identity.
        }
        var folder = Path.GetFullPath(projectFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var identity = new ProjectIdentity
        {
            ProjectName = projectName,
            ServerProjectId = serverId,
            LocalProjectId = localId,
            ProjectFolderPath = folder,
        };
        if (serverId.Length > 0) { identity.IdentityKind = "Server"; identity.IdentityValue = serverId; }
        else if (localId.Length > 0) { identity.IdentityKind = "Local"; identity.IdentityValue = localId; }
        else { identity.IdentityKind = "Folder"; identity.IdentityValue = folder.ToUpperInvariant(); }
        return identity;
    }

    internal static string Hash(string text)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }
}

/// <summary>Where a project's folder lies under a shared admin folder, and whether it is verified as this project's.</summary>
public sealed class SharedProjectResolution
{
    public string RootFolder { get; set; } = "";
    public ProjectIdentity Identity { get; set; } = new();
    public string ProjectFolderPath { get; set; } = "";
    public string ConfigPath { get; set; } = "";
    public SharedProjectIdentityStatus IdentityStatus { get; set; }
}
