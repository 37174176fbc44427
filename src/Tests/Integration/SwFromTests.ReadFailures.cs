/*
 * Exercises the sketch reader against a live SOLIDWORKS session through SketchFixture, checking
 * what SwRegistry.FromSw and SwFrom.Read leave behind when part of a read throws. Each test builds
 * its own fixture in a using declaration, so the sketch it draws is disposed when the test ends.
 * Faults are injected in two ways: a transparent proxy passed in place of the sketch, and a Python
 * function swapped in for the design module's Circle constructor and restored in a finally block.
 * Python objects are handled while the GIL or the DesignModule.Acquire scope is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Reader-side tests: <c>SwFrom.Read</c> on real sketches.
    /// </summary>
    public partial class SwFromTests
    {
        [Test]
        public void ReadEllipse_GetSketchPoints2Throws_CachesNoEllipse()
        {
            // An ellipse whose sketch points cannot be read must not have been cached. Caching it would let
            // a later construction commit a half-survivable ellipse the constraints were not checked
            // against -- and the half-survivable ellipse would be silently wrong.
            using var fixture = new SketchFixture(_swApp);
            // Arguments are centre, a major-axis point and a minor-axis point in metres, giving
            // semi-axes of 0.03 and 0.015 m about (0.05, 0.05).
            var ellipse = fixture.SketchMgr.CreateEllipse(0.05, 0.05, 0, 0.08, 0.05, 0, 0.05, 0.065, 0);
            // The transparent proxy is cast to the interop Sketch type so SketchContext accepts
            // it. Going by the test name, its point query is expected to throw with the message
            // asserted below.
            var throwingSketch = (SolidWorks.Interop.sldworks.Sketch)new ThrowingSketch().GetTransparentProxy();
            var context = new SketchContext(fixture.App, fixture.Doc, throwingSketch);
            var cache = new EntityCache();

            // FromSw runs inside the scope returned by DesignModule.Acquire, which is disposed
            // when the block ends.
            using (DesignModule.Acquire())
            {
                // Act + Assert
                var error = Assert.Throws<InvalidOperationException>(() => SwRegistry.FromSw(ellipse, context, cache));
                Assert.That(error.Message, Does.Contain("The sketch fails on purpose"));

                // Both the ellipse entry and the axis-owner record are checked, because leaving
                // either one behind would count as a partial cache.
                Assert.That(cache.Contains(ellipse), Is.False, "A read that threw should cache no ellipse");
                Assert.That(cache.HasEllipseAxisOwners, Is.False);

                // The same cache is read again with the working fixture as context. The True
                // asserts then show that the earlier False results came from the failure, not from
                // a cache that cannot hold ellipses.
                SwRegistry.FromSw(ellipse, fixture, cache);

                Assert.That(cache.Contains(ellipse), Is.True);
                Assert.That(cache.HasEllipseAxisOwners, Is.True);
            }
        }

        [Test]
        public void FromSw_DocumentWithNoConverter_Throws()
        {
            // The error names the [SwFrom] attribute, so the missing converter can be found from the message alone.
            using var fixture = new SketchFixture(_swApp);

            // The document object itself is passed as the entity, and no converter is registered
            // for that type.
            var error = Assert.Throws<NotSupportedException>(
                () => SwRegistry.FromSw(fixture.Doc, fixture, new EntityCache()));

            Assert.That(error.Message, Does.Contain("No [SwFrom] converter for SolidWorks type"));
        }

        [Test]
        public void ReadSketch_PatternMemberThrows_DropsThePattern()
        {
            using var fixture = new SketchFixture(_swApp);
            CreateLinearCirclePattern(fixture, 0, false);
            // The GIL is held until the test ends, because the returned model is inspected as a
            // Python object.
            using var _ = Py.GIL();

            // Act
            var (model, logged, buildCalls) = ReadSketchWithFailingConstructor(
                fixture, "Circle", false, true);

            // Assert
            Assert.That(model, Is.Not.Null, "A skipped pattern member should not fail the read");
            Assert.That(GetCurveTypes(model), Is.EqualTo(new[] { "Circle", "Circle" }),
                "The two circles that read stay in the sketch");
            int patternConstraints = CountPatternConstraints(model).counts.rectangular;
            Assert.That(patternConstraints, Is.EqualTo(0),
                "The short pattern should not be rebuilt");
            Assert.That(logged.Count(line => line.Contains("Dropped a native linear sketch pattern with 2 copies")), Is.EqualTo(1),
                "The dropped pattern should log one ERROR line");
            // Three is the count the read is expected to reach when it carries on past the raising
            // circle.
            Assert.That(buildCalls, Is.EqualTo(3), "The read should go past the raising circle to the other two");

            // A read that skips an entity — one whose own read threw, and one the drop took with it —
            // must say so in the model's OMISSIONS. Absent OMISSIONS is the signal that every entity
            // read, so a skip without a note reads as if the whole sketch came across.
            Assert.That(GetOmissions(model), Is.EqualTo(new[]
            {
                $"a segment of type {(int)SolidWorks.Interop.swconst.swSketchSegments_e.swSketchARC}: its read threw",
                "a native linear sketch pattern with 2 copies: it could not be rebuilt",
            }), "Both the skipped circle and the pattern it left short should be noted");
        }

        [Test]
        public void ReadSketch_FirstOffsetCopyThrows_MeasuresTheSurvivingCopy()
        {
            // The distance off a circle is measured to its newest copy. When an earlier copy fails to read,
            // the offset constraint and the measurement must follow the copy that read, not the skipped one.
            static double RadiusMm(object copy) =>
                Fennetec.Addin.SW.Conversion.UnitConverter.ToMm(((SolidWorks.Interop.sldworks.ISketchArc)copy).GetRadius());

            using var fixture = new SketchFixture(_swApp);
            // Radii that round to distinct sketch values, so the fault can single out one copy.
            var circle = fixture.SketchMgr.CreateCircleByRadius(
                0, 0, 0, 0.020);
            // Each pass offsets the original circle, so it ends with two copies tied to the same
            // source.
            foreach (double offsetRadius in new[] { 0.005, 0.010 })
            {
                // The offset acts on the current selection, so each pass reselects only the
                // original circle and not the copy made by the previous pass.
                fixture.Doc.ClearSelection2(true);
                circle.Select4(false, null);
                Assert.That(fixture.SketchMgr.SketchOffset2(offsetRadius, false, true, 0, 0, false),
                    Is.True, "SOLIDWORKS should offset the circle");
            }
            fixture.Doc.ClearSelection2(true);

            // Arrange -- the copies the real offset chain tied, in creation order, and how far each sits.
            var copiesBySource = SwFrom.GroupCopiesBySource(
                fixture, SwFrom.SketchRelations(fixture.ActiveSketch),
                (int)SolidWorks.Interop.swconst.swSketchRelationType_e.swSketchREL_OFFSET);
            Assert.That(copiesBySource, Has.Count.EqualTo(1), "Both offsets tie a copy to the one circle");
            var copies = copiesBySource.Values.Single().Copies;
            Assert.That(copies, Has.Count.EqualTo(2), "The circle has two offset copies");
            double firstRadius = RadiusMm(copies[0]);    // created first -- the one that fails to read
            double newestRadius = RadiusMm(copies[1]);   // created last -- the one the measurement names
            // SOLIDWORKS radii are in metres, so the 0.020 circle is 20 mm. Whichever side the
            // 0.010 offset falls, the newest copy is at 10 or 30 mm, which gives an expected
            // distance of 10 mm.
            double expectedDistance = Math.Abs(newestRadius - Fennetec.Addin.SW.Conversion.UnitConverter.ToMm(0.020));

            using var gil = Py.GIL();
            PyObject design = (PyObject)DesignModule.Design;
            using PyObject original = design.GetAttr("Circle");
            using PyModule scope = Py.CreateScope();
            scope.Set("original", original);
            scope.Set("faulted_radius", firstRadius);
            // The wrapper compares kwargs['radius'] to the first copy's radius within 1e-6 and
            // raises only for that copy, passing every other call to the original constructor. It
            // therefore relies on the reader passing radius by keyword.
            scope.Exec(
                "def raise_faulted_copy(*args, **kwargs):\n" +
                "  if abs(kwargs['radius'] - faulted_radius) < 1e-6:\n" +
                "    raise RuntimeError('Circle fails on purpose')\n" +
                "  return original(*args, **kwargs)\n");
            using PyObject raisingConstructor = scope.Get("raise_faulted_copy");
            // The patch replaces Circle on the shared design module, so the finally block must
            // restore it, or later tests would construct through the raising wrapper.
            design.SetAttr("Circle", raisingConstructor);
            try
            {
                // Act
                var model = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());

                Assert.That(model, Is.Not.Null, "The sketch should read");
                var offsetConstraints = new List<dynamic>();
                // Constraints are picked out by Python class name, so each collected item is an
                // OffsetConstraint rather than a circle.
                foreach (dynamic constraint in ((dynamic)model).constraints.values())
                    if ((string)constraint.__class__.__name__ == "OffsetConstraint")
                        offsetConstraints.Add(constraint);
                // Assert -- the constraint and the measurement follow the copy that read.
                Assert.That(offsetConstraints, Has.Count.EqualTo(1),
                    "The surviving copy keeps its offset constraint");
                dynamic builtins = Py.Import("builtins");
                // len is called through the Python builtins because children is a Python sequence.
                Assert.That((int)builtins.len(offsetConstraints[0].children), Is.EqualTo(1),
                    "Only the copy that read is a child");
                Assert.That((double)offsetConstraints[0].children[0].radius, Is.EqualTo(newestRadius).Within(1e-6),
                    "The child is the surviving copy");
                // The distance is derived from the newest copy's radius. If it had been measured
                // to the skipped first copy, it would be off by that copy's radius difference.
                Assert.That((double)offsetConstraints[0].distance, Is.EqualTo(expectedDistance).Within(1e-6),
                    "The distance is the surviving copy's, not the skipped copy's");
            }
            finally
            {
                design.SetAttr("Circle", original);
            }
        }
    }
}
