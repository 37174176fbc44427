/*
 * Checks how AddinPaths.ResolveGraphicsAssetsDir chooses between an installed graphics_assets
 * folder and the one under the repository. Each test uses WithAddinDir to point FENNETEC_ADDIN_DIR
 * at a new temporary folder, builds its case there, then compares the resolved path. The installed
 * folder is chosen when it holds 16x16.png. When that folder is empty or absent, the result is
 * RepoRoot/fennetec_add_in/graphics_assets.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Unit.Core
{
    [TestFixture]
    [Category("Unit")]
    // Mutates a process-wide environment variable, so must not run in parallel with
    // other AddinPaths consumers.
    [NonParallelizable]
    public class AddinPathsTests
    {
        private const string EnvVar = "FENNETEC_ADDIN_DIR";

        [Test]
        public void ResolveGraphicsAssetsDir_PrefersInstalledFolder_WhenCanaryPresent()
        {
            WithAddinDir(temp =>
            {
                string installed = Path.Combine(temp, "graphics_assets");
                Directory.CreateDirectory(installed);
                // The file's content is irrelevant; an empty 16x16.png is enough to count as
                // present.
                File.WriteAllText(Path.Combine(installed, AddinPaths.StagedFolderCanary), "");

                Assert.That(AddinPaths.ResolveGraphicsAssetsDir(), Is.EqualTo(installed));
            });
        }

        [Test]
        public void ResolveGraphicsAssetsDir_FallsBackToRepo_WhenCanaryMissing()
        {
            WithAddinDir(temp =>
            {
                // The folder exists but holds no 16x16.png, which shows that the folder existing
                // is not enough to select it.
                Directory.CreateDirectory(Path.Combine(temp, "graphics_assets"));

                string expected = Path.Combine(AddinPaths.RepoRoot, "fennetec_add_in", "graphics_assets");
                Assert.That(AddinPaths.ResolveGraphicsAssetsDir(), Is.EqualTo(expected));
            });
        }

        [Test]
        public void ResolveGraphicsAssetsDir_FallsBackToRepo_WhenFolderAbsent()
        {
            WithAddinDir(temp =>
            {
                string expected = Path.Combine(AddinPaths.RepoRoot, "fennetec_add_in", "graphics_assets");
                Assert.That(AddinPaths.ResolveGraphicsAssetsDir(), Is.EqualTo(expected));
            });
        }

        private static void WithAddinDir(Action<string> body)
        {
            // The old value is saved so it can be restored afterwards, including null when the
            // variable was unset, so that later tests do not see this temporary folder.
            string previous = Environment.GetEnvironmentVariable(EnvVar);
            // A GUID-named subfolder keeps each run apart from leftovers of earlier runs.
            string temp = Path.Combine(Path.GetTempPath(), "FennetecAddinPathsTests",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                Environment.SetEnvironmentVariable(EnvVar, temp);
                body(temp);
            }
            finally
            {
                Environment.SetEnvironmentVariable(EnvVar, previous);
                // Cleanup errors are swallowed so that a locked file cannot hide the test's own
                // result.
                try { Directory.Delete(temp, recursive: true); } catch { }
            }
        }
    }
}
