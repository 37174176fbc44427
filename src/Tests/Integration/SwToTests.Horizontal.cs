/*
 * Builds a sketch through a dynamic design module, hands its manager to SwTo.Add for conversion
 * into the fixture's active sketch, then reads the first sketch segment back and compares its
 * endpoint Y values within 1e-6.
 */
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Integration tests for sketch geometry conversion (SwTo) using C#.
    /// </summary>
    public partial class SwToTests
    {
        [Test]
        public void CreateHorizontalConstraint_MakesLineHorizontal()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Declared outside the inner using block so the sketch stays reachable after the
                // acquired module is disposed, when SwTo.Add runs.
                dynamic designSketch;

                // Create points and lines using dynamic to avoid BindingFlags wrapper issues
                using (var acquired = DesignModule.Acquire())
                {
                    dynamic module = acquired.Module;
                    designSketch = module.Sketch();

                    dynamic p1 = module.Point(id: "p1", x: 0, y: 0, z: 0);
                    // With y 17.45 against p1's 0, the line starts out sloped, so the assertion
                    // passes only if conversion applies hc1.
                    dynamic p2 = module.Point(id: "p2", x: 100, y: 17.45, z: 0);

                    designSketch.add(p1);
                    designSketch.add(p2);

                    dynamic line1 = module.Line(id: "line1", start: p1, end: p2);
                    designSketch.add(line1);

                    // hc1 = horizontal constraint on line1
                    dynamic hc1 = module.HorizontalConstraint(id: "hc1", line: line1);
                    // Added after line1, which it references.
                    designSketch.add(hc1);
                }

                var cache = new EntityCache();
                // Pass the dynamic sketch to the bridge (runtime dispatch)
                SwTo.Add(designSketch, fixture, cache);

                // Verify in SW: the line (first sketch segment) must have equal Y for start & end
                var sketch = fixture.ActiveSketch;
                // Only one segment is created, so index 0 should be line1.
                var segments = sketch.GetSketchSegments() as object[];
                var lineSw = segments[0] as SketchLine;

                var start = lineSw.GetStartPoint2() as SketchPoint;
                var end = lineSw.GetEndPoint2() as SketchPoint;

                // assuming horizontal means Y equal
                Assert.That(end.Y, Is.EqualTo(start.Y).Within(1e-6), "Line should be horizontal (same Y)");
            }
        }
    }
}
