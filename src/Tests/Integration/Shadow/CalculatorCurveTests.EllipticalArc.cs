/*
 * Draws sketch entities through Solve inside a SketchFixture, flattens the returned groups into
 * curves, and checks their points against the expected world geometry. The elliptical-arc test
 * checks that there is one open curve lying in world XZ, with each point on the ellipse and in one
 * quarter, and that its ends meet the two endpoints. AssertRunsBetween compares only the first and
 * last points, in either order. The circle test takes the first group that has curves and checks
 * that every point has world Z of zero.
 */
using System;
using System.Linq;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorCurveTests
    {
        [Test]
        public void CalculateGeometry_EllipticalArcOnTopPlane_DrawsOnlyTheArc()
        {
            using var fixture = new SketchFixture(_swApp, Plane.Top);

            var curves = Solve(
                fixture,
                d => d.EllipticalArc(
                        id: "earc1",
                        center: d.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
                        major_axis: d.Vector(x: 1.0, y: 0.0, z: 0.0),
                        major_radius: 50.0,
                        minor_radius: 25.0,
                        start: d.Point(id: "s1", x: 50.0, y: 0.0, z: 0.0),
                        end: d.Point(id: "e1", x: 0.0, y: 25.0, z: 0.0)),
                "test-elliptical-arc-top"
            ).SelectMany(g => g.Curves).ToList();

            // SelectMany pools the curves of all groups, so an extra curve in any group fails this
            // count.
            Assert.That(curves.Count, Is.EqualTo(1), "Should have exactly one curve");
            Assert.That(curves[0].IsClosed, Is.False, "An arc should draw open");

            var pts = curves[0].Points;
            var major = UnitConverter.ToMeters(50.0);
            var minor = UnitConverter.ToMeters(25.0);

            foreach (var p in pts)
            {
                // Sketch (x, y) on the Top plane maps to world X and minus Z, so the sketch end
                // (0, 25) becomes world (0, 0, -0.025).
                Assert.That(p.Y, Is.EqualTo(0.0).Within(1e-6), "A Top-plane curve lies in XZ");
                var ellipse =
                    (p.X * p.X) / (major * major) +
                    (p.Z * p.Z) / (minor * minor);
                // Worked example: the start at world (0.05, 0, 0) gives 0.05²/0.05² + 0 = 1, and
                // the 1e-3 tolerance allows small deviations in the drawn points.
                Assert.That(ellipse, Is.EqualTo(1.0).Within(1e-3), $"Point {Mm(p)} should be on the ellipse");

                // The arc covers the quarter from +X to -Z, so every point needs X ≥ 0 and Z ≤ 0,
                // each with 1e-6 slack.
                Assert.That(p.X >= -1e-6 && p.Z <= 1e-6, Is.True,
                    $"Point ({p.X:F4}, {p.Y:F4}, {p.Z:F4}) is outside the arc's quarter");
            }

            AssertRunsBetween(
                pts,
                (major, 0.0, 0.0),
                (0.0, 0.0, -minor),
                "Elliptical arc should run from world (0.05, 0, 0) to (0, 0, -0.025)");
        }

        /// <summary>
        /// Checks the curve starts at one of the two known endpoints and ends at the other, whichever
        /// direction it runs.
        /// </summary>
        private static void AssertRunsBetween(
            Common.Point[] pts,
            (double x, double y, double z) one,
            (double x, double y, double z) other,
            string message)
        {
            // An empty array throws here, before any assertion runs.
            var first = pts[0];
            var last = pts[pts.Length - 1];

            // A point rounds to an end when all three coordinates match within 1e-6 m, the same
            // slack AssertDrawsQuarter allows.
            bool Rounds(Common.Point p, (double x, double y, double z) end) =>
                Math.Abs(p.X - end.x) < 1e-6 && Math.Abs(p.Y - end.y) < 1e-6 && Math.Abs(p.Z - end.z) < 1e-6;

            // Either order passes, because the test does not fix the direction in which the curve
            // is drawn.
            bool runsBetween =
                (Rounds(first, one) && Rounds(last, other)) ||
                (Rounds(first, other) && Rounds(last, one));

            Assert.That(runsBetween, Is.True,
                $"{message}; first ({first.X:F4}, {first.Y:F4}, {first.Z:F4}), " +
                $"last ({last.X:F4}, {last.Y:F4}, {last.Z:F4})");
        }

        [Test]
        public void CalculateGeometry_Circle_ReturnsCircleGeometry()
        {
            // 30mm radius centered at sketch origin
            using var fixture = new SketchFixture(_swApp);
            // First throws if no group has a curve, so the test then fails with an exception
            // rather than an assertion message.
            var group = Solve(
                fixture, 
                d => d.Circle(id: "circ1", center: d.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0), radius: 30.0), 
                "test-circle"
            ).First(g => g.Curves.Count > 0);

            AssertTessellatedCircle(group, 30);

            // Assert Plane mapping
            var pts = group.Curves[0].Points;
            for (int i = 0; i < pts.Length; i++)
            {
                // Only Z is checked here; the radius and shape are left to
                // AssertTessellatedCircle.
                Assert.That(pts[i].Z, Is.EqualTo(0.0).Within(1e-6), "Front-plane circle lies in world XY");
            }
        }
    }
}
