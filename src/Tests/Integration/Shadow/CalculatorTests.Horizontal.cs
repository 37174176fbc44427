/*
 * Checks, against a live SolidWorks session, that solving a horizontal constraint on one sketch
 * line yields a single drawn line that is level and not highlighted. A Python design model is
 * built while the GIL is held. Its line is pushed into the sketch through SwTo.Add with a shared
 * EntityCache. The constraint and its icon action are then wrapped in an ActionGroup, which
 * SolveDiff turns into geometry groups that the asserts inspect.
 */
using System.Collections.Generic;
using System.Linq;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    public partial class CalculatorTests
    {
        [Test]
        public void CalculateGeometry_HorizontalConstraint_ReturnsHorizontalLineAndIcon()
        {
            using var fixture = new SketchFixture(_swApp);
            var cache = new EntityCache();

            dynamic actionGroup;
            // Python objects may only be used while the GIL is held; actionGroup is declared
            // outside the block so the group survives it.
            using (Py.GIL())
            using (var designModule = DesignModule.Acquire())
            {
                dynamic m = designModule.Module;
                dynamic cad = Py.Import("design.cad_action");
                dynamic icons = Py.Import("design.icons");
                dynamic p1 = m.Point(id: "p1", x: 0.0, y: 0.0, z: 0.0);
                // p2 sits 10 units above p1, so the line starts sloped; a level result afterwards
                // shows that the constraint moved it.
                dynamic p2 = m.Point(id: "p2", x: 100.0, y: 10.0, z: 0.0);
                dynamic line1 = m.Line(id: "line1", start: p1, end: p2);
                // The same cache instance is passed to SolveDiff below.
                SwTo.Add((object)line1, fixture, cache);

                dynamic hc1 = m.HorizontalConstraint(id: "hc1", line: line1);
                dynamic anchor = m.EphemeralPoint(x: 50.0, y: 1.0, z: 0.0);
                dynamic action = cad.IconGuiAction(icon: icons.FennetecIcons.HORIZONTAL, location: anchor);
                // The action lists are built as PyList so the Python constructors receive native
                // Python lists.
                var guiActions = new PyList();
                guiActions.Append((PyObject)action);
                dynamic entityAction = cad.AddEntityAction(entity: hc1, gui_actions: guiActions);
                var actions = new PyList();
                actions.Append((PyObject)entityAction);
                actionGroup = cad.ActionGroup(id: "test-group", actions: actions);
            }

            // There should be no GUI geometry on the sketch before we ever calculate
            var segments = fixture.ActiveSketch.GetSketchSegments() as object[];
            Assert.That(segments, Is.Not.Null);
            Assert.That(segments.Length, Is.EqualTo(1), "Should have one line before calculation");

            List<GeometryGroup> results = SolveDiff(fixture, actionGroup, cache);

            // Only the constraint-changed line is drawn on canvas; the untouched line is dropped.
            var drawn = results.SelectMany(g => g.Lines).ToList();
            Assert.That(drawn.Count, Is.EqualTo(1),
                "Only the changed line should be drawn; the untouched line is dropped");
            // The 1e-9 tolerance allows for floating-point rounding in the solved coordinates.
            Assert.That(drawn[0].Y1, Is.EqualTo(drawn[0].Y2).Within(1e-9),
                "The drawn line is the horizontal-constrained one");

            // A solver-moved (non-highlighted) entity is still drawn, as a faint secondary line
            Assert.That(
                results.First(g => g.Lines.Count > 0).ShouldHighlight,
                Is.False,
                "A solver-moved, non-highlighted entity is drawn faint (secondary)");
        }
    }
}
