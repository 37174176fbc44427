/*
 * The add-in's scheduler on the host's main (UI) thread. Two queues feed it: callbacks
 * (CallOnMain), which every idle wake drains first and in full, and steps (QueueStep), the CAD
 * calls of a suggestion pass, which a wake runs back to back in one "run" under a busy cursor.
 * A run stops before the next step when a callback is waiting, input is waiting, a mouse button is
 * down, a highlight change has not settled, StepHold names a reason or the run's time limit is
 * reached; when the queue runs dry it waits for the job's next step until that limit. A wake that
 * finds a transaction left open (SketchEvents.IsSuppressed) first hands it to
 * AbandonedTransactionHandler. A wake sent from inside a step runs callbacks only, unless it had to
 * recover: then the run that lost its call is retired and a new run takes the next steps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Core.Sketch
{
    /// <summary>
    /// Runs work on the host's main thread from its idle notifications.
    /// </summary>
    public static class MainThread
    {
        /// <summary>A run takes no new step once this long has passed since it began.</summary>
        private const int RunTimeLimitMs = 2000;
        /// <summary>Steps wait this long after the last highlight change.</summary>
        private const int HighlightSettleMs = 300;
        /// <summary>How soon a held button or a step hold is looked at again.</summary>
        private const int RecheckMs = 100;

        private static readonly object _lock = new object();
        private static readonly Queue<Action> _callbacks = new Queue<Action>();
        private static readonly Queue<Action> _steps = new Queue<Action>();
        /// <summary>Set by CallOnMain and QueueStep; a run waiting for work waits on it.</summary>
        private static readonly AutoResetEvent _workQueued = new AutoResetEvent(false);

        private static bool _initialized;
        private static IntPtr _frame;
        private static SldWorks _appEvents;
        /// <summary>Managed id of the thread that ran the last idle; 0 when unknown.</summary>
        private static int _idleThread;

        /// <summary>Id of the newest run; an older run still on the stack is retired.</summary>
        private static int _currentRun;
        /// <summary>Runs on the stack (more than one only when a wake is sent from a step).</summary>
        private static int _activeRuns;

        private static bool _highlightNoted;
        private static uint _highlightAt;

        /// <summary>The host's message loop; the add-in's own managed host unless replaced.</summary>
        public static IIdleHost Host { get; set; } = new ManagedIdleHost();

        /// <summary>
        /// Why steps must wait now, or null when they may run. Asked before every step; a probe that
        /// throws counts as no hold.
        /// </summary>
        public static Func<string> StepHold { get; set; }

        /// <summary>
        /// Recovers a transaction left open by a lost call; run by a wake that finds the sketch
        /// events suppressed, before any queued work.
        /// </summary>
        public static Action AbandonedTransactionHandler { get; set; }

        /// <summary>
        /// Starts a session: <paramref name="frame"/> is the window whose idle loop CallOnMain wakes
        /// from other threads, and the idle notifications of <paramref name="app"/> (when given)
        /// drive <see cref="OnIdle"/>. The thread of the last idle is forgotten.
        /// </summary>
        public static void Initialize(ISldWorks app, IntPtr frame)
        {
            UnhookIdle();
            _frame = frame;
            _idleThread = 0;
            _initialized = true;
            _appEvents = app as SldWorks;
            if (_appEvents != null)
            {
                _appEvents.OnIdleNotify += OnIdleNotify;
            }
        }

        /// <summary>Ends the session: no more wakes or idle notifications, and queued work is dropped.</summary>
        public static void Shutdown()
        {
            UnhookIdle();
            _initialized = false;
            _frame = IntPtr.Zero;
            DropQueuedWork();
        }

        private static void UnhookIdle()
        {
            if (_appEvents != null)
            {
                _appEvents.OnIdleNotify -= OnIdleNotify;
                _appEvents = null;
            }
        }

        private static int OnIdleNotify()
        {
            OnIdle();
            return 0;
        }

        /// <summary>
        /// Queues <paramref name="callback"/> for the next idle wake. From a thread other than the
        /// idle loop's, the loop is woken through the frame.
        /// </summary>
        public static void CallOnMain(Action callback) => Enqueue(_callbacks, callback);

        /// <summary>Queues one step of a job; steps run in order, after the waiting callbacks.</summary>
        public static void QueueStep(Action step) => Enqueue(_steps, step);

        /// <summary>Queues the work; from a thread other than the idle loop's, wakes the loop through the frame.</summary>
        private static void Enqueue(Queue<Action> queue, Action work)
        {
            lock (_lock)
            {
                queue.Enqueue(work);
            }
            _workQueued.Set();
            if (_initialized && Thread.CurrentThread.ManagedThreadId != _idleThread)
            {
                Host?.Wake(_frame);
            }
        }

        /// <summary>Records a highlight change; steps wait until it has settled.</summary>
        public static void NoteHighlightChange()
        {
            var host = Host;
            if (host == null)
            {
                return;
            }
            _highlightAt = host.Now();
            _highlightNoted = true;
        }

        public static void ForgetHighlightChanges() => _highlightNoted = false;

        /// <summary>Drops every queued callback and step.</summary>
        public static void DropQueuedWork()
        {
            lock (_lock)
            {
                _callbacks.Clear();
                _steps.Clear();
            }
        }

        /// <summary>
        /// One idle wake: recover an abandoned transaction, drain the callbacks, then run the
        /// queued steps (see the file header for when a run stops).
        /// </summary>
        public static void OnIdle()
        {
            _idleThread = Thread.CurrentThread.ManagedThreadId;

            bool abandoned = SketchEvents.IsSuppressed;
            if (abandoned)
            {
                try
                {
                    AbandonedTransactionHandler?.Invoke();
                }
                catch (Exception ex)
                {
                    Log.Error("MainThread: abandoned-transaction recovery failed: " + ex.Message);
                }
            }

            DrainCallbacks();

            if (_activeRuns > 0)
            {
                // A wake sent from inside a step must not interleave steps into the one in hand,
                // unless that step's call was lost: then its run is retired here.
                if (!abandoned)
                {
                    return;
                }
                _currentRun++;
            }
            if (!HasSteps())
            {
                return;
            }
            RunSteps();
        }

        private static void DrainCallbacks()
        {
            while (true)
            {
                Action callback;
                lock (_lock)
                {
                    if (_callbacks.Count == 0)
                    {
                        return;
                    }
                    callback = _callbacks.Dequeue();
                }
                try
                {
                    callback();
                }
                catch (Exception ex)
                {
                    Log.Error("MainThread: callback failed: " + ex.Message);
                }
            }
        }

        private static bool HasSteps()
        {
            lock (_lock) return _steps.Count > 0;
        }

        private static bool HasCallbacks()
        {
            lock (_lock) return _callbacks.Count > 0;
        }

        private static void RunSteps()
        {
            var host = Host;
            if (host == null)
            {
                return;
            }
            int run = ++_currentRun;
            _activeRuns++;
            IBusyCursor cursor = null;
            try
            {
                uint start = host.Now();
                while (run == _currentRun)
                {
                    if (HasCallbacks())
                    {
                        // The next wake drains them before the steps go on.
                        host.WakeAfter(0);
                        return;
                    }
                    if (Held())
                    {
                        host.WakeAfter(RecheckMs);
                        return;
                    }
                    if (host.InputWaiting())
                    {
                        // Handling the input brings the next idle wake.
                        return;
                    }
                    if (host.MouseButtonDownInSolidWorks())
                    {
                        host.WakeAfter(RecheckMs);
                        return;
                    }
                    if (_highlightNoted)
                    {
                        uint sinceChange = unchecked(host.Now() - _highlightAt);
                        if (sinceChange < HighlightSettleMs)
                        {
                            host.WakeAfter((int)(HighlightSettleMs - sinceChange));
                            return;
                        }
                        _highlightNoted = false;
                    }
                    int elapsed = (int)unchecked(host.Now() - start);
                    if (elapsed >= RunTimeLimitMs)
                    {
                        if (HasSteps())
                        {
                            host.WakeAfter(0);
                        }
                        return;
                    }

                    Action step;
                    lock (_lock)
                    {
                        step = _steps.Count > 0 ? _steps.Dequeue() : null;
                    }
                    if (step == null)
                    {
                        // The job queues its next step once it has the last one's result.
                        if (!host.WaitForWork(_workQueued, RunTimeLimitMs - elapsed))
                        {
                            return;
                        }
                        continue;
                    }

                    if (cursor == null)
                    {
                        cursor = host.HoldBusyCursor();
                    }
                    try
                    {
                        step();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("MainThread: step failed: " + ex.Message);
                    }
                    cursor?.Refresh();
                }
            }
            finally
            {
                _activeRuns--;
                cursor?.Dispose();
            }
        }

        /// <summary>True when StepHold names a reason; a throwing probe holds nothing.</summary>
        private static bool Held()
        {
            var probe = StepHold;
            if (probe == null)
            {
                return false;
            }
            try
            {
                string reason = probe();
                if (reason != null)
                {
                    Log.Debug("MainThread: steps held — " + reason);
                }
                return reason != null;
            }
            catch (Exception ex)
            {
                Log.Warn("MainThread: step hold probe failed: " + ex.Message);
                return false;
            }
        }
    }
}
