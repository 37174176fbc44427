/*
 * Integration tests that build a sketch of two points and one line through the object from
 * DesignModule.Acquire, then pass it with a SketchFixture and a new EntityCache to SwTo.Add and
 * inspect the SolidWorks result. The first test checks that the cache has entries and that the
 * active sketch holds exactly one segment. The second looks up the entity cached under the id
 * "line1" and checks its construction flag and line style. Each test creates its own fixture and
 * cache, so the tests share only the injected application object.
 */
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using System;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    [TestFixture]
    [Category("Integration")]
    public partial class SwToTests
    {
        /// <summary>
        /// Each test builds its SketchFixture from this application instance.
        /// </summary>
        private readonly ISldWorks _swApp;

        public SwToTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        /// <summary>
        /// Creates two points and a line in a sketch using the Python design module,
        /// then calls SwTo.Add() and verifies that the entity cache is populated
        /// and that the resulting sketch contains the correct number of segments.
        /// </summary>
        [Test]
        public void CreateLine_WithStartAndEnd_CreatesLine()
        {
            using var fixture = new SketchFixture(_swApp);

            // Build the sketch via the Python design module
            dynamic sketch;
            using (var designModule = DesignModule.Acquire())
            {
                dynamic module = designModule.Module;
                sketch = module.Sketch();
                var p1 = module.Point(id: "p1", x: 0,   y: 0, z: 0);
                // p2 lies 100 units along x from p1, so the line has nonzero length.
                var p2 = module.Point(id: "p2", x: 100,  y: 0, z: 0);
                // Both points are added to the sketch before the line that refers to them.
                sketch.add(p1);
                sketch.add(p2);
                var line = module.Line(id: "line1", start: p1, end: p2);
                sketch.add(line);
            }

            // Run the conversion
            var cache = new EntityCache();
            SwTo.Add(sketch, fixture, cache);

            // Cache should contain the line entity
            Assert.That(cache.Count, Is.GreaterThanOrEqualTo(1), "Expected at least 1 entity in cache");

            var sketchSegments = fixture.ActiveSketch.GetSketchSegments() as object[];
            // If the cast or the call gives null, ?? 0 turns it into a length of 0, so the
            // assertion fails with its message instead of throwing.
            Assert.That(sketchSegments?.Length ?? 0, Is.EqualTo(1), "Expected 1 segment");
        }

        /// <summary>
        /// Creates a plain line (construction=False) and verifies that the resulting SW entity
        /// is not a construction geometry entity (ConstructionGeometry = false, Style != Centerline).
        /// This guards against regressions where the construction flag leaks through.
        /// </summary>
        [Test]
        public void CreateLine_PlainLine_IsNotConstructionNotCenterline()
        {
            using var fixture = new SketchFixture(_swApp);

            dynamic sketch;
            using (var designModule = DesignModule.Acquire())
            {
                dynamic module = designModule.Module;
                sketch = module.Sketch();
                var p1 = module.Point(id: "p1", x: 0,   y: 0, z: 0);
                var p2 = module.Point(id: "p2", x: 100,  y: 0, z: 0);
                sketch.add(p1);
                sketch.add(p2);
                var line = module.Line(id: "line1", start: p1, end: p2);
                sketch.add(line);
            }

            var cache = new EntityCache();
            SwTo.Add(sketch, fixture, cache);

            // The swEntity stored in cache for a plain line must not be construction geometry
            var seg = cache.GetSwEntity("line1") as SketchSegment;
            Assert.That(seg, Is.Not.Null, "Expected SketchSegment for 'line1'");
            // The ! only silences the nullable warning, because the assertion above already ends
            // the test when seg is null.
            Assert.That(seg!.ConstructionGeometry, Is.False, "Plain line should not be construction geometry");
            // Style is an int, so the enum value is cast before the comparison.
            Assert.That(seg.Style, Is.Not.EqualTo((int)swLineStyles_e.swLineCENTER), "Plain line should not have centerline style");
        }
    }
}
