namespace Plant3DPidPaletteBuilder.Core;

/// <summary>
/// The host's tool palette window as the live test palette session uses it: capture and restore
/// the user's window state, import an exported palette file under its id, show and remove it.
/// </summary>
internal interface ILivePaletteHost
{
    void CaptureState();
    void Import(string path, Guid id);
    void Select(Guid id);
    void Remove(Guid id);
    void RestoreState();
}
