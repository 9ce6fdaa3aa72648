using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DDataManager.Models;

/// <summary>
/// One project part opened for reading: its scope, part key ("Piping", "PnId"), display name,
/// and the Plant objects the reads go through. Compared by value.
/// </summary>
internal sealed record ProjectPartContext(
    ProjectScope Scope,
    string PartKey,
    string DisplayName,
    Project Project,
    DataLinksManager DataLinksManager,
    PnPDatabase Database)
{
    public override string ToString() => DisplayName;
}
