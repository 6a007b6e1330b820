using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Synevan.Shared
{
    public static class Win32
    {
        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        public static extern void mouse_event(
          int dwFlags,
          int dx,
          int dy,
          int cButtons,
          int dwExtraInfo);

        public const int MOUSEEVENTF_LEFTDOWN = 2;
        public const int MOUSEEVENTF_LEFTUP = 4;

        // Click-event function over user32.dll
        public static void LeftMouseClick(int xpos, int ypos)
        {
            // mouse_event is sent without the move flag, so dx and dy do not move the cursor.
            // SetCursorPos positions it first, then 2 and 4 send the down and up.
            Win32.SetCursorPos(xpos, ypos);
            Win32.mouse_event(2, xpos, ypos, 0, 0);
            Win32.mouse_event(4, xpos, ypos, 0, 0);
        }

        public static void MouseMouseTo(int xpos, int ypos)
        {
            Win32.SetCursorPos(xpos, ypos);
        }

        [DllImport("user32.dll", EntryPoint = "SetParent")]
        public static extern IntPtr SetParent(
          IntPtr hWndChild,
          IntPtr hWndNewParent);

        /// <summary>
        /// Each handle is read on its own window's dispatcher because the two windows may belong to
        /// different threads. A window whose source is not yet created yields a zero handle.
        /// </summary>
        public static void SetParent(Window child, Window parent)
        {
            var childHandle = child.Dispatcher.Invoke(() => new WindowInteropHelper(child).Handle);
            var parentHandle = parent.Dispatcher.Invoke(() => new WindowInteropHelper(parent).Handle);
            SetParent(childHandle, parentHandle);
        }

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern int ShowWindow(IntPtr hWnd, uint Msg);

        private const uint SW_RESTORE = 9;

        public static void Restore(this Window window)
        {
            // Acts only on a minimized window. SW_RESTORE brings it back to its previous size and
            // position.
            if (window.WindowState == WindowState.Minimized)
                Win32.ShowWindow(new WindowInteropHelper(window).Handle, SW_RESTORE);
        }
    }
}
