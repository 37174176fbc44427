/*
 * Builds two fitted splines that share an end point in a Python-side sketch model, joins them with
 * a G2 smooth constraint, and writes the model into a live SOLIDWORKS sketch through SwTo.Add. The
 * relation type codes then on the fixture's sketch are checked for the expected one and against
 * the unwanted one. SwFrom.Read then converts the active sketch back into a Python model, whose
 * constraints are scanned for a SmoothConstraint that carries G2.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Integration tests for SwTo.
    /// </summary>
    public partial class SwToTests
    {
        /// <summary>
        /// A G2 smooth constraint between two fitted splines must be created in SolidWorks as an
        /// EQUALTANGENT relation (type 62), never as C3TOUCH (type 83), and must read back as G2.
        /// </summary>
        [Test]
        public void CreateSmoothG2_RoundTripsAsG2()
        {
            using (SketchFixture fixture = new SketchFixture(_swApp))
            {
                // Declared outside the DesignModule scope so the finished model can still be
                // passed to SwTo.Add after that scope is disposed.
                dynamic sketch;
                using (DesignModule designModule = DesignModule.Acquire())
                {
                    dynamic module = designModule.Module;
                    sketch = module.Sketch();
                    dynamic p1 = module.Point(id: "p1", x: 0, y: 0, z: 0);
                    dynamic p2 = module.Point(id: "p2", x: 20, y: 30, z: 0);
                    dynamic p3 = module.Point(id: "p3", x: 50, y: 20, z: 0);
                    dynamic p4 = module.Point(id: "p4", x: 80, y: 40, z: 0);
                    dynamic p5 = module.Point(id: "p5", x: 100, y: 30, z: 0);

                    dynamic sc1 = module.SplineControl(point: p1);
                    dynamic sc2 = module.SplineControl(point: p2);
                    dynamic sc3 = module.SplineControl(point: p3);

                    dynamic s1 = module.FittedSpline(id: "s1", controls: new object[] { sc1, sc2, sc3 });
                    sketch.add(s1);

                    // Reusing p3, the last control of s1, makes s2 start exactly where s1 ends,
                    // giving the two splines the shared joint that the smooth constraint acts on.
                    dynamic sc4 = module.SplineControl(point: p3);
                    dynamic sc5 = module.SplineControl(point: p4);
                    dynamic sc6 = module.SplineControl(point: p5);

                    dynamic s2 = module.FittedSpline(id: "s2", controls: new object[] { sc4, sc5, sc6 });
                    sketch.add(s2);

                    dynamic smooth = module.SmoothConstraint(id: "sm1", first: s1, second: s2,
                        smooth_type: module.SmoothType.G2);
                    sketch.add(smooth);
                }

                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);
                // Both containment assertions below work on the relation type codes gathered from
                // the fixture after the write.
                var types = GetRelationTypes(fixture);
                Assert.That(types, Does.Contain(62),
                    "Should create EQUALTANGENT (62)");
                Assert.That(types, Does.Not.Contain(83),
                    "G2 should NOT create C3TOUCH (83)");

                // And the same physical relation must read back as G2.
                dynamic readBack = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());
                // Attribute access on the returned Python objects, such as constraints, __class__
                // and smooth_type, happens while the GIL is held.
                using (Py.GIL())
                {
                    bool found = false;
                    foreach (dynamic c in readBack.constraints.values())
                    {
                        // Constraints are matched by Python class name, so other kinds of
                        // constraint read back from the sketch are skipped.
                        if ((string)c.__class__.__name__ == "SmoothConstraint")
                        {
                            found = true;
                            string smoothTypeName = c.smooth_type?.name;
                            Assert.That(smoothTypeName, Is.EqualTo("G2"),
                                "Round-trip should preserve G2");
                        }
                    }
                    // Without this flag, a read-back with no SmoothConstraint would pass, because
                    // the loop itself asserts nothing in that case.
                    Assert.That(found, Is.True, "Should read back a SmoothConstraint");
                }
            }
        }
    }
}
