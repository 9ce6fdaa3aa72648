/*
 * Immutable description of one Plant project folder that pairs its names, paths and template with
 * the underlying folder object, whose GUID is used for registration.
 */
using Autodesk.ProcessPower.ProjectManager;

namespace Plant3DDrawingRegister.Core;

public sealed record ProjectFolderInfo(
    string Guid,
    string Name,
    string RelativePath,
    string ResolvedPath,
    string TemplatePath,
    string ParentGuid,
    PnPProjectFolder ProjectFolder)
{
    public string RegistrationGuid => ProjectFolder?.Guid ?? "";

    public string DisplayPath =>
        string.IsNullOrWhiteSpace(RelativePath) ? Name : RelativePath;

    public override string ToString() => DisplayPath;
}
