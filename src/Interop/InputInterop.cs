/*
 * user32 calls about keyboard/mouse state and windows: whether a key or button is down, a GUI
 * thread's focus/capture/menu state, a window's class name, and the foreground window. Where
 * user32 is not there (not on Windows) the calls answer "nothing": up, no info, empty class.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Fennetec.Addin.SW.Interop
{
    public static class InputInterop
    {
        public const int VK_LBUTTON = 0x01;
        public const int VK_RBUTTON = 0x02;
        public const int VK_MBUTTON = 0x04;
        public const int VK_SHIFT = 0x10;
        public const int VK_CONTROL = 0x11;
        public const int VK_MENU = 0x12;
        public const int VK_LWIN = 0x5B;
        public const int VK_RWIN = 0x5C;

        /// <summary>GUITHREADINFO.flags bit: the thread is in menu mode.</summary>
        public const uint GUI_INMENUMODE = 0x00000004;
        /// <summary>GUITHREADINFO.flags bit: a popup menu is showing.</summary>
        public const uint GUI_POPUPMENUMODE = 0x00000010;

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>Matches the native GUITHREADINFO layout; cbSize must hold its size.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct GUITHREADINFO
        {
            public int cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        private const uint GA_ROOT = 2;

        /// <summary>True while the key or button is physically down.</summary>
        public static bool IsDown(int vk)
        {
            try { return (GetAsyncKeyState(vk) & 0x8000) != 0; }
            catch (Exception) { return false; }
        }

        /// <summary>Reads a GUI thread's state (0 = the foreground thread); error is the Win32 code.</summary>
        public static bool TryGetGuiThreadInfo(uint threadId, out GUITHREADINFO gui, out int error)
        {
            gui = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
            error = 0;
            try
            {
                if (GetGUIThreadInfo(threadId, ref gui)) return true;
                error = Marshal.GetLastWin32Error();
                return false;
            }
            catch (Exception)
            {
                error = -1;
                return false;
            }
        }

        /// <summary>The window's class name, or "" when there is none.</summary>
        public static string ClassName(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return "";
            try
            {
                var name = new StringBuilder(256);
                return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
            }
            catch (Exception) { return ""; }
        }

        public static IntPtr ForegroundWindow()
        {
            try { return GetForegroundWindow(); }
            catch (Exception) { return IntPtr.Zero; }
        }

        /// <summary>The top-level window that contains hwnd.</summary>
        public static IntPtr RootWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return IntPtr.Zero;
            try { return GetAncestor(hwnd, GA_ROOT); }
            catch (Exception) { return hwnd; }
        }

        /// <summary>Id of the process that owns the window, 0 when unknown.</summary>
        public static uint ProcessOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return 0;
            try { GetWindowThreadProcessId(hwnd, out uint pid); return pid; }
            catch (Exception) { return 0; }
        }

        /// <summary>Id of the thread that owns the window, 0 when unknown.</summary>
        public static uint ThreadOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return 0;
            try { return GetWindowThreadProcessId(hwnd, out _); }
            catch (Exception) { return 0; }
        }

        /// <summary>False only when the window is known to be disabled (e.g. under a modal child).</summary>
        public static bool IsEnabled(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero) return true;
            try { return IsWindowEnabled(hwnd); }
            catch (Exception) { return true; }
        }
    }
}
