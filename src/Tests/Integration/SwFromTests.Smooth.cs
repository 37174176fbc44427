/*
 * Checks that reading a sketch with two joined splines and a smoothness relation yields exactly
 * one SmoothConstraint of the right order. Each test draws the splines through a SketchFixture,
 * selects both and applies relations by name, then converts the active sketch with SwFrom.Read
 * into a Python design-sketch object. Two helpers walk that object's constraints under the Python
 * GIL, matching entries by Python class name.
 */
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        [Test]
        public void ReadSketch_SmoothG2_DetectsSmoothConstraint()
        {
            using var fixture = new SketchFixture(_swApp);

            // Flat x, y, z triples in meters, three points per spline; the first point of pts2
            // repeats the last point of pts1, so the splines meet at (0.05, 0.02, 0).
            double[] pts1 = new double[] { 0, 0, 0,  0.02, 0.03, 0,  0.05, 0.02, 0 };
            double[] pts2 = new double[] { 0.05, 0.02, 0,  0.08, 0.04, 0,  0.10, 0.03, 0 };

            var spline1 = fixture.SketchMgr.CreateSpline(pts1);
            var spline2 = fixture.SketchMgr.CreateSpline(pts2);

            // Select and apply equal curvature constraint
            fixture.Doc.ClearSelection2(true);
            spline1.Select4(false, null);
            spline2.Select4(true, null);
            // The relation applies to the current selection: the first Select4 replaces it (append
            // false) and the second adds to it (append true).
            fixture.Doc.SketchAddConstraints("sgEQUALCURVATURE");
            fixture.Doc.ClearSelection2(true);

            // Read sketch
            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, context, cache);

            // Count the smooth constraints
            int constraintCount = CountConstraintsByType(designSketch, "SmoothConstraint");
            // Counting only SmoothConstraint entries lets other relations the sketch may hold pass
            // without failing the test.
            Assert.That(constraintCount, Is.EqualTo(1), "Should detect exactly 1 smooth constraint");

            // Verify the smooth constraint has G2 type
            string smoothType = GetSmoothType(designSketch);
            Assert.That(smoothType, Is.EqualTo("G2"), "G2 constraint should have smooth_type G2");
        }

        [Test]
        public void ReadSketch_SmoothG3_DetectsSmoothConstraint()
        {
            using var fixture = new SketchFixture(_swApp);

            double[] pts1 = new double[] { 0, 0, 0,  0.02, 0.03, 0,  0.05, 0.02, 0 };
            double[] pts2 = new double[] { 0.05, 0.02, 0,  0.08, 0.04, 0,  0.10, 0.03, 0 };

            var spline1 = fixture.SketchMgr.CreateSpline(pts1);
            var spline2 = fixture.SketchMgr.CreateSpline(pts2);

            // Apply equal curvature constraint first
            fixture.Doc.ClearSelection2(true);
            spline1.Select4(false, null);
            spline2.Select4(true, null);
            // A curvature relation is applied first, then G3 is added to the same pair.
            fixture.Doc.SketchAddConstraints("sgEQUALCURVATURE");
            fixture.Doc.ClearSelection2(true);

            // Now select same segments and apply G3
            fixture.Doc.ClearSelection2(true);
            spline1.Select4(false, null);
            spline2.Select4(true, null);
            // With both relations on one joint, the test expects a single SmoothConstraint
            // reported as G3, not a G2 and a G3 side by side.
            fixture.Doc.SketchAddConstraints("sgG3TOUCH");
            fixture.Doc.ClearSelection2(true);

            // Read sketch
            var context = (SketchContext)fixture;
            var cache = new EntityCache();
            dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, context, cache);

            // Count the smooth constraints
            int constraintCount = CountConstraintsByType(designSketch, "SmoothConstraint");
            Assert.That(constraintCount, Is.EqualTo(1), "Should detect exactly 1 smooth constraint");

            // Verify it has G3 type, NOT G2 type
            string smoothType = GetSmoothType(designSketch);
            Assert.That(smoothType, Is.EqualTo("G3"), "Should be detected as G3, not G2");
        }

        private static int CountConstraintsByType(dynamic designSketch, string typeName)
        {
            int count = 0;
            // Every attribute read and iteration on the dynamic Python objects must happen while
            // the GIL is held.
            using (Py.GIL())
            {
                dynamic constraints = designSketch.constraints;
                // Iterates the dictionary's values, so each loop variable holds a constraint
                // object rather than its key.
                foreach (var constraint in constraints.values())
                {
                    // Matching on the exact class name means an object of a subclass with another
                    // name is not counted.
                    string className = constraint.__class__.__name__;
                    if (className == typeName)
                        count++;
                }
            }
            return count;
        }

        private static string GetSmoothType(dynamic designSketch)
        {
            using (Py.GIL())
            {
                dynamic constraints = designSketch.constraints;
                foreach (var constraint in constraints.values())
                {
                    string className = constraint.__class__.__name__;
                    // Only the first SmoothConstraint found is inspected.
                    if (className == "SmoothConstraint")
                    {
                        dynamic smooth = constraint.smooth_type;
                        // The "null" and "not found" strings make a failed assertion show whether
                        // the type was missing or no smooth constraint existed.
                        if (smooth == null)
                            return "null";
                        return (string)smooth.name;
                    }
                }
            }
            return "not found";
        }
    }
}
