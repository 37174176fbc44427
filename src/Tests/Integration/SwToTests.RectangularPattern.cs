/*
 * Checks that converting a design-module sketch into the active CAD sketch turns a rectangular
 * pattern constraint into real geometry and relations. The test builds three circles as Python
 * objects. It makes the first circle the parent and the other two the children of a one-direction
 * pattern along a slanted construction line. It then hands the sketch to SwTo.Add with a fresh
 * EntityCache. Finally it reads the sketch segments back to count arcs and lines, compares the
 * sorted arc centres with the expected spots, and counts distinct relations of the pattern type.
 */
using NUnit.Framework;
using System;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void CreateRectangularPatternConstraint_CreatesPatternRelations()
        {
            // Expected centres in model units; each step is (15, 20), whose length is 25, matching
            // the spacing given to the pattern spec below.
            var expectedCenters = new[] { (0.0, 0.0), (15.0, 20.0), (30.0, 40.0) };

            // The fixture supplies the active sketch and its distinct relations for the later
            // checks and is disposed at the end of the test.
            using (var fixture = new SketchFixture(_swApp))
            {
                // Declared outside the inner block so the built sketch stays reachable after dm is
                // disposed at that block's closing brace.
                dynamic sketch;
                {
                    using var dm = DesignModule.Acquire();
                    sketch = dm.Module.Sketch();
                    dynamic p1 = dm.Module.Point(
                        id: "center1", x: 0, y: 0, z: 0);
                    sketch.add(p1);
                    dynamic c1 = dm.Module.Circle(id: "circle1", center: p1, radius: 10);
                    sketch.add(c1);
                    dynamic p2 = dm.Module.Point(
                        id: "center2", x: 15, y: 20, z: 0);
                    sketch.add(p2);
                    dynamic c2 = dm.Module.Circle(id: "circle2", center: p2, radius: 10);
                    sketch.add(c2);
                    dynamic p3 = dm.Module.Point(
                        id: "center3", x: 30, y: 40, z: 0);
                    sketch.add(p3);
                    dynamic c3 = dm.Module.Circle(id: "circle3", center: p3, radius: 10);
                    sketch.add(c3);

                    dynamic directionStart = dm.Module.Point(
                        id: "dir_start", x: 0, y: 0, z: 0);
                    dynamic directionEnd = dm.Module.Point(
                        id: "dir_end", x: 15, y: 20, z: 0);
                    // The direction line is passed only to the pattern spec and is never added to
                    // sketch, which is why zero lines are expected later.
                    dynamic directionLine = dm.Module.Line(
                        id: "dir_line", start: directionStart, end: directionEnd, construction: true);

                    // Python.NET lists carry the parents, the children and one suppressed flag per
                    // instance: three flags for one parent plus two children.
                    var parents = new PyList();
                    parents.Append((PyObject)c1);
                    var children = new PyList();
                    children.Append((PyObject)c2);
                    children.Append((PyObject)c3);
                    var suppressed = new PyList();
                    suppressed.Append(false.ToPython());
                    suppressed.Append(false.ToPython());
                    suppressed.Append(false.ToPython());

                    // With spacing 25 along direction (15, 20), the unit step is (0.6, 0.8), so
                    // copies land at (15, 20) and (30, 40), matching the circles already added.
                    dynamic firstSpec = dm.Module.LinearPatternSpec(quantity: 3, distance: 25.0, symmetric: false, direction: directionLine);
                    // A second direction with a single instance, zero distance and no direction
                    // line keeps the pattern one-dimensional.
                    dynamic secondSpec = dm.Module.LinearPatternSpec(quantity: 1, distance: 0.0, symmetric: false, direction: null);

                    dynamic pattern = dm.Module.RectangularPatternConstraint(
                        id: "pattern1",
                        parents: parents,
                        children: children,
                        suppressed: suppressed,
                        distance_type: dm.Module.PatternDistanceType.SPACING,
                        first: firstSpec,
                        second: secondSpec);

                    sketch.add(pattern);
                }

                var cache = new EntityCache();
                SwTo.Add(sketch, fixture, cache);

                // Count circles — should have 3 (parent + 2 pattern copies)
                var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
                int circleCount = 0;
                int lineCount = 0;
                // If no segments come back, both counts stay 0, so the circle assertion fails
                // before the later loop would read segments.
                if (segments != null)
                {
                    foreach (var seg in segments)
                    {
                        if (seg is SketchArc) circleCount++;
                        if (seg is SketchLine) lineCount++;
                    }
                }
                Assert.That(circleCount, Is.EqualTo(3), "Expected 3 circles (parent + 2 pattern copies)");
                Assert.That(lineCount, Is.EqualTo(0), "The direction isn't drawn");
                
                // Center of the expected positions
                // Circle 0 at (0, 0), Circle 1 at (15, 20), Circle 2 at (30, 40)
                double tol = UnitConverter.ToMeters(2.0); // allow inference error
                // Centres are collected from every arc; the count assertion above guarantees three
                // entries for the index loop below.
                var positions = new System.Collections.Generic.List<(double X, double Y)>();
                foreach (var seg in segments)
                {
                    if (seg is SketchArc arc)
                    {
                        var cp = arc.GetCenterPoint2() as SketchPoint;
                        positions.Add((cp.X, cp.Y));
                    }
                }
                // Sort by X to compare in order
                positions.Sort((a, b) => a.X.CompareTo(b.X));
                // The expected X values 0, 15 and 30 already rise, so after the sort index i pairs
                // each arc with its copy; expected values go through the same ToMeters conversion
                // as the tolerance.
                for (int i = 0; i < expectedCenters.Length; i++)
                {
                    Assert.That(positions[i].X, Is.EqualTo(UnitConverter.ToMeters(expectedCenters[i].Item1))
                        .Within(tol),
                        $"Circle {i} should lie along the angled direction");
                    Assert.That(positions[i].Y, Is.EqualTo(UnitConverter.ToMeters(expectedCenters[i].Item2))
                        .Within(tol), 
                        $"Circle {i} should lie along the angled direction");
                }

                // ---- Verify the data structure has the pattern ----
                // Use distinct relations instead of visual relations
                const int patternRelationType = 57;
                var distinctRels = fixture.GetDistinctRelations();
                int patternRelationCount = 0;
                // Each distinct relation is compared by its type code against the constant above.
                foreach (SketchRelation rel in distinctRels)
                {
                    if (rel.GetRelationType() == patternRelationType)
                        patternRelationCount++;
                }
                
                // The match count is logged beside the total so a failing check below can be
                // diagnosed.
                Log.Info($"rectPattern distinct patternRelationCount={patternRelationCount}, total={distinctRels.Count}");
                Assert.That(patternRelationCount, Is.GreaterThanOrEqualTo(1),
                    "Expected at least 1 pattern relation");
            }
        }
    }
}
