/*
 * Integration tests that draw an entity in a live SolidWorks sketch, define a dimension on it
 * through the scripted design model, and check that the geometry resizes to match. The arc test
 * draws inside a SketchFixture, whose using block bounds the sketch's lifetime. It then passes
 * AddDimension a callback that receives the design module and the sketch as read back through the
 * Python bridge, and returns the dimension to add. The six linear tests each choose only an
 * orientation, the expected SolidWorks dimension type and a measure over the x and y offsets. They
 * pass these to two shared helpers, one for a line and one for two unconnected points.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        [Test]
        public void AddEntity_DiameterDimensionOnAnArc_SetsTheDiameter()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // CreateArc takes the centre, start and end points in metres, plus a direction (1
                // is counterclockwise). The centre (0.03, 0.03) and start (0.05, 0.03) give a 0.02
                // m, or 20 mm, radius, so reaching 30 mm shows that the dimension changed the arc.
                var sketchArc = (SketchArc)fixture.SketchMgr.CreateArc(
                    0.03, 0.03, 0, 0.05, 0.03, 0, 0.03, 0.05, 0,
                    1
                );

                var dimension = AddDimension(fixture, (design, sketch) =>
                {
                    // Match the arc by the class name the bridge reports.
                    dynamic arc = null;
                    // The loop has no break, so it keeps the last match; only one arc is drawn, so
                    // that match is this arc.
                    foreach (dynamic entity in sketch.curves.values())
                    {
                        if ((string)entity.__class__.__name__ == "Arc")
                        {
                            arc = entity;
                        }
                    }

                    // Asserting inside the callback stops the test before a dimension is built on
                    // a null entity.
                    Assert.That(arc, Is.Not.Null, "Expected the arc in the read sketch");
                    return design.DiameterDimension(
                        entity: arc,
                        value: 60.0,
                        is_driving: true,
                        text_position: design.EphemeralPoint(x: 60, y: 60, z: 0)
                    );
                });

                Assert.That(dimension, Is.Not.Null, "AddEntity should create the dimension");
                Assert.That(dimension.Diametric, Is.True, "The dimension should show as a diameter");
                // GetRadius returns metres, so the value is converted to millimetres first; a 60
                // mm diameter halves to the expected 30 mm.
                Assert.That(UnitConverter.ToMm(sketchArc.GetRadius()), Is.EqualTo(30.0).Within(1e-6),
                    "A 60 mm diameter should give the arc a 30 mm radius");
            }
        }

        [Test]
        public void AddEntity_RadialDimensionOnACircle_SetsTheRadius()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // An 8 mm radius driven to 9 mm; 9 mm set as a diameter would leave 4.5 mm.
                var circle = (SketchArc)fixture.SketchMgr.CreateCircleByRadius(0.03, 0.03, 0, 0.008);
                var dimension = AddDimension(fixture, (design, sketch) =>
                {
                    dynamic entity = null;
                    foreach (var curve in sketch.curves.values())
                        if ((string)curve.__class__.__name__ == "Circle") entity = curve;
                    Assert.That(entity, Is.Not.Null, "Expected the circle in the read sketch");
                    return design.RadialDimension(entity: entity, value: 9.0, is_driving: true,
                        text_position: design.EphemeralPoint(x: 50, y: 50, z: 0));
                });

                Assert.That(dimension, Is.Not.Null, "AddEntity should create the dimension");
                Assert.That(UnitConverter.ToMm(circle.GetRadius()), Is.EqualTo(9.0).Within(1e-6));
            }
        }

        [Test]
        public void AddEntity_AlignedLinearDimension_SetsTheLineLength()
        {
            // Aligned measures the true length, so offsets of 48 and 64 give sqrt(2304 + 4096) =
            // 80.
            AssertLinearDimensionDrivesLine(
                design => design.LinearOrientation.ALIGNED,
                swDimensionType_e.swLinearDimension,
                valueMm: 80.0,
                measure: (dx, dy) => Math.Sqrt((dx * dx) + (dy * dy)));
        }

        [Test]
        public void AddEntity_HorizontalLinearDimension_SetsTheLineWidth()
        {
            // Horizontal compares only |dx|, so the line's vertical offset does not affect the
            // check.
            AssertLinearDimensionDrivesLine(
                design => design.LinearOrientation.HORIZONTAL,
                swDimensionType_e.swHorLinearDimension,
                valueMm: 60.0,
                measure: (dx, dy) => Math.Abs(dx));
        }

        [Test]
        public void AddEntity_VerticalLinearDimension_SetsTheLineHeight()
        {
            AssertLinearDimensionDrivesLine(
                design => design.LinearOrientation.VERTICAL,
                swDimensionType_e.swVertLinearDimension,
                valueMm: 70.0,
                measure: (dx, dy) => Math.Abs(dy));
        }

        [Test]
        public void AddEntity_LinearDimensionBetweenUnconnectedPoints_SetsTheirDistance()
        {
            // Unlike the line tests, the point tests pass no expected length, but they reuse the
            // same three measures.
            AssertPointDimensionDrivesPoints(
                design => design.LinearOrientation.ALIGNED,
                swDimensionType_e.swLinearDimension,
                measure: (dx, dy) => Math.Sqrt((dx * dx) + (dy * dy)));
        }

        [Test]
        public void AddEntity_HorizontalDimensionBetweenUnconnectedPoints_SetsTheirWidth()
        {
            AssertPointDimensionDrivesPoints(
                design => design.LinearOrientation.HORIZONTAL,
                swDimensionType_e.swHorLinearDimension,
                measure: (dx, dy) => Math.Abs(dx));
        }

        [Test]
        public void AddEntity_VerticalDimensionBetweenUnconnectedPoints_SetsTheirHeight()
        {
            AssertPointDimensionDrivesPoints(
                design => design.LinearOrientation.VERTICAL,
                swDimensionType_e.swVertLinearDimension,
                measure: (dx, dy) => Math.Abs(dy));
        }
    }
}
