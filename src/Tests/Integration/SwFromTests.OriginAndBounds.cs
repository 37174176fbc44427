/*
 * Draws a line, a circle or an arc through the live sketch manager and reads the sketch into a
 * Python-side model with SwFrom.Read. Each test then inspects that model under the Python GIL.
 * Geometry is created in metres, while the bounds are asserted in millimetres.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using System;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        [Test]
        public void ReadSketch_Origin_IsAFixedPointAtTheModelOrigin()
        {
            using (var fx = new SketchFixture(_swApp))
            {
                fx.SketchMgr.CreateLine(0.01, 0.02, 0, 0.05, 0.02, 0);

                dynamic sketch = SwFrom.Read(fx.ActiveSketch, fx, new EntityCache());
                // Attributes of the returned Python object are read only while holding the GIL, so
                // every assertion stays inside this block.
                using (Py.GIL())
                {
                    PyObject origin = sketch.origin;
                    Assert.That(origin.IsNone(), Is.False, "The sketch has an origin");
                    dynamic originPoint = origin;
                    Assert.That((double)originPoint.x, Is.EqualTo(0.0).Within(1e-6));
                    Assert.That((double)originPoint.y, Is.EqualTo(0.0).Within(1e-6));
                    Assert.That((bool)originPoint.@fixed, Is.True, "The origin is fixed");
                    // The origin's id must also be a member of the points collection, not only
                    // reachable through the origin attribute.
                    Assert.That((bool)sketch.points.__contains__(originPoint.id), Is.True, "The origin is one of the sketch's points");

                    // The line runs (10,20) -> (50,20); the bounds also take in the origin.
                    AssertBounds(sketch, minX: 0, minY: 0, maxX: 50, maxY: 20);
                }
            }
        }

        [Test]
        public void ReadSketch_LoneCircle_BoundsCoverItsDiameter()
        {
            using (var fx = new SketchFixture(_swApp, Plane.Top))
            {
                fx.SketchMgr.CreateCircleByRadius(0.01, 0.005, 0, 0.025);

                dynamic sketch = SwFrom.Read(fx.ActiveSketch, fx, new EntityCache());
                using (Py.GIL())
                {
                    // With radius 25 mm about (10, 5), x spans 10 ± 25 = -15..35 and y spans 5 ±
                    // 25 = -20..30.
                    AssertBounds(sketch, minX: -15, minY: -20, maxX: 35, maxY: 30);
                }
            }
        }

        [TestCase(1)]
        [TestCase(-1)]
        public void ReadSketch_Arc_BoundsCoverItsBulge(int direction)
        {
            using (var fx = new SketchFixture(_swApp, Plane.Top))
            {
                // CreateArc takes the centre first, so the arc centres on (5, 5) mm, and mid and
                // end lie on a 20 mm radius at 45° and 225°, with d ≈ 14.14 mm.
                const double centerX = 0.005, centerY = 0.005;
                double d = 0.020 * Math.Sqrt(0.5);
                double midX = centerX + d, midY = centerY + d;
                double endX = centerX - d, endY = centerY - d;

                // Counterclockwise from 45° to 225° and clockwise from 225° to 45° trace the same
                // upper-left half circle, so both cases expect the same bounds.
                if (direction > 0)
                    fx.SketchMgr.CreateArc(centerX, centerY, 0, midX, midY, 0, endX, endY, 0, 1);
                else
                    fx.SketchMgr.CreateArc(centerX, centerY, 0, endX, endY, 0, midX, midY, 0, -1);

                dynamic sketch = SwFrom.Read(fx.ActiveSketch, fx, new EntityCache());
                using (Py.GIL())
                {
                    Assert.That(GetCurveTypes(sketch), Is.EqualTo(new[] { "Arc" }));

                    // Leftmost 5 - 20 = -15 and topmost 5 + 20 = 25 lie on the bulge, and the
                    // other two bounds are the endpoints at about -9.14 and 19.14 mm.
                    AssertBounds(sketch, minX: -15, minY: UnitConverter.ToMm(endY), maxX: UnitConverter.ToMm(midY), maxY: 25);
                }
            }
        }
    }
}
