/*
 * Times sketch primitives against a live CAD application. A Python session is created under the
 * GIL, and the UI thread's description is noted into it. Timing then runs on that thread while a
 * window handle and a registered sketch context are in place, and both are restored afterward.
 * Results are reported after the UI-thread attachment is disposed.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using Fennetec.Addin.SW.Telemetry;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Benchmark
{
    /// <summary>
    /// SKETCH-01〜05 のプリミティブを実機 SW で個別計測する。
    ///
    /// `[Category("Integration")]`: CI の Unit 分離実行
    /// （`--where "cat!=Integration"`）から除外される。
    /// </summary>
    [TestFixture]
    [Category("Integration")]
    [Category("Benchmark")]
    public class CadPrimitiveBenchmarks
    {
        /// <summary>
        /// Passed to time_primitives as the repeat count.
        /// </summary>
        private const int Repeats = 10;

        private readonly ISldWorks _swApp;

        public CadPrimitiveBenchmarks(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        [Test]
        public void Bracket_CadPrimitives()
        {
            dynamic session;
            // Creating the Python session and every later call into it take the GIL.
            using (Py.GIL())
            {
                session = BracketSketch.NewSession("bracket_primitives", _swApp);
            }

            using (var uiThread = UiThread.Attach(_swApp))
            {
                using (Py.GIL())
                {
                    session.note(uiThread.Describe());
                }
                // The session is captured by the lambda, so the same Python object is used on the
                // UI thread.
                uiThread.Run(() => TimePrimitives(session));
            }
            BracketSketch.Report(session);
        }

        private void TimePrimitives(dynamic session)
        {
            // 未解決時のみ解決し、終了時に元の値へ戻す。
            var previousHwnd = Screenshot.SwHwnd;
            if (previousHwnd == IntPtr.Zero)
            {
                Screenshot.SwHwnd = new IntPtr(((IFrame)_swApp.IFrameObject()).GetHWnd());
            }
            using (var fx = BracketSketch.Build(_swApp))
            {
                // Python receives this registry id rather than the fixture itself.
                var id = SketchContextRegistry.Register(fx);
                try
                {
                    using (Py.GIL())
                    {
                        session.time_primitives(id, Repeats);
                    }
                }
                finally
                {
                    // This runs in finally, so a throwing timing run still aborts an open
                    // transaction, unregisters the id and restores the handle before the fixture
                    // is disposed.
                    if (CadTransaction.Active())
                    {
                        CadTransaction.Abort();
                    }
                    SketchContextRegistry.Unregister(id);
                    Screenshot.SwHwnd = previousHwnd;
                }
            }
        }
    }
}
