/*
 * Times sketch suggestion passes in a running SolidWorks instance. The Python session does the
 * measuring, and the C# side moves each step onto the UI thread under the GIL. The one test builds
 * and registers the fixture, starts the service and warms it with a forced pass. It then times an
 * inline group and an async group, profiles one more pass and fails on any problem the session
 * collected. Each timed pass resets the shared stall monitor between settle pauses and hands its
 * peak stall back to the session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using NUnit.Framework;
using Python.Runtime;
using SldWorksInterop = SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Benchmark
{
  /// <summary>
  /// The cost of one edit pass through the sketch suggestions, and how long the pass holds
  /// the UI thread to do it.
  /// </summary>
  /// <remarks>
  /// The pass is driven the way an edit drives it: the session is activated on the UI thread,
  /// then on_sketch_modified runs with force=true.
  /// </remarks>
  [TestFixture]
  [Category("Integration"), Category("Benchmark")]
  public class PassBenchmarks
  {
    /// <summary>The pause around each measured pass, so earlier work settles before a reading.</summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Activations per group, each followed by one first pass.
    /// </summary>
    private const int FirstPasses = 3;
    /// <summary>
    /// Repeats run only after the first activation, so each group times 3 + 2 = 5 passes, ten
    /// across both groups.
    /// </summary>
    private const int RepeatPasses = 2;
    /// <summary>The ceiling on starting the addin's own service inside a test run.</summary>
    private const double ServiceStartTimeoutSeconds = 120;
    /// <summary>
    /// How long the test thread waits in finish_async_pass for an async pass to end.
    /// </summary>
    private const double PassTimeoutSeconds = 120;

    private readonly SldWorksInterop.ISldWorks _swApp;

    public PassBenchmarks(SldWorksInterop.ISldWorks swApp)
    {
      _swApp = swApp;
    }

    [Test]
    public void Bracket_SuggestionPass()
    {
      using (var ui = UiThread.Attach(_swApp))
      {
        SketchFixture fixture = null;
        UiStallMonitor monitor = null;
        string token = null;
        dynamic session = null;

        MainThread.Initialize(_swApp, ui.Frame);
        // Kept so the finally block can put the static probe back after the test replaces it.
        var previousProbe = SketchEvents.CommandInfoProbe;
        SketchEvents.CommandInfoProbe = app => AddinCore.GetRunningCommandInfo(app);
        MainThread.StepHold = () => { SketchEvents.PassStepHold(_swApp); return null; };
        try
        {
          // The sketch, its registration token and the stall monitor are all created inside
          // ui.Run.
          ui.Run(() =>
          {
            fixture = BracketSketch.Build(_swApp);
            token = SketchContextRegistry.Register(fixture);
            monitor = UiStallMonitor.Create();
          });

          // The service start runs on the test thread, so its wait of up to two minutes does not
          // hold the UI thread.
          using (Py.GIL())
          {
            session = BracketSketch.NewSession("bracket_pass", _swApp);
            session.note(ui.Describe());
            session.start_service(ServiceStartTimeoutSeconds);
          }
          // This forced pass is not timed, so every later reading comes after the session has
          // already run one full pass.
          ui.Run(() =>
          {
            using (Py.GIL())
              session.activate(token)._manager.on_sketch_modified(token,
                force: true);
          });

          // These lambdas fix the UI thread, monitor, session and token, leaving MeasurePasses to
          // vary only the runtime and the label.
          Action<object, string> measureInline = (runtime, label) =>
            MeasureInlinePass(ui, monitor, session, runtime, token, label);
          Action<object, string> measureAsync = (runtime, label) =>
            MeasureAsyncPass(ui, monitor, session, runtime, token, label);
          MeasurePasses(ui, session, token, "inline", measureInline);
          MeasurePasses(ui, session, token, "async", measureAsync);

          // The profiling pass runs on a fresh activation, after both timed groups.
          ui.Run(() =>
          {
            using (Py.GIL())
              session.profile_pass(session.activate(token), token);
          });

          BracketSketch.Report(session);

          // The problems are copied into a C# list under the GIL, so the assertion message is
          // built after the lock is released.
          var problems = new List<string>();
          using (Py.GIL())
          {
            foreach (string problem in session.problems())
              problems.Add((string)problem);
          }
          Assert.That(problems, Is.Empty,
            "The benchmark did not time a working pass:\n  " + string.Join("\n  ", problems));
        }
        // With no session the benchmark failed before the service started, so there is
        // nothing to stop.
        finally
        {
          using (Py.GIL())
          {
            if (session != null)
              session.stop_service();
          }
          if (token != null)
            SketchContextRegistry.Unregister(token);
          // Disposal goes through the UI thread, and the null checks cover a failure before the
          // first ui.Run assigned them.
          ui.Run(() =>
          {
            monitor?.Dispose();
            fixture?.Dispose();
          });
          MainThread.Shutdown();
          SketchEvents.CommandInfoProbe = previousProbe;
        }
      }
    }

    /// <summary>
    /// A first pass after each activation, and after the first activation repeats of it on
    /// the same seeded context.
    /// </summary>
    private static void MeasurePasses(UiThread ui, dynamic session, string token,
      string how, Action<object, string> measure)
    {
      // With FirstPasses at 3, i runs 0, 1, 2, so three activations each get one first pass.
      for (var i = 0; i < FirstPasses; i++)
      {
        var runtime = Activate(ui, session, token);
        measure(runtime, "first pass, " + how);

        if (i == 0)
        {
          for (var j = 0; j < RepeatPasses; j++)
            measure(runtime, "repeat pass, " + how);
        }
      }
    }

    /// <summary>
    /// Activates the session for the token on the UI thread and returns its runtime.
    /// </summary>
    private static object Activate(UiThread ui, dynamic session, string token)
    {
      object runtime = null;
      ui.Run(() =>
      {
        using (Py.GIL())
          runtime = session.activate(token);
      });
      return runtime;
    }

    private static void MeasureInlinePass(UiThread ui, UiStallMonitor monitor,
      dynamic session, dynamic runtime, string token, string label)
    {
      // Let the group's earlier work settle, and arm the monitor only when the machine is
      // otherwise idle, so what it reads is this pass's hold.
      Thread.Sleep(Settle);
      // Resetting after the pause keeps the settle time out of the reading.
      monitor.Reset();
      ui.Run(() =>
      {
        using (Py.GIL())
          session.measure_pass(runtime, token, label);
      });
      // Let queued UI work land before the stall is read.
      Thread.Sleep(Settle);
      using (Py.GIL()) { session.note_ui_stall(monitor.MaxStallMs); }
    }

    /// <summary>
    /// Starts the pass on the UI thread but waits for it on the test thread, so the wait itself
    /// stalls nothing.
    /// </summary>
    private static void MeasureAsyncPass(UiThread ui, UiStallMonitor monitor,
      dynamic session, dynamic runtime, string token, string label)
    {
      Thread.Sleep(Settle);
      monitor.Reset();
      ui.Run(() =>
      {
        using (Py.GIL())
          session.start_async_pass(runtime, token, label);
      });
      // Waiting outside ui.Run leaves the UI thread free, so the monitor records only what the
      // pass takes there.
      using (Py.GIL()) { session.finish_async_pass(PassTimeoutSeconds); }
      // Let queued UI work land before the stall is read.
      Thread.Sleep(Settle);
      using (Py.GIL()) { session.note_ui_stall(monitor.MaxStallMs); }
    }
  }
}
