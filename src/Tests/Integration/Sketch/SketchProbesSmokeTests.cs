/*
 * Reflection collects the public instance methods marked with the sketch probe attribute on
 * non-abstract types, then the test requires that at least one exists and that their slugs are
 * unique. Each probe runs on a fixture instance that TestRunner creates with the shared
 * application, and its return value must be a SketchFixture. Per-probe exceptions and wrong
 * results are collected instead of thrown, so one final assertion reports them all. After every
 * probe the result is disposed and extra documents are closed, bringing the count back to the
 * value read before that probe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fennetec.Addin.SW.Tests.Integration;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch
{
    /// <summary>
    /// Build-and-teardown runtime smoke test for the sketch probes.
    /// </summary>
    [TestFixture]
    [Category("Integration")]
    public class SketchProbesSmokeTests
    {
        /// <summary>
        /// Every probe shares this application, and the document counts used for teardown are read
        /// from it.
        /// </summary>
        private readonly ISldWorks _swApp;

        public SketchProbesSmokeTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        [Test]
        public void AllProbes_BuildCleanly_AndReturnDisposableFixture()
        {
            var probes = TestRunner.GetTypesSafely(Assembly.GetExecutingAssembly()).Item1
                .Where(t => !t.IsAbstract)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                .Where(m => m.GetCustomAttribute<SketchProbeAttribute>() != null)
                .ToList();

            Assert.That(probes, Is.Not.Empty, "Expected at least one [SketchProbe] method to exist.");

            var duplicateSlugs = probes
                .Select(m => m.GetCustomAttribute<SketchProbeAttribute>().Slug)
                .GroupBy(s => s)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            Assert.That(duplicateSlugs, Is.Empty,
                "Probe slugs must be unique; duplicates: " + string.Join(", ", duplicateSlugs));

            var failures = new List<string>();
            foreach (var probeMethod in probes)
            {
                string slug = probeMethod.GetCustomAttribute<SketchProbeAttribute>().Slug;
                object fixture = null;
                // The count is read before the probe runs so teardown knows the baseline; for
                // example, baseline 2 and a probe that opens one document gives 3, and teardown
                // closes documents until the count is back to 2.
                int countBefore = _swApp.GetDocumentCount();
                try
                {
                    object instance = TestRunner.CreateFixture(probeMethod.DeclaringType, _swApp);
                    fixture = probeMethod.Invoke(instance, null);
                    // A null result fails here, and so does any other type.
                    if (!(fixture is SketchFixture))
                    {
                        failures.Add($"{slug}: probe must return the SketchFixture it built so the suite can dispose it; got {(fixture?.GetType().Name ?? "null")}");
                    }
                }
                catch (Exception ex)
                {
                    // Surface the actual error, not the Reflection wrapper around it.
                    failures.Add($"{slug}: {(ex.InnerException ?? ex).Message}");
                }
                finally
                {
                    (fixture as IDisposable)?.Dispose();
                    // This runs even when the probe threw, so a failed probe's documents do not
                    // raise the next probe's baseline.
                    CloseDocsOpenedSince(countBefore);
                }
            }

            Assert.That(failures, Is.Empty,
                "Probes failed to build cleanly:\n  " + string.Join("\n  ", failures));
        }

        /// <summary>
        /// Drives the document count back to <paramref name="baselineCount"/> by closing the
        /// active document until the count drops to the baseline or stops dropping.
        /// </summary>
        private void CloseDocsOpenedSince(int baselineCount)
        {
            // The guard holds the last observed count; the loop also stops when there is no titled
            // active document or closing throws.
            int guard = _swApp.GetDocumentCount();
            while (guard > baselineCount)
            {
                var active = _swApp.ActiveDoc as IModelDoc2;
                string title = active?.GetTitle();
                if (title == null) break;
                try { _swApp.CloseDoc(title); } catch { break; }
                int now = _swApp.GetDocumentCount();
                if (now >= guard) break; // No progress — bail rather than loop
                guard = now;
            }
        }
    }
}
