/*
 * Draws two sketch lines, adds a driving 30 mm linear dimension from the first line's end to the
 * second's start through a dynamic design callback, then checks the dimension, the measured point
 * gap and the dimension type. Callers supply the orientation, the expected type and how x and y
 * gaps combine into one distance.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        private void AssertPointDimensionDrivesPoints(Func<dynamic, dynamic> orientation, swDimensionType_e type, Func<double, double, double> measure)
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var lineA = (SketchLine)fixture.SketchMgr.CreateLine(0.01, 0.01, 0, 0.03, 0.015, 0);
                var lineB = (SketchLine)fixture.SketchMgr.CreateLine(0.05, 0.03, 0, 0.07, 0.032, 0);
                var dim   = AddDimension(fixture, (dynamic design, dynamic sketch) =>
                {
                    List<dynamic> lines = Lines(sketch);
                    // Sorting by start x makes lines[0] the line starting at 0.01 (lineA) and
                    // lines[1] the one at 0.05 (lineB), whatever order Lines returns.
                    lines.Sort((p, q) => ((double)p.start.x).CompareTo((double)q.start.x));
                    return design.LinearDimension(
                        first:       lines[0].end,
                        second:      lines[1].start,
                        orientation: orientation(design),
                        value:       30.0,
                        is_driving:  true,
                        text_position: design.EphemeralPoint(x: 40, y: 30, z: 0));
                });
                AssertDrivingDimension(dim, 30.0);

                // Points are read after the dimension is added because the driving dimension moves
                // them; their coordinates are in metres, so ToMm converts the gaps before
                // measuring.
                var p1 = (SketchPoint)lineA.GetEndPoint2();
                var p2 = (SketchPoint)lineB.GetStartPoint2();
                Assert.That(
                    measure(UnitConverter.ToMm(p2.X - p1.X), UnitConverter.ToMm(p2.Y - p1.Y)),
                    Is.EqualTo(30.0).Within(1E-6), "The two points should be moved to the value");
                Assert.That(dim.Type2, Is.EqualTo((int)type), "Unexpected dimension type");
            }
        }
    }
}
