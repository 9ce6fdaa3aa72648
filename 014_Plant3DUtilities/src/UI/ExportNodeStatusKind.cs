namespace Plant3DUtilities.UI
{
    /// <summary>The status mark a drawing node shows during an export run; None shows nothing.</summary>
    public enum ExportNodeStatusKind
    {
        None,
        Waiting,
        Busy,
        Done,
        Warning,
        Failed
    }
}
