namespace Plant3DReports.Core;

/// <summary>
/// Where report history is kept. The values follow the Settings window's list order
/// (Related Files, Personal folder, Shared project folder), which casts index and mode both ways.
/// </summary>
public enum ReportStorageMode
{
    RelatedFiles = 0,
    PersonalFolder = 1,
    SharedProject = 2,
}
