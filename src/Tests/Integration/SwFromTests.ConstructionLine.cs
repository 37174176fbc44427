/*
 * Draws a 0.1-long line in a fresh sketch fixture, marks it as construction geometry with the
 * centre line style, and checks that the raw segment keeps both settings. It then reads the active
 * sketch into a Python dictionary under the GIL and checks that the first curve reports
 * construction but not centerline.
 */
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration;

/// <summary>
/// Integration tests for SwFrom.cs (SW → Python direction).
/// Validates snake_case dict structure from SW Sketch objects.
/// </summary>
public partial class SwFromTests
{
    // ============================================================
    // Construction line / Centerline
    // ============================================================

    [Test]
    public void ReadSketch_ConstructionLine_HasConstructionButNotCenterline()
    {
        // The using declaration disposes the fixture when the method returns.
        using var fixture = new SketchFixture(_swApp);
        var sketchMgr = fixture.SketchMgr;
        var seg = sketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0);
        seg.ConstructionGeometry = true;
        seg.Style = (int)swLineStyles_e.swLineCENTER;

        // Checking the raw segment first shows whether a failure comes from the API or from the
        // conversion.
        Assert.That(seg.ConstructionGeometry, Is.True, "RAW: ConstructionGeometry should stick");
        Assert.That(seg.Style, Is.EqualTo((int)swLineStyles_e.swLineCENTER), "RAW: Style should stick");
        var sketchCtx = (SketchContext)fixture;
        var cache = new EntityCache();

        // Every access to the dynamic Python objects must stay inside this GIL block.
        using (Py.GIL())
        {
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, sketchCtx, cache);
            dynamic firstLine = GetFirstCurve(designSketch);
            // construction
            bool isConstruction = firstLine.construction != null && (bool)firstLine.construction;
            // centerline
            bool isCenterline = firstLine.centerline != null && (bool)firstLine.centerline;
            // Because of the null checks, a missing key counts as false, so the centerline
            // assertion also passes when that key is absent.
            Assert.That(isConstruction, Is.True,
                "Construction line should have construction = true");
            Assert.That(isCenterline, Is.False,
                "Construction line should have centerline = false");
        }
    }
}
