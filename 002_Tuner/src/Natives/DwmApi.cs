using System.Runtime.InteropServices;

namespace Tuner.Natives.DwmApi
{
    public static class DwmIsCompositionEnabled
    {
        /// <summary>
        /// Returns an HRESULT; pfEnabled is the BOOL result (1 when composition is on).
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        public static extern int Invoke(out int pfEnabled);
    }

    public static class DwmEnableComposition
    {
        [DllImport("dwmapi.dll", EntryPoint = "DwmEnableComposition")]
        public static extern int Invoke(uint uCompositionAction);
    }
}
