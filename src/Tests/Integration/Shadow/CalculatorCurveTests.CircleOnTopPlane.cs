/*
 * Checks that a circle built through the Python design module on the top sketch plane is drawn as
 * one closed tessellated curve lying in world XZ at its radius. The Python side builds a center
 * point and a circle, adds the circle through SwTo.Add and wraps it in an action group. A
 * transaction then adds the group's entity again and passes the group to
 * Calculator.CalculateGeometry. The first returned geometry group is then checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Common;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using Transaction = Fennetec.Addin.SW.Core.Sketch.Transaction;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorCurveTests
    {
        /// <summary>
        /// Regression: a circle sketched on the top plane must be tessellated onto the sketch plane
        /// (world XZ, world Y = 0) at its radius, rather than being drawn flat in world XY.
        /// </summary>
        [Test]
        public void CalculateGeometry_CircleOnTopPlane_RendersOnSketchPlane()
        {
            using (var sketchFixture = new SketchFixture(_swApp, Plane.Top))
            {
                // The one cache instance is handed to both SwTo.Add calls.
                EntityCache cache = new EntityCache();

                // Declared outside the GIL block so the Python action group outlives it; reading
                // it later needs the GIL again.
                dynamic actionGroup;
                using (Py.GIL())
                using (var module = DesignModule.Acquire())
                {
                    dynamic mod = module.Module;
                    dynamic cad = Py.Import("design.cad_action");

                    dynamic center = mod.Point(id: "c1", x: 0.0, y: 0.0, z: 0.0);
                    object circle = mod.Circle(id: "circ1", center: center, radius: 30.0);

                    SwTo.Add(circle, sketchFixture, cache);

                    // The single action goes into a one-element list, which is why the entity is
                    // later read back as actions[0].entity.
                    dynamic addAction = cad.AddEntityAction(entity: circle, gui_actions: new PyList());
                    var actionList = new PyList();
                    actionList.Append((PyObject)addAction);
                    actionGroup = cad.ActionGroup(id: "test-circle-top", actions: actionList);
                }

                List<GeometryGroup> shadows;
                using (var transaction = new Transaction(sketchFixture))
                {
                    // The entity add and the geometry calculation both run while the transaction
                    // is open, and the result is kept in shadows for the checks after it closes.
                    transaction.Start();

                    using (var gil = Py.GIL())
                    {
                        dynamic actions = actionGroup.actions;
                        SwTo.Add(actions[0].entity, (SketchContext)sketchFixture, cache);
                    }

                    shadows = Calculator.CalculateGeometry(actionGroup, (SketchContext)sketchFixture);
                }

                // An empty result list would throw here rather than fail an assertion.
                GeometryGroup shadow = shadows[0];

                Assert.That(shadow.Curves.Count, Is.EqualTo(1), "Circle should render as a tessellated curve");
                TessellatedCurve curve = shadow.Curves[0];
                Assert.That(curve.IsClosed, Is.True, "Circle should tessellate as a closed curve");

                Point[] points = curve.Points;
                foreach (Point p in points)
                    TestContext.WriteLine($"({p.X:F4}, {p.Y:F4}, {p.Z:F4})");

                // A circle drawn flat in world XY would give every point the same Z, so the span
                // would be zero.
                Assert.That(
                    points.Max(p => p.Z) - points.Min(p => p.Z),
                    Is.GreaterThan(0.001),
                    "Top-plane circle must span world Z (it lies in world XZ), proving it follows "
                    + "the sketch plane rather than being drawn flat in world XY");

                // For a 30 mm radius the converted value is 0.03, so each point must sit 0.03 ±
                // 0.0001 from the origin, where the center was placed.
                double radiusMeters = UnitConverter.ToMeters(30.0);
                foreach (Point p in points)
                {
                    Assert.That(p.Y, Is.EqualTo(0.0).Within(0.0001), "Top-plane circle lies in world XZ (world Y = 0)");
                    Assert.That(
                        Math.Sqrt(p.X * p.X + p.Y * p.Y + p.Z * p.Z),
                        Is.EqualTo(radiusMeters).Within(0.0001),
                        $"Circle points should lie at radius {30.0}mm from the center");
                }
            }
        }
    }
}
