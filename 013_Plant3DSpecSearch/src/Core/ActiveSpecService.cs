/*
 * Exposes the piping spec selected in Plant's UI settings as a trimmed string, empty when
 * unavailable, and raises ActiveSpecChanged when the settings report a piping-spec change. The
 * settings object and its handler are created lazily and retried on each read while creation keeps
 * failing.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using P3dUi = Autodesk.ProcessPower.P3dUI;

namespace Plant3DSpecSearch.Core;

internal sealed class ActiveSpecService : IDisposable
{
    private P3dUi.UISettings? _settings;

    public event Action? ActiveSpecChanged;

    public ActiveSpecService()
    {
        EnsureSettings();
    }

    public string CurrentSpec
    {
        get
        {
            try
            {
                EnsureSettings();
                return _settings?.CurrentSpec?.Trim() ?? "";
            }
            catch
            {
                // Any failure reading the setting is reported as no active spec.
                return "";
            }
        }
    }

    public void Dispose()
    {
        if (_settings is null)
        {
            return;
        }

        _settings.OnSettingChanged -= Settings_OnSettingChanged;
    }

    private void Settings_OnSettingChanged(object sender, P3dUi.UISettings.SettingType type)
    {
        if (type == P3dUi.UISettings.SettingType.stPipingSpec)
        {
            ActiveSpecChanged?.Invoke();
        }
    }

    private void EnsureSettings()
    {
        // Once created, the settings object is reused, so the handler is attached at most once.
        if (_settings is not null)
        {
            return;
        }

        try
        {
            _settings = new P3dUi.UISettings();
            _settings.OnSettingChanged += Settings_OnSettingChanged;
        }
        catch
        {
            // Active spec tracking is optional; the spec search remains usable without it.
        }
    }
}
