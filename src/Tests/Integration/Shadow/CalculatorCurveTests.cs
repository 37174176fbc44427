/*
 * Builds a sketch entity in Python, registers it with the SolidWorks fixture, wraps it in an
 * action group and calculates that group's geometry, then checks the result as one closed
 * tessellated curve. Python objects are only touched while the GIL is held, which Solve takes
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Tests.Integration;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    [TestFixture]
    [Category("Integration")]
    public partial class CalculatorCurveTests
    {
        /// <summary>
        /// Each test builds its SketchFixture from this application instance.
        /// </summary>
        private readonly ISldWorks _swApp;

        public CalculatorCurveTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        // Builds the entity Python-side, wraps its add action in an action group,
        // then calculates the group's geometry inside a transaction.
        private List<GeometryGroup> Solve(SketchFixture fixture,
                                          Func<dynamic, dynamic> buildEntity,
                                          string id)
        {
            // Shared by both SwTo.Add calls below, so the second registration sees what the first
            // stored.
            var cache = new EntityCache();
            // Declared outside the GIL block because the group is used again after that block
            // releases the GIL.
            dynamic actionGroup;

            using (Py.GIL())
            using (var module = DesignModule.Acquire())
            {
                dynamic cadAction = Py.Import("design.cad_action");
                object entity = buildEntity(module.Module);
                SwTo.Add(entity, fixture, cache);
                dynamic addAction = cadAction.AddEntityAction(entity: entity,
                                                            gui_actions: new PyList());
                var actionList = new PyList();
                // Append takes a PyObject, so the dynamic result is cast first.
                actionList.Append((PyObject)addAction);
                actionGroup = cadAction.ActionGroup(id: id, actions: actionList);
            }

            using (var transaction = new Transaction(fixture))
            {
                transaction.Start();

                using (Py.GIL())
                {
                    // Registers the group's first entity again, now inside the started transaction
                    // and under a fresh GIL.
                    SwTo.Add(actionGroup.actions[0].entity, fixture, cache);
                }

                return Calculator.CalculateGeometry(actionGroup, fixture);
            }
        }

        private void AssertTessellatedCircle(GeometryGroup group, double radiusMm)
        {
            Assert.That(group.Curves.Count, Is.EqualTo(1),
                "Circle should render as a tessellated curve");
            Assert.That(group.Curves[0].IsClosed, Is.True,
                "Circle should tessellate as a closed curve");

            var points = group.Curves[0].Points;
            foreach (var p in points)
                TestContext.WriteLine($"({p.X:F4}, {p.Y:F4}, {p.Z:F4})");

            // Uses the bounding-box midpoint as the center, so x values spanning -0.01 to 0.01
            // give cx = 0.
            double cx = (points.Max(p => p.X) + points.Min(p => p.X)) / 2;
            double cy = (points.Max(p => p.Y) + points.Min(p => p.Y)) / 2;
            double cz = (points.Max(p => p.Z) + points.Min(p => p.Z)) / 2;
            // Converted because the points are compared in meters, not in the millimetres the
            // caller passes.
            double expected = UnitConverter.ToMeters(radiusMm);

            foreach (var p in points)
            {
                double radius = Math.Sqrt((p.X - cx) * (p.X - cx)
                                          + (p.Y - cy) * (p.Y - cy)
                                          + (p.Z - cz) * (p.Z - cz));
                // The 0.0001 tolerance is in the points' units, which is 0.1 mm if they are
                // meters.
                Assert.That(radius, Is.EqualTo(expected).Within(0.0001),
                    $"Circle points should lie at radius {radiusMm}mm from the placed center");
            }
        }
    }
}
