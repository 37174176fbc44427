/*
 * Locates the add-in's folder on disk. From that folder it derives the repository root and the
 * graphics assets folder, and it reads the build version from a version.txt marker there. AddinDir
 * is recomputed on every read, so the environment variable and the assembly location are checked
 * again each time. BuildVersion reads the marker once and keeps the result for the rest of the
 * process.
 */
using System;
using System.IO;
using System.Reflection;

namespace Fennetec.Addin.SW
{
    public static class AddinPaths
    {
        public const string MenuIcon32 = "32x32.png";
        public const string MenuIcon64 = "64x64.png";

        /// <summary>
        /// ResolveGraphicsAssetsDir takes this file's presence inside graphics_assets as proof that
        /// staging finished; a folder that exists without it counts as incomplete.
        /// </summary>
        internal const string StagedFolderCanary = "16x16.png";

        // Resolution order:
        //   1. $FENNETEC_ADDIN_DIR — the WSL compat path exports this so the shadow-copied assembly
        //      still roots at the real /mnt/c add-in folder regardless of build config.
        //   2. Assembly.Location dir, unless it sits inside a "shadow" copy (Debug builds): SWX sets
        //      ShadowCopyFiles=true at module load, so AppDomain.BaseDirectory routes to the shadow
        //      folder and the graphics_assets/ staging from the Debug build gets lost.
        public static string AddinDir
        {
            get
            {
                var overrideDir = Environment.GetEnvironmentVariable("FENNETEC_ADDIN_DIR");
                if (!string.IsNullOrEmpty(overrideDir) && Directory.Exists(overrideDir))
                {
                    return overrideDir;
                }

                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // This is a plain case-insensitive suffix test on the whole path string, and it
                // climbs one level only: ...\bin\Debug\shadow becomes ...\bin\Debug.
                if (dir.EndsWith("shadow", StringComparison.OrdinalIgnoreCase))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return dir;
            }
        }

        /// <summary>
        /// Goes four levels above AddinDir: for C:\repo\fennetec_add_in\Fennetec.Addin.SW\bin\Debug
        /// this gives C:\repo, which lines up with the fallback asset path built below.
        /// </summary>
        public static string RepoRoot => Path.GetFullPath(Path.Combine(AddinDir, "..", "..", "..", ".."));

        // Deploy stages graphics_assets into the add-in folder (see deploy.sh). While the repo's
        // Debug build is loaded the add-in runs from fennetec_add_in/Fennetec.Addin.SW/bin/Debug, so
        // fall back to the repo source assets when they have not been staged.
        public static string ResolveGraphicsAssetsDir()
        {
            var staged = Path.Combine(AddinDir, "graphics_assets");
            if (File.Exists(Path.Combine(staged, StagedFolderCanary)))
            {
                return staged;
            }
            if (Directory.Exists(staged))
            {
                Log.Warn($"graphics_assets at '{staged}' is missing {StagedFolderCanary} (partial staging?); using dev fallback");
            }
            // Reached silently when the staged folder is absent and after the warning when it is
            // incomplete; this path is returned without checking that it exists.
            return Path.Combine(RepoRoot, "fennetec_add_in", "graphics_assets");
        }
    }

    internal static class BuildVersion
    {
        /// <summary>
        /// Resolved at the first read through the shared Lazy, so later changes to version.txt are
        /// not seen in this process.
        /// </summary>
        public static string Current => _default.Value;

        private static string ReadMarkerFile()
        {
            var markerPath = Path.Combine(AddinPaths.AddinDir, "version.txt");
            return File.Exists(markerPath) ? File.ReadAllText(markerPath) : null;
        }

        private static readonly Resolver _default = new Resolver(ReadMarkerFile);

        internal sealed class Resolver
        {
            private readonly Lazy<string> _value;

            public Resolver(Func<string> readMarker)
            {
                _value = new Lazy<string>(() => Resolve(readMarker));
            }

            public string Value => _value.Value;

            private static string Resolve(Func<string> readMarker)
            {
                try
                {
                    // A missing file (null), whitespace-only text or any exception from the reader
                    // all end in "dev"; text such as "abc123\n" comes back trimmed as "abc123".
                    var raw = readMarker()?.Trim();
                    if (!string.IsNullOrEmpty(raw))
                    {
                        return raw;
                    }
                }
                catch
                {
                }
                return "dev";
            }
        }
    }
}
