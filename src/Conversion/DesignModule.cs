using System;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Access to the Python package design.design, whose classes (Sketch, Point, Line, ...) the
    /// conversions build. Acquire takes the GIL for as long as the returned scope lives.
    /// </summary>
    public sealed class DesignModule : IDisposable
    {
        private const string ModuleName = "design.design";

        private readonly Py.GILState _gil;

        private DesignModule()
        {
            _gil = Py.GIL();
            Module = Py.Import(ModuleName);
        }

        /// <summary>The imported design.design module, valid while this scope holds the GIL.</summary>
        public dynamic Module { get; }

        /// <summary>
        /// The design.design module as currently loaded; the caller must hold the GIL. Fetched
        /// from the import system on each access, so patches made on the module are seen.
        /// </summary>
        public static dynamic Design => Py.Import(ModuleName);

        /// <summary>Takes the GIL and imports design.design; dispose to release the GIL.</summary>
        public static DesignModule Acquire() => new DesignModule();

        public void Dispose() => _gil.Dispose();
    }
}
