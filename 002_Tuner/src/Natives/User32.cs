using System;
using System.Runtime.InteropServices;

namespace Tuner.Natives.User32
{
    /// <summary>
    /// SystemParametersInfo with the value passed by value in pvParam (the SPI_SET* form).
    /// </summary>
    public static class SystemParametersInfo
    {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Invoke(uint uiAction, uint uiParam, nuint pvParam, uint fWinIni);
    }

    /// <summary>
    /// SystemParametersInfo with pvParam pointing at a value to read (the SPI_GET* form).
    /// </summary>
    public static class SystemParametersInfoRef
    {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Invoke(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct ANIMATIONINFO
    {
        public int cbSize;
        public int iMinAnimate;
    }

    /// <summary>
    /// SystemParametersInfo for SPI_GETANIMATION / SPI_SETANIMATION.
    /// </summary>
    public static class SystemParametersInfoAnimInfo
    {
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Invoke(uint uiAction, int uiParam, ref ANIMATIONINFO pvParam, uint fWinIni);
    }

    public static class SendNotifyMessage
    {
        [DllImport("user32.dll", EntryPoint = "SendNotifyMessageW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool Invoke(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);
    }
}
