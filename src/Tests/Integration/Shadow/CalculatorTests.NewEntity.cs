/*
 * Creates the Python design objects under the GIL with the design module held, lets only the
 * finished action group leave that scope, then solves it in diff mode and checks the drawn lines.
 */
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorTests
    {
        [Test]
        public void CalculateGeometry_DiffMode_NewEntityIsHighlighted()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var cache = new EntityCache();

                // Declared outside the GIL block so the group built there can reach SolveDiff
                // after the lock and module are released.
                dynamic actionGroup;
                using (Py.GIL())
                using (var mod = DesignModule.Acquire())
                {
                    dynamic m = mod.Module;
                    dynamic cad = Py.Import("design.cad_action");

                    // Both points have x = -30, so the line is vertical and 100 units long,
                    // running from y = -20 to y = 80.
                    dynamic start = m.Point(id: "np1", x: -30.0, y: -20.0, z: 0.0);
                    dynamic end = m.Point(id: "np2", x: -30.0, y: 80.0, z: 0.0);
                    dynamic newLine = m.Line(id: "newline", start: start, end: end);
                    var guiActions = new PyList();
                    // Cast to PyObject because PyList.Append takes a PyObject.
                    guiActions.Append((PyObject)cad.HighlightGuiAction(entity: newLine));
                    dynamic addAction = cad.AddEntityAction(entity: newLine, gui_actions: guiActions);
                    var actions = new PyList();
                    actions.Append((PyObject)addAction);
                    actionGroup = cad.ActionGroup(id: "new-group", actions: actions);
                }

                List<GeometryGroup> groups = SolveDiff(fixture, actionGroup, cache);

                var newLines = groups.SelectMany(g => g.Lines).ToList();
                Assert.That(newLines.Count, Is.EqualTo(1), "The new line should be drawn");
                // With exactly one line in total, the first group holding any line is the group
                // that carries it.
                Assert.That(groups.First(g => g.Lines.Count > 0).ShouldHighlight, Is.True,
                    "A newly-added entity is drawn bright (primary)");
            }
        }
    }
}
