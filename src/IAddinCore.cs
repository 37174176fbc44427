using System;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// The contract of the add-in core.
    /// </summary>
    public interface IAddinCore : IDisposable
    {
        /// <summary>Called once the SW app is live.</summary>
        void Start(object swApp, IntPtr swHwnd);

        /// <summary>Called once when the add-in is removed.</summary>
        void Stop();

        /// <summary>
        /// Runs the test suites and returns the results.
        /// </summary>
        object[] RunTests(bool unitOnly = false);

        /// <summary>Filtered test runner.</summary>
        object[] RunTestsFiltered(bool unitOnly, string filter);

        /// <summary>
        /// Builds a sketch probe for the named fixture.
        /// </summary>
        object[] BuildSketchProbe(string slug);
    }
}
