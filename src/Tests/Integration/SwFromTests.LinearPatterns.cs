/*
 * Integration tests that draw geometry in a live SolidWorks sketch, read the active sketch with
 * SwFrom.Read using a fresh SketchContext and EntityCache, then inspect the returned design sketch
 * through helper methods. Each test creates its own SketchFixture and disposes it when the method
 * ends. Elliptical-arc checks share one private helper that takes the direction and the expected
 * end points.
 */
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Tests;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// SolidWorks-backed round-trips for the SwFrom converter. Sketch primitives and
    /// the features SolidWorks generates are authored in a live session, then
    /// read back the way the conversion pipeline reads them.
    /// </summary>
    public partial class SwFromTests
    {
        [Test]
        public void ReadSketch_Arc_IsNotMisclassifiedAsCircle()
        {
            // The using declaration disposes the fixture when the test method returns or an assert
            // throws.
            using var fixture = new SketchFixture(_swApp);

            // A quarter arc: its centre does not also lie on the curve.
            fixture.SketchMgr.CreateArc(0, 0, 0, 0.02, 0, 0, 0.0, 0.02, 0, 1);

            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            var designSketch = SwFrom.Read(fixture.ActiveSketch, context, cache);

            // The arc has centre (0,0), start (0.02,0), end (0,0.02) and radius 0.02 m, so a full
            // Circle reading would be wrong. Both asserts are needed because a list could hold Arc
            // and Circle together.
            var types = GetCurveTypes(designSketch);
            Assert.That(types, Does.Contain("Arc"), "Partial arc should be read as Arc");
            Assert.That(types, Does.Not.Contain("Circle"),
                "Partial arc should not be misclassified as Circle");
        }

        [Test]
        public void ReadSketch_LinearPattern_ProducesRectangularPatternConstraint()
        {
            using var fixture = new SketchFixture(_swApp);
            // The default angle is used here, and the angled test below passes π/4 for the same
            // pattern.
            CreateLinearCirclePattern(fixture);

            ISketch sketch = fixture.ActiveSketch;
            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            object designSketch = SwFrom.Read(sketch, context, cache);

            // Only the rectangular pattern count is checked, and it must be exactly 1.
            Assert.That(CountPatternConstraints(designSketch).counts.rectangular, Is.EqualTo(1), "Should produce 1 RectangularPatternConstraint");
            Assert.That(GetOmissions(designSketch), Is.Empty, "A whole pattern read should note no omission");
            // The helper receives the constraint type name and the count 3.
            AssertPicklesUnsuppressed(designSketch, "RectangularPatternConstraint", 3);
        }

        [Test]
        public void ReadSketch_AngledLinearPattern_ProducesRectangularPatternConstraint()
        {
            using var fixture = new SketchFixture(_swApp);
            CreateLinearCirclePattern(fixture, angle: System.Math.PI / 4.0);

            ISketch sketch = fixture.ActiveSketch;
            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            object designSketch = SwFrom.Read(sketch, context, cache);

            Assert.That(CountPatternConstraints(designSketch).counts.rectangular, Is.EqualTo(1), "Should produce 1 RectangularPatternConstraint");
        }

        [Test]
        public void ReadSketch_LinearPattern_KeepsItsDirectionOutOfTheSketch()
        {
            // Same check as the angled test below, with only the angle changed: 0 here, π/4 there.
            AssertDirectionOutOfTheSketch(angle: 0.0);
        }

        [Test]
        public void ReadSketch_AngledLinearPattern_KeepsItsDirectionOutOfTheSketch()
        {
            AssertDirectionOutOfTheSketch(angle: System.Math.PI / 4.0);
        }

        /// <summary>
        /// The caller supplies direction and the end points it expects to read back, since the
        /// created geometry is identical for every call.
        /// </summary>
        private void AssertEllipticalArcReads(int directionToCreate, (double x, double y) expectedStart, (double x, double y) expectedEnd)
        {
            using var fixture = new SketchFixture(_swApp);

            ISketchSegment seg = fixture.SketchMgr.CreateEllipticalArc(
                0.05, 0.05, 0.0,      // center
                0.08, 0.05, 0.0,
                0.05, 0.065, 0.0,
                0.08, 0.05, 0.0,      // start point
                0.05, 0.065, 0.0,     // end point
                (short)directionToCreate);
            // Stops early with a clear message if SolidWorks returns no segment, before the read
            // runs.
            Assert.That(seg, Is.Not.Null, "SolidWorks should create the arc");

            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            var designSketch = SwFrom.Read(fixture.ActiveSketch, context, cache);

            // Exactly one curve, of type EllipticalArc, must come back.
            Assert.That(GetCurveTypes(designSketch), Is.EqualTo(new[] { "EllipticalArc" }));

            // The curve is a Python object, so its attributes are read while holding the GIL.
            using (Py.GIL())
            {
                dynamic item = GetFirstCurve(designSketch);
                // Radii are checked in millimetres: the major point (0.08,0.05) is 0.03 m from the
                // centre, giving 30, and the minor point (0.05,0.065) is 0.015 m away, giving 15.
                Assert.That((double)item.major_radius, Is.EqualTo(30.0).Within(1e-6));
                Assert.That((double)item.minor_radius, Is.EqualTo(15.0).Within(1e-6));
                Assert.That(new[] { (double)item.start.x, (double)item.start.y },
                    Is.EqualTo(new[] { expectedStart.x, expectedStart.y }).Within(1e-6), "start");
                Assert.That(new[] { (double)item.end.x, (double)item.end.y },
                    Is.EqualTo(new[] { expectedEnd.x, expectedEnd.y }).Within(1e-6), "end");
            }
        }
    }
}
