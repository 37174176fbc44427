/*
 * Drives a live sketch through the design model and checks the native geometry that results. Each
 * case creates a native line or circle, reads the sketch into Python design objects under the GIL,
 * builds a new entity and writes it back with SketchIO.AddEntity. AddDimension and the center test
 * both register the sketch context for a token and unregister it in finally, so the token is valid
 * only inside those blocks. AssertLinearDimensionDrivesLine combines AddDimension with
 * AssertDrivingDimension and takes an orientation factory and a measure function, so one helper
 * serves several orientations.
 */
using System;
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Conversion.SwTo;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    public partial class SwToTests
    {
        /// <summary>
        /// Draws a diagonal line, adds a driving linear dimension with the given orientation
        /// and value to it, and checks the dimension's type and that the line now measures
        /// the value. "measure" turns the endpoint deltas in millimetres into the quantity
        /// the orientation dimensions.
        /// </summary>
        private void AssertLinearDimensionDrivesLine(
            Func<dynamic, dynamic> orientation,
            swDimensionType_e type,
            double valueMm,
            Func<double, double, double> measure)
        {
            // The fixture is disposed only when the method returns, so the line and the dimension
            // stay readable for the assertions below.
            using var fixture = new SketchFixture(_swApp);

            // A line off both world axes, so that what an orientation measures is not
            // accidentally the full distance between the endpoints.
            var line = (SketchLine)fixture.SketchMgr.CreateLine(0.010, 0.010, 0.0, 0.040, 0.050, 0.0);

            var dispDim = AddDimension(fixture, (design, sketch) =>
            {
                // The read sketch must hold exactly this one line, otherwise lines[0] could be
                // some other entity.
                List<dynamic> lines = Lines(sketch);
                Assert.That(lines.Count, Is.EqualTo(1), "Expected the line in the read sketch");
                var dLine = lines[0];

                // The measure function gets end minus start in millimetres, which is 30 and 40 for
                // this line before it moves, so a measure that returns one delta differs from the
                // 50 mm distance between the endpoints.
                return design.LinearDimension(
                    first: dLine.end, second: dLine.start, orientation: orientation(design), value: valueMm,
                    is_driving: true,
                    text_position: design.EphemeralPoint(x: 40, y: 20, z: 0));
            });

            // The endpoints are read after AddEntity, so they show where the driving dimension
            // moved the line.
            var start = (SketchPoint)line.GetStartPoint2();
            var end = (SketchPoint)line.GetEndPoint2();
            double measured = measure(
                UnitConverter.ToMm(end.X - start.X),
                UnitConverter.ToMm(end.Y - start.Y));

            AssertDrivingDimension(dispDim, valueMm);
            Assert.That(measured, Is.EqualTo(valueMm).Within(1e-6),
                "The line should be moved to the value");
            // The expected type comes from the caller, so each orientation is checked against its
            // own type code.
            Assert.That(dispDim.Type2, Is.EqualTo((int)type), "Unexpected dimension type");
        }

        /// <summary>
        /// Checks that the dimension exists, is driving and holds the value in millimetres.
        /// </summary>
        private static void AssertDrivingDimension(DisplayDimension dispDim, double valueMm)
        {
            Assert.That(dispDim, Is.Not.Null, "AddEntity should create the dimension");

            var dim = (Dimension)dispDim.GetDimension2(0);
            // Only the driven state fails here; any other DrivenState value passes as driving.
            Assert.That(dim.DrivenState, Is.Not.EqualTo((int)(swDimensionDrivenState_e.swDimensionDriven)),
                "The dimension should be driving");
            Assert.That(
                UnitConverter.ToMm(dim.SystemValue),
                Is.EqualTo(valueMm).Within(1e-6),
                "The dimension should hold the value");
        }

        /// <summary>
        /// Registers the fixture's sketch, reads it into the design model, lets build create a
        /// dimension from it and adds that dimension to the sketch with the dimension dialog
        /// suppressed.
        /// </summary>
        private DisplayDimension AddDimension(SketchFixture fixture, Func<dynamic, dynamic, dynamic> build)
        {
            // The fixture is converted once, so the same context object is both registered and
            // passed to the reader.
            var context = (SketchContext)fixture;
            string token = SketchContextRegistry.Register(context);
            try
            {
                // Both scopes close in reverse order when the block exits, before the finally
                // block unregisters the token.
                using (new SuppressDimensionDialogScope(_swApp))
                using (Py.GIL())
                {
                    dynamic design = Py.Import("design.design");
                    // One cache instance is shared by Read and AddEntity for the sketch objects
                    // that build works with.
                    var cache = new EntityCache();
                    dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, context, cache);

                    var dimension = build(design, designSketch);

                    // The as-cast returns null for any other result type, and
                    // AssertDrivingDimension then reports the dimension as missing.
                    return SketchIO.AddEntity(dimension, token, cache) as DisplayDimension;
                }
            }
            finally
            {
                // Unregistering in finally frees the token even when reading, building or adding
                // throws.
                SketchContextRegistry.Unregister(token);
            }
        }

        [Test]
        public void AddEntity_LinesFromAnExistingCenter_AreConnectedToIt()
        {
            // The circle's center is at (30, 30) mm and its radius is 10 mm.
            using var fixture = new SketchFixture(_swApp);

            // Deliberately away from the origin: with the circle centered away from (0, 0),
            // a relation made to the origin is not the connection the assertion below
            // requires.
            var circle = (SketchArc)fixture.SketchMgr.CreateCircleByRadius(0.030, 0.030, 0.0, 0.010);

            // The lines are added inside a transaction on the registered sketch context.
            string token = SketchContextRegistry.Register(fixture);
            try
            {
                // Lines are added only after Start returns true.
                Assert.That(CadTransaction.Start(token, false), Is.True, "Start should succeed");
                try
                {
                    AddLinesFromExistingCenter(fixture, token);
                }
                finally
                {
                    // Commit runs in finally, so the transaction is closed even if adding the
                    // lines throws.
                    CadTransaction.Commit();
                }
            }
            finally
            {
                SketchContextRegistry.Unregister(token);
            }

            // Each line's start point should be connected to the circle's center; the
            // failing message prints the sketch's relations.
            var center = (SketchPoint)circle.GetCenterPoint2();
            (string kind, double x, double y)[] ends =
            {
                ("right", 0.070, 0.030),
                ("up", 0.030, 0.070),
            };
            // Each expected end lies 40 mm from the center, to the right at (70, 30) mm and above
            // at (30, 70) mm, with the coordinates given in metres.
            foreach (var (kind, x, y) in ends)
            {
                var line = LineEndingAt(fixture, x, y);
                Assert.That(line, Is.Not.Null, $"Expected the {kind} line in the sketch");
                var start = (SketchPoint)line.GetStartPoint2();

                // The failure message, including the DescribeRelations text, is built on every
                // iteration, even when the assertion passes.
                Assert.That(IsConnected(fixture, start, center), Is.True,
                    $"The {kind} line should be connected to the circle's center. " +
                    $"Line start {PointId(start)}, center {PointId(center)}; relations: " +
                    DescribeRelations(fixture));
            }
        }
    }
}
