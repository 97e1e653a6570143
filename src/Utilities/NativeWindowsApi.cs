using System;
using System.Runtime.InteropServices;

namespace FensaRix.Utilities
{
    /// <summary>
    /// Flags of SetWindowPos (SWP_*).
    /// </summary>
    [Flags]
    public enum SetWindowPosFlags : uint
    {
        /// <summary>SWP_NOSIZE: keep the window's size.</summary>
        IgnoreResize = 0x0001,
        /// <summary>SWP_NOMOVE: keep the window's position.</summary>
        IgnoreMove = 0x0002,
    }

    /// <summary>
    /// Calls into user32 that the main window makes. Under Mono, app.config maps user32.dll to
    /// the native stand-in library.
    /// </summary>
    public static class NativeWindowsApi
    {
        /// <summary>
        /// Places the window at the bottom of the Z order.
        /// </summary>
        public static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);
    }
}
