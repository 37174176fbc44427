/*
 * Builds an axis line in the Python design model, writes it into a live sketch, and reads it back
 * to get the sketch-side curve. It then wraps an add action for a mirrored line in an action group
 * with two highlights: a default one on the mirrored line and a green one at 0.6 transparency on
 * the axis. SolveDiff turns the group into drawn geometry groups, which the assertions check. All
 * Python calls run while the GIL is held.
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
        public void CalculateGeometry_DiffMode_HighlightStyleColorsItsGroup()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // The same cache passed to SwTo.Add is later handed to SolveDiff as the baseline.
                var cache = new EntityCache();

                // Declared outside the using blocks so the action group outlives the GIL and
                // module scope.
                dynamic actionGroup;
                using (Py.GIL())
                using (var module = DesignModule.Acquire())
                {
                    dynamic m = module.Module;
                    dynamic cad = Py.Import("design.cad_action");

                    dynamic axisA = m.Point(id: "a1", x: 0.0, y: -50.0, z: 0.0);
                    dynamic axisB = m.Point(id: "a2", x: 0.0, y: 50.0, z: 0.0);
                    object axis = m.Line(id: "axis", start: axisA, end: axisB);
                    SwTo.Add(axis, fixture, cache);

                    // Reading with a fresh cache returns the sketch's curves, and the loop keeps
                    // the last one as the axis curve.
                    dynamic readSketch = SwFrom.Read(fixture.ActiveSketch, fixture, new EntityCache());
                    dynamic axisCurve = null;
                    foreach (var curve in readSketch.curves.values())
                    {
                        axisCurve = curve;
                    }

                    dynamic point1 = m.Point(id: "m1", x: 30.0, y: -20.0, z: 0.0);
                    dynamic point2 = m.Point(id: "m2", x: 30.0, y: 40.0, z: 0.0);
                    dynamic mirrored = m.Line(id: "mirrored", start: point1, end: point2);

                    PyList guiActions = new PyList();
                    guiActions.Append((PyObject)cad.HighlightGuiAction(entity: mirrored));
                    guiActions.Append((PyObject)cad.HighlightGuiAction(
                        entity: axisCurve,
                        highlight_style: cad.HighlightStyle(color: cad.Colors.GREEN, transparency: 0.6)));
                    dynamic addAction = cad.AddEntityAction(entity: mirrored, gui_actions: guiActions);
                    PyList actions = new PyList();
                    actions.Append((PyObject)addAction);
                    actionGroup = cad.ActionGroup(id: "symmetry-group", actions: actions);
                }

                List<GeometryGroup> groups = SolveDiff(fixture, actionGroup, cache);

                // The axis is matched by both X values being zero. The mirrored line is matched by
                // an X1 of 0.03, its x of 30 scaled by 1/1000. Single throws if no group or more
                // than one group matches.
                var axisGroup = groups.Single(g => g.Lines.Any(
                    l => Math.Abs(l.X1) < 1e-6 && Math.Abs(l.X2) < 1e-6));
                var mirroredGroup = groups.Single(g => g.Lines.Any(
                    l => Math.Abs(l.X1 - 0.03) < 1e-6));

                Assert.That(axisGroup, Is.Not.SameAs(mirroredGroup),
                    "Differently styled highlights are drawn as separate groups");
                Assert.That(axisGroup.ShouldHighlight, Is.True);
                Assert.That(axisGroup.Color.HasValue, Is.True, "The axis group carries its style's color");

                var axisColor = axisGroup.Color.Value;
                Assert.That((axisColor.R, axisColor.G, axisColor.B), Is.EqualTo((0f, 1f, 0f)),
                    "The axis is green");
                // Transparency 0.6 gives alpha 1 - 0.6 = 0.4.
                Assert.That(axisColor.A, Is.EqualTo(0.4f).Within(1e-6),
                    "Opacity is 1 - transparency");

                // The mirrored line's highlight had no style, so it should be red (1, 0, 0).
                Assert.That(mirroredGroup.Color.HasValue, Is.True);
                var mirroredColor = mirroredGroup.Color.Value;
                Assert.That((mirroredColor.R, mirroredColor.G, mirroredColor.B), Is.EqualTo((1f, 0f, 0f)),
                    "The default-styled highlight stays red");
            }
        }
    }
}
