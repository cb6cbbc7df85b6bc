/*
 * Reads and writes Windows visual-effect settings as one integer of bit flags, plus a visual mode
 * stored in the registry. GetVisualEffectsFlags puts each setting into its own bit, taking it from
 * SystemParametersInfo, Explorer and DWM registry values, or the DWM composition state.
 * SetVisualEffectsFlags compares the requested value with that reading, writes only the settings
 * whose bits differ, and then broadcasts a settings change. Apply uses an app's active profile and
 * ApplyGlobalSettings uses the global profile, both only while visual optimization is enabled.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Tuner.Natives.DwmApi;
using Tuner.Natives.User32;
using Tuner.Settings;

namespace Tuner.Optimization;

internal class VisualEffectsSettings : IOptimization
{
    /// <summary>
    /// Argument values for DwmEnableComposition.
    /// </summary>
    private const uint DWM_EC_DISABLECOMPOSITION = 0;
    private const uint DWM_EC_ENABLECOMPOSITION = 1;

    /// <summary>
    /// SystemParametersInfo action codes; the GET codes feed GetVisualEffectsFlags and the SET
    /// codes feed SetVisualEffectsFlags.
    /// </summary>
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042,
        SPI_SETCLIENTAREAANIMATION = 0x1043,
        SPI_GETANIMATION = 0x48,
        SPI_SETANIMATION = 0x49,
        SPI_GETMENUANIMATION = 0x1002,
        SPI_SETMENUANIMATION = 0x1003,
        SPI_GETTOOLTIPANIMATION = 0x1016,
        SPI_SETTOOLTIPANIMATION = 0x1017,
        SPI_GETTOOLTIPFADE = 0x1018,
        SPI_SETTOOLTIPFADE = 0x1019,
        SPI_GETMENUFADE = 0x1012,
        SPI_SETMENUFADE = 0x1013,
        SPI_GETSELECTIONFADE = 0x1014,
        SPI_SETSELECTIONFADE = 0x1015,
        SPI_GETCURSORSHADOW = 0x101A,
        SPI_SETCURSORSHADOW = 0x101B,
        SPI_GETDROPSHADOW = 0x1024,
        SPI_SETDROPSHADOW = 0x1025,
        SPI_GETDRAGFULLWINDOWS = 0x26,
        SPI_SETDRAGFULLWINDOWS = 0x25,
        SPI_GETCOMBOBOXANIMATION = 0x1004,
        SPI_SETCOMBOBOXANIMATION = 0x1005,
        SPI_GETLISTBOXSMOOTHSCROLLING = 0x1006,
        SPI_SETLISTBOXSMOOTHSCROLLING = 0x1007,
        SPI_GETUIEFFECTS = 0x103E,
        SPI_SETUIEFFECTS = 0x103F,
        SPI_GETCLEARTYPE = 0x1048,
        SPI_SETCLEARTYPE = 0x1049,
        SPI_GETFONTSMOOTHING = 0x4A,
        SPI_SETFONTSMOOTHING = 0x4B;

    /// <summary>
    /// SPIF_SENDCHANGE asks the system to broadcast each update. HWND_BROADCAST with
    /// WM_SETTINGCHANGE addresses all top-level windows.
    /// </summary>
    private const uint SPIF_SENDCHANGE = 0x2,
        WM_SETTINGCHANGE = 0x1A,
        HWND_BROADCAST = 0xffff;

    /// <summary>
    /// ThemeActive is stored as a string, so it is compared and written as "1" or "0".
    /// </summary>
    private const string ONE = "1", ZERO = "0";

    public VISMODE GetVisualMode()
    {
        var visual = VISMODE.Default;
        try
        {
            // A missing key makes Registry.GetValue return null, and unboxing null throws; any
            // exception leaves VISMODE.Default. A missing value yields the fallback 0 cast to
            // VISMODE.
            visual = (VISMODE)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects",
                "VisualFXSetting", 0);
        }
        catch (Exception e)
        {
        }

        return visual;
    }

    public int GetVisualEffectsFlags()
    {
        // Bit layout: 1 client area animation, 2 minimize and restore animation, 4 menu animation,
        // 8 tooltip animation, 16 selection fade, 32 cursor shadow, 64 drop shadow, 128
        // full-window drag, 256 combo box animation, 512 list box smooth scrolling, 1024
        // ClearType, 2048 font smoothing, 8192 ListviewShadow, 16384 TaskbarAnimations, 32768
        // ListviewAlphaSelect, 65536 AlwaysHibernateThumbnails, 131072 ThemeActive, 262144 DWM
        // composition.
        var vef = 0;

        try
        {
            uint enabled = 0;
            var succeeded = SystemParametersInfoRef.Invoke(SPI_GETCLIENTAREAANIMATION, 0U, ref enabled, SPIF_SENDCHANGE);
            // A failed call leaves its bit clear. The variable enabled is reused by each later
            // query, so only a successful call's value is tested.
            if (succeeded && enabled == 1) vef |= 1;

            var animInfo = new ANIMATIONINFO();
            // SPI_GETANIMATION fills an ANIMATIONINFO structure whose size must be given both in
            // cbSize and as uiParam.
            animInfo.cbSize = Marshal.SizeOf(animInfo);
            succeeded = SystemParametersInfoAnimInfo.Invoke(SPI_GETANIMATION, animInfo.cbSize, ref animInfo, SPIF_SENDCHANGE);
            if (succeeded && animInfo.iMinAnimate == 1) vef |= 2;


            succeeded = SystemParametersInfoRef.Invoke(SPI_GETMENUANIMATION, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 4;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETTOOLTIPANIMATION, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 8;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETSELECTIONFADE, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 16;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETCURSORSHADOW, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 32;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETDROPSHADOW, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 64;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETDRAGFULLWINDOWS, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 128;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETCOMBOBOXANIMATION, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 256;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETLISTBOXSMOOTHSCROLLING, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 512;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETCLEARTYPE, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 1024;

            succeeded = SystemParametersInfoRef.Invoke(SPI_GETFONTSMOOTHING, 0U, ref enabled, SPIF_SENDCHANGE);
            if (succeeded && enabled == 1) vef |= 2048;

            var listviewShadow = (int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "ListviewShadow", 10);
            // 10 is the fallback for a missing value, so absence leaves the bit clear just as 0
            // does; only exactly 1 sets it.
            if (listviewShadow != 10)
                if (listviewShadow == 1)
                    vef |= 8192;

            var taskbarAnimations = (int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "TaskbarAnimations",
                10);
            if (taskbarAnimations != 10)
                if (taskbarAnimations == 1)
                    vef |= 16384;

            var listviewAlphaSelect = (int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                "ListviewAlphaSelect", 10);
            if (listviewAlphaSelect != 10)
                if (listviewAlphaSelect == 1)
                    vef |= 32768;

            var hibernateThumbnails = (int)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\DWM",
                "AlwaysHibernateThumbnails", 10);
            if (hibernateThumbnails != 10)
                if (hibernateThumbnails == 1)
                    vef |= 65536;

            var themeActive = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\ThemeManager",
                "ThemeActive", "");
            // The bit is set only when the value is the string "1"; comparing with a non-string
            // value gives false.
            if (!string.IsNullOrEmpty(themeActive.ToString()) && ONE.Equals(themeActive))
                vef |= 131072;

            DwmIsCompositionEnabled.Invoke(out var pfEnabled);
            if (pfEnabled == 1)
                vef |= 262144;
        }
        catch (Exception e)
        {
        }

        // An exception partway through returns the bits gathered before it, with every later bit
        // clear.
        return vef;
    }

    public void SetVisualEffectsMode(VISMODE mode)
    {
        switch (mode)
        {
            case VISMODE.LetWindowsDecide:
            case VISMODE.BestAppearance:
            case VISMODE.BestPerformance:
            case VISMODE.Custom:
                // Only the four named modes are written, and only when the stored value differs;
                // any other VISMODE, including Default, is ignored.
                if (mode != GetVisualMode())
                    Registry.SetValue(
                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects",
                        "VisualFXSetting", (int)mode, RegistryValueKind.DWord);
                break;
        }
    }

    /// <summary>
    /// Writes only settings whose bit differs, then broadcasts WM_SETTINGCHANGE. Returns
    /// true when no exception occurs, whatever the individual calls return.
    /// </summary>
    public bool SetVisualEffectsFlags(int veFlags)
    {
        var currentFlags = GetVisualEffectsFlags();
        // Equal flags skip all writes and the broadcast.
        if (veFlags == currentFlags) return true;

        var successFull = false;
        try
        {
            // Each block tests one bit of veFlags ^ currentFlags and writes that bit's new value.
            // Example: requested 5 (1|4) with current 4 gives 5 ^ 4 = 1, so only client area
            // animation is changed, and it is turned on.
            if (((veFlags ^ currentFlags) & 8192) > 0)
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced", "ListviewShadow",
                    (veFlags & 8192) > 0 ? 1 : 0, RegistryValueKind.DWord);

            if (((veFlags ^ currentFlags) & 16384) > 0)
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                    "TaskbarAnimations", (veFlags & 16384) > 0 ? 1 : 0, RegistryValueKind.DWord);
            if (((veFlags ^ currentFlags) & 32768) > 0)
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                    "ListviewAlphaSelect", (veFlags & 32768) > 0 ? 1 : 0, RegistryValueKind.DWord);

            if (((veFlags ^ currentFlags) & 65536) > 0)
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\DWM", "AlwaysHibernateThumbnails",
                    (veFlags & 65536) > 0 ? 1 : 0, RegistryValueKind.DWord);

            // ThemeActive is written back as a string value, matching how it is read.
            if (((veFlags ^ currentFlags) & 131072) > 0)
                Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\ThemeManager",
                    "ThemeActive", (veFlags & 131072) > 0 ? ONE : ZERO, RegistryValueKind.String);

            if (((veFlags ^ currentFlags) & 1) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETCLIENTAREAANIMATION, 0, (uint)((veFlags & 1) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 2) > 0)
            {
                var animInfo = new ANIMATIONINFO();
                animInfo.cbSize = Marshal.SizeOf(animInfo);
                animInfo.iMinAnimate = (veFlags & 2) > 0 ? 1 : 0;

                successFull =
                    SystemParametersInfoAnimInfo.Invoke(SPI_SETANIMATION, animInfo.cbSize, ref animInfo, SPIF_SENDCHANGE);
            }

            if (((veFlags ^ currentFlags) & 4) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETMENUANIMATION, 0, (uint)((veFlags & 4) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 8) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETTOOLTIPANIMATION, 0, (uint)((veFlags & 8) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 16) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETSELECTIONFADE, 0, (uint)((veFlags & 16) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 32) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETCURSORSHADOW, 0, (uint)((veFlags & 32) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 64) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETDROPSHADOW, 0, (uint)((veFlags & 64) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            // SPI_SETDRAGFULLWINDOWS and SPI_SETFONTSMOOTHING take the new value in uiParam, while
            // the other SET actions here take it in pvParam.
            if (((veFlags ^ currentFlags) & 128) > 0)
                successFull =
                    SystemParametersInfo.Invoke(SPI_SETDRAGFULLWINDOWS, (uint)((veFlags & 128) > 0 ? 1 : 0), 0, SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 256) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETCOMBOBOXANIMATION, 0, (uint)((veFlags & 256) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 512) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETLISTBOXSMOOTHSCROLLING, 0, (uint)((veFlags & 512) > 0 ? 1 : 0),
                    SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 1024) > 0)
                successFull = SystemParametersInfo.Invoke(SPI_SETCLEARTYPE, 0, (uint)((veFlags & 1024) > 0 ? 1 : 0), SPIF_SENDCHANGE);

            if (((veFlags ^ currentFlags) & 2048) > 0)
                successFull =
                    SystemParametersInfo.Invoke(SPI_SETFONTSMOOTHING, (uint)((veFlags & 2048) > 0 ? 1 : 0), 0, SPIF_SENDCHANGE);

            // Composition is toggled after every other setting and before the broadcast.
            if (((veFlags ^ currentFlags) & 262144) > 0)
                DwmEnableComposition.Invoke((veFlags & 262144) > 0 ? DWM_EC_ENABLECOMPOSITION : DWM_EC_DISABLECOMPOSITION);

            // One broadcast after all writes tells top-level windows to reread settings;
            // SendNotifyMessage does not wait for them to handle it.
            SendNotifyMessage.Invoke(new IntPtr(HWND_BROADCAST), WM_SETTINGCHANGE, UIntPtr.Zero, IntPtr.Zero);

            successFull = true;
        }
        catch (Exception e)
        {
            successFull = false;
        }

        return successFull;
    }

    public void Apply(AppDetails settings, MonitoredProcess process)
    {
        // Skipped when visual optimization is off, the app is disabled or it has no active
        // profile. Here flags are written before the mode, while ApplyGlobalSettings writes the
        // mode first.
        if (ManagedSettings.Instance.VisualOptimization
            && !settings.IsDisabled
            && settings.ActiveProfile != null)
        {
            SetVisualEffectsFlags(settings.ActiveProfile.Visuals);
            SetVisualEffectsMode(settings.ActiveProfile.VisualMode);
        }
    }

    public void ApplyGlobalSettings()
    {
        if (ManagedSettings.Instance.VisualOptimization)
        {
            // Uses the global profile from LocalProfiles, whatever app is running.
            var profile = LocalProfiles.Instance.GlobalSettings;
            SetVisualEffectsMode(profile.VisualMode);
            SetVisualEffectsFlags(profile.Visuals);
        }
    }
}
