/*
 * Wraps user32 calls that return a window's screen rectangle and the work area of the monitor
 * showing that window. TryGetWorkArea chains MonitorFromWindow and GetMonitorInfo, and returns
 * false with a zeroed rectangle if either call fails.
 */
using System;
using System.Runtime.InteropServices;

namespace Fennetec.Addin.SW.Interop
{
    public static class MonitorInterop
    {
        /// <summary>
        /// Makes MonitorFromWindow pick the closest monitor for a window that lies on none, so a
        /// monitor handle is normally returned.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2u;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RectPx lpRect);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        public static bool TryGetWindowRect(IntPtr hwnd, out RectPx rectPx)
        {
            return GetWindowRect(hwnd, out rectPx);
        }

        public static bool TryGetWorkArea(IntPtr hwnd, out RectPx workPx)
        {
            workPx = default(RectPx);
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero)
            {
                return false;
            }

            // GetMonitorInfo requires cbSize to hold the struct size before the call.
            MONITORINFO info = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (!GetMonitorInfo(monitor, ref info))
            {
                return false;
            }

            // rcWork is the monitor area minus taskbars and docked bars, unlike rcMonitor.
            workPx = info.rcWork;
            return true;
        }

        /// <summary>
        /// Field order must match the native MONITORINFO layout because the struct is marshalled by
        /// reference.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RectPx rcMonitor;
            public RectPx rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// Matches the Win32 RECT layout; Right and Bottom are edges, so width is Right minus Left.
        /// </summary>
        public struct RectPx
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
