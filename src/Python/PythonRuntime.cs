/*
 * Starts and stops the embedded CPython engine under one lock, so concurrent callers get a single
 * start. Initialize finds the Python home (installed layout first, then a development folder) and
 * picks the interpreter DLL. It then builds sys.path from the stdlib and the add-in's own code,
 * package and vendor folders, starts the engine and releases the GIL for other threads. Two
 * optional setup steps follow, and their failures are only logged. Shutdown stops the engine only
 * if Initialize got as far as setting _initialized, the flag both methods share.
 */
using Python.Runtime;
using System;
using System.IO;
using System.Linq;

namespace Fennetec.Addin.SW.Python
{
    /// <summary>
    /// Manages Python.NET runtime initialization and shutdown.
    /// Call Initialize() once during addon startup. Call Shutdown() before addon exit.
    /// </summary>
    public static class PythonRuntime
    {
        /// <summary>
        /// Set either after a full start or when an already running engine is adopted. It is
        /// cleared only after PythonEngine.Shutdown succeeds.
        /// </summary>
        private static bool _initialized = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Initialize the Python runtime with the embedded Python distribution.
        /// Must be called once during addon initialization (AddinCore.Start).
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">If embedded Python not found</exception>
        /// <exception cref="FileNotFoundException">If the Python DLL or stdlib zip is not found</exception>
        public static void Initialize()
        {
            lock (_lock)
            {
                // PythonEngine.IsInitialized is process-wide while _initialized belongs to this
                // class, so an engine started earlier is adopted as is, without re-running the
                // namespace and logging setup below.
                if (PythonEngine.IsInitialized)
                {
                    Log.Info("Python runtime already initialized (hot-reload detected)");
                    _initialized = true;
                    return;
                }

                if (_initialized)
                {
                    Log.Info("Python runtime already initialized");
                    return;
                }

                try
                {
                    Log.Info("Initializing Python runtime...");

                    // Get paths
                    string addinDir = AddinPaths.AddinDir;
                    // A missing Python home surfaces here as a DirectoryNotFoundException from
                    // GetPythonDll, before any engine setting is changed.
                    string pythonHome = GetEmbeddedPythonPath();
                    string pythonDll = GetPythonDll(pythonHome);

                    Log.Info($"Addin dir: {addinDir}");
                    Log.Info($"Python home: {pythonHome}");
                    Log.Info($"Python DLL: {pythonDll}");

                    // Verify Python directory exists
                    if (!Directory.Exists(pythonHome))
                    {
                        throw new DirectoryNotFoundException($"Embedded Python not found: {pythonHome}");
                    }

                    // Configure Python.NET
                    Runtime.PythonDLL = pythonDll;
                    // These settings, together with PythonPath below, only take effect when set
                    // before PythonEngine.Initialize starts the interpreter.
                    PythonEngine.PythonHome = pythonHome;

                    // Build sys.path for the whole addin's lifetime
                    var pythonPath = BuildPythonPath(pythonHome, addinDir);
                    PythonEngine.PythonPath = pythonPath;

                    Log.Info($"Python path: {pythonPath}");

                    // Initialize engine
                    PythonEngine.Initialize();
                    // After Initialize the calling thread holds the GIL. BeginAllowThreads
                    // releases it, which is why the blocks below and Suggestions take it with
                    // Py.GIL().
                    Log.Info("PythonEngine.Initialize() succeeded");

                    // Allow Python to use threads
                    PythonEngine.BeginAllowThreads();
                    Log.Info("PythonEngine.BeginAllowThreads() succeeded");

                    // Configure fennetec_add_in namespace package
                    try
                    {
                        using (Py.GIL())
                        {
                            // Load and execute the init_namespace module from embedded resource
                            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                            // If no resource named init_namespace.py exists,
                            // GetManifestResourceStream yields null and StreamReader throws. The
                            // catch below turns that into a warning, and startup goes on.
                            using (var stream = assembly.GetManifestResourceStream("init_namespace.py"))
                            using (var reader = new StreamReader(stream))
                            {
                                string initNamespace = reader.ReadToEnd();

                                PythonEngine.Exec(initNamespace);
                            }
                            Log.Info("fennetec_add_in namespace module configured");
                        }
                    }
                    catch (Exception initNsEx)
                    {
                        Log.Warn($"Failed to configure fennetec_add_in namespace: {initNsEx.Message}");
                    }

                    // Initialize Python logging bridge
                    try
                    {
                        using (Py.GIL())
                        {
                            // Also non-fatal: a failed import or call is logged, and startup
                            // continues without the bridge.
                            dynamic loggingBridge = Py.Import("addin.solidworks.python.logging_bridge");
                            loggingBridge.configure_solidworks_logging();
                            Log.Info("Python logging bridge initialized");
                        }
                    }
                    catch (Exception blEx)
                    {
                        Log.Warn($"Failed to initialize Python logging bridge: {blEx.Message}");
                    }

                    // Reached even when either optional step failed, so _initialized means the
                    // engine is running, not that every setup step worked.
                    _initialized = true;
                    Log.Info("Python runtime initialization complete");
                }
                catch (Exception ex)
                {
                    // A missing folder, DLL or stdlib zip, or an engine start error, is logged
                    // with its stack trace and rethrown to the caller, leaving _initialized false.
                    Log.Error($"Python initialization failed: {ex}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Shutdown Python runtime. Must be called before addon exits.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lock)
            {
                // Without a completed Initialize this returns at once, so a second Shutdown after
                // a successful one does nothing.
                if (!_initialized)
                    return;

                try
                {
                    Log.Info("Shutting down Python runtime...");
                    // If PythonEngine.Shutdown throws, the error is logged but _initialized stays
                    // true, so a later Shutdown will try again.
                    PythonEngine.Shutdown();
                    _initialized = false;
                    Log.Info("Python runtime shutdown complete");
                }
                catch (Exception ex)
                {
                    Log.Error($"Python shutdown failed: {ex}");
                }
            }
        }

        /// <summary>
        /// Gets the path to embedded Python (python/).
        /// Checks for installer layout first (<addinDir>/python), then
        /// falls back to repo root layout (bin/Release/python) during development.
        /// </summary>
        private static string GetEmbeddedPythonPath()
        {
            string addinDir = AddinPaths.AddinDir;
            string embeddedPath = Path.Combine(addinDir, "python");

            if (Directory.Exists(embeddedPath))
            {
                return embeddedPath;
            }

            // Fall back to repo root layout during development:
            // bin/Release/python/
            string repoPath = Path.GetFullPath(Path.Combine(addinDir, "..", "..", "bin", "Release", "python"));
            // The fallback climbs two folders up: an add-in folder <root>\a\b resolves to
            // <root>\bin\Release\python.
            if (Directory.Exists(repoPath))
            {
                return repoPath;
            }

            // Linux/Mono: no embedded distribution; Debian's interpreter (PYTHONNET_PYDLL) lives under /usr.
            if (Path.DirectorySeparatorChar == '/' && File.Exists(Environment.GetEnvironmentVariable("PYTHONNET_PYDLL"))) return "/usr";

            // Default to embedded location for error message
            return embeddedPath;
        }

        /// <summary>
        /// Gets the path to Python DLL in embedded distribution.
        /// </summary>
        private static string GetPythonDll(string pythonHome)
        {
            if (!Directory.Exists(pythonHome))
            {
                throw new DirectoryNotFoundException($"Python directory not found: {pythonHome}");
            }

            // Linux/Mono: the shared library named by PYTHONNET_PYDLL (e.g. libpython3.11.so.1.0).
            if (Path.DirectorySeparatorChar == '/' && File.Exists(Environment.GetEnvironmentVariable("PYTHONNET_PYDLL"))) return Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");

            // Look for python3*.dll, excluding the python3.dll stub
            var dlls = Directory.GetFiles(pythonHome, "python3*.dll")
                .Where(f => !Path.GetFileName(f).Equals("python3.dll", StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Of several versioned DLLs, the first one GetFiles returns is used, and GetFiles does
            // not guarantee any order.
            if (dlls.Length == 0)
            {
                throw new FileNotFoundException($"No Python DLL found in {pythonHome}");
            }

            return dlls[0];
        }

        /// <summary>
        /// Builds sys.path: site-packages and the stdlib (as a directory or
        /// a zip), followed by the code path, packages and vendor slots.
        /// </summary>
        private static string BuildPythonPath(string pythonHome, string addinDir)
        {
            // A Lib folder under the Python home means the stdlib is unpacked. Otherwise it must
            // be a python*.zip, and GetStdLibZip throws if none is found.
            bool stdlibIsDirectory = Directory.Exists(Path.Combine(pythonHome, "Lib"));

            // Code path decision:
            //
            //   1. PRODUCTION MODE (python_libs/_py*.zip exists): use the
            //      compiled zip.
            //
            //   2. PRODUCTION MODE WITHOUT ZIP (python_libs/ exists but no
            //      _py*.zip): use the python_libs/ directory directly.
            //
            //   3. DEV MODE (python_libs/ doesn't exist): use the dev repo
            //      root.

            string codePath;
            string packagesDir;
            string vendorDir;
            string fennetecLocation;

            bool hasPythonLibs = Directory.Exists(Path.Combine(addinDir, "python_libs"));
            string pythonLibsDir = Path.Combine(addinDir, "python_libs");

            if (hasPythonLibs)
            {
                // Production: find the compiled zip
                string[] zips = Directory.GetFiles(pythonLibsDir, "_py*.zip");
                // Of several _py*.zip files, the first one GetFiles returns is used.
                if (zips.Length > 0)
                {
                    // Normal production case: compiled zip exists
                    codePath = zips[0];
                    Log.Info($"Production mode: using compiled Python from {codePath}");
                }
                else
                {
                    // Edge case: python_libs/ exists but no zip — use the directory itself
                    codePath = pythonLibsDir;
                    Log.Warn($"Production mode: no _py*.zip found in {pythonLibsDir}, using directory directly");
                }
            }
            else
            {
                // Dev mode: use the source tree at the repo root
                codePath = GetRepoRoot();
                Log.Info($"Dev mode: using repo root {codePath}");
            }

            // Packages and vendor slots vary based on mode:
            // - Production: packages inside the code path, vendor under python_libs/
            // - Dev mode: under <repo root>/fennetec_add_in/
            if (hasPythonLibs)
            {
                fennetecLocation = null;
                // Built with '/' by concatenation because codePath may be a zip file. Python's zip
                // importer reads an entry such as <zip>/packages as a folder inside the archive.
                packagesDir = codePath + Path.AltDirectorySeparatorChar + "packages";
                vendorDir = Path.Combine(pythonLibsDir, "vendor");
            }
            else
            {
                fennetecLocation = Path.Combine(codePath, "fennetec_add_in");
                packagesDir = Path.Combine(codePath, "fennetec_add_in", "packages");
                vendorDir = Path.Combine(codePath, "fennetec_add_in", "vendor");
            }

            // This list drops entries missing on disk, except codePath and packagesDir, which are
            // kept even when missing; a path inside a zip never passes Directory.Exists or
            // File.Exists. fennetecLocation is null in production and is removed by the null test.
            if (stdlibIsDirectory)
            {
                // Local deploy (python/Lib/ as a plain directory).
                var stdlibDeployPaths = new[]
                {
                    Path.Combine(pythonHome, "Lib", "site-packages"),
                    Path.Combine(pythonHome, "Lib"),
                    Path.Combine(pythonHome, "DLLs"),
                    codePath,
                    packagesDir,
                    vendorDir,
                    fennetecLocation
                }.Where(p => p != null && (Directory.Exists(p) || File.Exists(p) || p == codePath || p == packagesDir));

                return string.Join(";", stdlibDeployPaths);
            }

            // Linux/Mono: the system stdlib <home>/lib/python3.X (X from the library name set as
            // Runtime.PythonDLL above), its lib-dynload and Debian's dist-packages, ':'-separated.
            if (Path.DirectorySeparatorChar == '/')
            {
                string stdlib = Path.Combine(pythonHome, "lib", System.Text.RegularExpressions.Regex.Match(Path.GetFileName(Runtime.PythonDLL ?? ""), @"python3\.\d+").Value);
                var systemPaths = new[] { stdlib, Path.Combine(stdlib, "lib-dynload"), Path.Combine(pythonHome, "lib", "python3", "dist-packages"), codePath, packagesDir, vendorDir, fennetecLocation }
                    .Where(p => p != null && (Directory.Exists(p) || File.Exists(p) || p == codePath || p == packagesDir));
                return string.Join(Path.PathSeparator.ToString(), systemPaths);
            }

            // Production/Dev (stdlib shipped as a single zip).
            string stdlibZip = GetStdLibZip(pythonHome);
            // This list only removes nulls, so folders are kept whether or not they exist.
            var productionPaths = new[]
            {
                Path.Combine(pythonHome, "Lib", "site-packages"),
                stdlibZip,
                codePath,
                packagesDir,
                vendorDir,
                fennetecLocation
            }.Where(p => p != null);

            // Example for production with a zip stdlib:
            // <home>\Lib\site-packages;<home>\python311.zip;<libs>\_py.zip;<libs>\_py.zip/packages;<libs>\vendor.
            return string.Join(";", productionPaths);
        }

        /// <summary>
        /// Finds the stdlib zip (python*.zip) for production mode.
        /// </summary>
        private static string GetStdLibZip(string pythonHome)
        {
            var zips = Directory.GetFiles(pythonHome, "python*.zip");
            if (zips.Length == 0)
            {
                throw new FileNotFoundException($"No Python stdlib zip found in {pythonHome}");
            }
            return zips[0];
        }

        /// <summary>
        /// Gets the repository root path (for development mode).
        /// </summary>
        private static string GetRepoRoot()
        {
            string repoRoot = AddinPaths.RepoRoot;
            // A missing design folder only logs a warning; the repo root is still returned and
            // used as the code path.
            if (!Directory.Exists(Path.Combine(repoRoot, "design")))
            {
                Log.Warn($"Design folder not found at {repoRoot}/design - module imports may fail");
            }
            return repoRoot;
        }
    }
}
