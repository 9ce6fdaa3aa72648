namespace PIDConnectorHelper.UI
{
    /// <summary>
    /// Kind of the status line message; Idle is the resting state the reset timer returns to.
    /// </summary>
    public enum StatusKind
    {
        Idle,
        Success,
        Error
    }
}
