/*
 * Checks that CalculateGeometry survives a failed sketch re-read. A circle is drawn on a live
 * sketch, a Python action group with one icon action is built, and the sketch is read once to get
 * the pre-apply state. The calculation then runs as a callback of
 * DesignStubs.WithFailingConstructor, and the count that helper returns must be 1.
 */
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using Fennetec.Addin.SW.Tests.Integration;
using NUnit.Framework;
using Py = Python.Runtime.Py;
using PyList = Python.Runtime.PyList;
using PyObject = Python.Runtime.PyObject;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    /// <summary>
    /// These tests run the shadow calculator against entities created on a
    /// live sketch, so they need SOLIDWORKS like the conversion round trips.
    /// </summary>
    public partial class CalculatorTests
    {

        /// <summary>
        /// Builds an action group holding one icon action, then runs
        /// CalculateGeometry while building a sketch fails, so its re-read of
        /// the group fails.
        /// <para>
        /// The failed re-read must not escape CalculateGeometry. It leaves no
        /// solved geometry, but the action's icon still draws.
        /// </para>
        /// </summary>
        [Test]
        public void CalculateGeometry_SketchReadFails_DrawsOnlyTheIcons()
        {
            // Disposed when the method returns, after every assertion has run.
            using var fixture = new SketchFixture(_swApp);
            // A circle gives the sketch an entity to read.
            fixture.SketchMgr.CreateCircleByRadius(0, 0, 0, 0.01);

            // Declared outside the DesignModule block so they stay usable in Calculate after that
            // block ends.
            dynamic actionGroup;
            dynamic preApply;
            // The GIL stays held for the whole body because Calculate touches these Python
            // objects.
            using (Py.GIL())
            {
                using (var module = DesignModule.Acquire())
                {
                    dynamic design = module.Module;
                    dynamic cad = Py.Import("design.cad_action");
                    dynamic icons = Py.Import("design.icons");

                    dynamic icon = cad.IconGuiAction(
                        icon: icons.FennetecIcons.HORIZONTAL,
                        location: design.EphemeralPoint(x: 50.0, y: 51.0, z: 0.0));

                    var guiActions = new PyList();
                    // PyList.Append takes a PyObject, so the dynamic icon is cast.
                    guiActions.Append((PyObject)icon);

                    var actions = new PyList();
                    actions.Append((PyObject)cad.BaseCadAction(gui_actions: guiActions));
                    actionGroup = cad.ActionGroup(id: "read-fails-group", actions: actions);
                }

                var cache = new EntityCache();
                // This read happens before any stub is in place, so only the later re-read is made
                // to fail.
                preApply = SwFrom.Read(fixture.ActiveSketch, fixture, cache);
                Assert.That((object)preApply, Is.Not.Null, "The read before the stub succeeds");

                // Passed to the stub helper below as a callback, so its checks run inside that
                // call.
                void Calculate()
                {
                    List<GeometryGroup> groups = null;

                    // A failed re-read should not abandon the drawing.
                    Assert.DoesNotThrow(() => groups = Calculator.CalculateGeometry(
                        actionGroup, (SketchContext)fixture, preApply),
                        "A failed re-read should not stop the shadow");

                    // Lines, curves and points are summed across all groups and must total 0.
                    // Icons are counted apart, so the single icon gives a sum of exactly 1.
                    Assert.That(groups.Sum(g => g.Lines.Count + g.Curves.Count + g.Points.Count), Is.EqualTo(0),
                        "A failed re-read leaves no solved geometry to draw");
                    Assert.That(groups.Sum(g => g.Icons.Count), Is.EqualTo(1),
                        "The action's icon should still draw");
                }

                int calls = DesignStubs.WithFailingConstructor("Sketch", Calculate, false, false);
                Assert.That(calls, Is.EqualTo(1), "The re-read should fail building its sketch");
            }
        }
    }
}
