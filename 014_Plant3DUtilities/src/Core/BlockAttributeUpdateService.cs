/*
 * Data records and result types for a block-attribute workflow: picking a source block and reading
 * its attributes, choosing a block, previewing and running a block redefinition across drawings
 * with progress reports, and applying attribute changes per drawing. The types carry data only;
 * they neither read nor write drawings.
 */
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;

namespace Plant3DUtilities.Core;

public sealed record BlockAttributeSource(
    string DrawingPath,
    string BlockName,
    string EffectiveBlockName,
    IReadOnlyList<BlockAttributeEditItem> Attributes)
{
    /// <summary>
    /// Falls back to BlockName when EffectiveBlockName is null, empty or whitespace, so an
    /// EffectiveBlockName of "  " shows BlockName.
    /// </summary>
    public string DisplayBlockName =>
        string.IsNullOrWhiteSpace(EffectiveBlockName)
            ? BlockName
            : EffectiveBlockName;
}

public sealed record BlockAttributeChange(
    string Tag,
    string Value);

/// <summary>
/// Each factory sets exactly one member and leaves the others at their defaults, and private init
/// keeps callers from building other combinations.
/// </summary>
public sealed class PickBlockOutcome
{
    public bool WasCancelled { get; private init; }

    public BlockAttributeSource? Source { get; private init; }

    public string? ErrorMessage { get; private init; }

    public static PickBlockOutcome FromSource(BlockAttributeSource source) =>
        new()
        {
            Source = source
        };

    public static PickBlockOutcome FromCancel() =>
        new()
        {
            WasCancelled = true
        };

    public static PickBlockOutcome FromError(string message) =>
        new()
        {
            ErrorMessage = message
        };
}

public sealed class BlockChoice
{
    public string BlockName { get; init; } = string.Empty;
    public int AttributeCount { get; init; }
    public int InstanceCount { get; set; }
    public string AttributeTagsPreview { get; init; } = string.Empty;
}

public sealed class BlockRedefinitionPreviewRow
{
    public string FilePath { get; init; } = string.Empty;

    /// <summary>
    /// Keeps the extension, while DwgTitle drops it: "plans/A-101.dwg" gives "A-101.dwg" here and
    /// "A-101" there.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);

    public string DwgTitle => Path.GetFileNameWithoutExtension(FilePath);

    public string TargetBlockName { get; init; } = string.Empty;

    public bool FileExists { get; init; }

    public bool BlockFound { get; init; }

    public bool IsReadOnly { get; init; }

    public int InstanceCount { get; init; }

    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// All three checks must pass, so a file whose block was found but which is read-only still
    /// cannot be applied.
    /// </summary>
    public bool CanApply => FileExists && BlockFound && !IsReadOnly;
}

public sealed class BlockRedefinitionPreviewResult
{
    /// <summary>
    /// The counters below are plain settable values that nothing here derives from Rows, so whoever
    /// fills Rows must keep them in step.
    /// </summary>
    public List<BlockRedefinitionPreviewRow> Rows { get; } = [];

    public int FilesReady { get; set; }

    public int FilesMissingBlock { get; set; }

    public int FilesUnavailable { get; set; }

    public int TotalInstances { get; set; }
}

public sealed class BlockRedefinitionResultRow
{
    public string FilePath { get; init; } = string.Empty;

    public string FileName => Path.GetFileName(FilePath);

    public string Status { get; init; } = string.Empty;

    public int InstancesAffected { get; init; }

    public string Detail { get; init; } = string.Empty;
}

/// <summary>
/// Result defaults to null, so a progress report can be sent before a file's result row exists.
/// </summary>
public sealed record BlockRedefinitionProgress(
    int Index,
    int Total,
    string FilePath,
    string Stage,
    BlockRedefinitionResultRow? Result = null);

public sealed record BlockAttributeUpdateOptions(
    BlockAttributeSource Source,
    IReadOnlyList<PlainAutoCadDrawing> TargetDrawings,
    IReadOnlyList<BlockAttributeChange> Changes,
    bool IncludeSourceDrawing,
    bool UpdateAllMatchingBlocks,
    bool SaveDrawings);

public sealed record BlockAttributeDrawingResult(
    string DrawingName,
    string DrawingPath,
    int BlocksMatched,
    int AttributesUpdated,
    bool Success,
    string Message);
