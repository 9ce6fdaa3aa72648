// Stand-in for the host's piping UI settings (Autodesk.ProcessPower.P3dUI): the session's current
// routing spec, size and line number, and the project's unit system. Every UISettings object reads
// the one session state; a change raises OnSettingChanged on each of them.
using System;

namespace Autodesk.ProcessPower.P3dUI
{
    public class UISettings : IDisposable
    {
        public enum SettingType { stPipingSpec, stNomDiameter, stLineNumber }
        public enum ProjectUnit { ImperialUnit, MetricUnit }
        public delegate void SettingChangedEventHandler(object sender, SettingType type);

        private static string _spec = "", _size = "", _lineNumber = "";
        private static event SettingChangedEventHandler? Changed;

        /// <summary>The project's unit system (the stand-in's session setting; imperial unless set).</summary>
        public static ProjectUnit ProjectUnitSetting { get; set; } = ProjectUnit.ImperialUnit;

        public event SettingChangedEventHandler OnSettingChanged { add => Changed += value; remove => Changed -= value; }

        public string CurrentSpec { get => _spec; set => Change(ref _spec, value, SettingType.stPipingSpec); }
        /// <summary>The routing size as shown ("4\"", "100 mm").</summary>
        public string CurrentSize { get => _size; set => Change(ref _size, value, SettingType.stNomDiameter); }
        public string CurrentLineNumber { get => _lineNumber; set => Change(ref _lineNumber, value, SettingType.stLineNumber); }

        private void Change(ref string field, string? value, SettingType type)
        {
            value ??= "";
            if (field == value) return;
            field = value;
            Changed?.Invoke(this, type);
        }

        public ProjectUnit GetProjectUnit() => ProjectUnitSetting;

        public void Dispose() { }
    }
}
