/*
 * Builds a scripted design-model sketch, hands it to SwTo.Add to recreate it in the fixture's
 * active SolidWorks sketch, then reads the resulting line back to check its ends share an X
 * coordinate.
 */
using NUnit.Framework;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration {
    public partial class SwToTests {
        [Test]
        public void CreateVerticalConstraint_MakesLineVertical() {
            using (var fixture = new SketchFixture(_swApp)) {
                // Declared outside the module block so the built sketch is still reachable for
                // conversion after that block ends.
                dynamic sketch;
                EntityCache cache;
                using (var module = DesignModule.Acquire()) {
                    sketch = module.Module.Sketch();
                    dynamic p1 = module.Module.Point(id: "p1", x:0, y:0, z:0);
                    // The 17.45 X offset makes the line slanted as drawn, so a passing check
                    // depends on the vertical constraint taking effect.
                    dynamic p2 = module.Module.Point(id: "p2", x:17.45, y:100, z:0);
                    sketch.add(p1);
                    sketch.add(p2);
                    dynamic line = module.Module.Line(id: "line1", start: p1, end: p2);
                    sketch.add(line);
                    dynamic constraint = module.Module.VerticalConstraint(id: "vc1", line: line);
                    sketch.add(constraint);
                }

                cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                // Points are not sketch segments, so the single line is expected at index 0.
                var swLine = (fixture.ActiveSketch.GetSketchSegments() as object[])[0] as SketchLine;

                var swStart = swLine.GetStartPoint2() as SketchPoint;
                var swEnd = swLine.GetEndPoint2() as SketchPoint;
                // The 1e-6 tolerance absorbs floating-point error in the converted coordinates.
                Assert.That(swEnd.X, Is.EqualTo(swStart.X).Within(1e-6), 
                    "Line should be vertical (same X)");
            }
        }
    }
}
