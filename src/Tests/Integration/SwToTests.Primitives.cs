/*
 * Two integration tests build entities with the scripted design module, convert the sketch into
 * the fixture's live CAD sketch through SwTo.Add and then inspect the result. Each design module
 * is disposed before conversion, so only the built sketch object carries over. The point test
 * reads the converted entity back from the cache and checks its millimetre coordinates, while the
 * circle test counts segments on the fixture's active sketch.
 */
using System;
using System.Linq;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreatePoint_WithCoordinates_CreatesSketchPoint()
        {
            using var fixture = new SketchFixture(_swApp);

            // Declared outside the using block so the sketch stays reachable after the design
            // module is disposed.
            dynamic sketch;
            using (var design = DesignModule.Acquire())
            {
                sketch = design.Module.Sketch();
                sketch.add(design.Module.Point(id: "pt1", x: 50, y: 75, z: 0));
            }

            var cache = new EntityCache();
            SwTo.Add(sketch, fixture, cache);

            Assert.That(cache.Count, Is.GreaterThanOrEqualTo(1), 
                "Expected at least 1 entity in cache");
            Assert.That(cache.ContainsId("pt1"), Is.True, 
                "Expected point 'pt1' in cache");
            
            var point = cache.GetSwEntity("pt1") as SketchPoint;
            Assert.That(point, Is.Not.Null, "Expected SketchPoint for 'pt1'");
            // The tolerance of 0.001 mm allows for floating-point error when converting units.
            Assert.That(point.X.ToMm(), Is.EqualTo(50.0).Within(0.001), 
                "X coordinate");
            Assert.That(point.Y.ToMm(), Is.EqualTo(75.0).Within(0.001), 
                "Y coordinate");
        }

        [Test]
        public void CreateCircle_WithCenterAndRadius_CreatesCircle()
        {
            using var fixture = new SketchFixture(_swApp);

            dynamic sketch;
            using (var design = DesignModule.Acquire())
            {
                sketch = design.Module.Sketch();

                // First create center point
                var center = design.Module.Point(id: "center", x: 50, y: 50, z: 0);
                sketch.add(center);
                
                // Then create circle with center reference
                sketch.add(design.Module.Circle(id: "circle1", center: center, radius: 20));
            }

            var cache = new EntityCache();
            SwTo.Add(sketch, fixture, cache);

            // Exactly one segment is expected, so the centre point must not be counted among the
            // segments; a null array counts as zero.
            var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
            Assert.That(segments?.Length ?? 0, Is.EqualTo(1), 
                "Expected 1 segment (circle)");
        }

        [Test]
        public void CreateParabola_PutsTheFocusWhereTheCurvePassesThroughItsEnds()
        {
            using var fixture = new SketchFixture(_swApp);

            dynamic sketch;
            using (var design = DesignModule.Acquire())
            {
                sketch = design.Module.Sketch();
                var apex = design.Module.Point(id: "apex", x: 0, y: 0, z: 0);
                var start = design.Module.Point(id: "start", x: -20, y: 10, z: 0);
                var end = design.Module.Point(id: "end", x: 20, y: 10, z: 0);
                sketch.add(apex);
                sketch.add(start);
                sketch.add(end);
                sketch.add(design.Module.ConicCurve(id: "parabola1", apex: apex, start: start, end: end));
            }

            var cache = new EntityCache();
            SwTo.Add(sketch, fixture, cache);

            // y = x² / (4f) through (20, 10) needs f = 400 / 40 = 10 mm.
            var parabola = cache.GetSwEntity("parabola1") as SketchParabola;
            Assert.That(parabola, Is.Not.Null, "Expected SketchParabola for 'parabola1'");
            var focus = (SketchPoint)parabola.GetFocalPoint2();
            Assert.That(focus.X.ToMm(), Is.EqualTo(0.0).Within(0.001), "Focus X");
            Assert.That(focus.Y.ToMm(), Is.EqualTo(10.0).Within(0.001), "Focus Y");
        }

        [Test]
        public void Registry_ConverterWithTwoDesignNames_ServesBoth()
        {
            Assert.That(SwRegistry.HasToConverter("TwoNamedTestEntityA"), Is.True);
            Assert.That(SwRegistry.HasToConverter("TwoNamedTestEntityB"), Is.True);
        }

        /// <summary>A converter claiming two design names, as the SwTo attribute allows.</summary>
        [SwTo("TwoNamedTestEntityA")]
        [SwTo("TwoNamedTestEntityB")]
        private static object CreateTwoNamedTestEntity(dynamic entity, SketchContext context, EntityCache cache) => null;
    }
}
