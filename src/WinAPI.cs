/*
 * Thin wrappers over user32 ShowWindow to minimize or restore a window. Minimizing acts on
 * whichever window has focus, which may belong to another program. Restoring targets this
 * process's main window, as ResumeGame needs.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SilkSongSwitcher
{
    internal static class WinAPI
    {
        [DllImport("user32.dll")]
        private static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        public static void MinimizeWindow()
        {
            // This is the foreground window at call time, not necessarily this game's.
            IntPtr hwnd = GetForegroundWindow();
            ShowWindow(hwnd, SW_MINIMIZE);
        }

        /// <summary>
        /// Restores this game's own main window, whichever window has focus.
        /// </summary>
        public static void RestoreWindow()
        {
            IntPtr hwnd = Process.GetCurrentProcess().MainWindowHandle;
            ShowWindow(hwnd, SW_RESTORE);
        }
    }
}
