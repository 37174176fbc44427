/*
 * Integration test of the round trip between the sketch and the Python design model. It draws a
 * circle through the fixture's sketch manager, then passes a callback to AddDimension that finds
 * the circle in the read sketch and asks the design for a driving DiameterDimension. It checks the
 * effect on the live SolidWorks geometry, then reads the sketch again with SwFrom.Read to confirm
 * the dimension type and value.
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Conversion;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>
    /// Unit tests files for the <see cref="SwTo"/> class. 
    /// </summary>
    public partial class SwToTests
    {
        #region Tests

        #region Add Entities

        /// <summary>
        /// Tests the <see cref="SwTo.AddEntity"/> function when adding a diameter
        /// dimension to a circle.
        /// </summary>
        [Test]
        public void AddEntity_DiameterDimension_SetsTheDiameter()
        {
            // The read-back below uses fixture.ActiveSketch, so every step must stay inside this
            // using block, before the fixture is disposed.
            using (SketchFixture fixture = new SketchFixture(_swApp))
            {
                // A circle of radius 20 mm, to be driven to a 60 mm diameter
                SketchArc circle = (SketchArc)fixture.SketchMgr.CreateCircleByRadius(
                    0.030, 0.030, 0.0, 0.020);

                // Select the circle and add its dimension
                DisplayDimension annotation = AddDimension(fixture, (design, sketch) =>
                {
                    // Find the circle in the sketch
                    dynamic entity = null;
                    // The loop keeps the last curve whose Python class name is "Circle"; only one
                    // circle is drawn, so that is the circle created above.
                    foreach (var curve in sketch.curves.values())
                    {
                        if ((string)curve.__class__.__name__ == "Circle")
                        {
                            entity = curve;
                        }
                    }

                    // Stops here if no circle was read, instead of passing null into
                    // DiameterDimension.
                    Assert.That(entity, Is.Not.Null, "Expected the circle in the read sketch");

                    // Add the dimension in ADE
                    return design.DiameterDimension(
                        entity: entity, 
                        value: 60.0, 
                        is_driving: true, 
                        text_position: design.EphemeralPoint(x: 60, y: 60, z: 0));
                });
                
                Assert.That(annotation, Is.Not.Null, "AddEntity should create the dimension");



                // The new dimension should be driving, not driven
                Assert.That(
                    annotation.GetDimension2(0).DrivenState,
                    Is.Not.EqualTo((int)swDimensionDrivenStateOption_e.swDimensionDrivenStateOption_Driven),
                    "The dimension should be driving");

                // GetRadius returns metres, so UnitConverter converts it to mm; the 0.020 m radius
                // reaches 30 mm only if the dimension actually drove the geometry.
                Assert.That(
                    UnitConverter.ToMm(circle.GetRadius()), Is.EqualTo(30.0).Within(1e-6),
                    "A 60 mm diameter should give a 30 mm radius");

                // Reading the sketch back shows the diameter dimension, and its value
                // converts back to the original value
                using (Py.GIL())
                {
                    // Python.NET objects are only used while the GIL is held.
                    dynamic sketchObject = SwFrom.Read(
                        fixture.ActiveSketch, fixture, new EntityCache());

                    List<string> names = new List<string>();
                    // Starting at NaN makes the value check fail if no dimension is read.
                    double value = double.NaN;
                    foreach (dynamic description in sketchObject.dimensions.values())
                    {
                        names.Add((string)description.__class__.__name__);
                        // Each pass overwrites value, so it is meaningful only because the names
                        // check requires exactly one dimension.
                        value = (double)description.value;
                    }

                    Assert.That(names, Is.EqualTo(new[] { "DiameterDimension" }),
                        "The sketch should read back one diameter dimension");
                    // Comparing against 60.0 rather than 0.060 checks that the read-back value is
                    // in mm, not metres.
                    Assert.That(
                        value, Is.EqualTo(60.0).Within(1e-6),
                        "The diameter should read back in mm");
                }
            }
        }

        #endregion

        #endregion

    }
}
