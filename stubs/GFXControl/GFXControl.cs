// Stand-in for TunerHelper.GFXControl, the GPU driver's application-profile interface (a device that
// can't be had here). It keeps the global and per-application settings it is given, in memory, for
// the session, so the Tuner's GFXSettings runs. Only the members the Tuner calls.
using System;
using System.Collections.Generic;

namespace TunerHelper
{
    public class GFXControl
    {
        private readonly Dictionary<string, int> _appSettings = new(StringComparer.OrdinalIgnoreCase);
        private bool _session;
        private int _globalSettings;

        public bool CreateSession()
        {
            _session = true;
            return true;
        }

        public bool IsAvailable() => _session;

        public bool GetGlobalSettings(ref int settings)
        {
            if (!_session) return false;
            settings = _globalSettings;
            return true;
        }

        public bool SetGlobalSettings(int settings)
        {
            if (!_session) return false;
            _globalSettings = settings;
            return true;
        }

        /// <summary>An application without settings of its own reads the global ones.</summary>
        public bool GetAppSettings(string appName, string appPath, ref int settings)
        {
            if (!_session) return false;
            settings = _appSettings.TryGetValue(appPath ?? "", out var value) ? value : _globalSettings;
            return true;
        }

        public bool SetAppSettings(string appPath, int settings)
        {
            if (!_session) return false;
            _appSettings[appPath ?? ""] = settings;
            return true;
        }
    }
}
