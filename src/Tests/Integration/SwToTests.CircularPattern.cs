/*
 * Checks that converting a scripted sketch into a live SolidWorks sketch reproduces a three-circle
 * circular pattern. It computes the expected centers on a 40-unit circle around (25, 15), then
 * builds matching design objects and a pattern constraint inside a DesignModule scope. The sketch
 * goes to SwTo.Add together with a fresh EntityCache. The test then reads back the fixture's
 * active sketch, counts its arcs, matches each arc center to an expected center, and looks for a
 * relation of the pattern type.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        /// <summary>
        /// Test create_circular_pattern_constraint creates proper circular pattern.
        /// </summary>
        [Test]
        public void CreateCircularPatternConstraint_CreatesCircularPattern()
        {
            double cx = 25.0;
            double cy = 15.0;
            double radius = 40.0;
            double startAngle = 37.0 * Math.PI / 180.0; // 37 degrees
            int count = 3;
            // Three copies spaced 120 degrees apart cover the full circle. The constraint below
            // receives a total sweep of step * (count - 1), which is 240 degrees.
            double step = 120.0 * Math.PI / 180.0; // 120 degrees

            // Calculate expected positions manually
            var expectedCenters = new (double, double)[count];
            for (int i = 0; i < count; i++)
            {
                // The angles are 37, 157 and 277 degrees, giving centers of about (56.94, 39.07),
                // (-11.82, 30.63) and (29.87, -24.70).
                double angle = startAngle + i * step;
                expectedCenters[i] = (cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle));
            }

            using (var sketchFixture = new SketchFixture(_swApp))
            {
                // Declared outside the DesignModule block so the sketch can still be passed to
                // SwTo.Add after dm is disposed.
                dynamic sketch;

                using (var dm = DesignModule.Acquire())
                {
                    dynamic design = dm.Module;

                    sketch = design.Sketch();

                    var pcenter = design.Point(id: "pcenter", x: cx, y: cy, z: 0);
                    sketch.add(pcenter);

                    var cc1 = design.Point(id: "cc1", x: expectedCenters[0].Item1, y: expectedCenters[0].Item2, z: 0);
                    sketch.add(cc1);
                    var circ1 = design.Circle(id: "circle1", center: cc1, radius: 7);
                    sketch.add(circ1);

                    var cc2 = design.Point(id: "cc2", x: expectedCenters[1].Item1, y: expectedCenters[1].Item2, z: 0);
                    sketch.add(cc2);
                    var circ2 = design.Circle(id: "circle2", center: cc2, radius: 7);
                    sketch.add(circ2);

                    var cc3 = design.Point(id: "cc3", x: expectedCenters[2].Item1, y: expectedCenters[2].Item2, z: 0);
                    sketch.add(cc3);
                    var circ3 = design.Circle(id: "circle3", center: cc3, radius: 7);
                    sketch.add(circ3);

                    // circle1 is the only parent and circle2 and circle3 are its pattern children,
                    // so the three circles together match quantity 3.
                    var parents = new PyList();
                    parents.Append((PyObject)circ1);

                    var children = new PyList();
                    children.Append((PyObject)circ2);
                    children.Append((PyObject)circ3);

                    var suppressed = new PyList();
                    // Holds one false entry for each of the three pattern instances.
                    for (int i = 0; i < count; i++)
                    {
                        suppressed.Append(false.ToPython());
                    }

                    var circularPattern = design.CircularPatternConstraint(
                        id: "circ_pat",
                        parents: parents,
                        children: children,
                        suppressed: suppressed,
                        center: pcenter,
                        quantity: count,
                        angle: step * (count - 1),
                        symmetric: false);
                    sketch.add(circularPattern);
                }

                // A new cache is created for this conversion, so it starts with no entries from
                // earlier sketches.
                var entityCache = new EntityCache();

                // Convert the Python sketch into the SolidWorks sketch
                SwTo.Add(sketch, sketchFixture, entityCache);

                var activeSketch = sketchFixture.ActiveSketch;
                var sketchSegments = activeSketch.GetSketchSegments() as object[];
                Assert.That(sketchSegments, Is.Not.Null);

                // Count segments
                int arcCount = 0;
                int lineCount = 0;
                // Full circles are returned by the SolidWorks API as SketchArc segments, so
                // arcCount is the number of circles.
                foreach (var segment in sketchSegments)
                {
                    if (segment is SketchArc)
                    {
                        arcCount++;
                    }
                    else if (segment is SketchLine)
                    {
                        lineCount++;
                    }
                }

                // Verify the expected number of circles were created
                Assert.That(arcCount, Is.EqualTo(count), $"Expected {count} circles");

                // Verify circle centers match expected values with tolerance (2mm)
                double tolerance = UnitConverter.ToMeters(2);
                int matchCount = 0;

                foreach (var segment in sketchSegments)
                {
                    if (segment is SketchArc arc)
                    {
                        // The center point's coordinates come back in the sketch's internal units.
                        // The expected values are converted with the same UnitConverter call
                        // before they are compared.
                        var center = arc.GetCenterPoint2() as SketchPoint;
                        double x = center.X;
                        double y = center.Y;

                        // Each center should match one of the expected centers
                        foreach (var expCenter in expectedCenters)
                        {
                            double expX = UnitConverter.ToMeters(expCenter.Item1);
                            double expY = UnitConverter.ToMeters(expCenter.Item2);

                            // An arc matches only when both X and Y are within tolerance of the
                            // same expected center.
                            if (Math.Abs(x - expX) < tolerance && Math.Abs(y - expY) < tolerance)
                            {
                                matchCount++;
                                // Stops after the first match, so each arc adds at most one to
                                // matchCount.
                                break;
                            }
                        }
                    }
                }

                Assert.That(matchCount, Is.EqualTo(count), "Each circle center should match an expected position");

                // Verify pattern relation was created
                const int circularPatternRelationType = 57;
                // Relations are taken from the fixture's distinct list, and each is checked
                // against the relation type number declared above.
                List<SketchRelation> relations = sketchFixture.GetDistinctRelations();
                int patternRelationCount = 0;

                foreach (var relation in relations)
                {
                    // The test passes if one or more relations of this type exist. Any other
                    // relations in the sketch are ignored.
                    if (relation.GetRelationType() == circularPatternRelationType)
                    {
                        patternRelationCount++;
                    }
                }

                // Should have at least 1 pattern relation
                Assert.That(patternRelationCount, Is.GreaterThanOrEqualTo(1), "Expected at least 1 pattern relation");
            }
        }
    }
}
