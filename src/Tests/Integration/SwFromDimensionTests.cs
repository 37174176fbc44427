/*
 * Checks, inside a running SolidWorks session, that SwFrom.Read turns each kind of sketch
 * dimension into a Python record of the expected class and value. Each test opens a SketchFixture
 * and draws geometry in metres through its sketch manager. AddDimension then selects the entities
 * and adds a single dimension, and ReadOnlyDimension reads the sketch back, failing unless exactly
 * one dimension of the named class comes back. Python records are only touched inside Py.GIL
 * blocks. Geometry is sized so the expected values are round millimetre figures, and some tests
 * first change the document's length or angle unit to show the reader ignores it.
 */
using System;
using Fennetec.Addin.SW.Conversion;
using static Fennetec.Addin.SW.Conversion.SwTo;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Reading sketch dimensions into Fennetec dimension records
    /// (<see cref="SwFrom"/>) inside SolidWorks.
    /// </summary>
    [TestFixture]
    [Category("Integration")]
    public class SwFromDimensionTests
    {
        /// <summary>
        /// The SolidWorks application passed to the constructor; every test builds its own
        /// SketchFixture on it and shares nothing else.
        /// </summary>
        private readonly ISldWorks _swApp;

        public SwFromDimensionTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        // An oblique 30 × 40 mm line. An aligned dimension between the two
        // endpoints measures the 50 mm hypotenuse (3-4-5 right triangle);
        // horizontal and vertical dimensions use the axis extent instead.
        private static object CreateObliqueLine(SketchFixture fixture)
        {
            // Coordinates are in metres, as the SolidWorks API takes them; the line runs from (10,
            // 10) to (40, 50) mm.
            return fixture.SketchMgr.CreateLine(
                0.01, 0.01, 0, 0.04, 0.05, 0);
        }

        [Test]
        public void ReadSketch_AlignedLinearDimension_ReadsTheLengthInMm()
        {
            // The text point (17, 36) mm sits beside the line, and the reader must report
            // orientation ALIGNED with the 50 mm hypotenuse.
            AssertLinearDimensionReads(
                doc => doc.AddDimension2(0.017, 0.036, 0), "ALIGNED", 50);
        }

        [Test]
        public void ReadSketch_HorizontalLinearDimension_ReadsTheWidthInMm()
        {
            // The horizontal extent is 40 − 10 = 30 mm.
            AssertLinearDimensionReads(
                doc => doc.AddHorizontalDimension2(0.025, 0, 0), "HORIZONTAL", 30);
        }

        [Test]
        public void ReadSketch_VerticalLinearDimension_ReadsTheHeightInMm()
        {
            // The vertical extent is 50 − 10 = 40 mm.
            AssertLinearDimensionReads(
                doc => doc.AddVerticalDimension2(0.05, 0.03, 0), "VERTICAL", 40);
        }

        [Test]
        public void ReadSketch_LinearDimensionInAnInchDocument_ReadsTheLengthInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The document works in inches, so the length SolidWorks
                // stores in metres is converted back to mm
                SetDocumentUnits(
                    fixture, swUserPreferenceIntegerValue_e.swUnitsLinear, 3);

                var dimension = AddDimension(
                    fixture,
                    new object[] { CreateObliqueLine(fixture) },
                    doc => doc.AddDimension2(0.017, 0.036, 0));

                // Value is in document units, so 50 mm shows as 50 / 25.4 ≈ 1.9685; checking it
                // first proves the unit change took effect before the reader is tested.
                Assert.That(dimension.GetDimension2(0).Value,
                    Is.EqualTo(50 / 25.4).Within(1e-6),
                    "The document should show the length in inches");

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "LinearDimension");
                    // The reader must still give 50, not 1.9685, so its result does not depend on
                    // the document's length unit.
                    Assert.That((double)dimDef.value, Is.EqualTo(50).Within(1e-6));
                }
            }
        }

        [Test]
        public void ReadSketch_RadialDimension_ReadsTheRadiusInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Circle centred at (50, 50) mm with a 0.02 m radius, so the radial dimension
                // should read 20 mm.
                var circle = fixture.SketchMgr.CreateCircleByRadius(
                    0.05, 0.05, 0, 0.02);

                AddDimension(fixture, new object[] { circle },
                    doc => doc.AddRadialDimension2(0.08, 0.08, 0));

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "RadialDimension");
                    Assert.That((double)dimDef.value, Is.EqualTo(20).Within(1e-6));
                }
            }
        }

        [Test]
        public void ReadSketch_DiameterDimension_ReadsTheDiameterInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(
                    0.05, 0.05, 0, 0.02);

                AddDimension(fixture, new object[] { circle },
                    doc => doc.AddDiameterDimension2(0.08, 0.08, 0));

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "DiameterDimension");
                    // The diameter is twice the 20 mm radius: 40 mm.
                    Assert.That((double)dimDef.value, Is.EqualTo(40).Within(1e-6));
                }
            }
        }

        [Test]
        public void ReadSketch_DiametricRadialDimension_ReadsTheDiameterInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var circle = fixture.SketchMgr.CreateCircleByRadius(
                    0.05, 0.05, 0, 0.02);

                // The "Add Radial Dimension" command, switched to diametric --
                // the shape a converted diameter dimension takes back
                var dimension = AddDimension(fixture, new object[] { circle },
                    doc => doc.AddRadialDimension2(0.08, 0.08, 0));
                // With Diametric set after creation, the reader must report a DiameterDimension of
                // 40 mm rather than a RadialDimension of 20 mm; the failure message shows Type2
                // and SystemValue to tell the two apart.
                dimension.Diametric = true;

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "DiameterDimension");
                    Assert.That((double)dimDef.value, Is.EqualTo(40).Within(1e-6),
                        $"Type2 {dimension.Type2}, SystemValue " +
                        $"{dimension.GetDimension2(0).SystemValue}");
                }
            }
        }

        [Test]
        public void ReadSketch_DiameterSetOnAnArc_ReadsTheDiameterInMm()
        {
            // Arc centred at (30, 30) mm from (50, 30) to (30, 50) mm, so it starts with a 20 mm
            // radius that the 60 mm diameter set below must grow to 30 mm.
            AssertDiameterSetReadsBack(fixture => fixture.SketchMgr.CreateArc(
                0.03, 0.03, 0, 0.05, 0.03, 0, 0.03, 0.05, 0, 1));
        }

        [Test]
        public void ReadSketch_DiameterSetOnACircle_ReadsTheDiameterInMm()
        {
            // The same check on a full circle, also starting at a 20 mm radius.
            AssertDiameterSetReadsBack(fixture => fixture.SketchMgr.CreateCircleByRadius(
                0.03, 0.03, 0, 0.02));
        }

        /// <summary>
        /// Dimensions a curve with the generic tool, switches the dimension to diametric and sets a
        /// 60 mm diameter, then checks both the changed geometry and the record read back.
        /// </summary>
        private void AssertDiameterSetReadsBack(
            Func<SketchFixture, object> createCurve)
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Both callers' curves are cast to SketchArc so GetRadius can confirm the geometry
                // after the value is set.
                var curve = (SketchArc)createCurve(fixture);

                var dimension = AddDimension(fixture, new object[] { curve },
                    doc => doc.AddDimension2(0.06, 0.06, 0));
                // The underlying Dimension, whose SystemValue is in metres, unlike the
                // document-unit Value.
                var dimension2 = dimension.GetDimension2(0);
                // With Diametric on, the 0.06 m assigned below is a diameter, so the assertions
                // expect a 0.03 m radius.
                dimension.Diametric = true;

                // Set the value the constrained-dimension roundtrip sets: the
                // full diameter, in metres
                dimension2.SystemValue = 0.06;

                // Built once so every assertion message shows the type, diametric flag, value and
                // current radius when it fails.
                string detail = $"Type2 {dimension.Type2}, Diametric " +
                                $"{dimension.Diametric}, " +
                                $"SystemValue {dimension2.SystemValue}, " +
                                $"radius {curve.GetRadius()}";

                // UnitConverter.ToMm turns the 0.03 m radius into 30 mm; checking the geometry
                // first separates a geometry failure from a reader failure.
                Assert.That(UnitConverter.ToMm(curve.GetRadius()),
                    Is.EqualTo(30).Within(1e-6),
                    $"A 60 mm diameter should give a 30 mm radius; {detail}");

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "DiameterDimension");
                    Assert.That((double)dimDef.value, Is.EqualTo(60).Within(1e-6),
                        $"The diameter should read back as 60 mm; {detail}");
                }
            }
        }

        [Test]
        public void ReadSketch_ConcentricDimension_ReadsTheGapInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Both circles share the centre (50, 50) mm with radii 20 and 35 mm, so the
                // dimension between them measures the 35 − 20 = 15 mm gap.
                var inner = fixture.SketchMgr.CreateCircleByRadius(
                    0.05, 0.05, 0, 0.02);
                var outer = fixture.SketchMgr.CreateCircleByRadius(
                    0.05, 0.05, 0, 0.035);

                // Both circles are selected before the generic tool runs, and the reader must
                // classify the result as ConcentricDimension.
                var dimension = AddDimension(fixture, new object[] { inner, outer },
                    doc => doc.AddDimension2(0.1, 0.1, 0));

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "ConcentricDimension");
                    Assert.That((double)dimDef.value, Is.EqualTo(15).Within(1e-6),
                        "SystemValue " +
                        $"{dimension.GetDimension2(0).SystemValue}");
                }
            }
        }

        [Test]
        public void ReadSketch_AngularDimension_ReadsTheAngleInRadians()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The document's units are left as the fixture created them here.
                AddThirtyDegreeAngle(fixture);
                AssertReadsThirtyDegrees(fixture);
            }
        }

        [Test]
        public void ReadSketch_AngularDimensionInARadianDocument_ReadsTheAngleInRadians()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The document shows lengths in feet and angles in radians;
                // unlike lengths, the angle must not be converted
                SetDocumentUnits(
                    fixture, swUserPreferenceIntegerValue_e.swUnitsLinear, 4);
                SetDocumentUnits(
                    fixture, swUserPreferenceIntegerValue_e.swUnitsAngular, 3);

                // The plain-angle measurement roundtrip: the angle between two
                // constrained lines
                double shown = AddThirtyDegreeAngle(fixture).GetDimension2(0).Value;
                // Value is in document units, so a radian document shows about 0.5236 (π/6) or its
                // supplement, about 2.6180; taking the smaller of the two accepts either.
                Assert.That(Math.Min(shown, Math.PI - shown),
                    Is.EqualTo(30 * Math.PI / 180).Within(1e-6),
                    "The document should show the angle in radians");

                // The reader must give the same radian figure as with unchanged units, proving
                // angles are never scaled.
                AssertReadsThirtyDegrees(fixture);
            }
        }

        [Test]
        public void ReadSketch_EllipseMajorAxisDimension_ReadsTheMajorRadiusInMm()
        {
            // The major-axis end lies 30 mm from the centre, and the record must name the ellipse
            // and give its major radius.
            AssertEllipseAxisDimensionReads(
                e => (SketchPoint)e.GetMajorPoint2(),
                "EllipseMajorRadiusDimension", 30);
        }

        [Test]
        public void ReadSketch_EllipseMinorAxisDimension_ReadsTheMinorRadiusInMm()
        {
            AssertEllipseAxisDimensionReads(
                e => (SketchPoint)e.GetMinorPoint2(),
                "EllipseMinorRadiusDimension", 15);
        }

        [Test]
        public void ReadSketch_EllipseMajorAxisOtherEndDimension_ReadsTheMajorRadiusInMm()
        {
            // The far end of the major axis, found by OtherEnd, must read the same 30 mm radius.
            AssertEllipseAxisDimensionReads(
                e => OtherEnd(e, (SketchPoint)e.GetMajorPoint2()),
                "EllipseMajorRadiusDimension", 30);
        }

        [Test]
        public void ReadSketch_EllipseMinorAxisOtherEndDimension_ReadsTheMinorRadiusInMm()
        {
            AssertEllipseAxisDimensionReads(
                e => OtherEnd(e, (SketchPoint)e.GetMinorPoint2()),
                "EllipseMinorRadiusDimension", 15);
        }

        // The sketch point mirrored through the ellipse centre from the given
        // axis end
        private static SketchPoint OtherEnd(SketchEllipse ellipse, SketchPoint end)
        {
            var center = (SketchPoint)ellipse.GetCenterPoint2();
            // Point reflection gives other = 2·centre − end; for the major end at about (75.98,
            // 65) mm this is about (24.02, 35) mm.
            double x = 2 * center.X - end.X;
            double y = 2 * center.Y - end.Y;

            // Searches every point in the ellipse's sketch; a null from GetSketchPoints2 becomes
            // an empty array so the loop and the count below still work.
            object[] points = ((SketchSegment)ellipse).GetSketch()
                .GetSketchPoints2() as object[] ?? new object[0];

            foreach (object item in points)
            {
                // Only X and Y are compared, within 1e-6 m, a micrometre.
                if (item is SketchPoint point &&
                    Math.Abs(point.X - x) < 1e-6 &&
                    Math.Abs(point.Y - y) < 1e-6)
                    return point;
            }

            // Assume throws, so when no point matches, the test ends inconclusive instead of
            // failing and the null return is never reached.
            Assume.That(false,
                $"No sketch point at the other end of the axis; {points.Length} points");
            return null;
        }

        [Test]
        public void ReadSketch_EllipseCenterToFreePointDimension_ReadsTheDistanceInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Only the ellipse's centre is used, and it lies at (50, 50) mm.
                var center = (SketchPoint)CreateTiltedEllipse(fixture).GetCenterPoint2();

                // AddToDB is turned on just for this point, then restored, so the point keeps its
                // exact coordinates rather than snapping to nearby geometry.
                bool addToDb = fixture.SketchMgr.AddToDB;
                fixture.SketchMgr.AddToDB = true;
                // (62, 34) mm is 12 mm across and 16 mm down from the centre, a 3-4-5 triangle
                // giving 20 mm.
                var point = fixture.SketchMgr.CreatePoint(0.062, 0.034, 0);
                fixture.SketchMgr.AddToDB = addToDb;

                AddPointDimension(fixture, center, point);

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "LinearDimension");
                    // Both ends are points, so even though one is an ellipse centre, the reader
                    // must give a LinearDimension between Points rather than an ellipse-radius
                    // record.
                    Assert.That((string)dimDef.first.__class__.__name__,
                        Is.EqualTo("Point"));
                    Assert.That((string)dimDef.second.__class__.__name__,
                        Is.EqualTo("Point"));
                    Assert.That((double)dimDef.value, Is.EqualTo(20).Within(1e-6),
                        $"Point at ({1000 * point.X}, {1000 * point.Y}) mm");
                }
            }
        }

        // The plain-angle roundtrip (placed via the generic dimension tool)
        private static IDisplayDimension AddThirtyDegreeAngle(
            SketchFixture fixture)
        {
            double radians = 30 * Math.PI / 180;

            var line1 = fixture.SketchMgr.CreateLine(
                0.02, 0.02, 0, 0.06, 0.02, 0);
            var line2 = fixture.SketchMgr.CreateLine(
                0.02, 0.02, 0,
                0.02 + 0.04 * Math.Cos(radians),
                0.02 + 0.04 * Math.Sin(radians), 0);

            // The text point lies on the 15° bisector, 25 mm from the shared corner, inside the
            // 30° opening between the lines.
            double dimRadians = radians / 2;
            return AddDimension(fixture,
                new object[] { line1, line2 },
                doc => doc.AddDimension2(
                    0.02 + 0.025 * Math.Cos(dimRadians),
                    0.02 + 0.025 * Math.Sin(dimRadians), 0));
        }

        private static void AssertReadsThirtyDegrees(SketchFixture fixture)
        {
            double radians = 30 * Math.PI / 180;

            using (Py.GIL())
            {
                // This expects AddThirtyDegreeAngle to have run on the same fixture, and it
                // compares the reader's value in radians whatever the document's angle unit is.
                dynamic dimDef = ReadOnlyDimension(fixture, "AngularDimension");
                // The constrained angle is measured between the axes of the
                // two lines, so it may come back as either supplement
                double radiansValue = (double)dimDef.value;
                Assert.That(
                    radiansValue,
                    Is.EqualTo(radians).Within(1e-6)
                        .Or.EqualTo(Math.PI - radians).Within(1e-6));
            }
        }

        // A dimension from the centre of a tilted 30 × 15 mm ellipse to a
        // point on one of its axes
        private void AssertEllipseAxisDimensionReads(
            Func<SketchEllipse, SketchPoint> axisPoint,
            string typeName, double valueMm)
        {
            // axisPoint picks which ellipse point the dimension ends on; the record must name the
            // Ellipse and carry the semi-axis, not the full axis length.
            using (var fixture = new SketchFixture(_swApp))
            {
                var ellipse = CreateTiltedEllipse(fixture);

                // The dimension runs from the centre to the chosen point, so its length equals the
                // semi-axis.
                var dimension = AddPointDimension(fixture,
                    (SketchPoint)ellipse.GetCenterPoint2(), axisPoint(ellipse));

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, typeName);
                    Assert.That((string)dimDef.entity.__class__.__name__,
                        Is.EqualTo("Ellipse"));
                    Assert.That((double)dimDef.value, Is.EqualTo(valueMm).Within(1e-6),
                        $"Type2 {dimension.Type2}");
                }
            }
        }

        private static SketchEllipse CreateTiltedEllipse(SketchFixture fixture)
        {
            // A 30° tilt of the 30 × 15 mm axis pair
            double tilt = 30 * Math.PI / 180;
            // The major end is offset 30 mm along (cos 30°, sin 30°), and the minor end 15 mm
            // along the perpendicular (−sin 30°, cos 30°), which lands it at about (42.5, 62.99)
            // mm.
            double cos = Math.Cos(tilt);
            double sin = Math.Sin(tilt);

            return (SketchEllipse)fixture.SketchMgr.CreateEllipse(
                0.05, 0.05, 0,                                    // center
                0.05 + 0.03 * cos, 0.05 + 0.03 * sin, 0,          // major axis end
                0.05 - 0.015 * sin, 0.05 + 0.015 * cos, 0);       // minor axis end
        }

        // A linear dimension between two sketch points
        private static IDisplayDimension AddPointDimension(
            SketchFixture fixture, SketchPoint from, SketchPoint to)
        {
            // For centre (50, 50) mm and point (62, 34) mm, the midpoint is (56, 42), d = (12,
            // −16) and len = 20, so the text goes at (56 + 8, 42 + 6) = (64, 48) mm, 10 mm off the
            // line.
            double mx = (from.X + to.X) / 2;
            double my = (from.Y + to.Y) / 2;
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            // from and to must be distinct, since len divides the offset.
            double len = Math.Sqrt(dx * dx + dy * dy);

            // Offset perpendicular to the pair so the drawn dimension is valid
            return AddDimension(fixture, new object[] { from, to }, doc =>
                doc.AddDimension2(mx - 0.01 * dy / len, my + 0.01 * dx / len, 0));
        }

        // Dimensions between a centerline and a point: the diametric linear
        // type (15) reads back as a diameter, the radial linear type (14) as
        // a plain distance
        [Test]
        public void ReadSketch_DiametricLinearDimension_ReadsTheDiameterInMm()
        {
            // The axis is selected before the point.
            AssertDiametricLinearDimensionReads(false);
        }

        [Test]
        public void ReadSketch_DiametricLinearDimensionFromThePoint_PutsTheAxisFirst()
        {
            // The point is selected first, yet the reader must still give the axis as the first
            // entity.
            AssertDiametricLinearDimensionReads(true);
        }

        private void AssertDiametricLinearDimensionReads(bool pointFirst)
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var (axis, point) = CreateAxisAndPoint(fixture);

                // The order of the attached pair is SolidWorks's to choose --
                // the reader, not the caller, must put the axis first
                var dimension = AddDimension(fixture,
                    pointFirst ? new object[] { point, axis } : new object[] { axis, point },
                    doc => AddSpecificDimension(doc,
                        swDimensionType_e.swDimensionTypeDiametricLinear));

                // The entities SolidWorks actually attached, in its own order, summarised as point
                // or segment for the failure messages.
                var entities = dimension.GetAnnotation()
                    .GetAttachedEntities3() as object[] ?? new object[0];
                string types = string.Join(", ", Array.ConvertAll(entities,
                    e => e is SketchPoint ? "point" : "segment"));

                // When SolidWorks reorders the pair so the point is not first, the point-first
                // case is not exercised, so the test ends inconclusive instead of passing.
                if (pointFirst)
                    Assume.That(entities.Length == 2 &&
                              entities[0] is SketchPoint,
                        $"SolidWorks should attach the point first; attached: {types}");

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "LinearDiameterDimension");
                    // Whatever the attach order, first must be the centerline as a Line and second
                    // the Point; the diametric value is twice the 20 mm offset, 40 mm.
                    Assert.That((string)dimDef.first.__class__.__name__,
                        Is.EqualTo("Line"), $"Attached: {types}");
                    Assert.That((string)dimDef.second.__class__.__name__,
                        Is.EqualTo("Point"), $"Attached: {types}");
                    Assert.That((double)dimDef.value, Is.EqualTo(40).Within(1e-6),
                        $"Type2 {dimension.Type2}, SystemValue " +
                        $"{dimension.GetDimension2(0).SystemValue}");
                }
            }
        }

        [Test]
        public void ReadSketch_RadialLinearDimension_ReadsTheDistanceInMm()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var (axis, point) = CreateAxisAndPoint(fixture);

                // Same geometry with the radial linear type; the value is the plain 20 mm offset,
                // and the reader gives a LinearDimension.
                var dimension = AddDimension(fixture, new object[] { axis, point },
                    doc => AddSpecificDimension(doc,
                        swDimensionType_e.swDimensionTypeRadialLinear));

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "LinearDimension");
                    Assert.That((double)dimDef.value, Is.EqualTo(20).Within(1e-6),
                        $"Type2 {dimension.Type2}, SystemValue " +
                        $"{dimension.GetDimension2(0).SystemValue}");
                }
            }
        }

        // A vertical centerline with a sketch point 20 mm to the side
        private static (object axis, object point) CreateAxisAndPoint(
            SketchFixture fixture)
        {
            // Centerline at x = 10 mm from y = 10 to 80 mm; the point at (30, 40) mm is 30 − 10 =
            // 20 mm from it.
            var axis = fixture.SketchMgr.CreateCenterLine(
                0.01, 0.01, 0, 0.01, 0.08, 0);

            var point = fixture.SketchMgr.CreatePoint(0.03, 0.04, 0);

            return (axis, point);
        }

        // IModelDocExtension.AddSpecificDimension places the dimension on the
        // current selection
        private static object AddSpecificDimension(IModelDoc2 doc,
            swDimensionType_e type)
        {
            int error = 0;
            // The text is placed at (30, 60) mm; SolidWorks fills error, which is shown if no
            // dimension comes back.
            object result = doc.Extension.AddSpecificDimension(
                0.03, 0.06, 0, (int)type, ref error);

            Assert.That(result, Is.Not.Null,
                $"AddSpecificDimension({type}) error {error}");
            return result;
        }

        private void AssertLinearDimensionReads(
            Func<IModelDoc2, object> add, string orientation, double valueMm)
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The oblique line is drawn inside the fixture, and add chooses which linear kind
                // is placed on it.
                AddDimension(fixture, new object[] { CreateObliqueLine(fixture) }, add);

                using (Py.GIL())
                {
                    dynamic dimDef = ReadOnlyDimension(fixture, "LinearDimension");
                    // The orientation's name must match the expected kind as well as the value.
                    Assert.That((string)dimDef.orientation.name, Is.EqualTo(orientation));
                    Assert.That((double)dimDef.value, Is.EqualTo(valueMm).Within(1e-6));
                }
            }
        }

        private static void SetDocumentUnits(SketchFixture fixture,
            swUserPreferenceIntegerValue_e pref, int value)
        {
            // The setter's result is asserted so a refused unit change fails here, not later as a
            // wrong reading.
            Assert.That(
                fixture.Doc.Extension.SetUserPreferenceInteger(
                    (int)pref, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified,
                    value),
                Is.True, $"SolidWorks should set {pref}");
        }

        // Selects the given entities -- segments or sketch points -- then adds
        // a dimension to the fixture's active sketch, with the dimension
        // dialog suppressed for its duration
        private static IDisplayDimension AddDimension(
            SketchFixture fixture, object[] entities, Func<IModelDoc2, object> add)
        {
            // The dialog suppression ends with this using block, after the finally has cleared the
            // selection.
            using (new SuppressDimensionDialogScope(fixture.App))
            {
                try
                {
                    // Any earlier selection is cleared so only the given entities reach the
                    // dimension tool.
                    fixture.Doc.ClearSelection2(true);
                    bool append = false;

                    foreach (object entity in entities)
                    {
                        // Entities are selected in array order; the first replaces the selection
                        // and the rest are appended.
                        if (entity is SketchPoint point)
                            point.Select4(append, null);
                        else
                            ((SketchSegment)entity).Select4(append, null);

                        append = true;
                    }

                    // A null result, or any object that is not an IDisplayDimension, fails the
                    // assertion.
                    var dimension = add(fixture.Doc) as IDisplayDimension;
                    Assert.That(dimension, Is.Not.Null,
                        "SolidWorks should create the dimension");
                    return dimension;
                }
                finally
                {
                    // The selection is cleared even when add throws or the assertion fails, so
                    // later steps start with nothing selected.
                    fixture.Doc.ClearSelection2(true);
                }
            }
        }

        // The fixture sketch's single dimension, read back; it must be of
        // typeName
        private static object ReadOnlyDimension(
            SketchFixture fixture, string typeName)
        {
            // Each read gets a new EntityCache; the result is a Python object, so every caller
            // runs this inside Py.GIL.
            dynamic sketchDef = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());

            var types = new System.Collections.Generic.List<string>();
            object only = null;
            // Every record is visited so a failure can report all the class names found.
            foreach (dynamic dimension in sketchDef.dimensions.values())
            {
                types.Add((string)dimension.__class__.__name__);
                only = dimension;
            }

            // Comparing the whole list fails alike on no dimension, extra dimensions or a wrong
            // class; only then is the single record returned.
            Assert.That(types, Is.EqualTo(new[] { typeName }),
                "The sketch should read back one dimension of the type");

            return only;
        }
    }
}
