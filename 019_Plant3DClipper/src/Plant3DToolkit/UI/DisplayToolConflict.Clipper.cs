using Plant3DClipper.Core;

namespace Plant3DToolkit.UI
{
    /// <summary>The Clipper's half of the display-tool check (built with 019).</summary>
    internal static partial class DisplayToolConflict
    {
        static partial void ClipperActive(ref bool active) => active = ClipperService.HasActiveClipping;

        static partial void TurnOffClipper() => ClipperService.RestoreAll();
    }
}
