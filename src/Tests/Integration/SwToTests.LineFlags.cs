/*
 * Each test builds a sketch with two points and one line in the scripted design model, converts it
 * with SwTo.Add inside a SketchFixture, and reads the result back from an EntityCache by the
 * line's id. The two tests differ only in the flag passed to the line: a construction line must
 * become construction geometry with the center line style, and a centerline must become
 * construction geometry without that style.
 */
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateLine_ConstructionLine_IsConstructionNotCenterline()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Declared outside the module block so the built model is still in reach when
                // SwTo.Add runs after that block ends.
                dynamic sketch;
                // create sketch and points, line with construction=true
                using (var designModule = DesignModule.Acquire())
                {
                    dynamic design = designModule.Module;
                    sketch = design.Sketch();
                    var p1 = design.Point(id: "p1", x: 0, y: 0, z: 0);
                    var p2 = design.Point(id: "p2", x: 100, y: 0, z: 0);
                    // Add both points first
                    sketch.add(p1);
                    sketch.add(p2);
                    // Here construction is the only flag set, so this test and the centerline test
                    // tell apart how SwTo maps each flag.
                    var line = design.Line(id: "line1", start: p1, end: p2, construction: true);
                    sketch.add(line);
                }

                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                // The cache returns the converted entity under the model id "line1"; the cast
                // yields null for a missing entry or a non-segment.
                var seg = cache.GetSwEntity("line1") as SketchSegment;
                Assert.That(seg, Is.Not.Null, "Expected SketchSegment for 'line1'");
                Assert.That(seg.ConstructionGeometry, Is.True, "Construction line should be construction geometry");
                // Style holds the line style as an integer, so the enum is cast before comparing.
                Assert.That(seg.Style, Is.EqualTo((int)swLineStyles_e.swLineCENTER), "Construction line should have LINESTYLE_CENTER style");
            }
        }

        [Test]
        public void CreateLine_Centerline_ProducesConstructionGeometryWithoutCenterStyle()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                dynamic sketch;
                using (var designModule = DesignModule.Acquire())
                {
                    dynamic design = designModule.Module;
                    sketch = design.Sketch();
                    var p1 = design.Point(id: "p1", x: 0, y: 0, z: 0);
                    var p2 = design.Point(id: "p2", x: 100, y: 0, z: 0);
                    // Add both points first
                    sketch.add(p1);
                    sketch.add(p2);
                    var line = design.Line(id: "line1", start: p1, end: p2, centerline: true);
                    sketch.add(line);
                }

                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                var seg = cache.GetSwEntity("line1") as SketchSegment;
                Assert.That(seg, Is.Not.Null, "Expected SketchSegment for 'line1'");
                Assert.That(seg.ConstructionGeometry, Is.True, "Centerline should be construction geometry");
                // Only the center style is ruled out, so any other style passes.
                Assert.That(seg.Style, Is.Not.EqualTo((int)swLineStyles_e.swLineCENTER), "Centerline should NOT have LINESTYLE_CENTER style");
            }
        }
    }
}
