/*
 * Imports GDI's DeleteObject; on false, Marshal.GetLastWin32Error gives the reason.
 */
using System;
using System.Runtime.InteropServices;

namespace Tuner.Natives
{
    public static class Gdi32
    {
        [DllImport("gdi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);
    }
}
