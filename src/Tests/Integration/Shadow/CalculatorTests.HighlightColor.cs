/*
 * Builds a line between two points in the Python design module and wraps it in an add-entity
 * action that carries a green highlight GUI action. That action is nested in an action group and
 * passed to SolveDiff with the fixture and a new cache. The result must hold exactly one geometry
 * group with lines, and that group's colour must be set to pure green.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorTests
    {
        [Test]
        public void CalculateGeometry_DiffMode_CreatedEntityGetsItsHighlightColor()
        {
            // ARRANGE
            using (var fixture = new SketchFixture(_swApp))
            {
                // Starts empty for this test and is handed to SolveDiff below with
                // forwardApplyCache set.
                var cache = new EntityCache();

                dynamic actionGroup;
                // Python objects are built only while the interpreter lock is held; the design
                // module handle is released when this block ends.
                using (Py.GIL())
                using (var dm = DesignModule.Acquire())
                {
                    dynamic module = dm.Module;
                    dynamic cadAction = Py.Import("design.cad_action");

                    // A new axis, the action that creates an entity.
                    dynamic start = module.Point(id: "a1", x: 0.0, y: -50.0, z: 0.0);
                    dynamic end = module.Point(id: "a2", x: 0.0, y: 50.0, z: 0.0);
                    dynamic newAxis = module.Line(id: "new-axis", start: start, end: end);

                    var guiActions = new PyList();
                    // PyList.Append takes a PyObject, so the dynamic result is cast explicitly.
                    guiActions.Append((PyObject)cadAction.HighlightGuiAction(
                        entity: newAxis,
                        highlight_style: cadAction.HighlightStyle(
                            color: cadAction.Colors.GREEN,
                            transparency: 0.6)));

                    dynamic addAction = cadAction.AddEntityAction(
                        entity: newAxis,
                        gui_actions: guiActions);

                    var actions = new PyList();
                    actions.Append((PyObject)addAction);
                    actionGroup = cadAction.ActionGroup(id: "axis-group", actions: actions);
                }

                // ACT 
                List<GeometryGroup> groups = SolveDiff(fixture, actionGroup, cache, forwardApplyCache: true);

                // ASSERT 
                // The diff keeps the new axis as a geometry group, and the group
                // carries the action's own colour, not the default red.
                var group = groups.Single(g => g.Lines.Count > 0);
                // Single above fails the test if no group, or more than one group, has lines; a
                // null colour is rejected here before Value is read.
                Assert.That(group.Color.HasValue, Is.True);
                var color = group.Color.Value;
                // Compared as a float tuple, so GREEN must give R 0, G 1 and B 0 exactly;
                // transparency is not checked.
                Assert.That(
                    (color.R, color.G, color.B),
                    Is.EqualTo((0.0f, 1.0f, 0.0f)),
                    "A created entity is drawn in its highlight's color, not the default red");
            }
        }
    }
}
