/*
 * Connects the add-in to a Python updater class through Python.NET. Initialize imports and caches
 * the bridge class, hands it a .NET callback, and marks the manager initialized only when Python
 * returns true. When Python calls that callback, a Staged status goes to the host's delegate. Each
 * Python call runs under the GIL. Dispose calls shutdown only after a successful Initialize, then
 * releases the cached Python object and the callback reference.
 */
using System;
using System.Runtime.CompilerServices;
using Fennetec.Addin.SW.UI;
using Python.Runtime;

namespace Fennetec.Addin.SW
{
    /// <summary>
    /// Wraps the Python-side updater bridge and reports staged updates.
    /// </summary>
    public class UpdaterManager : IDisposable
    {
        private const string BridgeModule = "addin.solidworks.python.updater_bridge";
        private readonly Action<UpdaterStatus> _onStatusChanged;
        private bool _isInitialized;
        private bool _isDisposed;
        private PyObject _updaterClass;
        /// <summary>
        /// Kept in a field so this object holds a reference to the delegate given to Python until
        /// Dispose clears it.
        /// </summary>
        private Action _pythonStagedCallback;

        public UpdaterManager(Action<UpdaterStatus> onStatusChanged = null)
        {
            _onStatusChanged = onStatusChanged;
        }

        /// <summary>
        /// Imports the bridge module on first use and caches its class attribute; callers must hold
        /// the GIL, as Initialize and Dispose do.
        /// </summary>
        private dynamic UpdaterClass =>
            _updaterClass ?? (_updaterClass = Py.Import(BridgeModule).GetAttr("SolidWorksUpdater"));

        /// <summary>
        /// Initializes the Python updater and registers the staged-update callback.
        /// </summary>
        /// <returns>True if initialized successfully</returns>
        public bool Initialize()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(UpdaterManager));
            }

            // A repeated call returns true without handing Python a second callback.
            if (_isInitialized)
            {
                Log.Info("UpdaterManager: Already initialized");
                return true;
            }

            try
            {
                Log.Info("UpdaterManager: Initializing...");

                using (Py.GIL())
                {
                    // Create callback for when Python stages update
                    _pythonStagedCallback = OnUpdateStagedFromPython;

                    // Call Python initialize function
                    var result = UpdaterClass.initialize(_pythonStagedCallback);
                    // A false result leaves _isInitialized unset, so a later call tries again.
                    bool success = result.As<bool>();

                    if (success)
                    {
                        Log.Info("UpdaterManager: Initialized successfully");
                        _isInitialized = true;
                        return true;
                    }
                    else
                    {
                        Log.Error("UpdaterManager: Initialization failed");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the import, the Python call or the bool conversion are logged
                // and reported as false rather than rethrown.
                Log.Error($"UpdaterManager: Initialization exception: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Callback from Python when update is staged.
        /// </summary>
        private void OnUpdateStagedFromPython()
        {
            // Runs when Python invokes the callback; exceptions from the host's handler are logged
            // here instead of propagating back into Python.
            try
            {
                Log.Info("UpdaterManager: Update staged callback received");
                _onStatusChanged?.Invoke(UpdaterStatus.Staged);
            }
            catch (Exception ex)
            {
                Log.Error($"UpdaterManager: OnUpdateStagedFromPython exception: {ex}");
            }
        }

        /// <summary>
        /// Shuts down the Python updater and releases resources.
        /// </summary>
        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (_isDisposed) return;

            if (_isInitialized)
            {
                try
                {
                    Log.Info("UpdaterManager: Shutting down...");

                    using (Py.GIL())
                    {
                        UpdaterClass.shutdown();
                    }

                    Log.Info("UpdaterManager: Shutdown complete");
                    // Stays true if shutdown throws, but the method still goes on to release the
                    // Python object.
                    _isInitialized = false;
                }
                catch (Exception ex)
                {
                    Log.Error($"UpdaterManager: Shutdown exception: {ex}");
                }
            }

            // Dispose Python object
            if (_updaterClass != null)
            {
                // Releasing a PyObject also needs the GIL; the reference exists whenever
                // UpdaterClass was reached, even if initialization then failed.
                using (Py.GIL())
                {
                    _updaterClass.Dispose();
                    _updaterClass = null;
                }
            }

            _pythonStagedCallback = null;
            _isDisposed = true;
        }
    }
}
