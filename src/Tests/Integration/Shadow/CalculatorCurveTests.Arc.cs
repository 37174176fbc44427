/*
 * Two tests solve the same quarter arc (centre at the origin, sketch start (50,0), end (0,50),
 * radius 50) through Solve on a SketchFixture and check the resulting curve group. Each fixture is
 * held in a using declaration, so it is disposed when its test ends. The front-plane test checks
 * only planar radius and zero Z; the top-plane test also checks openness, quadrant, Z span, 3D
 * radius and end points.
 */
using System;
using System.Linq;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;

using Math = System.Math;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorCurveTests
    {
        [Test]
        public void CalculateGeometry_Arc_ReturnsArcGeometry()
        {
            // Front: each sketch coordinate maps straight through.
            using var fixture = new SketchFixture(_swApp);
            // First skips any groups without curves and throws if no group has one, so a missing
            // arc fails here rather than at the count check.
            var group = Solve(
                fixture,
                d => d.Arc(
                    id: "arc1",
                    center: d.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
                    start: d.Point(id: "s1", x: 50.0, y: 0.0, z: 0.0),
                    end: d.Point(id: "e1", x: 0.0, y: 50.0, z: 0.0),
                    radius: 50.0),
                "test-arc").First(g => g.Curves.Count > 0);

            Assert.That(group.Curves.Count, Is.EqualTo(1), "Should have exactly one curve");

            var points = group.Curves[0].Points;
            var expectedRadius = UnitConverter.ToMeters(50);

            foreach (var point in points)
            {
                // Only X and Y enter the radius because Z is asserted to be zero separately, with
                // a tighter tolerance.
                Assert.That(
                    Math.Sqrt((point.X * point.X) + (point.Y * point.Y)),
                    Is.EqualTo(expectedRadius).Within(0.0001),
                    "Arc points should lie at radius 50mm");

                Assert.That(
                    point.Z,
                    Is.EqualTo(0).Within(0.000001),
                    "Front-plane arc lies in world XY");
            }
        }

        [Test]
        public void CalculateGeometry_ArcOnTopPlane_RendersOnSketchPlane()
        {
            // Top: a sketch Y becomes a negative world Z, so the quarter must span world Z.
            using var fixture = new SketchFixture(_swApp, Plane.Top);
            // Indexing takes the first group as returned, whether or not it holds curves.
            var group = Solve(
                fixture,
                d => d.Arc(
                    id: "arc1",
                    center: d.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0),
                    start: d.Point(id: "s1", x: 50.0, y: 0.0, z: 0.0),
                    end: d.Point(id: "e1", x: 0.0, y: 50.0, z: 0.0),
                    radius: 50.0),
                "test-arc-top")[0];

            Assert.That(group.Curves.Count, Is.EqualTo(1), "Arc should render as a tessellated curve");

            var points = group.Curves[0].Points;

            foreach (var point in points)
            {
                // Prints every point to the test output so a failing run shows the actual
                // geometry.
                TestContext.WriteLine($"({point.X:F4}, {point.Y:F4}, {point.Z:F4})");
            }

            Assert.That(group.Curves[0].IsClosed, Is.False, "An arc should draw open");

            foreach (var point in points)
            {
                // The slack of 0.000001 lets end points that land at X = 0 or Z = 0 pass despite
                // rounding.
                Assert.That(point.X >= -0.000001 && point.Z <= 0.000001,
                    Is.True, $"Point ({point.X:F4}, {point.Y:F4}, {point.Z:F4}) is outside the arc's quarter");
            }

            // A quarter from Z = 0 down to Z = -radius spans the whole radius, far above 0.001,
            // while a flat arc spans about zero.
            Assert.That(
                points.Max(p => p.Z) - points.Min(p => p.Z),
                Is.GreaterThan(0.001),
                "Top-plane arc must span world Z (it lies in world XZ), proving it follows "
                + "the sketch plane rather than being drawn flat in world XY");

            var expectedRadius = UnitConverter.ToMeters(50);

            foreach (var point in points)
            {
                // Full 3D distance is needed here because the points spread over X and Z.
                Assert.That(
                    Math.Sqrt(point.X * point.X + point.Y * point.Y + point.Z * point.Z),
                    Is.EqualTo(expectedRadius).Within(0.0001),
                    "Arc points should lie at radius 50mm from the center");
            }

            // The tuples below are world (X, Y, Z), with the start on +X and the end on -Z.
            var start = UnitConverter.ToMeters(50);
            var end = -UnitConverter.ToMeters(50);

            AssertRunsBetween(points, (start, 0, 0), (0, 0, end),
                "Arc should run from sketch (50,0,0) at world (0.05, 0, 0) to sketch (0,50,0) at "
                + "world (0, 0, -0.05), confirming sketch Y maps to model -Z on the Top plane");
        }
    }
}
