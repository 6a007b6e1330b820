using System;
using System.Runtime.InteropServices;

namespace WelviRel.GUI
{
    /// <summary>
    /// The user32 functions the main window and the canvas call: the mouse pointer's position and bringing the window forward.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Moves the mouse pointer to a screen position in pixels. Returns false on failure.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// Returns false when Windows refuses to bring the window to the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// nCmdShow takes a Win32 SW_ value. The result tells whether the window was visible
        /// before, not whether the call worked.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    }
}
