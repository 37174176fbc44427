/*
 * Builds the benchmark's bracket sketch and reports benchmark results by calling into a Python
 * harness module through Python.NET. Build asks the harness for the bracket design, converts it
 * into a new SketchFixture and returns it, leaving the caller to own and dispose it. NewSession
 * opens a harness session, and Report writes that session's lines out.
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Benchmark
{
    /// <summary>The bracket benchmark, driven by the Python harness module.</summary>
    internal static class BracketSketch
    {
        public const string Harness = "addin.solidworks.test.Integration.Benchmark.pass_benchmark";

        /// <summary>
        /// Builds the harness's bracket design sketch into a new sketch fixture.
        /// </summary>
        public static SketchFixture Build(ISldWorks app)
        {
            // The fixture is created before the try so it can be disposed if the Python call or
            // the conversion throws; the exception is then rethrown unchanged.
            var fixture = new SketchFixture(app);
            try
            {
                dynamic bracket;
                using (Py.GIL())
                {
                    bracket = Module().bracket_design_sketch();
                }
                SwTo.Add(bracket, (SketchContext)fixture, new EntityCache());
                return fixture;
            }
            catch
            {
                fixture.Dispose();
                throw;
            }
        }

        /// <summary>Opens a benchmark session in the harness, tagged with the application's revision.</summary>
        public static dynamic NewSession(string name, ISldWorks app) =>
            Module().BenchmarkSession(name, app.RevisionNumber() ?? string.Empty);

        private static dynamic Module() => Py.Import(Harness);

        public static void Report(dynamic session)
        {
            // Lines are copied into .NET strings while the GIL is held, so writing them to the
            // report and the log afterwards needs no Python access.
            var lines = new List<string>();
            using (Py.GIL())
            {
                string saved = session.save();
                foreach (dynamic line in session.report_lines())
                    lines.Add((string)line);
                lines.Add("saved: " + saved);
            }
            foreach (string line in lines)
            {
                TestReport.Line(line);
                Log.Info("Benchmark: " + line);
            }
        }
    }
}
