/*
 * Process-wide buffer of report lines. Tests append with Line, and the runner drains the buffer
 * with Take before and after each test. Lines therefore land on the test that wrote them only as
 * long as tests run one at a time.
 */
using System.Collections.Generic;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// Collector for rich per-test details (scalars, per-segment normals, image references).
    /// The runner takes whatever lines a test added via <see cref="Line"/> and attaches them to the
    /// test's result; pass and fail alike. The CLI prints them in the run report.
    /// Lines are indented 9 spaces — top-level report lines use 2.
    /// </summary>
    public static class TestReport
    {
        private static readonly List<string> _lines = new List<string>();

        public static void Line(string text) => _lines.Add(text ?? string.Empty);

        internal static List<string> Take()
        {
            var snapshot = new List<string>(_lines);
            _lines.Clear();
            return snapshot;
        }
    }
}
