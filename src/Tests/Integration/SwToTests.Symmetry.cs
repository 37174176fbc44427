/*
 * Builds a scripted sketch of two lines mirrored across a vertical centerline, with a symmetry
 * constraint, converts it into a live CAD sketch and checks the relations that result. The
 * scripted sketch is built inside the module scope but converted only after that scope closes.
 */
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateSymmetryConstraint_CreatesSymmetricRelation()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Declared outside the module scope so the finished sketch can still be converted
                // after that scope ends.
                dynamic sketch;
                using (var dm = DesignModule.Acquire())
                {
                    dynamic module = dm.Module;
                    sketch = module.Sketch();

                    var pa = module.Point(id: "a1", x: 10, y: 0, z: 0);
                    var pa2 = module.Point(id: "a2", x: 30, y: 0, z: 0);
                    var lineA = module.Line(id: "lineA", start: pa, end: pa2);
                    sketch.add(lineA);

                    // Line B mirrors line A across x=0, running from x=-10 to x=-30 against 10 to
                    // 30.
                    var pb = module.Point(id: "b1", x: -10, y: 0, z: 0);
                    var pb2 = module.Point(id: "b2", x: -30, y: 0, z: 0);
                    var lineB = module.Line(id: "lineB", start: pb, end: pb2);
                    sketch.add(lineB);

                    var s1 = module.Point(id: "s1", x: 0, y: -20, z: 0);
                    var s2 = module.Point(id: "s2", x: 0, y: 20, z: 0);
                    // The axis lies on x=0, which is the mirror line between the two lines.
                    var axis = module.Line(id: "axis", start: s1, end: s2, centerline: true);
                    sketch.add(axis);

                    var sym1 = module.SymmetryConstraint(id: "sym1", first: lineA, second: lineB, symmetry_line: axis);
                    sketch.add(sym1);
                }

                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                // Passes if any relation in the sketch reports type 11.
                Assert.That(GetRelationTypes(fixture), Does.Contain(11), "Should create a symmetric relation (type 11)");
            }
        }
    }
}
