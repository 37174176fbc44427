/*
 * Builds diagnostic log text for an undo lock-up in two ways. Snapshot gathers command, selection,
 * sketch and UI-thread input state into one line. WatchForHang returns a HangWatch that records
 * the calling thread and starts a timer. Each tick logs that thread's GUI state and windows until
 * Dispose or the report cap. The first report of a watch asks for a minidump, but a static flag
 * lets only one dump be written per process. NoteCommandClosed stamps the time that Snapshot
 * prints as sinceCmdClose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Interop;
using Microsoft.Win32.SafeHandles;
using sw = SolidWorks.Interop.sldworks;
using swconst = SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Core.Sketch;

/// <summary>
/// Answers, from users' logs, the two unknowns behind the Ctrl+Z lock:
/// what state SolidWorks was actually in, and whether the main thread really spun forever.
/// </summary>
public static class UndoDiagnostics
{
    /// <summary>
    /// One line of addin and SolidWorks state.
    /// Every read is isolated: a read that fails costs that field, not the whole snapshot.
    /// </summary>
    public static string Snapshot(SketchContext context)
    {
        var parts = new List<string>();

        void Collect(string name, Func<object> read)
        {
            try { parts.Add($"{name}={read()}"); }
            catch (Exception ex) { parts.Add($"{name}=<{ex.GetType().Name}>"); }
        }

        // A null probe or a null result both print "?"; otherwise command 12 titled Line and
        // running prints 12:'Line':active.
        Collect("cmd", () => SketchEvents.CommandInfoProbe?.Invoke(context.App) is var info and not null
            ? $"{info.Value.Id}:'{info.Value.Title}':{(info.Value.Active ? "active" : "idle")}" : "?");
        // MinValue means NoteCommandClosed has not run yet; a close 1500 ms ago prints 1500ms.
        Collect("sinceCmdClose", () => _lastCommandClosedUtc == DateTime.MinValue
            ? "never" : $"{(DateTime.UtcNow - _lastCommandClosedUtc).TotalMilliseconds:F0}ms");
        Collect("cmdInProgress", () => context.App.CommandInProgress);
        // Mark -1 counts selections regardless of their mark.
        Collect("sel", () => ((sw.ISelectionMgr)context.Doc.SelectionManager).GetSelectedObjectCount2(-1));
        // The cast makes the log show the enum member name rather than a bare integer.
        Collect("sketch", () => (swconst.swConstrainedStatus_e)context.Sketch.GetConstrainedStatus());

        // True when mouse or keyboard input is waiting in the calling thread's queue.
        Collect("inputWaiting", () => GetInputState());
        Collect("mouse", MouseButtons);
        // GetCurrentThreadId is the thread calling Snapshot, so the GUI state is that thread's.
        Collect("gui", () => DescribeGuiThread(GetCurrentThreadId()));

        return string.Join(" ", parts);
    }

    static DateTime _lastCommandClosedUtc = DateTime.MinValue;

    public static void NoteCommandClosed() => _lastCommandClosedUtc = DateTime.UtcNow;

    /// <summary>
    /// Joins the pressed buttons with "+", so left and right held prints L+R and none held prints
    /// up.
    /// </summary>
    static string MouseButtons()
    {
        var down = new List<string>();
        if (InputInterop.IsDown(InputInterop.VK_LBUTTON)) down.Add("L");
        if (InputInterop.IsDown(InputInterop.VK_RBUTTON)) down.Add("R");
        if (InputInterop.IsDown(InputInterop.VK_MBUTTON)) down.Add("M");
        return down.Count == 0 ? "up" : string.Join("+", down);
    }

    static string DescribeGuiThread(uint threadId)
    {
        // On failure only the Win32 error code is logged in place of the window details.
        if (!InputInterop.TryGetGuiThreadInfo(threadId, out var gui, out int error)) return $"<error {error}>";
        return $"flags=0x{gui.flags:X} active={DescribeWindow(gui.hwndActive)} " +
               $"focus={DescribeWindow(gui.hwndFocus)} capture={DescribeWindow(gui.hwndCapture)} " +
               $"menuOwner={DescribeWindow(gui.hwndMenuOwner)} moveSize={DescribeWindow(gui.hwndMoveSize)}";
    }

    static string DescribeThreadWindows(uint threadId)
    {
        var windows = new List<string>();
        // Each top-level window of the thread is appended, and returning true keeps the
        // enumeration going; two windows with the second invisible give "2: A'x', B'y'[hidden]".
        EnumThreadWindows(threadId, (hwnd, _) =>
        {
            windows.Add(DescribeWindow(hwnd) + (IsWindowVisible(hwnd) ? "" : "[hidden]") + (IsWindowEnabled(hwnd) ? "" : "[disabled]"));
            return true;
        }, IntPtr.Zero);
        return $"{windows.Count}: {string.Join(", ", windows)}";
    }

    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool GetInputState();
    [DllImport("user32.dll")] static extern bool EnumThreadWindows(uint threadId, EnumThreadWndProc callback, IntPtr lParam);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int InternalGetWindowText(IntPtr hwnd, StringBuilder text, int max);

    delegate bool EnumThreadWndProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// Times one call. While it keeps running, a report of the calling thread's GUI state and
    /// windows is logged every <see cref="ReportIntervalMs"/> ms, up to <see cref="MaxReports"/>
    /// reports; the first report also writes a minidump. Disposing ends the watch and, if anything
    /// was reported, logs how long the call took.
    /// </summary>
    public static IDisposable WatchForHang(string call)
    {
        return new HangWatch(call);
    }

    /// <summary>
    /// The stopwatch, the timer and the counters behind the hang report.
    /// </summary>
    sealed class HangWatch : IDisposable
    {
        readonly string _call;
        /// <summary>
        /// Field initializers run on the thread calling WatchForHang, so this is the watched
        /// thread, while Report runs on a thread-pool timer thread.
        /// </summary>
        readonly uint _threadId = GetCurrentThreadId();
        readonly Stopwatch _elapsed = Stopwatch.StartNew();
        readonly Timer _timer;
        int _reports;
        int _returned;

        public HangWatch(string call)
        {
            _call = call;
            // The first tick comes at 2000 ms, so shorter calls log nothing at all.
            _timer = new Timer(_ => Report(), null, ReportIntervalMs, ReportIntervalMs);
        }

        void Report()
        {
            // A tick that fires after Dispose has begun returns here without logging.
            if (Volatile.Read(ref _returned) == 1) return;
            int report = Interlocked.Increment(ref _reports);
            // The sixteenth tick, at about 32 s, disposes the timer from inside its own callback
            // instead of reporting.
            if (report > MaxReports) { _timer.Dispose(); return; }

            try
            {
                Log.Warn($"UndoDiagnostics: {_call} still running after {_elapsed.Elapsed.TotalSeconds:F1}s; " +
                    $"gui={DescribeGuiThread(_threadId)}; windows={DescribeThreadWindows(_threadId)}");
                // Only the first report of a watch attempts a dump, and WriteMinidumpOnce narrows
                // that to once per process.
                if (report == 1) WriteMinidumpOnce();
            }
            catch (Exception ex) { Log.Error($"UndoDiagnostics: report failed: {ex.Message}"); }
        }

        public void Dispose()
        {
            // Setting _returned before disposing the timer makes a tick already in flight return
            // early.
            Volatile.Write(ref _returned, 1);
            _timer.Dispose();
            // Calls that finished before any report log nothing on return.
            if (Volatile.Read(ref _reports) > 0)
                Log.Warn($"UndoDiagnostics: {_call} returned after {_elapsed.Elapsed.TotalSeconds:F1}s");
        }
    }

    /// <summary>
    /// A zero handle prints "-"; otherwise the class name is followed by the quoted text, cut to
    /// the buffer size.
    /// </summary>
    static string DescribeWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return "-";
        var text = new StringBuilder(WindowTextBufferCharacters);
        InternalGetWindowText(hwnd, text, text.Capacity);
        return $"{InputInterop.ClassName(hwnd)}'{text}'";
    }

    const int ReportIntervalMs = 2000;
    /// <summary>About 30s per hang.</summary>
    const int MaxReports = 15;
    const int WindowTextBufferCharacters = 256;
    /// <summary>Thread information and the unloaded-module list on top of a normal minidump.</summary>
    const uint MiniDumpType = 0x0000_0020 | 0x0000_1000;
    /// <summary>
    /// A 0-or-1 flag shared by all watches, set atomically below.
    /// </summary>
    static int _dumpWritten;

    [DllImport("dbghelp.dll", SetLastError = true)]
    static extern bool MiniDumpWriteDump(IntPtr process, uint processId, SafeFileHandle file,
        uint dumpType, IntPtr exception, IntPtr userStream, IntPtr callback);

    static void WriteMinidumpOnce()
    {
        // Exchange returns the previous value, so only the first caller continues even when two
        // timers race.
        if (Interlocked.Exchange(ref _dumpWritten, 1) == 1) return;
        // The file is named by local time to the second, and FileMode.Create overwrites a file of
        // the same name.
        string path = Path.Combine(Log.DirectoryPath, $"hang-{DateTime.Now:yyyyMMdd-HHmmss}.dmp");
        using var process = Process.GetCurrentProcess();
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        // GetLastWin32Error holds the dump call's error because the import sets SetLastError.
        Log.Warn(MiniDumpWriteDump(process.Handle, (uint)process.Id, file.SafeFileHandle,
                MiniDumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
            ? $"UndoDiagnostics: wrote minidump {path}"
            : $"UndoDiagnostics: MiniDumpWriteDump failed, error {Marshal.GetLastWin32Error()}");
    }
}
