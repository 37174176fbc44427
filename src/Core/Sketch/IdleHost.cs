/*
 * What MainThread needs from the host's message loop: a millisecond clock, whether input or a held
 * mouse button is waiting, a wait for queued work, wakes of the idle loop (now, through the main
 * frame, or after a delay) and a busy cursor. ManagedIdleHost is the add-in's own implementation:
 * it uses managed waits and a managed clock only, so it runs where there are no Win32 message
 * pumps. A driver of the host's idle loop calls WaitForWake between idle notifications.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Fennetec.Addin.SW.Interop;

namespace Fennetec.Addin.SW.Core.Sketch
{
    /// <summary>
    /// The host's side of the idle loop, as <see cref="MainThread"/> uses it.
    /// </summary>
    public interface IIdleHost
    {
        /// <summary>Milliseconds on a clock that only moves forward (wraps as a uint).</summary>
        uint Now();

        /// <summary>True while a mouse button is held down over the host.</summary>
        bool MouseButtonDownInSolidWorks();

        /// <summary>True when keyboard or mouse input is waiting to be handled.</summary>
        bool InputWaiting();

        /// <summary>
        /// Waits up to <paramref name="timeoutMs"/> for <paramref name="workQueued"/>; true when
        /// it was set (work arrived), false on timeout.
        /// </summary>
        bool WaitForWork(WaitHandle workQueued, int timeoutMs);

        /// <summary>Wakes the idle loop of <paramref name="frame"/>; callable from any thread.</summary>
        void Wake(IntPtr frame);

        /// <summary>Asks for an idle wake <paramref name="ms"/> milliseconds from now.</summary>
        void WakeAfter(int ms);

        /// <summary>Shows the busy cursor until the returned cursor is disposed.</summary>
        IBusyCursor HoldBusyCursor();
    }

    /// <summary>
    /// A busy cursor held for one run of steps; Refresh puts it back after a step may have changed
    /// it, Dispose releases it.
    /// </summary>
    public interface IBusyCursor : IDisposable
    {
        void Refresh();
    }

    /// <summary>
    /// The idle host of the running add-in, built on managed waits and a Stopwatch clock. Wakes are
    /// collected here; whoever raises the host's idle notification waits for them with
    /// <see cref="WaitForWake"/> and raises the next notification when it returns.
    /// </summary>
    public sealed class ManagedIdleHost : IIdleHost
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly AutoResetEvent _woken = new AutoResetEvent(false);
        private readonly object _lock = new object();
        /// <summary>Clock time of the earliest delayed wake asked for; null when none.</summary>
        private long? _wakeAtMs;

        public uint Now() => unchecked((uint)_clock.ElapsedMilliseconds);

        /// <summary>
        /// A button held while a window of this process is in front. Where the buttons cannot be
        /// read (not on Windows) this is always false.
        /// </summary>
        public bool MouseButtonDownInSolidWorks()
        {
            bool down = InputInterop.IsDown(InputInterop.VK_LBUTTON)
                || InputInterop.IsDown(InputInterop.VK_RBUTTON)
                || InputInterop.IsDown(InputInterop.VK_MBUTTON);
            return down && InputInterop.ProcessOf(InputInterop.ForegroundWindow()) == (uint)Process.GetCurrentProcess().Id;
        }

        /// <summary>There is no message queue to look into here, so no input is ever waiting.</summary>
        public bool InputWaiting() => false;

        public bool WaitForWork(WaitHandle workQueued, int timeoutMs)
            => timeoutMs > 0 && workQueued.WaitOne(timeoutMs);

        public void Wake(IntPtr frame) => _woken.Set();

        public void WakeAfter(int ms)
        {
            lock (_lock)
            {
                long at = _clock.ElapsedMilliseconds + Math.Max(0, ms);
                if (_wakeAtMs == null || at < _wakeAtMs.Value)
                {
                    _wakeAtMs = at;
                }
            }
        }

        public IBusyCursor HoldBusyCursor() => new NoCursor();

        /// <summary>
        /// Blocks the idle-loop driver until a wake is due: a <see cref="Wake"/> call, a delayed
        /// wake reaching its time, or <paramref name="timeoutMs"/> passing. True when a wake (not
        /// the timeout) ended the wait.
        /// </summary>
        public bool WaitForWake(int timeoutMs)
        {
            long deadline = _clock.ElapsedMilliseconds + Math.Max(0, timeoutMs);
            while (true)
            {
                long now = _clock.ElapsedMilliseconds;
                long until = deadline;
                lock (_lock)
                {
                    if (_wakeAtMs != null && _wakeAtMs.Value <= now)
                    {
                        _wakeAtMs = null;
                        return true;
                    }
                    if (_wakeAtMs != null && _wakeAtMs.Value < until)
                    {
                        until = _wakeAtMs.Value;
                    }
                }
                if (until <= now)
                {
                    return false;
                }
                if (_woken.WaitOne((int)Math.Min(int.MaxValue, until - now)))
                {
                    return true;
                }
            }
        }

        /// <summary>No cursor to show where there is no native window.</summary>
        private sealed class NoCursor : IBusyCursor
        {
            public void Refresh() { }
            public void Dispose() { }
        }
    }
}
