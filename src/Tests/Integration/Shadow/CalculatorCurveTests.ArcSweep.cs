/*
 * Draws curves in a live SOLIDWORKS sketch, reads them into the Python-side model and checks the
 * points the calculator produces. The spline test builds its curve in Python through Solve and
 * checks the plane mapping and end points. The arc test creates circular and elliptical arcs
 * through the sketch manager and reads the sketch with SwFrom.Read into an EntityCache. It then
 * passes both the Python curve and the matching SketchSegment to Calculator.TessellateCurve.
 * Points are compared in metres, and Mm formats them in millimetres for failure messages.
 */
using System;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Point = Fennetec.Addin.SW.Common.Point;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorCurveTests
    {
        /// <summary>
        /// Control points are in millimetres. The expected end shows the plane mapping: sketch (60,
        /// 5) on the Top plane lands at world (0.06, 0, -0.005), so sketch Y becomes negative world
        /// Z.
        /// </summary>
        [Test]
        public void CalculateGeometry_SplineOnTopPlane_RunsBetweenItsEnds()
        {
            using (var fixture = new SketchFixture(_swApp, Plane.Top))
            {
                // The callback builds the spline with the given design module from controls that
                // wrap points p0 to p3, and the returned groups are flattened into their curves.
                var curves = Solve(fixture, design =>
                {
                    var controls = new PyList();
                    var coords = new[] { (0.0, 0.0), (20.0, 15.0), (40.0, -10.0), (60.0, 5.0) };
                    for (int i = 0; i < coords.Length; i++)
                    {
                        dynamic point = design.Point(id: $"p{i}", x: coords[i].Item1, y: coords[i].Item2, z: 0.0);
                        // The dynamic result is cast to PyObject, the type that PyList.Append
                        // takes.
                        controls.Append((PyObject)design.SplineControl(point: point));
                    }
                    return design.FittedSpline(id: "spl1", controls: controls);
                }, "test-spline-top").SelectMany(g => g.Curves).ToList();

                Assert.That(curves.Count, Is.EqualTo(1), "The spline should draw as one curve");
                Assert.That(curves[0].IsClosed, Is.False, "An open spline should draw open");
                foreach (var p in curves[0].Points)
                    Assert.That(p.Y, Is.EqualTo(0).Within(1e-6), "A Top-plane curve lies in XZ");

                AssertRunsBetween(curves[0].Points,
                    (0, 0, 0), (UnitConverter.ToMeters(60), 0, -UnitConverter.ToMeters(5)),
                    "The spline should run from world (0, 0, 0) to (0.06, 0, -0.005)");
            }
        }

        /// <summary>
        /// An arc should come out open and meet the ellipse at both ends. Where it meets those
        /// ends tells its orientation: it runs from (a, 0) to (0, b) for one direction and the
        /// other way round for the reverse.
        /// </summary>
        private static void AssertDrawsQuarter(System.Collections.Generic.List<GeometryGroup> groups,
                                               double aMm, double bMm)
        {
            var curves = groups.SelectMany(g => g.Curves).ToList();

            // X and Y must match within 1e-6 m, one micrometre. Z is not checked here, but
            // AssertOnEllipse requires it to be zero.
            bool AtEnd(Point p, double x, double y) =>
                Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6;

            Assert.That(curves.Count, Is.EqualTo(1), "Should have exactly one curve");
            var curve = curves[0];
            var points = curve.Points;
            var firstPoint = points[0];
            var lastPoint = points[points.Length - 1];
            string context = $"IsClosed {curve.IsClosed}, {points.Length} points, " +
                            $"first {Mm(firstPoint)}, last {Mm(lastPoint)}";

            Assert.That(curve.IsClosed, Is.False,
                $"An arc should draw open; {context}");
            AssertOnEllipse(curve, aMm, bMm);
            // A quarter lies in the first quadrant. The small negative allowance lets the ends on
            // the axes pass.
            foreach (var p in points)
                Assert.That(p.X >= -1e-6 && p.Y >= -1e-6, Is.True,
                    $"Point {Mm(p)} is outside the arc; {context}");

            double aMeters = UnitConverter.ToMeters(aMm);
            double bMeters = UnitConverter.ToMeters(bMm);
            // With aMm 30 and bMm 15, forwards needs the first point at (0.03, 0) and the last at
            // (0, 0.015), and backwards needs the same pair swapped.
            bool forwards = AtEnd(firstPoint, aMeters, 0) && AtEnd(lastPoint, 0, bMeters);
            bool backwards = AtEnd(firstPoint, 0, bMeters) && AtEnd(lastPoint, aMeters, 0);
            Assert.That(forwards || backwards, Is.True,
                $"The curve should run between the arc's ends; {context}");
        }

        [Test]
        public void TessellateCurve_Arc_CoversOnlyItsSweep()
        {
            // Quarter arcs, arcs across 0° and three-quarter arcs in both directions, on a
            // circle and on an ellipse, the ellipse also with its major axis rotated. A mapping
            // error still draws a round-looking curve because every point is on the ellipse.
            var cases = new[]
            {
                ("circle", 1, 0.0, 90.0, 0.0, 90.0, 0.0),
                ("circle", -1, 90.0, 0.0, 0.0, 90.0, 0.0),
                ("circle", 1, 315.0, 45.0, 315.0, 405.0, 0.0),
                ("circle", -1, 45.0, 315.0, 315.0, 405.0, 0.0),
                ("circle", 1, 30.0, 300.0, 30.0, 300.0, 0.0),
                ("circle", -1, 300.0, 30.0, 30.0, 300.0, 0.0),
                ("ellipse", 1, 0.0, 90.0, 0.0, 90.0, 0.0),
                ("ellipse", -1, 90.0, 0.0, 0.0, 90.0, 0.0),
                ("ellipse", 1, 315.0, 45.0, 315.0, 405.0, 0.0),
                ("ellipse", -1, 45.0, 315.0, 315.0, 405.0, 0.0),
                ("ellipse", 1, 30.0, 300.0, 30.0, 300.0, 0.0),
                ("ellipse", -1, 300.0, 30.0, 30.0, 300.0, 0.0),
                ("ellipse", 1, 0.0, 90.0, 0.0, 90.0, 30.0),
                ("ellipse", -1, 90.0, 0.0, 0.0, 90.0, 30.0),
                ("ellipse", 1, 315.0, 45.0, 315.0, 405.0, 30.0),
                ("ellipse", -1, 300.0, 30.0, 30.0, 300.0, 30.0),
            };
            // All cases share one test, so the first failing assertion stops the rest; arcCase in
            // each message names the failing case.
            foreach (var (shape, direction, startDeg, endDeg, fromDeg, toDeg, axisDeg) in cases)
            {
                AssertArcCoversOnlyItsSweep(shape, direction, startDeg, endDeg, fromDeg, toDeg, axisDeg);
            }
        }

        /// <summary>
        /// startDeg, endDeg and direction are what SOLIDWORKS receives, and fromDeg..toDeg is the
        /// sweep counted counterclockwise. For example, direction -1 from 90 to 0 runs clockwise
        /// and still covers 0..90, while direction 1 from 315 to 45 covers 315..405 across 0.
        /// </summary>
        private void AssertArcCoversOnlyItsSweep(string shape, int direction,
                                                 double startDeg, double endDeg,
                                                 double fromDeg, double toDeg, double axisDeg)
        {
            string arcCase = $"{shape} {startDeg}->{endDeg} dir {direction} axis {axisDeg}";
            // Major radius 30 mm along the axis, minor radius b (in metres) across it.
            double b = shape == "circle" ? 0.03 : 0.015;

            // (ux, uy) is the unit major axis, and (-uy, ux) is the minor axis turned 90 degrees
            // counterclockwise from it.
            double radians = axisDeg * Math.PI / 180;
            double ux = Math.Cos(radians);
            double uy = Math.Sin(radians);
            (double x, double y) PointOn(double angleDeg)
            {
                // Takes 30 mm times cos t along the major axis plus b times sin t along the minor
                // axis around (0.05, 0.05). For the circle with axisDeg 0, 90 degrees gives (0.05,
                // 0.08).
                double t = angleDeg * Math.PI / 180;
                double major = 0.03 * Math.Cos(t);
                double minor = b * Math.Sin(t);
                return (0.05 + major * ux - minor * uy,
                        0.05 + major * uy + minor * ux);
            }
            double AngleOf(Point p)
            {
                // Undoes PointOn: it projects onto both axes, scales each by its radius, takes
                // atan2 and maps the result into [0, 360).
                double u = (p.X - 0.05) * ux + (p.Y - 0.05) * uy;
                double v = -(p.X - 0.05) * uy + (p.Y - 0.05) * ux;
                double angle = Math.Atan2(v / b, u / 0.03) * 180 / Math.PI;
                return angle < 0 ? angle + 360 : angle;
            }
            // How far counterclockwise past fromDeg, in [0, 360). With fromDeg 315, an angle of 10
            // gives ((10 - 315) % 360 + 360) % 360 = 55.
            double PastFrom(double angleDeg) => ((angleDeg - fromDeg) % 360 + 360) % 360;
            bool AtAngle(Point p, double angleDeg)
            {
                // toDeg may be 405, which PointOn treats as 45 because cosine and sine repeat
                // every 360 degrees.
                var (x, y) = PointOn(angleDeg);
                return Math.Abs(p.X - x) < 1e-6 && Math.Abs(p.Y - y) < 1e-6;
            }
            var (startX, startY) = PointOn(startDeg);
            var (endX, endY) = PointOn(endDeg);

            using (var fixture = new SketchFixture(_swApp))
            {
                // AddToDB is set for drawing and restored afterwards, so the fixture keeps its own
                // setting.
                bool wasAdding = fixture.SketchMgr.AddToDB;
                fixture.SketchMgr.AddToDB = true;
                var segment = shape == "circle"
                    ? fixture.SketchMgr.CreateArc(0.05, 0.05, 0.0, startX, startY, 0,
                        endX, endY, 0, (short)direction)
                    : fixture.SketchMgr.CreateEllipticalArc(0.05, 0.05, 0.0,
                        0.05 + 0.03 * ux, 0.05 + 0.03 * uy, 0.0,
                        0.05 - b * uy, 0.05 + b * ux, 0,
                        startX, startY, 0, endX, endY, 0, (short)direction);
                fixture.SketchMgr.AddToDB = wasAdding;
                Assert.That(segment, Is.Not.Null,
                    $"SolidWorks should create the arc; {arcCase}");

                var cache = new EntityCache();
                // The cache links Python curve ids to SOLIDWORKS entities, which lets the segment
                // be found again below.
                dynamic shadow = SwFrom.Read(fixture.ActiveSketch, fixture, cache);
                using (Py.GIL())
                {
                    dynamic curve = null;
                    // Keeps the last entry; with no curves, curve stays null and the next
                    // assertion fails.
                    foreach (dynamic entry in shadow.curves.values())
                        curve = entry;
                    Assert.That(curve, Is.Not.Null, $"SwFrom should read the arc; {arcCase}");

                    // The as cast gives null when the cached entity is not a SketchSegment.
                    var swCurve = cache.GetSwEntity((string)curve.id) as SketchSegment;

                    var result = Calculator.TessellateCurve((object)curve, swCurve);

                    Assert.That(result, Is.Not.Null, $"The curve should tessellate; {arcCase}");
                    var (points, isClosed) = result.Value;
                    string context = $"{arcCase}: {points.Length} points, angles " +
                        $"{AngleOf(points[0]):F1} .. " +
                        $"{AngleOf(points[points.Length / 2]):F1} .. " +
                        $"{AngleOf(points[points.Length - 1]):F1}";

                    Assert.That(isClosed, Is.False, $"An arc should tessellate open; {context}");
                    // Everything is judged in the ellipse's own frame, centred on (50, 50) mm.
                    foreach (var p in points)
                    {
                        double u = (p.X - 0.05) * ux + (p.Y - 0.05) * uy;
                        double v = -(p.X - 0.05) * uy + (p.Y - 0.05) * ux;
                        // 0.0009 is the square of the 0.03 m major radius; a point on the curve
                        // gives 1 within 1e-6.
                        Assert.That(u * u / 0.0009 + v * v / (b * b),
                            Is.EqualTo(1).Within(1e-6), $"Point {Mm(p)} is off the curve; {context}");
                        // Points may lie up to toDeg - fromDeg past fromDeg, plus 0.01 degrees.
                        // Values of 359.99 or more are points a hair before fromDeg. For the sweep
                        // 30..300, an angle of 310 gives 280 and fails.
                        double angle = PastFrom(AngleOf(p));
                        Assert.That(angle <= toDeg - fromDeg + 0.01 ||
                                    angle >= 359.99, Is.True,
                            $"Angle {AngleOf(p):F2} is outside {fromDeg}..{toDeg}; {context}");
                    }

                    var pointA = points[0];
                    var pointB = points[points.Length - 1];
                    // The ends must sit at fromDeg and toDeg in either order, so the tessellation
                    // may run either way.
                    bool sameOrder = AtAngle(pointA, fromDeg) && AtAngle(pointB, toDeg);
                    bool reversed = AtAngle(pointA, toDeg) && AtAngle(pointB, fromDeg);
                    Assert.That(sameOrder || reversed, Is.True,
                        $"The tessellation should run between the ends; {context}");
                }
            }
        }

        private static string Mm(Point p) =>
            $"({UnitConverter.ToMm(p.X):F2}, {UnitConverter.ToMm(p.Y):F2}) mm";

        private static void AssertOnEllipse(TessellatedCurve curve, double aMm, double bMm)
        {
            // This ellipse is centred on the origin with its axes along X and Y. Its tolerance of
            // 1e-3 is looser than the sweep test's.
            double a = UnitConverter.ToMeters(aMm);
            double b = UnitConverter.ToMeters(bMm);
            foreach (var p in curve.Points)
            {
                Assert.That(p.Z, Is.EqualTo(0).Within(1e-6), "Front-plane curve lies in XY");
                Assert.That(p.X * p.X / (a * a) + p.Y * p.Y / (b * b), Is.EqualTo(1).Within(1e-3),
                    $"Point {Mm(p)} should be on the curve");
            }
        }
    }
}
