/*
 * Checks, against a live SolidWorks session, that sketch operations relating a point to the origin
 * take effect. Each test opens a disposable SketchFixture and creates a point at (0.010, 0.005,
 * 0). It then hands AssertOriginRoundTrip the fixture, a delegate that applies one operation, the
 * operation's name and the expected numbers.
 */
using System;
using NUnit.Framework;
using SwConst = SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// SolidWorks-native coverage for the from_* builtins that relate a sketch
    /// point to the origin: a coincident point constraint and a linear
    /// dimension, each applied for real and read back.
    /// </summary>
    public partial class SwFromTests
    {
        /// <summary>Asserts the min/max bounds of a sketch to within 1e-6.</summary>
        private static void AssertBounds(object sketch, double minX, double minY, double maxX, double maxY)
        {
            // Each bound is read through dynamic and cast to double, so a missing member fails at
            // runtime; the message names the coordinate that failed.
            Assert.That((double)((dynamic)sketch).bounds_min.x, Is.EqualTo(minX).Within(1e-6), "bounds_min.x");
            Assert.That((double)((dynamic)sketch).bounds_min.y, Is.EqualTo(minY).Within(1e-6), "bounds_min.y");
            Assert.That((double)((dynamic)sketch).bounds_max.x, Is.EqualTo(maxX).Within(1e-6), "bounds_max.x");
            Assert.That((double)((dynamic)sketch).bounds_max.y, Is.EqualTo(maxY).Within(1e-6), "bounds_max.y");
        }

        [Test]
        public void CoincidentWithOrigin_AppliesAndReadsBack()
        {
            // The using block disposes the fixture even when an assertion throws.
            using (var fixture = new SketchFixture(_swApp))
            {
                // A real point via the public SketchManager path.
                fixture.SketchMgr.CreatePoint(0.010, 0.005, 0.0);

                // The delegate gets design, point and origin as plain objects and calls the
                // constraint through dynamic, passing named arguments.
                Func<object, object, object, object> apply = (design, point, origin) =>
                    ((dynamic)design).CoincidentPointConstraint(first: point, second: origin);

                AssertOriginRoundTrip(fixture, apply, "CoincidentPointConstraint", 0.0, 0.0, null);
            }
        }

        /// <summary>
        /// Both cases apply the same dimension with first and second swapped: true puts the origin
        /// first and false puts the point first.
        /// </summary>
        [TestCase(true)]
        [TestCase(false)]
        public void LinearDimensionToOrigin_AppliesAndReadsBack(bool originFirst)
        {
            using (var fx = new SketchFixture(_swApp))
            {
                // A real point via the public SketchManager path (same shape as
                // CoincidentWithOrigin_AppliesAndReadsBack above).
                fx.SketchMgr.CreatePoint(0.010, 0.005, 0.0);

                // The dimension is horizontal and driving with value 20.0, and its text sits at
                // the ephemeral point (10, 15, 0).
                AssertOriginRoundTrip(fx, (design, point, origin) =>
                    ((dynamic)design).LinearDimension(
                        first: originFirst ? origin : point,
                        second: originFirst ? point : origin,
                        orientation: ((dynamic)design).LinearOrientation.HORIZONTAL,
                        value: 20.0,
                        is_driving: true,
                        text_position: ((dynamic)design).EphemeralPoint(x: 10, y: 15, z: 0)),
                    "LinearDimension", 20.0, 5.0, 20.0);
            }
        }
    }
}
