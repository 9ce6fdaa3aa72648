// Stand-in for the host's plant API: Autodesk.ProcessPower.P3dUI.UISettings (display of markers and placeholders).
// The settings are session-wide here, as the host keeps them per session.
using System;

namespace Autodesk.ProcessPower.P3dUI
{
    public sealed class UISettings : IDisposable
    {
        private static bool _displayMarkers = true, _displayPlaceholder = true;
        public bool DisplayMarkers { get => _displayMarkers; set => _displayMarkers = value; }
        public bool DisplayPlaceholder { get => _displayPlaceholder; set => _displayPlaceholder = value; }
        public void Dispose() { }
    }
}
