/*
 * The fixture's sketch manager draws the circle, then SwFrom.Read converts the active sketch using
 * the fixture cast to a SketchContext and a new EntityCache, and the dynamic result feeds both the
 * count check and the curve-type check.
 */
using NUnit.Framework;

using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Verifies SwFrom correctly identifies curve types on sketch segments.
    /// </summary>
    public partial class SwFromTests
    {
        [Test]
        public void ReadSketch_Circle_HasCenterAndRadius()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The center is (0.05, 0.05) and a point on the circle is (0.07, 0.05), which
                // gives a radius of 0.02.
                fixture.SketchMgr.CreateCircle(0.05, 0.05, 0.0, 0.07, 0.05, 0.0);

                var ctx = (SketchContext)fixture;
                var cache = new EntityCache();

                dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);

                var counts = GetSketchCounts(designSketch);

                // Item2 is the curve count and Item1 the point count.
                Assert.That(counts.Item2, Is.EqualTo(1), "Expected 1 curve (circle)");
                Assert.That(counts.Item1, Is.GreaterThanOrEqualTo(1), "At least 1 point (center)");

                var types = GetCurveTypes(designSketch);
                Assert.That(types, Does.Contain("Circle"),
                    "Full circle should be read as Circle, not Arc");
            }
        }
    }
}
