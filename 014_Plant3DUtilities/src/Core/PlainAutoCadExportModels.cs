/*
 * Records that carry one batch export of plain AutoCAD drawings: the options that go in, a
 * preflight check of each drawing, and the result for each drawing once exported. Items can be
 * Ready, WillSkip or Blocked, and these three counts decide whether the batch may start.
 */
namespace Plant3DUtilities.Core;

public sealed record PlainAutoCadExportOptions(
    IReadOnlyList<PlainAutoCadDrawing> Drawings,
    string ExportFolder,
    AutoCadDwgFormat Format,
    ExistingExportPolicy ExistingFilePolicy,
    string FileNameSuffix = "",
    bool KeepSubfolders = true,
    XrefBindType BindType = XrefBindType.Insert);

public sealed record PlainAutoCadExportPreflightItem(
    PlainAutoCadDrawing Drawing,
    string TargetPath,
    PlainAutoCadExportItemStatus Status,
    string Message)
{
    /// <summary>
    /// Only Ready items export; WillSkip and Blocked items both give false.
    /// </summary>
    public bool CanExport => Status == PlainAutoCadExportItemStatus.Ready;
}

public sealed record PlainAutoCadExportPreflightResult(
    IReadOnlyList<PlainAutoCadExportPreflightItem> Items,
    string? FatalError)
{
    public int Ready => Items.Count(i => i.Status == PlainAutoCadExportItemStatus.Ready);
    public int WillSkip => Items.Count(i => i.Status == PlainAutoCadExportItemStatus.WillSkip);
    public int Blocked => Items.Count(i => i.Status == PlainAutoCadExportItemStatus.Blocked);
    /// <summary>
    /// Skipped items never stop a start. For example, 3 Ready, 2 WillSkip, 0 Blocked and no fatal
    /// error gives true, but a single Blocked item gives false.
    /// </summary>
    public bool CanStart => string.IsNullOrWhiteSpace(FatalError) &&
        Ready > 0 &&
        Blocked == 0;
}

public sealed record PlainAutoCadExportItemResult(
    PlainAutoCadDrawing Drawing,
    string TargetPath,
    PlainAutoCadExportItemStatus Status,
    string Message,
    TimeSpan Duration);
