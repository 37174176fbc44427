/*
 * Builds a sketch of two fitted splines and a G3 smooth constraint through the Python design
 * module, then writes it into the fixture's live sketch with a fresh entity cache. It checks the
 * native relation codes and reads the sketch back to confirm the constraint kept its G3 level. The
 * Python objects are built in one scope, and the read-back results are walked while holding the
 * Python lock.
 */
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateSmoothG3_RoundTripsAsG3()
        {
            using (var fx = new SketchFixture(_swApp))
            {
                // Declared outside the using block so the built sketch can still be passed to
                // SwTo.Add after the module scope closes.
                dynamic sketch;
                using (var design = DesignModule.Acquire())
                {
                    dynamic model = design.Module;
                    sketch = model.Sketch();
                    dynamic p1 = model.Point(id: "p1", x: 0, y: 0, z: 0);
                    dynamic p2 = model.Point(id: "p2", x: 20, y: 30, z: 0);
                    dynamic p3 = model.Point(id: "p3", x: 50, y: 20, z: 0);
                    dynamic p4 = model.Point(id: "p4", x: 80, y: 40, z: 0);
                    dynamic p5 = model.Point(id: "p5", x: 100, y: 30, z: 0);
                    dynamic h1 = model.SplineControl(point: p1);
                    dynamic h2 = model.SplineControl(point: p2);
                    dynamic h3 = model.SplineControl(point: p3);
                    dynamic sp1 = model.FittedSpline(id: "s1", controls: new object[] { h1, h2, h3 });
                    sketch.add(sp1);
                    // A second control on the same point p3 makes the first spline end where the
                    // second begins, giving the smooth constraint a shared joint.
                    dynamic h3b = model.SplineControl(point: p3);
                    dynamic h4 = model.SplineControl(point: p4);
                    dynamic h5 = model.SplineControl(point: p5);
                    dynamic sp2 = model.FittedSpline(id: "s2", controls: new object[] { h3b, h4, h5 });
                    sketch.add(sp2);
                    dynamic sm1 = model.SmoothConstraint(
                        id: "sm1",
                        first: sp1,
                        second: sp2,
                        smooth_type: model.SmoothType.G3);
                    sketch.add(sm1);
                }

                // Write
                var cache = new EntityCache();
                SwTo.Add(sketch, fx, cache);

                // Verify native state
                var types = GetRelationTypes(fx);
                // Both relation codes must be present, so a G3 joint is expected to produce more
                // than one native relation.
                Assert.That(types, Does.Contain(62),
                    "Should create EQUALTANGENT (62)");
                Assert.That(types, Does.Contain(83),
                    "G3 should create C3TOUCH (83)");

                // Read back
                var cache2 = new EntityCache();
                dynamic result = SwFrom.Read(fx.ActiveSketch, fx, cache2);
                using (Py.GIL())
                {
                    bool found = false;
                    foreach (dynamic c in result.constraints.values())
                    {
                        // Constraints are matched by their Python class name, and every match must
                        // report G3.
                        if ((string)c.__class__.__name__ == "SmoothConstraint")
                        {
                            found = true;
                            Assert.That((string)c.smooth_type?.name, Is.EqualTo("G3"),
                                "Round-trip should preserve G3");
                        }
                    }
                    // Without this check, an empty or unmatched constraint list would pass
                    // silently.
                    Assert.That(found, Is.True, "Should read back a SmoothConstraint");
                }
            }
        }
    }
}
