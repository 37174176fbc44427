/*
 * Drives a live sketch through the SolidWorks API and asserts how its constrained status and
 * relation count respond to added relations. Most tests build geometry in a disposable
 * SketchFixture, select entities, call SketchAddConstraints with a relation keyword, then read
 * GetConstrainedStatus or count relations. Where additions are wrapped in a
 * Core.Sketch.Transaction, Rollback is called inside the block and the count is checked against
 * its starting value afterwards, so the rollback is what must remove the relation. The preference
 * test saves two application toggles, overrides them, and writes them back in finally. Helpers
 * count relations by type and turn status codes into names for failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;
using NUnit.Framework;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch;

/// <summary>
/// Integration tests for sketch feasibility checking using real SolidWorks API.
/// </summary>
[TestFixture]
[Category("Integration")]
public class FeasibilityTests
{
    /// <summary>
    /// Application handle shared by every test. The tests change its state, so anything they alter,
    /// such as user preferences, has to be put back before the test returns.
    /// </summary>
    private readonly ISldWorks _swApp;

    /// <summary>
    /// The application is supplied from outside; no test here starts or closes it.
    /// </summary>
    public FeasibilityTests(ISldWorks swApp)
    {
        _swApp = swApp;
    }

    [Test]
    public void TestSuccessfulConstraint_CanAddAndUndo()
    {
        // The using declaration disposes the fixture only when the method ends, which is after the
        // rollback and the final count.
        using var fixture = new SketchFixture(_swApp);

        var sketch = fixture.ActiveSketch;
        Assert.That(sketch, Is.Not.Null, "Should have active sketch");

        // Create a line
        var line = fixture.SketchMgr.CreateLine(
            0.05, 0.05, 0,
            0.15, 0.108, 0);
        Assert.That(line, Is.Not.Null, "Should create line");

        // The line runs from (0.05, 0.05) to (0.15, 0.108), so it is neither horizontal nor
        // vertical and the baseline is expected to be zero. The by-type map only feeds the failure
        // message.
        var (baselineCount, baselineByType) = CountConstraints(fixture);
        Assert.That(baselineCount, Is.EqualTo(0),
            $"Expected no initial constraints, but found {baselineCount} [{FormatConstraints(baselineByType)}]");

        // A single free line with no dimensions keeps degrees of freedom, so the status must read
        // under-constrained before the transaction.
        var initialStatus = sketch.GetConstrainedStatus();
        Assert.That(initialStatus, Is.EqualTo((int)swConstrainedStatus_e.swUnderConstrained),
            $"Initial sketch should be under-constrained, but was {FormatConstrainedStatus(initialStatus)}");

        // Start is called before the selection and the relation are made, so the new relation
        // falls inside what Rollback undoes.
        using (var tx = new Core.Sketch.Transaction(fixture))
        {
            tx.Start();

            // Select the line and add a horizontal constraint
            fixture.Doc.ClearSelection2(true);
            // SketchAddConstraints applies to whatever is selected. Clearing first and passing
            // false to Select4 replaces the selection, so only the line is picked.
            line.Select4(false, null);
            fixture.Doc.SketchAddConstraints("sgHORIZONTAL");

            // Counting inside the transaction, before the rollback, shows that the relation
            // actually landed.
            var (afterAddCount, afterAddByType) = CountConstraints(fixture);
            Assert.That(afterAddCount, Is.GreaterThan(baselineCount),
                $"Constraint should be added. Initial: {baselineCount} [{FormatConstraints(baselineByType)}], After: {afterAddCount} [{FormatConstraints(afterAddByType)}]");

            // TryGetValue leaves horizontalCount at 0 when no horizontal entry exists, so a
            // missing relation fails the EqualTo(1) check instead of throwing.
            afterAddByType.TryGetValue((int)swConstraintType_e.swConstraintType_HORIZONTAL, out int horizontalCount);
            Assert.That(horizontalCount, Is.EqualTo(1), "Expected exactly one horizontal constraint to be added");

            // Horizontal removes only the line's angle freedom. Its position and length stay free,
            // so under-constrained is still expected.
            var afterAddStatus = sketch.GetConstrainedStatus();
            Assert.That(afterAddStatus, Is.EqualTo((int)swConstrainedStatus_e.swUnderConstrained),
                $"Sketch should still be under-constrained after adding horizontal, but was {FormatConstrainedStatus(afterAddStatus)}");

            tx.Rollback();
        }

        // This runs after the using block has disposed the transaction. Matching the baseline of 0
        // shows the rollback removed the horizontal relation.
        var (postRollbackCount, _) = CountConstraints(fixture);
        Assert.That(postRollbackCount, Is.EqualTo(baselineCount), "Constraint count should be restored after rollback");
    }

    [Test]
    public void TestUserPreferences_CanSetAndRestore()
    {
        // The originals are read before anything changes, so finally can write them back even if
        // an assert or a COM call fails.
        bool originalErrorValue = _swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild);
        bool originalDimValueOnCreate = _swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate);
        try
        {
            // Both toggles are forced off, and reading them back confirms the setter took effect
            // on this application instance.
            _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild, false);
            _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, false);

            // Assert.Multiple reports both mismatches together instead of stopping at the first
            // one.
            Assert.Multiple(() =>
            {
                Assert.That(_swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild),
                    Is.False, "Failed to override swShowErrorsEveryRebuild to false.");
                Assert.That(_swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate),
                    Is.False, "Failed to override swInputDimValOnCreate to false.");
            });
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // A COM error from the getters or setters becomes a test failure that carries its
            // message. The finally block still runs and restores the toggles.
            Assert.Fail($"Sandbox preference transaction hit an unexpected COM exception: {ex.Message}");
        }
        finally
        {
            // Restoring runs whether the test passed, failed an assert or hit a COM error, so the
            // session's preferences are left as they were found.
            _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild, originalErrorValue);
            _swApp.SetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate, originalDimValueOnCreate);

            // The restore is itself checked, so a toggle that fails to go back shows up as a
            // failure of this test.
            Assert.Multiple(() =>
            {
                Assert.That(_swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swShowErrorsEveryRebuild),
                    Is.EqualTo(originalErrorValue), "Failed to restore original swShowErrorsEveryRebuild setting.");
                Assert.That(_swApp.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swInputDimValOnCreate),
                    Is.EqualTo(originalDimValueOnCreate), "Failed to restore original swInputDimValOnCreate setting.");
            });
        }
    }

    [Test]
    public void TestTriangle_ParallelHypotenuseToSide_OverConstrains()
    {
        // The probe builds the triangle and its relations itself. This test only checks the status
        // that results.
        using var fixture = new SketchProbes(_swApp).Triangle();

        var initialStatus = fixture.ActiveSketch.GetConstrainedStatus();
        Assert.That(initialStatus, Is.EqualTo((int)swConstrainedStatus_e.swOverConstrained),
            $"Triangle probe should be over-constrained, but was {FormatConstrainedStatus(initialStatus)}");
    }

    [Test]
    public void TestSketchSolver_CanDetectNoSolutionViaRigidTangency()
    {
        using var fixture = new SketchFixture(_swApp);
        
        var doc = fixture.Doc;
        var sketchMgr = fixture.SketchMgr;
        var sketch = fixture.ActiveSketch;

        // Make two circles.
        var circle1 = (SketchArc)sketchMgr.CreateCircle(
            0.0, 0.1, 0.0,
            0.0, 0.11, 0.0);
        // Both circles get radius 0.01, because the second point passed to CreateCircle lies 0.01
        // from each centre: (0, 0.11) from (0, 0.1) and (0.2, -0.11) from (0.2, -0.1).
        var circle2 = (SketchArc)sketchMgr.CreateCircle(
            0.2, -0.1, 0.0,
            0.2, -0.11, 0.0);

        // Give Circle 1 a diameter dimension.
        doc.ClearSelection2(true);
        ((SketchSegment)circle1).Select4(false, null);
        // With only this circle selected, AddDimension2 adds a size dimension that fixes it. The
        // coordinates given only place the dimension text.
        doc.AddDimension2(0.0, 0.1, 0.0);

        doc.ClearSelection2(true);
        ((SketchSegment)circle2).Select4(false, null);
        doc.AddDimension2(0.2, -0.1, 0.0);
        
        // Give the circles a horizontal dimension between them.
        doc.ClearSelection2(true);
        ((SketchSegment)circle1).Select4(false, null);
        ((SketchSegment)circle2).Select4(true, null);
        // With both circles selected, this fixes the horizontal spacing between them at about 0.2.
        // Their sizes and x spacing are now held, while their vertical positions stay free.
        doc.AddHorizontalDimension2(0.1, 0.02, 0.0);

        // Check whether the current state is solvable.
        var initialStatus = sketch.GetConstrainedStatus();
        // Because the vertical positions can still move, the solver has freedom left and the
        // status should read under-constrained.
        Assert.That(initialStatus, Is.EqualTo((int)swConstrainedStatus_e.swUnderConstrained),
            $"Expect to be able to solve and got: {FormatConstrainedStatus(initialStatus)}.");

        // Make tangent and check whether it's feasible.
        // https://help.solidworks.com/2020/English/api/sldworksapi/SolidWorks.Interop.sldworks~SolidWorks.Interop.sldworks.IModelDoc2~SketchAddConstraints.html
        doc.ClearSelection2(true);
        ((SketchSegment)circle1).Select4(false, null);
        ((SketchSegment)circle2).Select4(true, null);
        // The centres cannot come closer than the fixed horizontal spacing of about 0.2. External
        // tangency would need 0.01 + 0.01 = 0.02 and internal tangency would need 0, so no
        // placement satisfies the new relation.
        doc.SketchAddConstraints("sgTANGENT");
        
        var constrainedStatus = sketch.GetConstrainedStatus();
        Assert.That(constrainedStatus, Is.EqualTo((int)swConstrainedStatus_e.swNoSolution),
            $"Expected swNoSolution, but got: {FormatConstrainedStatus(constrainedStatus)}");

        // Check for no solution state via a support method.
        var sketchId = Fennetec.Addin.SW.Conversion.SketchContextRegistry.Register(fixture);
        try
        {
            var check = Fennetec.Addin.SW.Python.SolidWorksAdapter.SketchIO.IsOverconstrained(sketchId);
            // The no-solution state is expected to count as unsolvable for this check, not only a
            // true over-constrained state.
            Assert.That(check, Is.True, "IsOverconstrained should report the no-solution sketch as unsolvable");
        }
        finally
        {
            Fennetec.Addin.SW.Conversion.SketchContextRegistry.Unregister(sketchId);
        }
    }

    [Test]
    public void TestOverConstrainedDetection_CanDetectConflictingConstraints()
    {
        using var fixture = new SketchFixture(_swApp);
        var doc = fixture.Doc;
        
        // Create initial line
        var line = fixture.SketchMgr.CreateLine(
            0.05, 0.05, 0,
            0.15, 0.108, 0);
        Assert.That(line, Is.Not.Null, "Should create line");

        var sketch = fixture.ActiveSketch;
        Assert.That(sketch, Is.Not.Null, "Should have active sketch");

        // Verify initial state is under-constrained
        var initialStatus = sketch.GetConstrainedStatus();
        Assert.That(initialStatus, Is.EqualTo((int)swConstrainedStatus_e.swUnderConstrained),
            $"Initial sketch should be under-constrained, but was {FormatConstrainedStatus(initialStatus)}");

        // Add first constraint: horizontal
        doc.ClearSelection2(true);
        line.Select4(false, null);
        doc.SketchAddConstraints("sgHORIZONTAL");
        // Clearing after each relation leaves nothing selected going into the next step.
        doc.ClearSelection2(true);

        // Verify still under-constrained after first constraint
        var afterFirstStatus = sketch.GetConstrainedStatus();
        // Horizontal alone still leaves the line's position and length free.
        Assert.That(afterFirstStatus, Is.EqualTo((int)swConstrainedStatus_e.swUnderConstrained),
            $"After horizontal constraint, sketch should still be under-constrained, but was {FormatConstrainedStatus(afterFirstStatus)}");

        // Add conflicting constraint: vertical (this should make it over-constrained)
        doc.ClearSelection2(true);
        line.Select4(false, null);
        // A line cannot be both horizontal and vertical, so this relation conflicts with the one
        // already added. No transaction wraps these additions.
        doc.SketchAddConstraints("sgVERTICAL");
        doc.ClearSelection2(true);
        
        // Check for over-constrained status
        var afterSecondStatus = sketch.GetConstrainedStatus();
        // The conflict is detected by reading the status back after the call, not from
        // SketchAddConstraints itself.
        Assert.That(afterSecondStatus, Is.EqualTo((int)swConstrainedStatus_e.swOverConstrained),
            $"After adding conflicting vertical constraint, sketch should be over-constrained, but was {FormatConstrainedStatus(afterSecondStatus)}");
    }

    [Test]
    public void TestShadowGeometry_CanExtractSolvedCoordinatesAndUndo()
    {
        // Create sketch with line, add constraint, verify Y changes, undo to restore
        
        using var fixture = new SketchFixture(_swApp);
        var doc = fixture.Doc;
        var sketch = fixture.ActiveSketch;
        
        // Create a line at initial position
        var line = fixture.SketchMgr.CreateLine(
            0.05, 0.05, 0,
            0.15, 0.108, 0);
        Assert.That(line, Is.Not.Null, "Should create line");
        
        // Extract initial coordinates (shadow copy step 1)
        var skLine = line as SketchLine;
        
        // The same SketchLine object is read before and after the relation, so the test relies on
        // it reporting solved positions once SketchAddConstraints returns.
        var (initX1, initY1) = GetEndpointXY(skLine!, true);
        var (initX2, initY2) = GetEndpointXY(skLine!, false);
        Log.Info($"Shadow geometry test - initial: start=({initX1:F6}, {initY1:F6}), end=({initX2:F6}, {initY2:F6})");
        
        // Verify initial state - line is not horizontal
        Assert.That(initY1, Is.Not.EqualTo(initY2).Within(0.0001), 
            "Line should not be horizontal initially");
        
        // Add horizontal constraint
        using (var tx = new Core.Sketch.Transaction(fixture))
        {
            tx.Start();
            
            doc.ClearSelection2(true);
            line.Select4(false, null);
            doc.SketchAddConstraints("sgHORIZONTAL");
            
            // Extract solved coordinates (shadow copy step 2 - solved state)
            var (solvedX1, solvedY1) = GetEndpointXY(skLine!, true);
            var (solvedX2, solvedY2) = GetEndpointXY(skLine!, false);
            Log.Info($"Shadow geometry test - solved: start=({solvedX1:F6}, {solvedY1:F6}), end=({solvedX2:F6}, {solvedY2:F6})");
            
            // Verify solved state - line is now horizontal
            Assert.That(solvedY1, Is.EqualTo(solvedY2).Within(0.0001),
                "After horizontal constraint, Y values should match");
            
            // At least one endpoint must have moved vertically for the constraint to have taken effect.
            var startMoved = Math.Abs(solvedY1 - initY1) > 0.0001;
            // The 0.0001 tolerance is far below the 0.058 gap between the initial Y values (0.05
            // and 0.108), so equal Y values cannot be reached without at least one endpoint moving
            // past it.
            var endMoved = Math.Abs(solvedY2 - initY2) > 0.0001;
            Assert.That(startMoved || endMoved, Is.True,
                "At least one endpoint should have moved");
            
            // Undo the constraint (shadow copy step 3 - undo operation)
            tx.Rollback();
        }
        
        // Verify constraints are removed after undo
        var (currentCount, _) = CountConstraints(fixture);
        // This compares against 0 rather than a stored baseline, relying on a fresh sketch with
        // one line starting with no relations.
        Assert.That(currentCount, Is.EqualTo(0),
            "Constraints should be removed after rollback");
    }

    [Test]
    public void TestShadowGeometry_MultipleEntities_CanExtractAll()
    {
        // Create sketch with multiple lines, add constraint, verify the entities, undo
        
        using var fixture = new SketchFixture(_swApp);
        var doc = fixture.Doc;
        
        // Create multiple lines
        var line1 = fixture.SketchMgr.CreateLine(
            0.05, 0.05, 0,
            0.15, 0.108, 0);
        // The lengths differ: line1 spans (0.1, 0.058), about 0.1156 long, and line2 spans (0.05,
        // 0.07), about 0.0860 long. Equal length therefore cannot hold unless some endpoint moves.
        var line2 = fixture.SketchMgr.CreateLine(
            0.2, 0.05, 0,
            0.25, 0.12, 0);
        
        Assert.That(line1, Is.Not.Null);
        Assert.That(line2, Is.Not.Null);
        
        // Extract initial coordinates for both lines
        var skLine1 = line1 as SketchLine;
        var skLine2 = line2 as SketchLine;
        
        var (init_1_x1, init_1_y1) = GetEndpointXY(skLine1!, true);
        var (init_1_x2, init_1_y2) = GetEndpointXY(skLine1!, false);
        
        var (init_2_x1, init_2_y1) = GetEndpointXY(skLine2!, true);
        var (init_2_x2, init_2_y2) = GetEndpointXY(skLine2!, false);
        
        // Apply same length constraint
        using (var tx = new Core.Sketch.Transaction(fixture))
        {
            tx.Start();
            
            doc.ClearSelection2(true);
            line1.Select4(false, null);
            // Passing true appends line2 to the selection, so the relation covers both lines.
            line2.Select4(true, null);
            doc.SketchAddConstraints("sgSAMELENGTH");
            
            // Extract solved coordinates for both lines
            var (solved_1_x1, solved_1_y1) = GetEndpointXY(skLine1!, true);
            var (solved_1_x2, solved_1_y2) = GetEndpointXY(skLine1!, false);
            
            var (solved_2_x1, solved_2_y1) = GetEndpointXY(skLine2!, true);
            var (solved_2_x2, solved_2_y2) = GetEndpointXY(skLine2!, false);
            
            Log.Info($"Multi-entity test - line1 solved: ({solved_1_x1:F6},{solved_1_y1:F6})-({solved_1_x2:F6},{solved_1_y2:F6})");
            Log.Info($"Multi-entity test - line2 solved: ({solved_2_x1:F6},{solved_2_y1:F6})-({solved_2_x2:F6},{solved_2_y2:F6})");
            
            // Check whether each line's end point has moved
            var line1Changed = Math.Abs(solved_1_x2 - init_1_x2) > 0.0001 || Math.Abs(solved_1_y2 - init_1_y2) > 0.0001;
            var line2Changed = Math.Abs(solved_2_x2 - init_2_x2) > 0.0001 || Math.Abs(solved_2_y2 - init_2_y2) > 0.0001;
            
            // At least one line should change geometry with equal-length constraint
            Assert.That(line1Changed || line2Changed, Is.True,
                "At least one line should change geometry after equal length constraint");
            
            // Undo the constraint
            tx.Rollback();
        }
        
        // Verify constraints are removed after undo
        var (finalCount, _) = CountConstraints(fixture);
        Assert.That(finalCount, Is.EqualTo(0),
            "Constraints should be removed after rollback");
    }

    #region Helpers

    /// <summary>
    /// Gets a SketchLine from a sketch by index.
    /// </summary>
    static SketchLine? GetLineFromSketch(object sketch, int index)
    {
        // Returns null for an argument that is not a Sketch, for a segment array that is not
        // object[], or for an index past the last line. The index counts lines only, so index 1 is
        // the second line even if an arc sits between them.
        if (sketch is not SolidWorks.Interop.sldworks.Sketch skt) return null;
        var segments = skt.GetSketchSegments() as object[];
        if (segments == null) return null;

        int lineCount = 0;
        foreach (var seg in segments)
        {
            // The int-returning GetType here is the API's segment kind, not object.GetType.
            if (seg is SketchSegment ss && ss.GetType() == (int)swSketchSegments_e.swSketchLINE)
            {
                if (lineCount == index)
                    return ss as SketchLine;
                lineCount++;
            }
        }
        return null;
    }

    /// <summary>
    /// Gets the X/Y coordinates of a SketchLine endpoint.
    /// </summary>
    static (double x, double y) GetEndpointXY(SketchLine skLine, bool start)
    {
        // The point getters return object, so they are cast to SketchPoint. Only X and Y go back
        // to callers, which compare in-plane coordinates.
        var sketchPoint = start
            ? skLine.GetStartPoint2() as SketchPoint
            : skLine.GetEndPoint2() as SketchPoint;

        return (sketchPoint!.X, sketchPoint.Y);
    }

    /// <summary>
    /// Human-readable name for a swConstrainedStatus_e value, so a failed assert
    /// names what the sketch actually is rather than just a number.
    /// </summary>
    static string FormatConstrainedStatus(int status) => status switch
    {
        (int)swConstrainedStatus_e.swUnderConstrained => "UnderConstrained",
        (int)swConstrainedStatus_e.swFullyConstrained => "FullyConstrained",
        (int)swConstrainedStatus_e.swOverConstrained => "OverConstrained",
        (int)swConstrainedStatus_e.swInvalidSolution => "InvalidSolution",
        (int)swConstrainedStatus_e.swNoSolution => "NoSolution",
        _ => $"Unknown({status})"
    };

    /// <summary>
    /// Tallies each relation's type into a map and takes the total from the list length, so the
    /// total equals the sum of the map's values. For example, two relations of type 4 and one of
    /// type 6 give (3, {4:2, 6:1}).
    /// </summary>
    private (int count, Dictionary<int, int> byType) CountConstraints(SketchFixture fixture)
    {
        Dictionary<int, int> byType = new Dictionary<int, int>();
        List<SketchRelation> relations = fixture.GetDistinctRelations();
        foreach (SketchRelation relation in relations)
        {
            int type = relation.GetRelationType();
            // TryGetValue yields 0 for a type not seen yet, so its first occurrence stores 1.
            byType.TryGetValue(type, out int existing);
            byType[type] = existing + 1;
        }
        return (relations.Count, byType);
    }

    private static string FormatConstraints(Dictionary<int, int> byType)
    {
        // An empty map prints "none", so the failure message never shows an empty bracket.
        if (byType.Count == 0)
        {
            return "none";
        }
        // Keys print as raw relation-type numbers; {4:2, 6:1} becomes "4:2, 6:1".
        return string.Join(", ", byType.Select(kv => $"{kv.Key}:{kv.Value}"));
    }

    #endregion
}
