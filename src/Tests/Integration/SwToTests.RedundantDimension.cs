/*
 * Draws a closed 0.1 by 0.05 rectangle in a fresh sketch, dimensions its top line, then registers
 * the sketch to get a token and opens a transaction with it. A dimension built through the Python
 * design module is offered for the bottom line; the test expects a null result, the new dimension
 * present as driven, and after the abort only the first dimension and all four lines. The helpers
 * read sketch state back through the API for these checks.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using System.Collections.Generic;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        /// <summary>
        /// Collects the distinct relation type codes found on every segment of the active sketch; a
        /// missing sketch or segment list yields an empty set.
        /// </summary>
        private static HashSet<int> GetRelationTypes(SketchFixture fixture)
        {
            var types = new HashSet<int>();
            var sketch = fixture.ActiveSketch;
            var segs = sketch?.GetSketchSegments() as object[];
            if (segs == null) return types;
            foreach (var s in segs)
            {
                if (!(s is SketchSegment seg)) continue;
                var rels = seg.GetRelations() as object[];
                if (rels == null) continue;
                foreach (var r in rels)
                {
                    if (r is SketchRelation rel) types.Add(rel.GetRelationType());
                }
            }
            return types;
        }

        [Test]
        public void AddEntity_RedundantDimension_ReturnsNull_AndTheRollbackRemovesIt()
        {
            // Saves the current value of the dimension-input preference toggle before turning it
            // off, so the outer finally can put back whatever the user had.
            bool toggleBefore = _swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate);
            _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false);
            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    // The lines go top, right, bottom, left, each starting where the last ended,
                    // so the corners join.
                    var segments = new[] {
                        fixture.SketchMgr.CreateLine(0, 0.05, 0, 0.1, 0.05, 0),
                        fixture.SketchMgr.CreateLine(0.1, 0.05, 0, 0.1, 0, 0),
                        fixture.SketchMgr.CreateLine(0.1, 0, 0, 0, 0, 0),
                        fixture.SketchMgr.CreateLine(0, 0, 0, 0, 0.05, 0)
                    };
                    fixture.Doc.ClearSelection2(true);
                    // Only the top line is selected, so AddDimension2 dimensions it; the point
                    // (0.05, 0.07) sits above the line's midpoint, at y 0.05.
                    segments[0].Select4(false, null);
                    fixture.Doc.AddDimension2(0.05, 0.07, 0);
                    fixture.Doc.ClearSelection2(true);

                    string token = SketchContextRegistry.Register(fixture);
                    try
                    {
                        Assert.That(
                            CadTransaction.Start(token, true), Is.True, "Start should succeed"
                        );

                        Assert.That(
                            AddBottomLineDimension(fixture, token), Is.Null, "Redundant dimension should return null"
                        );

                        // True means the dimension is not driven. So { true, false } reads as the
                        // top dimension still driving and the added one present but driven.
                        Assert.That(
                            DimensionsDriving(fixture), Is.EquivalentTo(new[] { true, false }),
                            "The rejected dimension should stay, driven, until the rollback"
                        );
                        Assert.That(
                            CadTransaction.Abort(), Is.True, "Abort should succeed"
                        );
                        Assert.That(
                            DimensionsDriving(fixture), Is.EqualTo(new[] { true }),
                            "The rollback should remove the rejected dimension and keep the top one"
                        );
                        Assert.That(SketchLineCount(fixture), Is.EqualTo(4), "The rectangle should remain");
                        return;
                    }
                    finally
                    {
                        // Runs even when an assert throws before Abort, so a transaction still
                        // open is handled before the token is unregistered.
                        CadTransaction.ReleaseAbandoned();
                        SketchContextRegistry.Unregister(token);
                    }
                }
            }
            finally
            {
                // Restores the saved toggle value whether or not the fixture or the asserts fail.
                _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, toggleBefore);
            }
        }

        private static object AddBottomLineDimension(SketchFixture fixture, string token)
        {
            // Every Python call in this method must hold the GIL, which is released when the using
            // block ends.
            using (Py.GIL())
            {
                dynamic design = Py.Import("design.design");
                var cache = new EntityCache();
                dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, fixture, cache);
                dynamic bottom = null;
                double lowestCenter = double.MaxValue;
                // Picks the line with the lowest mean y. For this rectangle the centres are 0.05,
                // 0.025, 0 and 0.025, so the third line wins. A strict less-than keeps the first
                // line on a tie.
                foreach (dynamic line in Lines(designSketch))
                {
                    double center = ((double)line.start.y + (double)line.end.y) / 2.0;
                    if (center < lowestCenter)
                    {
                        lowestCenter = center;
                        bottom = line;
                    }
                }
                Assert.That(bottom, Is.Not.Null, "Expected the bottom line in the read sketch");
                // The bottom line's width is already fixed by the top dimension and the closed
                // shape, so this extra dimension is the one that over-defines the sketch.
                dynamic entity = design.LinearDimension(
                    first: bottom.start,
                    second: bottom.end,
                    orientation: design.LinearOrientation.ALIGNED,
                    value: 100.0,
                    is_driving: true,
                    text_position: design.EphemeralPoint(x: 50, y: -20, z: 0));
                // The same cache object filled by the read is handed to the add call.
                return SketchIO.AddEntity(entity, token, cache);
            }
        }

        /// <summary>
        /// Walks the feature's display dimensions in their linked order, giving one flag per
        /// dimension; an empty list means none was found.
        /// </summary>
        private static List<bool> DimensionsDriving(SketchFixture fixture)
        {
            var list = new List<bool>();
            var feat = fixture.ActiveSketch as Feature;
            var disp = feat?.GetFirstDisplayDimension() as DisplayDimension;
            while (disp != null)
            {
                var dim = disp.GetDimension2(0);
                list.Add(dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven);
                disp = feat.GetNextDisplayDimension(disp) as DisplayDimension;
            }
            return list;
        }

        /// <summary>
        /// Counts only SketchLine segments, so points or arcs in the sketch don't change the
        /// result; a null segment list counts as zero.
        /// </summary>
        private static int SketchLineCount(SketchFixture fixture)
        {
            var sketch = fixture.ActiveSketch;
            var segs = sketch.GetSketchSegments() as object[] ?? new object[0];
            int count = 0;
            foreach (var s in segs)
            {
                if (s is SketchLine) count++;
            }
            return count;
        }
    }
}
