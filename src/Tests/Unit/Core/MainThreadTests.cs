/*
 * These tests drive the static MainThread scheduler through a fake IIdleHost. The fake records
 * every wait timeout, wake, delayed wake and busy-cursor call, and lets a test move the clock,
 * flag pending input or a held mouse button, and script what each wait returns. Each test queues
 * callbacks with CallOnMain and steps with QueueStep, calls OnIdle one or more times, and checks
 * the order in which entries land in a shared list. The helpers WithHost, WithFrame and Run swap
 * in the static host, step hold, abandoned-transaction handler and sketch suppression, and restore
 * them in finally blocks so one test's state is put back before the next.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fennetec.Addin.SW.Core;
using Fennetec.Addin.SW.Core.Sketch;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Core
{
    [TestFixture]
    public class MainThreadTests
    {
        /// <summary>
        /// The fake host never uses this handle. Tests only compare it with the frames that Wake
        /// recorded.
        /// </summary>
        private static readonly IntPtr TestFrame = new IntPtr(5012);

        /// <summary>
        /// <see cref="MainThread.Host"/>, <see cref="MainThread.StepHold"/> and the host's
        /// highlight tracking are static, so every test that sets either one puts the prior value
        /// back.
        /// </summary>
        private static void WithHost(FakeHost host, Action test)
        {
            // Both values are captured before the swap so the finally block can restore exactly
            // what was there, even if it was null.
            var priorHost = MainThread.Host;
            var priorStepHold = MainThread.StepHold;
            MainThread.Host = host;
            try { test(); }
            finally
            {
                MainThread.Host = priorHost;
                MainThread.StepHold = priorStepHold;
                // Clearing the recorded highlight change and the queue means work a test leaves
                // behind cannot run during a later test. That leftover work could be a step still
                // held, blocked by a button, or stopped at the time limit.
                MainThread.ForgetHighlightChanges();
                MainThread.DropQueuedWork();
            }
        }

        /// <summary>
        /// <see cref="MainThread.CallOnMain"/> wakes the idle loop through
        /// <see cref="MainThread.Initialize"/>'s <c>frame</c>, so a test of those paths initializes
        /// with a test frame and shuts down after.
        /// </summary>
        private static void WithFrame(FakeHost host, Action test) =>
            WithHost(host, () => { MainThread.Initialize(null, TestFrame); try { test(); } finally { MainThread.Shutdown(); } });

        /// <summary>
        /// Puts the transaction recovery in its place for <paramref name="handler"/> and back after,
        /// so one test does not leave <see cref="MainThread.AbandonedTransactionHandler"/> for the
        /// next to find.
        /// </summary>
        private static List<string> Run(bool suppressed, Action<List<string>> handler)
        {
            // Run does not install a FakeHost. It queues only one callback and no steps, so the
            // recovery-ordering tests exercise just the callback drain.
            var calls = new List<string>();
            var priorHandler = MainThread.AbandonedTransactionHandler;
            var priorSuppressed = SketchEvents.IsSuppressed;
            try
            {
                // The handler writes into the same list as the queued callback, so the resulting
                // list shows whether recovery ran before, after, or instead of the callback.
                MainThread.AbandonedTransactionHandler = () => handler(calls);
                // Whether OnIdle calls the recovery handler depends on this flag: true means a
                // transaction was left open.
                SketchEvents.SetSuppressModified(suppressed);
                MainThread.CallOnMain(() => calls.Add("queued"));
                // One wake is enough here. Recovery and the callback drain both happen within a
                // single OnIdle.
                MainThread.OnIdle();
            }
            finally
            {
                MainThread.AbandonedTransactionHandler = priorHandler;
                SketchEvents.SetSuppressModified(priorSuppressed);
            }
            return calls;
        }

        [Test]
        public void OnIdle_WhileSuppressed_RecoversBeforeRunningQueuedWork()
        {
            var calls = Run(suppressed: true, log => log.Add("recover"));

            // Recovery must run first: the queued callback can itself edit the model.
            Assert.That(calls, Is.EqualTo(new[] { "recover", "queued" }));
        }

        [Test]
        public void OnIdle_WhenNotSuppressed_DoesNotRecover()
        {
            var calls = Run(suppressed: false, log => log.Add("recover"));

            // With suppression off, the handler is never called, so "recover" does not appear.
            Assert.That(calls, Is.EqualTo(new[] { "queued" }));
        }

        [Test]
        public void OnIdle_WhenRecoveryThrows_StillRunsQueuedWork()
        {
            // A throw must not skip the queued callbacks.
            var calls = Run(suppressed: true, log => { log.Add("recover"); throw new InvalidOperationException("recovery failed"); });

            // "recover" is still in the list because the handler logs it before throwing. This
            // shows the throw happened after recovery started, and the callback ran anyway.
            Assert.That(calls, Is.EqualTo(new[] { "recover", "queued" }));
        }

        [Test]
        public void OnIdle_RunsTheQueuedSteps_BackToBack_AfterTheCallbacks()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                MainThread.QueueStep(() => calls.Add("step 1"));
                MainThread.QueueStep(() => calls.Add("step 2"));
                MainThread.CallOnMain(() => calls.Add("callback"));
                // The callback is queued after both steps yet runs first. OnIdle drains callbacks
                // before it starts any step.
                MainThread.OnIdle();
            });

            // Both steps in one wake, inside one busy cursor span.
            Assert.That(calls, Is.EqualTo(new[] { "callback", "step 1", "step 2" }));
            // There is one "hold" for the whole run, one "refresh" per step, and one "release"
            // after the last step. Two steps therefore give two refreshes inside one span.
            Assert.That(host.Cursor, Is.EqualTo(new[] { "hold", "refresh", "refresh", "release" }));
        }

        [Test]
        public void OnIdle_WaitsForTheJobsNextStep()
        {
            var calls = new List<string>();
            // The calls.Count == 1 check means only the wait that follows step 1 queues another
            // step. Later waits add nothing and return what the handle shows, which ends the run.
            var host = new FakeHost
            {
                // The job queues its next step during the first wait, and the wait answers whether
                // work arrived.
                OnWait = queued => { queued.WaitOne(0); if (calls.Count == 1) MainThread.QueueStep(() => calls.Add("step 2")); return queued.WaitOne(0); },
            };

            WithHost(host, () =>
            {
                MainThread.QueueStep(() => calls.Add("step 1"));
                MainThread.OnIdle();
            });

            // Both steps land after a single OnIdle. The run kept going because the wait reported
            // that work had arrived.
            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
        }

        [Test]
        public void OnIdle_InputWaiting_StopsTheRunAfterTheStepInHand()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // Input turns pending inside step 1, so the check before step 2 sees it, and step
                // 1 is not cut short.
                MainThread.QueueStep(() => { calls.Add("step 1"); host.InputPending = true; });
                MainThread.QueueStep(() => calls.Add("step 2"));

                MainThread.OnIdle();

                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                // Clearing the flag lets the second wake pick up step 2 where the first run
                // stopped.
                host.InputPending = false;
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
            Assert.That(host.WakesAfterMs, Is.Empty, "mouse movement should impose no wait");
        }

        [Test]
        public void OnIdle_AHighlightChangeDuringTheRun_StopsIt()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // A highlight change noted during a step is seen before the next step starts.
                MainThread.QueueStep(() => { calls.Add("step 1"); MainThread.NoteHighlightChange(); });
                MainThread.QueueStep(() => calls.Add("step 2"));

                MainThread.OnIdle();

                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                // Once the settle window has lapsed, the run resumes.
                host.Advance(300);
                // The earlier test shows the settle window: a change, then 100 ms passing, gives a
                // wake after 200 ms, so the window is 300 ms. Advancing 300 here therefore reaches
                // the lapse.
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
        }

        [Test]
        public void OnIdle_RightAfterAHighlightChange_RunsNoStep_AndWakesWhenItSettles()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // The change arrived a hundred milliseconds ago; the queued work waits for the
                // lapse, and a wake at the lapse runs it.
                MainThread.NoteHighlightChange();
                // 100 ms after the change, 300 − 100 = 200 ms of settling remain. That is the
                // delay passed to WakeAfter.
                host.Advance(100);
                MainThread.QueueStep(() => calls.Add("step"));

                MainThread.OnIdle();

                // No step runs while the window is open, even though nothing else is queued.
                Assert.That(calls, Is.Empty);
                Assert.That(host.WakesAfterMs, Is.EqualTo(new[] { 200 }));

                // Advancing the remaining 200 ms brings the clock to the end of the window, and
                // this wake runs the step.
                host.Advance(200);
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step" }));
        }

        [Test]
        public void OnIdle_WhileAMouseButtonIsDown_RunsNoStep()
        {
            // The button starts down, so the very first wake finds it pressed before any step.
            var host = new FakeHost { ButtonDown = true };
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // The step waits while the button is down, and a wake is asked for to look again.
                MainThread.QueueStep(() => calls.Add("step"));
                MainThread.OnIdle();

                Assert.That(calls, Is.Empty);
                Assert.That(host.WakesAfterMs, Is.Not.Empty, "nothing would look again");

                // With the button released, the next wake runs the step that waited.
                host.ButtonDown = false;
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step" }));
        }

        [Test]
        public void OnIdle_ACallbackQueuedByAStep_StopsTheRun()
        {
            var calls = new List<string>();

            WithHost(new FakeHost(), () =>
            {
                MainThread.QueueStep(() =>
                {
                    calls.Add("step 1");
                    // A callback queued mid-step ends the run once this step returns. Steps never
                    // run ahead of a callback that is waiting.
                    MainThread.CallOnMain(() => calls.Add("callback"));
                });
                MainThread.QueueStep(() => calls.Add("step 2"));

                MainThread.OnIdle();

                // The next wake drains the callback before "step 2".
                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                MainThread.OnIdle();
            });

            // The second wake drains the callback first, then resumes with step 2.
            Assert.That(calls, Is.EqualTo(new[] { "step 1", "callback", "step 2" }));
        }

        [Test]
        public void OnIdle_ACallbackQueuedWhileTheRunWaits_EndsTheRun()
        {
            var calls = new List<string>();
            var woken = false;

            WithHost(new FakeHost
            {
                // Work arriving during the wait sets its handle, and the run ends for that work.
                OnWait = queued =>
                {
                    // This first check happens before CallOnMain. The second check therefore
                    // reports what CallOnMain itself did to the handle.
                    queued.WaitOne(0);
                    MainThread.CallOnMain(() => calls.Add("result"));
                    // woken records the wait's answer so the test can tell that the handle, not a
                    // timeout, ended the run.
                    woken = queued.WaitOne(0);
                    return woken;
                },
            }, () =>
            {
                MainThread.QueueStep(() => calls.Add("last step"));

                MainThread.OnIdle();

                Assert.That(woken, Is.True, "CallOnMain did not wake the run's wait");
                // The callback that arrived during the wait has not run yet. Callbacks drain at
                // the start of a wake, not in the middle of a run.
                Assert.That(calls, Is.EqualTo(new[] { "last step" }));

                // This second wake drains "result". No steps remain, so nothing else is added.
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "last step", "result" }));
        }

        [Test]
        public void OnIdle_WhenAStepThrows_StillRunsTheNextOne()
        {
            var calls = new List<string>();

            WithHost(new FakeHost(), () =>
            {
                // The throwing step adds nothing to the list, so any entry besides "step 2" would
                // mean something ran twice.
                MainThread.QueueStep(() => throw new InvalidOperationException("step failed"));
                MainThread.QueueStep(() => calls.Add("step 2"));

                // OnIdle contains the exception itself. Nothing reaches the caller, and the run
                // continues with step 2.
                Assert.DoesNotThrow(() => MainThread.OnIdle());
            });

            // A throwing step must not rewind the run and run the one before it again.
            Assert.That(calls, Is.EqualTo(new[] { "step 2" }));
        }

        [Test]
        public void OnIdle_SentFromInsideAStep_RunsCallbacksButNoSteps()
        {
            var calls = new List<string>();

            WithHost(new FakeHost(), () =>
            {
                MainThread.QueueStep(() =>
                {
                    // Step 1 queues a step and a callback, then wakes OnIdle from inside itself,
                    // the way a re-entrant send arrives.
                    calls.Add("step 1");
                    MainThread.QueueStep(() => calls.Add("step 2"));
                    MainThread.CallOnMain(() => calls.Add("callback"));

                    // SW sends re-entrantly; running "step 2" on the inner send would interleave
                    // it into the step still in hand.
                    MainThread.OnIdle();

                    // This entry marks the point where the inner wake returned. Its position shows
                    // the callback ran inside step 1 and step 2 did not.
                    calls.Add("inner idle returned");
                });

                MainThread.OnIdle();
            });

            // Step 2 runs only after step 1 has returned, within the same outer OnIdle.
            Assert.That(calls, Is.EqualTo(new[] { "step 1", "callback", "inner idle returned", "step 2" }));
        }

        // A call blocked past the COM timeout comes back after the run gave up on it. The step that
        // queued the call must not keep running the run then: the wake sent from inside it recovers
        // the transaction and runs the next steps.
        [Test]
        public void OnIdle_SentFromInsideALostStep_RetiresItsRun_AndRunsTheNextSteps()
        {
            // This test manages the handler and suppression itself rather than through Run,
            // because it also needs WithHost and several wakes.
            var calls = new List<string>();
            var priorHandler = MainThread.AbandonedTransactionHandler;
            var priorSuppressed = SketchEvents.IsSuppressed;
            try
            {
                // The handler clears suppression after recovering, so later wakes in this test do
                // not recover again.
                MainThread.AbandonedTransactionHandler = () => { calls.Add("recover"); SketchEvents.SetSuppressModified(false); };

                WithHost(new FakeHost(), () =>
                {
                    MainThread.QueueStep(() =>
                    {
                        calls.Add("lost step");
                        // "next step" is queued before the transaction is left open, so the inner
                        // wake finds it waiting.
                        MainThread.QueueStep(() => calls.Add("next step"));

                        // Setting suppression inside the step mimics the transaction the lost call
                        // left open. That is what makes the inner wake recover.
                        SketchEvents.SetSuppressModified(true);

                        // This wake recovers, retires the lost step's run and runs the next step.
                        MainThread.OnIdle();

                        // What queues as the call comes back must not run until the next run.
                        MainThread.QueueStep(() => calls.Add("queued as it came back"));
                        // This entry stands for the step's code resuming after the inner wake. It
                        // must come after "next step", and no step of the retired run may follow
                        // it.
                        calls.Add("lost call came back");
                    });

                    // The outer wake's run was retired by the inner wake. After step 1 returns, it
                    // starts nothing, not even the step queued late.
                    MainThread.OnIdle();

                    // The step queued as the call came back waits for the next run.
                    Assert.That(calls, Is.EqualTo(new[] { "lost step", "recover", "next step", "lost call came back" }));

                    // This third wake is a fresh run and picks up the step queued as the call came
                    // back.
                    MainThread.OnIdle();
                });
            }
            finally
            {
                MainThread.AbandonedTransactionHandler = priorHandler;
                SketchEvents.SetSuppressModified(priorSuppressed);
            }

            Assert.That(calls, Is.EqualTo(new[] { "lost step", "recover", "next step", "lost call came back", "queued as it came back" }));
        }

        [Test]
        public void OnIdle_InputArrivingWithTheNextStep_StopsTheRunBeforeIt()
        {
            var calls = new List<string>();
            // host is declared first so the OnWait lambda can refer to it and set InputPending on
            // the same instance.
            FakeHost host = null;
            host = new FakeHost
            {
                // Input arrives during the wait together with the next step; the step must not start.
                OnWait = queued => { queued.WaitOne(0); MainThread.QueueStep(() => calls.Add("step 2")); host.InputPending = true; return queued.WaitOne(0); },
            };

            WithHost(host, () =>
            {
                MainThread.QueueStep(() => calls.Add("step 1"));

                MainThread.OnIdle();

                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                // With input cleared, the next wake runs step 2 normally.
                host.InputPending = false;
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
        }

        [Test]
        public void OnIdle_WhileTheStepsAreHeld_RunsNoneUntilTheHoldLifts()
        {
            var calls = new List<string>();
            // Any non-null string from StepHold counts as a hold. Null means no hold, as the
            // release below shows.
            var hold = "the main frame is disabled (modal child)";

            WithHost(new FakeHost(), () =>
            {
                // The hold is read through a closure, so changing the local between wakes changes
                // the answer without resetting StepHold.
                MainThread.StepHold = () => hold;
                MainThread.QueueStep(() => calls.Add("step"));

                // While the hold names a reason, no step runs.
                MainThread.OnIdle();

                Assert.That(calls, Is.Empty);

                // Setting the reason to null lifts the hold. The next wake runs the step that
                // waited.
                hold = null;
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step" }));
        }

        [Test]
        public void OnIdle_AHoldDuringTheRun_StopsItAfterTheStepInHand()
        {
            var calls = new List<string>();
            string hold = null;

            WithHost(new FakeHost(), () =>
            {
                MainThread.StepHold = () => hold;
                // The hold turns on from inside step 1. It is checked between steps, so step 2
                // waits.
                MainThread.QueueStep(() => { calls.Add("step 1"); hold = "the user selected"; });
                MainThread.QueueStep(() => calls.Add("step 2"));

                MainThread.OnIdle();

                // The step in hand finishes.
                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                // The next wake finds the hold gone and resumes.
                hold = null;
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
        }

        [Test]
        public void OnIdle_WhenTheHoldThrows_RunsTheSteps()
        {
            // Running them unguarded is how the plugin behaved before the hold existed.
            var calls = new List<string>();

            WithHost(new FakeHost(), () =>
            {
                // A hold probe that throws does not stop the wake. OnIdle contains the exception
                // and runs the steps as if no hold applied.
                MainThread.StepHold = () => throw new InvalidOperationException("probe failed");
                MainThread.QueueStep(() => calls.Add("step"));

                Assert.DoesNotThrow(() => MainThread.OnIdle());
            });

            Assert.That(calls, Is.EqualTo(new[] { "step" }));
        }

        [Test]
        public void OnIdle_WhenTheTimeLimitPassesBeforeTheWait_EndsTheRunWithoutWaiting()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // The step and the cursor refresh together pass the two seconds; the run ends
                // before the queue's wait gets any time.
                MainThread.QueueStep(() => { calls.Add("step"); host.Advance(1999); });
                // OnRefresh fires inside the cursor's Refresh after its entry is logged. That lets
                // the refresh itself consume clock time.
                host.OnRefresh = () => host.Advance(2);

                MainThread.OnIdle();

                Assert.That(calls, Is.EqualTo(new[] { "step" }));
                // The limit is already past when the wait would happen, so any wait requested has
                // a timeout of zero or less.
                Assert.That(host.WaitsMs, Has.All.LessThanOrEqualTo(0));
            });
        }

        [Test]
        public void OnIdle_AtTheTimeLimit_StopsTheRunBeforeTheNextStep()
        {
            var host = new FakeHost();
            var calls = new List<string>();

            WithHost(host, () =>
            {
                // Exactly 2000 ms elapse with no refresh cost, since OnRefresh is unset here.
                // Reaching the limit exactly is enough to stop before step 2.
                MainThread.QueueStep(() => { calls.Add("step 1"); host.Advance(2000); });
                MainThread.QueueStep(() => calls.Add("step 2"));

                MainThread.OnIdle();

                // The step used the whole two seconds; the next one waits for the next wake.
                Assert.That(calls, Is.EqualTo(new[] { "step 1" }));

                // A new wake gives the run a fresh time limit, so step 2 runs.
                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "step 1", "step 2" }));
        }

        [Test]
        public void CallOnMain_FromAnotherThread_WakesTheIdleLoop()
        {
            // A callback queued from another thread must wake the idle loop through the frame;
            // without the wake it would sit unseen until some unrelated event ran OnIdle.
            var host = new FakeHost();
            var calls = new List<string>();

            WithFrame(host, () =>
            {
                // This wake runs on the test thread, so that thread becomes the idle loop's
                // thread. CallOnMain from any other thread then counts as off-thread.
                MainThread.OnIdle();

                var thread = new Thread(() => MainThread.CallOnMain(() => calls.Add("accept")));
                thread.Start();
                // Join makes sure CallOnMain has returned, and its wake has been recorded, before
                // the assertions read Wakes.
                thread.Join();

                Assert.That(host.Wakes, Is.EqualTo(new[] { TestFrame }));
                // Queuing only stores the callback. Running it waits for an OnIdle on the idle
                // loop's thread.
                Assert.That(calls, Is.Empty, "the callback ran off the UI thread");

                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "accept" }));
        }

        [Test]
        public void CallOnMain_OnTheUiThread_AfterAnIdle_DoesNotWake()
        {
            // On the UI thread after an idle, the callback is picked up by the next OnIdle, so no
            // wake is sent.
            var host = new FakeHost();
            var calls = new List<string>();

            WithFrame(host, () =>
            {
                MainThread.OnIdle();

                MainThread.CallOnMain(() =>
                {
                    calls.Add("callback");
                    // A callback queued from inside a callback still runs in the same drain, and
                    // it sends no wake either.
                    MainThread.CallOnMain(() => calls.Add("queued by the callback"));
                });

                MainThread.OnIdle();
            });

            Assert.That(calls, Is.EqualTo(new[] { "callback", "queued by the callback" }));
            Assert.That(host.Wakes, Is.Empty);
        }

        [Test]
        public void Initialize_ForgetsTheThreadThatRanTheLastIdle()
        {
            // The next session's wake must not take a call from the thread that ran the last idle
            // for one from the idle loop's own thread.
            var host = new FakeHost();

            WithHost(host, () =>
            {
                // This wake runs before Initialize, so the test thread is recorded as the thread
                // of the last idle.
                MainThread.OnIdle();

                // A new session: the call comes from the thread that ran the last idle, and must
                // still wake.
                MainThread.Initialize(null, TestFrame);
                try
                {
                    MainThread.CallOnMain(() => { });
                    Assert.That(host.Wakes, Is.EqualTo(new[] { TestFrame }));
                }
                finally
                {
                    MainThread.Shutdown();
                }
            });
        }

        /// <summary>
        /// Records every host call in order and returns the configured answers, so the tests see
        /// the waits, wakes and cursor calls.
        /// </summary>
        private sealed class FakeHost : IIdleHost
        {
            /// <summary>
            /// Each entry is the timeout passed to WaitForWork, in call order.
            /// </summary>
            public List<int> WaitsMs { get; } = new List<int>();
            public List<IntPtr> Wakes { get; } = new List<IntPtr>();
            /// <summary>
            /// Each entry is a delay passed to WakeAfter. The highlight and button tests read it to
            /// see whether a later look was requested.
            /// </summary>
            public List<int> WakesAfterMs { get; } = new List<int>();
            public List<string> Cursor { get; } = new List<string>();

            /// <summary>
            /// Answers every wait, given the handle that queued work sets.
            /// </summary>
            public Func<WaitHandle, bool> OnWait { get; set; } = _ => false;

            /// <summary>
            /// Invoked by every cursor refresh before returning.
            /// </summary>
            public Action OnRefresh { get; set; }

            public bool InputPending { get; set; }
            public bool ButtonDown { get; set; }

            /// <summary>
            /// The clock is unsigned and starts well above zero. Advance adds to it and nothing
            /// here ever subtracts.
            /// </summary>
            private uint _now = 100000;

            /// <summary>
            /// Moves the clock the run's time limit is measured against on without sleeping it out.
            /// </summary>
            public void Advance(int ms) => _now += (uint)ms;

            public uint Now() => _now;
            public bool MouseButtonDownInSolidWorks() => ButtonDown;
            public bool InputWaiting() => InputPending;

            /// <summary>
            /// The timeout is recorded but not honored. The answer comes only from OnWait, so no
            /// test blocks.
            /// </summary>
            public bool WaitForWork(WaitHandle workQueued, int timeoutMs)
            {
                WaitsMs.Add(timeoutMs);
                return OnWait(workQueued);
            }

            /// <summary>
            /// The lock guards the list because Wake can be called from the thread CallOnMain runs
            /// on, which may differ from the test thread.
            /// </summary>
            public void Wake(IntPtr frame) { lock (Wakes) Wakes.Add(frame); }
            public void WakeAfter(int ms) { WakesAfterMs.Add(ms); }

            /// <summary>
            /// Each hold appends "hold" and hands back a cursor that logs its refreshes and its
            /// release into the same Cursor list.
            /// </summary>
            public IBusyCursor HoldBusyCursor()
            {
                Cursor.Add("hold");
                return new FakeCursor(this);
            }

            private sealed class FakeCursor : IBusyCursor, IDisposable
            {
                private readonly FakeHost _host;
                public FakeCursor(FakeHost host) { _host = host; }
                /// <summary>
                /// The refresh is logged before OnRefresh runs, so any clock advance the test
                /// attaches counts after the step that preceded it.
                /// </summary>
                public void Refresh() { _host.Cursor.Add("refresh"); _host.OnRefresh?.Invoke(); }
                /// <summary>
                /// Disposal logs "release". That is the closing entry of one busy-cursor span.
                /// </summary>
                public void Dispose() => _host.Cursor.Add("release");
            }
        }
    }
}
