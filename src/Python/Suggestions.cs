/*
 * Wraps the Python adapter module. Initialize imports the module and calls its initialize
 * function, CancelPass forwards a cancel reason, and Shutdown calls its shutdown function and
 * drops the reference. Calls made before Initialize or after Dispose are ignored, and Dispose runs
 * Shutdown once. PythonRuntime must already have started the engine, and each call takes the GIL
 * itself.
 */
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using System;

namespace Fennetec.Addin.SW.Python
{
    /// <summary>
    /// Manages Suggestions instance lifecycle and Python module initialization.
    /// 
    /// Scope:
    ///   - Initialize Suggestions instance with ISldWorks application
    ///   - Start and stop the Python adapter, which hooks the sketch events
    /// </summary>
    public class Suggestions : IDisposable
    {
        private bool _isInitialized  = false;
        private bool _isDisposed     = false;
        private ISldWorks _swApp     = null;
        private dynamic _adapterModule = null;

        /// <summary>
        /// Initialize the Suggestions instance with SolidWorks application reference.
        /// Called once by AddinCore.Start, after PythonRuntime.Initialize.
        /// </summary>
        public void Initialize(ISldWorks swApp)
        {
            // A failed Initialize leaves _isInitialized false, so Initialize can be called again.
            if (_isInitialized || _isDisposed)
                return;

            try
            {
                Log.Info("Suggestions: Initializing...");
                _swApp = swApp;

                // Import Python module and store reference for CancelPass and Shutdown
                // Note: Python.Runtime is already initialized by PythonRuntime.Initialize()
                using (Py.GIL())
                {
                    // If the import succeeds but initialize() throws, _adapterModule keeps the
                    // module while the instance stays uninitialized, and the exception is logged
                    // and rethrown.
                    _adapterModule = Py.Import("addin.solidworks.python.solidworks_adapter");

                    _adapterModule.initialize();
                }

                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Error($"Suggestions initialization failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Cancel the current pass on the Python side, passing the given reason.
        /// </summary>
        public void CancelPass(string reason)
        {
            if (!_isInitialized || _isDisposed)
                return;

            using (Py.GIL())
            {
                // Unlike Initialize and Shutdown, this catches no Python error, so any error
                // reaches the caller.
                _adapterModule.cancel_pass(reason);
            }
        }

        /// <summary>
        /// Shutdown the Suggestions instance and release resources.
        /// </summary>
        public void Shutdown()
        {
            if (!_isInitialized || _isDisposed)
                return;

            try
            {
                Log.Info("Suggestions: Shutting down...");
                using (Py.GIL())
                {
                    _adapterModule.shutdown();
                    _adapterModule = null;
                }
                _swApp = null;
                // If shutdown() throws, the error is only logged and _isInitialized stays true.
                // Dispose still marks the instance disposed, so no later call reaches Python.
                _isInitialized = false;
            }
            catch (Exception ex)
            {
                Log.Error($"Suggestions shutdown failed: {ex.Message}");
            }
        }

        /// <summary>
        /// IDisposable implementation for resource cleanup.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            Shutdown();
            _isDisposed = true;
        }
    }
}
