/*
 * Checks that reading a live sketch through SwFrom.Read turns repeated circles into the right
 * pattern constraints. Each check opens a SketchFixture, draws a seed circle and repeats it,
 * either through a helper or straight through the sketch manager. It then reads the active sketch
 * with a new EntityCache and checks the result, either as Python objects inside a GIL block or
 * through counting helpers elsewhere in the partial class. The using block disposes the fixture
 * when each check ends.
 */
using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using NUnit.Framework;
using Fennetec.Addin.SW.Conversion;

#nullable disable

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwFromTests
    {
        /// <summary>
        /// Draws a linear circle pattern stepping at <paramref name="angle"/>
        /// and checks that it reads as one rectangular pattern whose direction
        /// runs at that angle, with the direction and its end points kept out
        /// of the sketch.
        /// </summary>
        private void AssertDirectionOutOfTheSketch(double angle)
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                CreateLinearCirclePattern(fixture, angle, false);

                // The fixture serves both as the source of the active sketch and, cast, as the
                // read context.
                dynamic sketch = SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache());

                // The read result is a Python object, so every dynamic access to it below must run
                // while this GIL block is held.
                using (global::Python.Runtime.Py.GIL())
                {
                    dynamic builtins = global::Python.Runtime.Py.Import("builtins");
                    // The filtered values are copied into a Python list so that len and indexing
                    // by position work on them.
                    dynamic patterns = builtins.list(sketch.filter(DesignModule.Design.RectangularPatternConstraint).values());
                    Assert.That((int)builtins.len(patterns), Is.EqualTo(1),
                        "The sketch holds one linear pattern");

                    dynamic direction = patterns[0].first.direction;
                    dynamic start = direction.start;
                    dynamic end = direction.end;
                    // The slope must equal the input angle to within 1e-6, so the direction
                    // follows the line along which the circles step.
                    Assert.That((double)direction.angle(), Is.EqualTo(angle).Within(1e-6),
                        "The direction runs along the pattern");

                    // Exactly three curves, all circles and in this order, means no line for the
                    // direction was added among the sketch's curves.
                    Assert.That(GetCurveTypes(sketch), Is.EqualTo(new[] { "Circle", "Circle", "Circle" }),
                        "The sketch's curves are the three circles");

                    // Each of the direction and its two end points is looked up by id, so none of
                    // them may sit in the sketch as an entity of its own.
                    foreach (dynamic point in new object[] { direction, start, end })
                    {
                        string id = (string)point.id;
                        Assert.That((bool)sketch.contains(id), Is.False,
                            "The sketch doesn't hold " + id);
                    }
                }
            }
        }

        [Test]
        public void ReadSketch_CircularPattern_ProducesCircularPatternConstraint()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                CreateCircularCirclePattern(fixture);

                var sketch = SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache());

                var patterns = CountPatternConstraints(sketch);
                var circular = patterns.circular;
                Assert.That(patterns.counts.circular, Is.EqualTo(1), "Should produce 1 CircularPatternConstraint");
                Assert.That(circular.quantity, Is.EqualTo(4), "CircularPatternConstraint should have quantity=4");
                Assert.That(GetOmissions(sketch), Is.Empty, "A whole pattern read should note no omission");
                AssertPicklesUnsuppressed(sketch, "CircularPatternConstraint", 4);
            }
        }

        [Test]
        public void ReadSketch_TwoInstanceCircularPattern_DetectsAsCircular()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(0.05, 0, 0, 0.01);
                fixture.Doc.ClearSelection2(true);
                circle.Select4(false, null);

                // Two instances half a turn apart could also pass for a two-step straight line, so
                // the check below also requires that no rectangular pattern is reported.
                fixture.SketchMgr.CreateCircularSketchStepAndRepeat(0.05, 0, 2, Math.PI, true, "",
                    false, false, false);

                var sketch = SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache());
                var counts = CountPatternConstraints(sketch).counts;
                Assert.That(counts.circular, Is.EqualTo(1), "Should be detected as CircularPatternConstraint");
                Assert.That(counts.rectangular, Is.EqualTo(0), "Should NOT be detected as RectangularPatternConstraint");
            }
        }

        [Test]
        public void ReadSketch_TwoInstanceCircularPattern_SpansItsOneStep()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(0.05, 0, 0, 0.01);
                fixture.Doc.ClearSelection2(true);
                circle.Select4(false, null);
                // 60° apart: the gaps are 60° and 300°, and the pattern spans the 60° one.
                fixture.SketchMgr.CreateCircularSketchStepAndRepeat(0.05, Math.PI, 2, Math.PI / 3, true, "",
                    false, false, false);

                var info = GetCircularPatternInfo(
                    SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache()));
                Assert.That(info, Is.Not.Null, "Should detect a CircularPatternConstraint");
                Assert.That(info.Value.spanAngle, Is.EqualTo(Math.PI / 3).Within(0.01));
            }
        }

        [Test]
        public void ReadSketch_CircularPattern_StraddlingPiBoundary()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(-0.05, 0, 0, 0.01);
                fixture.Doc.ClearSelection2(true);
                circle.Select4(false, null);

                // 40° between instances.
                double spacing = 0.6981317007977318;
                // Three instances at 40° steps leave two steps between the first and the last.
                fixture.SketchMgr.CreateCircularSketchStepAndRepeat(0.05, 0, 3, spacing, true, "",
                    false, false, false);

                // The helper yields null when it finds no circular pattern. Otherwise it gives the
                // instance count and then the total angle in radians.
                var info = GetCircularPatternInfo(
                    SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache()));
                Assert.That(info, Is.Not.Null, "Should detect a CircularPatternConstraint");
                Assert.That(info.Value.instances, Is.EqualTo(3));
                // Here 2 × 0.698 gives about 1.396 rad. The tolerance of 0.05 rad is roughly 2.9°.
                Assert.That(info.Value.spanAngle, Is.EqualTo(spacing * 2).Within(0.05),
                    "Total angle should be 80° (2 steps of 40°)");
            }
        }

        [Test]
        public void ReadSketch_CircularPattern_PartialArc349()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(0.05, 0, 0, 0.01);
                fixture.Doc.ClearSelection2(true);
                circle.Select4(false, null);

                double spacing = 2.030399696486737;
                fixture.SketchMgr.CreateCircularSketchStepAndRepeat(0.07, 0, 4, spacing, true, "",
                    false, false, false);

                string name = circle.GetName();
                fixture.SketchMgr.EditCircularSketchStepAndRepeat(0.07, 0, -4, spacing, true, "",
                    false, false, true, name + "_");
                fixture.Doc.ClearSelection2(true);

                var info = GetCircularPatternInfo(
                    SwFrom.Read(fixture.ActiveSketch, (SketchContext)fixture, new EntityCache()));
                Assert.That(info, Is.Not.Null, "Should detect a CircularPatternConstraint");
                Assert.That(info.Value.instances, Is.EqualTo(4));

                // Four instances span three steps, so the expected total is three spacings, the
                // roughly 349° named in the message.
                double expectedTotal = spacing * 3;
                Assert.That(info.Value.spanAngle, Is.EqualTo(expectedTotal).Within(0.05),
                    "Total angle should be ~349°");
            }
        }
    }
}
