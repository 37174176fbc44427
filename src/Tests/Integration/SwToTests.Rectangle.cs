/*
 * Builds a 100 by 50 rectangle from four points and four closing lines through the scripted design
 * module, converts it into the fixture's sketch, and asserts that the sketch holds exactly four
 * segments. The sketch object is read after the module's using block closes, which is why it is
 * declared outside that block.
 */
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateRectangle_4Lines_Creates4Lines()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Declared outside the using block below so that SwTo.Add can still reach it once
                // the module block has ended.
                dynamic designSketch;
                using (var module = DesignModule.Acquire())
                {
                    designSketch = module.Module.Sketch();
                    /* Path: (0,0) -> (100,0) -> (100,50) -> (0,50) -> (0,0) */
                    dynamic p1 = module.Module.Point(id: "p1", x: 0, y: 0, z: 0);
                    dynamic p2 = module.Module.Point(id: "p2", x: 100, y: 0, z: 0);
                    dynamic p3 = module.Module.Point(id: "p3", x: 100, y: 50, z: 0);
                    dynamic p4 = module.Module.Point(id: "p4", x: 0, y: 50, z: 0);

                    designSketch.add(p1);
                    designSketch.add(p2);
                    designSketch.add(p3);
                    designSketch.add(p4);

                    dynamic line1 = module.Module.Line(id: "line1", start: p1, end: p2);
                    dynamic line2 = module.Module.Line(id: "line2", start: p2, end: p3);
                    dynamic line3 = module.Module.Line(id: "line3", start: p3, end: p4);
                    // Closes the path back to p1, giving four segments for four points.
                    dynamic line4 = module.Module.Line(id: "line4", start: p4, end: p1);

                    designSketch.add(line1);
                    designSketch.add(line2);
                    designSketch.add(line3);
                    designSketch.add(line4);
                }

                var cache = new EntityCache();
                SwTo.Add(designSketch, fixture, cache);

                var sketch = fixture.ActiveSketch;
                var segs = (sketch.GetSketchSegments() as object[]);
                // A null array from GetSketchSegments counts as zero segments, so the assertion
                // reports a count instead of throwing.
                int count = segs?.Length ?? 0;
                Assert.That(count, Is.EqualTo(4), "Expected 4 segments");
            }
        }
    }
}
