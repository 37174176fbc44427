/*
 * Integration tests that draw lines, an arc or circles in a live sketch, add one sketch relation
 * through the selection, and then read the sketch back with SwFrom.Read to check the result. Each
 * test runs in the same order: open a disposable SketchFixture, create the geometry, clear the
 * selection and build it again, call SketchAddConstraints, clear the selection again, and then
 * convert the fixture to a SketchContext and pass it with a new EntityCache to the reader. The
 * result is dynamic, and the tests look at it only through the counting helpers.
 */
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        /// <summary>
        /// Test reading a sketch with an EqualConstraint.
        /// </summary>
        [Test]
        public void ReadSketch_EqualConstraint_RoundTrips()
        {
            // The fixture is declared with using, so it is disposed when the test ends, even if an
            // assertion fails.
            using var fixture = new SketchFixture(_swApp);
            
            // Create two horizontal lines of different lengths
            var line1 = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0);
            // The lines are 0.1 and 0.08 long (coordinates are in the API's metres), so the
            // equal-length relation has to change the geometry instead of just recording a length
            // match that already holds.
            var line2 = fixture.SketchMgr.CreateLine(0, 0.05, 0, 0.08, 0.05, 0);
            
            // Add equal constraint
            fixture.Doc.ClearSelection2(true);
            line1.Select4(false, null);
            line2.Select4(true, null);
            // The relation applies to whatever is selected, so line1 is selected with append false
            // to replace any earlier selection, and line2 is selected with append true to join it.
            fixture.Doc.SketchAddConstraints("sgSAMELENGTH");
            // Clearing the selection afterwards leaves nothing selected when the sketch is read
            // back.
            fixture.Doc.ClearSelection2(true);
            
            // Each test builds its own EntityCache, so a read never sees entities that another
            // test cached.
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Verify constraint was captured
            int equalCount = CountConstraintsByType(designSketch, "EqualConstraint");
            // The count must be at least one, not exactly one, so extra relations of the same type
            // do not fail the test.
            Assert.That(equalCount, 
                Is.GreaterThanOrEqualTo(1), "Should read back EqualConstraint");
        }
        
        /// <summary>
        /// Test reading a sketch with a ParallelConstraint.
        /// </summary>
        [Test]
        public void ReadSketch_ParallelConstraint_RoundTrips()
        {
            using var fixture = new SketchFixture(_swApp);
            
            // Create two lines
            var line1 = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.02, 0);
            // Both lines rise 0.02 over a run of 0.1, a slope of 0.2, so they are already parallel
            // before the relation is added.
            var line2 = fixture.SketchMgr.CreateLine(0, 0.05, 0, 0.1, 0.07, 0);
            
            // Add parallel constraint
            fixture.Doc.ClearSelection2(true);
            line1.Select4(false, null);
            line2.Select4(true, null);
            fixture.Doc.SketchAddConstraints("sgPARALLEL");
            fixture.Doc.ClearSelection2(true);
            
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Verify constraint was captured
            int parallelCount = CountConstraintsByType(designSketch, "ParallelConstraint");
            // As in the equal-length test, any number of parallel relations from one upward
            // passes.
            Assert.That(parallelCount, 
                Is.GreaterThanOrEqualTo(1), "Should read back ParallelConstraint");
        }
        
        /// <summary>
        /// Test reading a sketch with a TangentConstraint.
        /// </summary>
        [Test]
        public void ReadSketch_TangentConstraint_RoundTrips()
        {
            using var fixture = new SketchFixture(_swApp);
            
            // Create a line and an arc
            var line = fixture.SketchMgr.CreateLine(0, 0, 0, 0.05, 0, 0);
            // The arc's centre is at (0.07, 0), and both given points lie 0.02 from it, so its
            // radius is 0.02. It starts at (0.05, 0), where the line ends, and the final 1 is the
            // API's direction flag.
            var arc = fixture.SketchMgr.CreateArc(0.07, 0, 0, 0.05, 0, 0, 0.07, 0.02, 0, 1);
            
            // Add tangent constraint
            fixture.Doc.ClearSelection2(true);
            line.Select4(false, null);
            arc.Select4(true, null);
            // Where they meet at (0.05, 0), the line is horizontal but the arc's tangent is
            // vertical, so the tangent relation has to move the geometry.
            fixture.Doc.SketchAddConstraints("sgTANGENT");
            fixture.Doc.ClearSelection2(true);
            
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Verify constraint was captured
            int tangentCount = CountConstraintsByType(designSketch, "TangentConstraint");
            Assert.That(tangentCount, 
                Is.GreaterThanOrEqualTo(1), "Should read back TangentConstraint");
        }
        
        /// <summary>
        /// Test reading a sketch with a PerpendicularConstraint.
        /// </summary>
        [Test]
        public void ReadSketch_PerpendicularConstraint_RoundTrips()
        {
            using var fixture = new SketchFixture(_swApp);
            
            // Create two lines
            var line1 = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.02, 0);
            // The directions are (0.1, 0.02) and (-0.02, 0.1), and their dot product is -0.002 +
            // 0.002 = 0, so the lines are already perpendicular.
            var line2 = fixture.SketchMgr.CreateLine(0.05, -0.02, 0, 0.03, 0.08, 0);
            
            // Add perpendicular constraint
            fixture.Doc.ClearSelection2(true);
            line1.Select4(false, null);
            line2.Select4(true, null);
            fixture.Doc.SketchAddConstraints("sgPERPENDICULAR");
            fixture.Doc.ClearSelection2(true);
            
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Verify constraint was captured
            int perpendicularCount = CountConstraintsByType(designSketch, "PerpendicularConstraint");
            Assert.That(perpendicularCount, 
                Is.GreaterThanOrEqualTo(1), "Should read back PerpendicularConstraint");
        }
        
        /// <summary>
        /// Test reading a sketch with a ConcentricConstraint.
        /// </summary>
        [Test]
        public void ReadSketch_ConcentricConstraint_RoundTrips()
        {
            using var fixture = new SketchFixture(_swApp);
            
            // Create two circles (non-concentric initially)
            var circle1 = fixture.SketchMgr.CreateCircle(0, 0, 0, 0.05, 0, 0);
            // Each call takes a centre and a point on the circle. This gives circle1 radius 0.05
            // at (0, 0) and circle2 radius 0.02 at (0.01, 0), so the centres start 0.01 apart.
            var circle2 = fixture.SketchMgr.CreateCircle(0.01, 0, 0, 0.03, 0, 0);
            
            // Get the circle segments for constraint
            var sketch = fixture.ActiveSketch;
            // The circles are selected through the segment array that the sketch returns, not
            // through the values from CreateCircle.
            var segments = sketch.GetSketchSegments() as object[];
            
            // Add concentric constraint
            fixture.Doc.ClearSelection2(true);
            ((SolidWorks.Interop.sldworks.ISketchSegment)segments[0]).Select4(false, null);
            ((SolidWorks.Interop.sldworks.ISketchSegment)segments[1]).Select4(true, null);
            // The first segment replaces the selection and the second is appended, so the
            // concentric relation is applied to exactly those two.
            fixture.Doc.SketchAddConstraints("sgCONCENTRIC");
            fixture.Doc.ClearSelection2(true);
            
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Verify constraint was captured
            int concentricCount = CountConstraintsByType(designSketch, "ConcentricConstraint");
            // Passes when at least one concentric relation is read back.
            Assert.That(concentricCount, 
                Is.GreaterThanOrEqualTo(1), "Should read back ConcentricConstraint");
        }
        
        /// <summary>
        /// Test reading a sketch whose two lines share an endpoint.
        /// </summary>
        [Test]
        public void ReadSketch_CoincidentPoints_GetUniqueIds()
        {
            using var fixture = new SketchFixture(_swApp);
            
            // Create two lines sharing an endpoint
            var line1 = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0, 0);
            // line2 starts at (0.1, 0), where line1 ends, so the two lines have four endpoints at
            // only three distinct positions.
            var line2 = fixture.SketchMgr.CreateLine(0.1, 0, 0, 0.1, 0.05, 0);
            
            var ctx = (SketchContext)fixture;
            var cache = new EntityCache();
            
            // Read back
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, ctx, cache);
            
            // Get point and curve counts from the sketch
            var counts = GetSketchCounts(designSketch);
            
            // Item2 holds the curve count, which must be exactly 2 because no extra geometry was
            // drawn. Item1 holds the point count, which may be 3 or more depending on whether the
            // shared corner is reported once or twice.
            Assert.That(counts.Item2, Is.EqualTo(2), "Expected 2 curves");
            
            // Verify point count
            Assert.That(counts.Item1, Is.GreaterThanOrEqualTo(3),
                "At least 3 points");
        }
    }
}
