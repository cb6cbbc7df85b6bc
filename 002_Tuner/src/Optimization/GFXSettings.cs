/*
 * Keeps graphics settings in step with profiles through one GFXControl session, which is opened
 * once when the singleton is created. ApplyGlobalSettings pushes the global profile's Graphics
 * value and Apply pushes a per-app value. Both do this only when graphics optimization is enabled
 * and the control reports itself available.
 */
using TunerHelper;

namespace Tuner.Optimization;

internal class GFXSettings : IOptimization
{
    private static readonly GFXSettings _instance = new GFXSettings();
    private readonly GFXControl _gfxControl;

    private GFXSettings()
    {
        _gfxControl = new GFXControl();
        _gfxControl.CreateSession();
    }

    public static GFXSettings GetInstance()
    {
        return _instance;
    }

    public IOptimization GetOptimization()
    {
        return this;
    }

    private void SetupGlobalSettings()
    {
        if (Settings.LocalProfiles.Instance.GlobalSettings != null)
        {
            var profile = Settings.LocalProfiles.Instance.GlobalSettings;
            var gfxGlobalSetting = 0;
            // Writes only when the current global value was read and differs from the profile, so
            // repeated calls with an unchanged profile cost one read.
            if (_gfxControl.IsAvailable() && _gfxControl.GetGlobalSettings(ref gfxGlobalSetting))
                if (profile.Graphics != gfxGlobalSetting)
                    _gfxControl.SetGlobalSettings(profile.Graphics);
        }
    }

    public int GetGlobalSettings()
    {
        if (_gfxControl.IsAvailable())
        {
            var graphics = 0;
            if (_gfxControl.GetGlobalSettings(ref graphics)) return graphics;
        }

        // -1 means the control is unavailable or the read failed.
        return -1;
    }

    public bool SetAppSettings(string appPath, int settings)
    {
        if (_gfxControl.IsAvailable()) return _gfxControl.SetAppSettings(appPath, settings);

        return false;
    }

    public void Apply(AppDetails settings, MonitoredProcess process)
    {
        if (settings.ActiveProfile != null)
        {
            if (ManagedSettings.Instance.GraphicsOptimization
                && !settings.IsDisabled)
            {
                var flags = 0;
                // The app value is written only when reading the app's current flags succeeds;
                // both calls use the path from GetLaunchPath(true).
                if (_gfxControl.IsAvailable())
                    if (_gfxControl.GetAppSettings(settings.Name, settings.GetLaunchPath(true), ref flags))
                        SetAppSettings(settings.GetLaunchPath(true), settings.ActiveProfile.Graphics);
            }
        }
    }

    public void ApplyGlobalSettings()
    {
        if (ManagedSettings.Instance.GraphicsOptimization)
        {
            SetupGlobalSettings();
        }
    }
}
