/*
 * Checks that a sketch circle of radius 20 centred at sketch (30, 40) is returned as world-space
 * points lying in the right plane: the Top plane, a Top plane offset by 50 and a Right plane
 * offset by 50. Each test builds a sketch fixture, passes one circle definition to Solve, and
 * inspects the first curve of the first returned group. Every point is checked against a fixed or
 * averaged coordinate for coplanarity. The centre is then recovered from the points' bounding box,
 * so both the plane offset and the axis orientation are tested, not just distances.
 */
using System;
using System.Linq;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;


namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorCurveTests
    {
        [Test]
        public void CalculateGeometry_OffCenterCircleOnTopPlane_RendersOnSketchPlane()
        {
            // The using block disposes the fixture even when an assertion throws part way through.
            using (var fixture = new SketchFixture(_swApp, Plane.Top))
            {
                var group = Solve(fixture, d => d.Circle(id: "circ1", center: d.Point(id: "c1", x: 30.0, y: 40.0, z: 0.0), radius: 20.0), "test-circle-top")[0];

                AssertTessellatedCircle(group, 20);

                var points = group.Curves[0].Points;
                foreach (var p in points)
                {
                    Assert.That(p.Y, Is.EqualTo(0.0).Within(1e-6),
                        "Top-plane circle must lie on the sketch plane (world Y = 0), not flat in world XY");
                }

                // The midpoint of the extreme X values recovers the centre: with centre 30 and
                // radius 20 the extremes sit near 10 and 50, so (50 + 10) / 2 = 30. The 1e-4
                // tolerance absorbs tessellation points that fall slightly short of the true
                // extremes.
                var cx = (points.Max(p => p.X) + points.Min(p => p.X)) / 2.0;
                var cz = (points.Max(p => p.Z) + points.Min(p => p.Z)) / 2.0;
                Assert.That(cx, Is.EqualTo(UnitConverter.ToMeters(30)).Within(1e-4),
                    "Top-plane center: sketch X maps to world +X");
                // Sketch Y of 40 is expected at world Z of -40, so a sign error fails here even
                // when the distance from the origin is right.
                Assert.That(cz, Is.EqualTo(UnitConverter.ToMeters(-40)).Within(1e-4),
                    "Top-plane center: sketch Y maps to world -Z (orientation, not just distance)");
            }
        }

        [Test]
        public void CalculateGeometry_CircleOnOffsetPlane_RendersWithTranslation()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                fixture.SwitchToOffsetPlane(Plane.Top, UnitConverter.ToMeters(50));
                var group = Solve(fixture, d => d.Circle(id: "circ1", center: d.Point(id: "c1", x: 30.0, y: 40.0, z: 0.0), radius: 20.0), "test-circle-offset")[0];

                AssertTessellatedCircle(group, 20);

                var points = group.Curves[0].Points;
                // ySum holds the mean world Y of all points and serves as the reference level for
                // the 1e-6 coplanarity check, since the offset plane's Y is not hard-coded.
                var yMean = points.Average(p => p.Y);
                foreach (var p in points)
                {
                    Assert.That(p.Y, Is.EqualTo(yMean).Within(1e-6),
                        "Offset-plane circle must be coplanar (constant world Y), not spread across world Y as the raw sketch-local points would be");
                }
                // Math.Abs accepts the offset on either side of the origin, so only its magnitude
                // of 50 is checked.
                Assert.That(Math.Abs(yMean), Is.EqualTo(UnitConverter.ToMeters(50)).Within(1e-4),
                    "Circle should sit at the plane's offset distance from the origin (proves the translation term is applied)");

                var cx = (points.Max(p => p.X) + points.Min(p => p.X)) / 2.0;
                var cz = (points.Max(p => p.Z) + points.Min(p => p.Z)) / 2.0;
                Assert.That(cx, Is.EqualTo(UnitConverter.ToMeters(30)).Within(1e-4),
                    "Offset-Top center: sketch X maps to world +X");
                Assert.That(cz, Is.EqualTo(UnitConverter.ToMeters(-40)).Within(1e-4),
                    "Offset-Top center: sketch Y maps to world -Z (orientation preserved)");
            }
        }

        [Test]
        public void CalculateGeometry_CircleOnOffsetRightPlane_AppliesXTranslation()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                fixture.SwitchToOffsetPlane(Plane.Right, UnitConverter.ToMeters(50));
                var group = Solve(fixture, d => d.Circle(id: "circ1", center: d.Point(id: "c1", x: 30.0, y: 40.0, z: 0.0), radius: 20.0), "test-circle-offset-right")[0];

                AssertTessellatedCircle(group, 20);

                var points = group.Curves[0].Points;
                // The mean world X is the reference here because a Right-plane offset moves the
                // circle along X.
                var xMean = points.Average(p => p.X);
                foreach (var p in points)
                {
                    Assert.That(p.X, Is.EqualTo(xMean).Within(1e-6), "Offset-Right circle must be coplanar (constant world X)");
                }
                Assert.That(Math.Abs(xMean), Is.EqualTo(UnitConverter.ToMeters(50)).Within(1e-4),
                    "Circle should sit at the plane's offset distance along world X (proves the X translation term is applied)");

                // On the offset Right plane the centre is expected at world (±50, 40, -30): sketch
                // Y carries over to world Y unchanged, while sketch X maps to negative world Z.
                var cy = (points.Max(p => p.Y) + points.Min(p => p.Y)) / 2.0;
                var cz = (points.Max(p => p.Z) + points.Min(p => p.Z)) / 2.0;
                Assert.That(cy, Is.EqualTo(UnitConverter.ToMeters(40)).Within(1e-4), "Offset-Right center: sketch Y maps to world +Y");
                Assert.That(cz, Is.EqualTo(UnitConverter.ToMeters(-30)).Within(1e-4), "Offset-Right center: sketch X maps to world -Z (orientation)");

            }
        }
    }
}
