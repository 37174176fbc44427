/*
 * Tests how SolidWorks sketch geometry is read into Python objects, using a centerline drawn in a
 * fresh sketch through a disposable fixture. The test first checks the raw segment's flags. It
 * then runs SwFrom.Read with a new entity cache and inspects the first resulting curve while
 * holding the Python GIL. Static helpers pull out the first curve, the omission strings and the
 * curve class names from a reading, and a Sketch proxy type is declared for synthetic sketches.
 */
using System.Collections.Generic;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Integration tests for SwFrom.cs — verifies that raw SolidWorks sketch
    /// entities are read into Python objects with correct attributes.
    /// Requires SolidWorks installed.
    /// </summary>
    public partial class SwFromTests
    {
        // ── Edge case: centerline ────────────────────────────────────

        /// <summary>
        /// Verify CreateCenterLine produces an entity with ConstructionGeometry=true.
        /// This is the raw SW API contract we depend on for converter construction flag.
        /// </summary>
        [Test]
        public void ReadSketch_Centerline_HasCenterlineButNotConstruction()
        {
            // The using block disposes the fixture when the test ends, whether it passes or fails.
            using (var fixture = new SketchFixture(_swApp))
            {
                // Create centerline: first call on fresh sketch — verify raw API contract
                SketchSegment centerline = fixture.SketchMgr.CreateCenterLine(0, 0, 0, 0.1, 0, 0);
                // Together the two raw checks pin down the converter's input: ConstructionGeometry
                // is set and Style is not the centre style. The later asserts require centerline
                // true and construction false from that same input.
                Assert.That(centerline.ConstructionGeometry, Is.True,
                    "RAW: CreateCenterLine should produce ConstructionGeometry=true");
                Assert.That(centerline.Style, Is.Not.EqualTo((int)swLineStyles_e.swLineCENTER),
                    "RAW: CreateCenterLine should NOT produce Style=LINESTYLE_CENTER (that value marks construction lines in part sketches)");

                // Read through converter and verify design-ready output
                var ctx = (SketchContext)fixture;
                // A new cache per test keeps entities from other readings out of this one.
                var cache = new EntityCache();

                // The Python objects returned by the reader are only touched while this GIL handle
                // is held.
                using (Py.GIL())
                {
                    dynamic reading = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
                    // The centerline is the only segment drawn, so the first curve read is taken
                    // as it.
                    dynamic curve = GetFirstCurve(reading);

                    // A flag that reads back as null counts as false instead of reaching the bool
                    // cast.
                    bool isConstruction = curve.construction != null && (bool)curve.construction;
                    bool isCenterline = curve.centerline != null && (bool)curve.centerline;

                    Assert.That(isCenterline, Is.True, "Centerline should have centerline = true");
                    Assert.That(isConstruction, Is.False, "Centerline should have construction = false");
                }
            }
        }

        // ── Missing field guard tests (synthetic sketch) ─────────────

        /// <summary>
        /// Proxy standing in for a Sketch.
        /// </summary>
        private sealed partial class ThrowingSketch : System.Runtime.Remoting.Proxies.RealProxy
        {
            /// <summary>
            /// The proxy reports the Sketch interface as the type it stands for.
            /// </summary>
            public ThrowingSketch() : base(typeof(SolidWorks.Interop.sldworks.Sketch)) { }
        }

        /// <summary>
        /// Helper to check if this segment has a specific relation type.
        /// </summary>
        private static bool HasRelationType(SketchSegment seg, int type)
        {
            // Anything that is not an object array, null included, gives false. Items that are not
            // SketchRelation are skipped, and the first match returns true at once.
            var rels = seg.GetRelations() as object[];
            if (rels == null) return false;
            foreach (object r in rels)
            {
                if (r is SketchRelation rel && rel.GetRelationType() == type)
                    return true;
            }
            return false;
        }

        // ── Helpers ──────────────────────────────────────────────────

        private static dynamic GetFirstCurve(dynamic sketch)
        {
            // Returning from inside the using still disposes the GIL handle. An empty curves
            // mapping falls through to null.
            using (Py.GIL())
            {
                foreach (dynamic c in sketch.curves.values())
                    return c;
            }
            return null;
        }

        private static List<string> GetOmissions(dynamic designSketch)
        {
            var result = new List<string>();
            using (Py.GIL())
            {
                // Each omission is cast to string and kept in the order Python yields it.
                foreach (dynamic o in designSketch.read_omissions)
                    result.Add((string)o);
            }
            return result;
        }

        private static List<string> GetCurveTypes(dynamic designSketch)
        {
            var types = new List<string>();
            using (Py.GIL())
            {
                foreach (dynamic c in designSketch.curves.values())
                    types.Add((string)c.__class__.__name__);
            }
            return types;
        }
    }
}
