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

        // The routing spec, size and line number of the session, and the project's unit system
        // (imperial unless set); a change raises OnSettingChanged on every UISettings object.
        public enum SettingType { stPipingSpec, stNomDiameter, stLineNumber }
        public enum ProjectUnit { ImperialUnit, MetricUnit }
        public delegate void SettingChangedEventHandler(object sender, SettingType type);
        private static string _spec = "", _size = "", _lineNumber = "";
        private static event SettingChangedEventHandler? Changed;
        public static ProjectUnit ProjectUnitSetting { get; set; } = ProjectUnit.ImperialUnit;
        public event SettingChangedEventHandler OnSettingChanged { add => Changed += value; remove => Changed -= value; }
        public string CurrentSpec { get => _spec; set => Change(ref _spec, value, SettingType.stPipingSpec); }
        /// <summary>The routing size as shown ("4\"", "100 mm").</summary>
        public string CurrentSize { get => _size; set => Change(ref _size, value, SettingType.stNomDiameter); }
        public string CurrentLineNumber { get => _lineNumber; set => Change(ref _lineNumber, value, SettingType.stLineNumber); }
        public ProjectUnit GetProjectUnit() => ProjectUnitSetting;
        private void Change(ref string field, string? value, SettingType type)
        {
            value ??= "";
            if (field == value) return;
            field = value;
            Changed?.Invoke(this, type);
        }
    }
}
