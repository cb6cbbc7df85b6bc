using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Tuner.Tests
{
    /// <summary>
    /// Points HOME and the XDG data and config folders at a fresh temporary folder when the test
    /// assembly loads, before any test reads settings, the database or the log.
    /// </summary>
    static class TestHome
    {
        public static string Folder { get; private set; }

        [ModuleInitializer]
        internal static void Init()
        {
            Folder = Path.Combine(Path.GetTempPath(), "tuner-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("HOME", Folder);
            // The folders must exist: a missing one reads as "" and settings then fail to save.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, ".local", "share")).FullName);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, ".config")).FullName);
        }
    }
}
