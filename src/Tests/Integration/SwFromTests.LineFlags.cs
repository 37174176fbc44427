/*
 * Draws lines into a live sketch through a disposable fixture, reads the active sketch into Python
 * design objects with SwFrom.Read, and checks flags on the first curve. The fixed-line test reads
 * the sketch twice, once before and once after adding the sgFIXED constraint, with a new
 * EntityCache for each read. Python objects are only touched while the GIL is held.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        [Test]
        public void FixedLine_ReadBackBeforeAndAfterFix()
        {
            using var fixture = new SketchFixture(_swApp);
            // Coordinates are in metres, so this line runs from the origin to 100 mm by 50 mm.
            SketchSegment line = fixture.SketchMgr.CreateLine(0,0,0, 0.100,0.050,0);

            Assert.That(HasRelationType(line, (int)swSketchRelationType_e.swSketchREL_FIX), Is.False, "Line should not have fixed relation before sgFIXED");

            // The fixture also serves as the sketch context for every read below.
            SketchContext ctx = fixture;

            // --- Round 1: Before fix ---
            {
                // Each round builds its own cache, so the second read starts from an empty one.
                EntityCache cache1 = new EntityCache();
                using (Py.GIL())
                {
                    dynamic design1 = SwFrom.Read(fixture.ActiveSketch, ctx, cache1);
                    dynamic firstLine = GetFirstCurve(design1);
                    // A None value for fixed counts as false instead of failing the cast.
                    bool fixedBefore = firstLine.@fixed != null && (bool)firstLine.@fixed;
                    Assert.That(fixedBefore, Is.False, "design.Line.fixed should be false before sgFIXED");
                }
            }

            // Clearing first and selecting without append leaves only this line selected when the
            // constraint is added.
            fixture.Doc.ClearSelection2(true);
            line.Select4(false, null);
            fixture.Doc.SketchAddConstraints("sgFIXED");
            // Clears the selection again so no selection is left over for the rest of the test.
            fixture.Doc.ClearSelection2(true);

            Assert.That(HasRelationType(line, (int)swSketchRelationType_e.swSketchREL_FIX), Is.True, "Line should have fixed relation after sgFIXED");

            // --- Round 2: After fix ---
            {
                EntityCache cache2 = new EntityCache();
                using (Py.GIL())
                {
                    dynamic design2 = SwFrom.Read(fixture.ActiveSketch, ctx, cache2);
                    dynamic firstLine = GetFirstCurve(design2);
                    // The cast has no None guard here, so a missing value fails the test.
                    Assert.That((bool)firstLine.@fixed, Is.True, "design.Line.fixed should be true after sgFIXED");
                }
            }
        }

        [Test]
        public void ReadSketch_PlainLine_HasNeitherConstructionNorCenterline()
        {
            using var fixture = new SketchFixture(_swApp);

            fixture.SketchMgr.CreateLine(0, 0, 0, 0.100, 0, 0);

            SketchContext ctx = fixture;
            EntityCache cache = new EntityCache();

            using (Py.GIL())
            {
                dynamic design = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
                dynamic firstLine = GetFirstCurve(design);
                // None is treated as false for both flags, as in the fixed check.
                bool constrFlag = firstLine.construction != null && (bool)firstLine.construction;
                bool centerFlag = firstLine.centerline != null && (bool)firstLine.centerline;

                Assert.That(constrFlag, Is.False,
                    "Plain line should have construction = false");
                Assert.That(centerFlag, Is.False,
                    "Plain line should have centerline = false");
            }
        }
    }
}
