/*
 * Creates three sketch segments from Python design-library entities and packages a constraint, a
 * removal and an addition into one ActionGroup. It then applies those edits to the SolidWorks
 * sketch by hand inside a Transaction and passes the group to Calculator.CalculateGeometry. The
 * EntityCache is shared by every SwTo.Add call, so the removal step can find line2's SolidWorks
 * segment by its Python id. The final assertion expects that disposing the Transaction without a
 * commit brings the sketch back to its three original segments.
 */
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Shadow;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Linq;

namespace Fennetec.Addin.SW.Tests.Integration.Shadow
{
    /// <summary>
    /// Verifies that the Python shadow engine correctly computes updated geometry
    /// after an ActionGroup modifies, removes and creates sketch entities.
    ///
    /// <para>
    /// Data flow under test:
    /// <code>
    ///   Python entities  →  SwTo.Add()  →  SolidWorks sketch segments
    ///        →  ActionGroup (design.cad_action)
    ///        →  Calculator.CalculateGeometry()  →  GeometryGroup list
    /// </code>
    /// </para>
    /// </summary>
    public partial class CalculatorTests
    {
        [Test]
        public void CalculateGeometry_MixedActions_ReflectsAllChanges()
        {
            // Disposing the fixture at the end of this block ends the sketch used by every step
            // below.
            using (var fixture = new SketchFixture(_swApp))
            {
                // The cache maps Python entity ids to SolidWorks objects, which lets the segment
                // for line2 be looked up after it was added.
                var cache = new EntityCache();
                // The group is declared outside the GIL block so it can still be used after that
                // block releases the GIL.
                dynamic actionGroup;

                // ── 1. Build entities + actions via Python GIL ──────────
                using (Py.GIL())
                using (DesignModule module = DesignModule.Acquire())
                {
                    dynamic pyModule = module.Module;

                    dynamic p1 = pyModule.Point(id: "p1", x: 0.0, y: 0.0, z: 0.0);
                    dynamic p2 = pyModule.Point(id: "p2", x: 100.0, y: 10.0, z: 0.0);
                    dynamic line1 = pyModule.Line(id: "line1", start: p1, end: p2);

                    // Adding line2 to the cache by id is what makes the lookup in the apply step
                    // succeed.
                    SwTo.Add(line1, (SketchContext)fixture, cache);

                    dynamic p3 = pyModule.Point(id: "p3", x: 0.0, y: 50.0, z: 0.0);
                    dynamic p4 = pyModule.Point(id: "p4", x: 80.0, y: 50.0, z: 0.0);
                    dynamic line2 = pyModule.Line(id: "line2", start: p3, end: p4);

                    SwTo.Add(line2, (SketchContext)fixture, cache);

                    dynamic cc = pyModule.Point(id: "cc", x: 50.0, y: 80.0, z: 0.0);
                    dynamic circ1 = pyModule.Circle(id: "circ1", center: cc, radius: 20.0);

                    // The circle brings the sketch to its three starting segments: two lines and
                    // one circle.
                    SwTo.Add(circ1, (SketchContext)fixture, cache);

                    dynamic cadAction = Py.Import("design.cad_action");

                    // Constraint: horizontal on line1 (MODIFY)
                    dynamic hc1 = pyModule.HorizontalConstraint(id: "hc1", line: line1);
                    // The constraint is wrapped in an AddEntityAction, so applying it later means
                    // adding its entity.
                    dynamic modifyAction = cadAction.AddEntityAction(entity: hc1, gui_actions: new PyList());

                    // Remove line2 (DELETE)
                    dynamic removeAction = cadAction.RemoveEntityAction(entity: line2, gui_actions: new PyList());

                    // Add new vertical line3 (CREATE)
                    dynamic p5 = pyModule.Point(id: "p5", x: -30.0, y: -20.0, z: 0.0);
                    dynamic p6 = pyModule.Point(id: "p6", x: -30.0, y: 80.0, z: 0.0);
                    // Both endpoints have x = -30, so X1 equals X2 and this line passes the
                    // vertical check; its id is "vline", not "line3".
                    dynamic line3 = pyModule.Line(id: "vline", start: p5, end: p6);
                    dynamic createAction = cadAction.AddEntityAction(entity: line3, gui_actions: new PyList());

                    // Group actions
                    PyList actions = new PyList();
                    // The order of appends fixes the indexes read back later: 0 is the constraint,
                    // 1 the removal and 2 the new line.
                    actions.Append((PyObject)modifyAction);
                    actions.Append((PyObject)removeAction);
                    actions.Append((PyObject)createAction);

                    actionGroup = cadAction.ActionGroup(id: "mixed-group", actions: actions);
                }

                // Capture initial segment count so we can verify rollback later.
                var sketch = fixture.ActiveSketch;
                // This count is taken before the Transaction starts, giving the baseline that the
                // rollback check compares against.
                Assert.That(((sketch?.GetSketchSegments()) as object[]).Length,
                    Is.EqualTo(3), "Should start with 3 segments");

                System.Collections.Generic.List<GeometryGroup> results;

                // ── 2. Apply actions and verify modify/remove/create ────
                using (var transaction = new Transaction((SketchContext)fixture))
                {
                    // Start runs before any edit so that every change below belongs to the
                    // transaction.
                    transaction.Start();

                    // Apply all actions: modify, remove, create
                    using (Py.GIL())
                    {
                        dynamic listOfActions = actionGroup.actions;
                        // Index 0 holds the horizontal constraint's entity, which is added to the
                        // sketch.
                        SwTo.Add(listOfActions[0].entity, (SketchContext)fixture, cache);

                        var line2Sw = cache.GetSwEntity("line2") as SketchSegment;
                        Assert.That(line2Sw, Is.Not.Null, "line2 should be in cache");
                        // Clearing the selection first means only line2 is selected when the
                        // delete runs.
                        fixture.Doc.ClearSelection2(true);
                        line2Sw.Select4(false, null);
                        // swDelete_Children also removes objects that depend on line2.
                        fixture.Doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);

                        // Index 2 is the vertical line; the removal at index 1 was carried out
                        // directly above instead of through SwTo.
                        SwTo.Add(listOfActions[2].entity, (SketchContext)fixture, cache);
                    }

                    // ── 3. Run geometry calculation ─────────────────────
                    results = Calculator.CalculateGeometry(actionGroup, (SketchContext)fixture);
                }

                // ── 4. Verify results ───────────────────────────────
                Assert.That(results, Is.Not.Null);
                Assert.That(results.Count, Is.GreaterThan(0));

                // First throws if no group contains lines, so the test fails there rather than at
                // the count check.
                var group = results.First(g => g.Lines.Count > 0);
                // Two lines are expected: line1 and vline, because line2 was deleted.
                Assert.That(group.Lines.Count, Is.EqualTo(2),
                    "Should have 2 lines (horizontal + vertical)");

                // line1 runs from y = 0 to y = 10, so only the applied constraint can bring |Y1 −
                // Y2| under 1e-9.
                Assert.That(
                    group.Lines.Any(l => Math.Abs(l.Y1 - l.Y2) < 1e-9),
                    Is.True, "One line should be horizontal after constraint");
                Assert.That(
                    group.Lines.Any(l => Math.Abs(l.X1 - l.X2) < 1e-6),
                    Is.True, "One line should be vertical (newly added)");

                // The circle was never edited, so exactly one curve is expected.
                Assert.That(results.First(g => g.Curves.Count > 0).Curves.Count,
                    Is.EqualTo(1), "Circle should still be present");

                // ── 5. Rollback restores original state ──────────────
                Assert.That(((sketch?.GetSketchSegments()) as object[]).Length,
                    Is.EqualTo(3), "Rollback should restore all 3 segments");
            }
        }
    }
}
