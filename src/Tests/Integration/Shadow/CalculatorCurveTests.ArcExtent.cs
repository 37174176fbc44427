/*
 * Two NUnit tests each open a sketch fixture, pass Solve a dynamic callback that builds one curve
 * from points, and check the result with AssertDrawsQuarter. The builder arrives as dynamic, so
 * calls such as Arc and EllipticalArc are bound at run time, not compile time.
 */
using Fennetec.Addin.SW;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    /// <summary>
    /// Regression coverage for the two curve primitives that can define a sketch
    /// profile: the circular sketch-arc and the true ellipse.
    /// </summary>
    public partial class CalculatorCurveTests
    {
        /// <summary>
        /// Both endpoints sit 50 from the center, matching radius 50, and run from the +x axis to
        /// the +y axis.
        /// </summary>
        [Test]
        public void CalculateGeometry_Arc_DrawsOnlyTheArc()
        {
            // The using block disposes the fixture even when an assertion throws.
            using (var fixture = new SketchFixture(_swApp))
            {
                var groups = Solve(
                    fixture,
                    (dynamic design) => design.Arc(
                        id: "arc1",
                        center: design.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
                        start: design.Point(id: "s1", x: 50.0, y: 0.0, z: 0.0),
                        end: design.Point(id: "e1", x: 0.0, y: 50.0, z: 0.0),
                        radius: 50.0),
                    "test-arc-extent");

                // A quarter of r=50 in the front plane: 50x50 at the far corner.
                AssertDrawsQuarter(groups, 50.0, 50.0);
            }
        }

        /// <summary>
        /// Both endpoints satisfy x²/50² + y²/25² = 1, for example (0,25) gives 0 + 1 = 1, so they
        /// lie on the ellipse.
        /// </summary>
        [Test]
        public void CalculateGeometry_EllipticalArc_DrawsOnlyTheArc()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The major axis points along +x, so the major radius 50 runs along x and the
                // minor radius 25 along y.
                var groups = Solve(
                    fixture,
                    (dynamic design) => design.EllipticalArc(
                        id: "earc1",
                        center: design.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
                        major_axis: design.Vector(x: 1.0, y: 0.0, z: 0.0),
                        major_radius: 50.0,
                        minor_radius: 25.0,
                        start: design.Point(id: "s1", x: 50.0, y: 0.0, z: 0.0),
                        end: design.Point(id: "e1", x: 0.0, y: 25.0, z: 0.0)),
                    "test-elliptical-arc");

                // A quarter of a=50 b=25 in the front plane: 50x25.
                AssertDrawsQuarter(groups, 50.0, 25.0);
            }
        }
    }
}
