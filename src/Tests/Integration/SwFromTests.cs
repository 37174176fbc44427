/*
 * Integration tests that draw entities in a live sketch through a SketchFixture, sometimes add a
 * relation by selecting entities and calling SketchAddConstraints, then pass the sketch to
 * SwFrom.Read and assert on the dynamic result it returns. Each test disposes its own fixture
 * through a using declaration and builds a fresh context and EntityCache for its single read.
 */
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
  [TestFixture]
  [Category("Integration")]
  public partial class SwFromTests
  {
    /// <summary>
    /// The SolidWorks application instance that every test opens its fixture against.
    /// </summary>
    private readonly ISldWorks _swApp;

    public SwFromTests(ISldWorks swApp)
    {
      _swApp = swApp;
    }

    [Test]
    public void ReadSketch_WithTriangleAndArc_ReturnsCorrectCounts()
    {
      using var fixture = new SketchFixture(_swApp);

      // Draw a triangle + small arc
      fixture.SketchMgr.CreateLine(0,0,0, 0.1,0,0);
      // Coordinates are in meters; 0.0866 is about 0.1 times sqrt(3)/2, so the three lines form an
      // equilateral triangle of side 0.1 that closes back at the origin.
      fixture.SketchMgr.CreateLine(0.1,0,0, 0.05,0.0866,0);
      fixture.SketchMgr.CreateLine(0.05,0.0866,0, 0,0,0);
      
      // The center is (0.15, 0.05), the start is 0.02 to its right and the end 0.02 above it, with
      // direction 1 (counterclockwise), giving a quarter arc of radius 0.02 drawn clear of the
      // triangle.
      fixture.SketchMgr.CreateArc(0.15,0.05,0, 0.17,0.05,0, 0.15,0.07,0, 1);

      // Read back
      var ctx = (SketchContext)fixture;
      var cache = new EntityCache();
      
      dynamic result = SwFrom.Read(fixture.ActiveSketch, ctx, cache);

      var counts = GetSketchCounts(result);

      Assert.That(counts.Item1, Is.GreaterThanOrEqualTo(6), "At least 6 points");
      // Unlike the point check, this count is exact: three lines plus one arc.
      Assert.That(counts.Item2, Is.EqualTo(4), "4 curves (3 lines + 1 arc)");
      
      Assert.That(GetOmissions(result), Is.Empty, "A whole read should note no omission");
      // Reading an attribute of the Python-side result needs the GIL, which is held until this
      // block ends.
      using (global::Python.Runtime.Py.GIL()) {
        Assert.That((bool)result.partially_read, Is.False);
      }
    }

    [Test]
    public void ReadSketch_WithHorizontalConstraint_ConvertsConstraint()
    {
      using var fixture = new SketchFixture(_swApp);

      var line = fixture.SketchMgr.CreateLine(0,0,0, 0.1,0,0);
      
      // Select and add horizontal constraint
      fixture.Doc.ClearSelection2(true);
      line.Select4(false, null);
      // The relation applies to the current selection, which is just the line after the clear and
      // the replacing select.
      fixture.Doc.SketchAddConstraints("sgHORIZONTAL");
      fixture.Doc.ClearSelection2(true);

      var ctx = (SketchContext)fixture;
      var cache = new EntityCache();
      
      dynamic result = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
      
      var counts = GetSketchCounts(result);

      // The check is "at least" one, so relations beyond the added one do not fail it.
      Assert.That(counts.Item3, Is.GreaterThanOrEqualTo(1), "At least 1 constraint");
    }

    [Test]
    public void ReadSketch_MidpointConstraint_RoundTrips()
    {
      using var fixture = new SketchFixture(_swApp);

      var line = fixture.SketchMgr.CreateLine(0,0,0, 0.1,0,0);
      var point = fixture.SketchMgr.CreatePoint(0.05, 0, 0); // Midpoint roughly
      
      fixture.Doc.ClearSelection2(true);
      point.Select4(false, null);
      line.Select4(true, null);
      // The point is selected first and the line appended with true, so the relation ties these
      // two entities.
      fixture.Doc.SketchAddConstraints("sgATMIDDLE");
      fixture.Doc.ClearSelection2(true);

      var ctx = (SketchContext)fixture;
      var cache = new EntityCache();
      
      dynamic result = SwFrom.Read(fixture.ActiveSketch, ctx, cache);

      int middlePointCount = CountConstraintsByType(result, "MidpointConstraint");
      Assert.That(middlePointCount, Is.GreaterThanOrEqualTo(1), "Should read back MidpointConstraint");
    }

    [Test]
    public void ReadSketch_CoincidentCurveConstraint_RoundTrips()
    {
      using var fixture = new SketchFixture(_swApp);

      var line = fixture.SketchMgr.CreateLine(0,0,0, 0.1,0,0);
      var point = fixture.SketchMgr.CreatePoint(0.05, 0, 0);

      fixture.Doc.ClearSelection2(true);
      point.Select4(false, null);
      line.Select4(true, null);
      // This uses the same point-then-line selection as the midpoint test, but adds a coincident
      // relation.
      fixture.Doc.SketchAddConstraints("sgCOINCIDENT");
      fixture.Doc.ClearSelection2(true);

      var ctx = (SketchContext)fixture;
      var cache = new EntityCache();
      
      dynamic result = SwFrom.Read(fixture.ActiveSketch, ctx, cache);

      // Constraints are matched by their type name string.
      int coincidentCount = CountConstraintsByType(result, "CoincidentCurveConstraint");
      Assert.That(coincidentCount, Is.GreaterThanOrEqualTo(1), "Should read back CoincidentCurveConstraint");
    }
  }
}
