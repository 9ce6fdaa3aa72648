namespace Plant3DSpecSearch.Core;

/// <summary>
/// How an insertion from Spec Browser ended.
/// </summary>
internal enum SpecInsertionStatus
{
    Inserted,
    Cancelled,
    Failed
}

/// <summary>
/// How copying the P&amp;ID tag onto the inserted part ended.
/// </summary>
internal enum SpecTagTransferStatus
{
    Applied,
    Skipped,
    Failed
}

/// <summary>
/// Where the placement jig snapped the part: nowhere, onto an open port, or into a straight pipe.
/// </summary>
internal enum PlacementTargetKind
{
    None,
    OpenPort,
    PipeInterior
}

/// <summary>
/// The kind of attachment a placed component made, compared with the picked context.
/// </summary>
public enum ContextAttachmentKind
{
    None,
    OpenPort,
    PipeInterior
}
