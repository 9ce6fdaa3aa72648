namespace WeldManager.Core;

/// <summary>Result of a weld-lock operation.</summary>
public sealed record WeldLockResult(bool Success, string Message)
{
    public static WeldLockResult Ok(string message) => new(true, message);
    public static WeldLockResult Fail(string message) => new(false, message);
}

/// <summary>Counts of a pipeline's welds, with those lacking a number or sharing one.</summary>
public sealed record PipelineWeldNumberStatus(int TotalWelds, int UnnumberedWelds, int DuplicateWelds = 0)
{
    /// <summary>
    /// Only missing numbers count here. Shared numbers are counted separately in DuplicateWelds.
    /// </summary>
    public bool HasUnnumberedWelds => UnnumberedWelds > 0;
}
