/*
 * Drives a live SolidWorks session through SketchFixture to check that grouped sketch edits made
 * under Transaction, SuppressionScope and the static CadTransaction commit, roll back and undo as
 * expected, by reading line endpoints, line counts and relations back from the active sketch. The
 * GetAllLines, GetFirstLine, IsHorizontal and LineLengthMm helpers turn sketch segments into the
 * values the assertions compare. Tests that touch application toggles capture the MutedPreferences
 * values first and write them back in a finally block, so a failed assertion does not leave the
 * session changed. Python tests swap a fresh AdapterRuntime into the imported adapter module and
 * change its private state under the GIL, and they put the original back in finally. Each test
 * that registers a fixture with SketchContextRegistry releases any abandoned CadTransaction and
 * unregisters its token in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Fennetec.Addin.SW.Conversion;
using Fennetec.Addin.SW.Core.Sketch;
using Fennetec.Addin.SW.Python;
using static Fennetec.Addin.SW.Python.SolidWorksAdapter;

namespace Fennetec.Addin.SW.Tests.Integration.Sketch
{
    /// <summary>
    /// Integration tests for sketch transactions.
    /// Require SolidWorks running.
    /// Tag with [Category("Integration")].
    /// </summary>
    [TestFixture]
    [Category("Integration")]
    public class TransactionTests
    {
        /// <summary>
        /// Application handle from the constructor; the tests read and write application-level
        /// toggles through it and hand it to every SketchFixture they create.
        /// </summary>
        private readonly ISldWorks _swApp;
        /// <summary>
        /// Preference id passed, together with NoOption, to the document-level toggle calls in
        /// SketchDimensionsShown and ShowSketchDimensions; the tests expect transactions and
        /// SuppressionScope to turn it off while open and to restore its earlier value.
        /// </summary>
        private const int SketchDimensions = 616;
        /// <summary>
        /// Option argument that goes with SketchDimensions on every document-extension toggle get
        /// and set.
        /// </summary>
        private const int NoOption = 0;
        /// <summary>
        /// Application toggles expected to read false inside a SuppressionScope or CadTransaction;
        /// CapturePreferences, AssertPreferencesAre and RestorePreferences all index this one
        /// array, so the captured bool[] lines up with it position by position.
        /// </summary>
        private static readonly swUserPreferenceToggle_e[] MutedPreferences =
        {
            swUserPreferenceToggle_e.swInputDimValOnCreate,
            (swUserPreferenceToggle_e)77,
            (swUserPreferenceToggle_e)249,
            (swUserPreferenceToggle_e)95,
            (swUserPreferenceToggle_e)9
        };

        public TransactionTests(ISldWorks swApp)
        {
            _swApp = swApp;
        }

        /// <summary>
        /// A sloped line gets a horizontal constraint inside a transaction, and the rollback must
        /// bring the slope back on the same line object.
        /// </summary>
        [Test]
        public void Rollback_AfterConstraint_RestoresOriginalGeometry()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Coordinates are in metres; the end Y differs from the start Y by 0.01, far above
                // the 1e-6 tolerance used in the slope checks.
                SketchSegment segment = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.01, 0);
                Assert.That(segment, Is.Not.Null);

                // Verify line is not horizontal before constraint
                SketchLine line = segment as SketchLine;
                // The as casts give null if the segment is not a line; the test relies on
                // CreateLine returning a SketchLine.
                SketchPoint startPt = line.GetStartPoint2() as SketchPoint;
                SketchPoint endPt = line.GetEndPoint2() as SketchPoint;
                double yStart = startPt.Y;
                double yEnd = endPt.Y;
                // Is.Not.EqualTo(...).Within(1e-6) passes only when the two Y values differ by
                // more than 1e-6; here they differ by 0.01.
                Assert.That(yStart, Is.Not.EqualTo(yEnd).Within(1e-6), "Line should not be horizontal initially");

                using (var tx = new Transaction(fixture))
                {
                    // Start comes before the edits so that the rollback below covers the
                    // constraint.
                    tx.Start();

                    // Add horizontal constraint
                    fixture.Doc.ClearSelection2(true);
                    // Append is false and the selection was just cleared, so this segment is the
                    // only selected entity when the constraint is added.
                    segment.Select4(false, null);
                    // SketchAddConstraints applies the relation to the current selection, which is
                    // why the select step has to come first.
                    fixture.Doc.SketchAddConstraints("sgHORIZONTAL");

                    // Verify line is horizontal after constraint
                    yStart = (line.GetStartPoint2() as SketchPoint).Y;
                    // The endpoints are read again from the same line object, because the solver
                    // moved an endpoint to satisfy the constraint.
                    yEnd = (line.GetEndPoint2() as SketchPoint).Y;
                    Assert.That(yStart, Is.EqualTo(yEnd).Within(1e-6), "Line should be horizontal after constraint");

                    // Rollback
                    tx.Rollback();
                }

                // After rollback, line should not be horizontal
                yStart = (line.GetStartPoint2() as SketchPoint).Y;
                // The transaction is already disposed here; the same line object is still read,
                // unlike the undo tests, which look the line up again.
                yEnd = (line.GetEndPoint2() as SketchPoint).Y;
                Assert.That(yStart, Is.Not.EqualTo(yEnd).Within(1e-6), "Line should not be horizontal after rollback");
            }
        }

        /// <summary>
        /// A visible commit must leave one undo entry that removes the constraint and nothing else.
        /// </summary>
        [Test]
        public void Commit_Visible_AppearsInUndoList_AndCanBeUndone()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                SketchSegment segment = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.01, 0);
                SketchLine line = segment as SketchLine;

                using (var tx = new Transaction(fixture))
                {
                    tx.Start();

                    fixture.Doc.ClearSelection2(true);
                    segment.Select4(false, null);
                    fixture.Doc.SketchAddConstraints("sgHORIZONTAL");

                    // Committing with true keeps the grouped edit as one visible undo step, which
                    // the single EditUndo2(1) below reverts.
                    tx.Commit(true);
                }

                // Verify commit made the line horizontal
                double yStart = (line.GetStartPoint2() as SketchPoint).Y;
                double yEnd = (line.GetEndPoint2() as SketchPoint).Y;
                Assert.That(yStart, Is.EqualTo(yEnd).Within(1e-6), "Line should be horizontal after commit");

                // Undo: should remove the constraint, restoring original geometry
                fixture.Doc.EditUndo2(1);

                // Undo restores a different line (the one before constraint was added).
                // Re-find the line from the sketch.
                line = GetFirstLine(fixture);
                // GetFirstLine scans the active sketch again; null here means no SketchLine was
                // found among its segments.
                Assert.That(line, Is.Not.Null, "Line should survive undo of constraint");

                yStart = (line.GetStartPoint2() as SketchPoint).Y;
                yEnd = (line.GetEndPoint2() as SketchPoint).Y;
                // The slope comes back while a line still exists, so the one undo step removed the
                // constraint and not the line creation.
                Assert.That(yStart, Is.Not.EqualTo(yEnd).Within(1e-6), "Constraint should be reverted after undo");
            }
        }

        /// <summary>
        /// The same edit as the previous test, but committed hidden; one EditUndo2(1) then reaches
        /// the line creation instead of the constraint.
        /// </summary>
        [Test]
        public void Commit_NotVisible_HiddenFromUndoList_DiscardedWhenFirst()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                SketchSegment segment = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.01, 0);
                SketchLine line = segment as SketchLine;

                using (var tx = new Transaction(fixture))
                {
                    tx.Start();

                    fixture.Doc.ClearSelection2(true);
                    segment.Select4(false, null);
                    fixture.Doc.SketchAddConstraints("sgHORIZONTAL");

                    // The commit flag is the only difference from the visible-commit test above.
                    tx.Commit(false);
                }

                // Verify commit made the line horizontal
                double yStart = (line.GetStartPoint2() as SketchPoint).Y;
                double yEnd = (line.GetEndPoint2() as SketchPoint).Y;
                Assert.That(yStart, Is.EqualTo(yEnd).Within(1e-6), "Line should be horizontal after commit");

                // With the entry hidden from the undo list, the first (and only) entry is discarded.
                // The undo then reverts the original line creation.
                fixture.Doc.EditUndo2(1);

                // Line no longer exists — original creation was undone, discarded insert was trimmed
                line = GetFirstLine(fixture);
                // Null means the active sketch holds no SketchLine, so the undo removed the line
                // that was drawn before the transaction.
                Assert.That(line, Is.Null, "Line should be gone — hidden entry was discarded, undo removed line creation");
            }
        }

        /// <summary>
        /// A rollback must undo a mix of two added relations and one deletion, and bring back both
        /// the line count and the relation count.
        /// </summary>
        [Test]
        public void Rollback_Deletes_Restored()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // Each line starts where the previous one ends, and each has a non-zero slope, so
                // both the horizontal and the vertical constraint change geometry.
                ISketchManager mgr = fixture.SketchMgr;

                // Create 3 lines
                SketchSegment seg1 = mgr.CreateLine(0, 0, 0, 0.1, 0.005, 0);
                SketchSegment seg2 = mgr.CreateLine(0.1, 0.005, 0, 0.2, 0.01, 0);
                SketchSegment seg3 = mgr.CreateLine(0.2, 0.01, 0, 0.3, 0.015, 0);
                Assert.That(seg1, Is.Not.Null);
                Assert.That(seg2, Is.Not.Null);
                Assert.That(seg3, Is.Not.Null);

                // Check: 3 lines
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(3), "Should start with 3 lines");
                // Remember the initial constraints
                int initialConstraintCount = fixture.GetDistinctRelations().Count;

                // Three edits go into one transaction: two relations, each applied to a freshly
                // cleared single selection, then a deletion.
                using (var tx = new Transaction(fixture))
                {
                    tx.Start();

                    // Add constraint on line 1 and 2, delete line 3
                    fixture.Doc.ClearSelection2(true);
                    seg1.Select4(false, null);
                    fixture.Doc.SketchAddConstraints("sgHORIZONTAL");
                    fixture.Doc.ClearSelection2(true);
                    seg2.Select4(false, null);
                    fixture.Doc.SketchAddConstraints("sgVERTICAL");
                    fixture.Doc.ClearSelection2(true);
                    seg3.Select4(false, null);
                    // The deletion acts on the current selection, which the two lines above set to
                    // seg3 alone.
                    fixture.Doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);

                    // Check: 2 lines
                    Assert.That(GetAllLines(fixture).Count, Is.EqualTo(2), "Should have 2 lines after deleting line 3");
                    // Check: 2 constraints
                    var relationTypes = fixture.GetDistinctRelations()
                        .Select(r => r.GetRelationType()).ToList();
                    // Relation types are compared as ints; Has.Some passes when at least one
                    // relation of that type exists, so other relations in the list do not fail it.
                    Assert.That(relationTypes, Has.Some.EqualTo((int)swConstraintType_e.swConstraintType_HORIZONTAL),
                        "Should have a horizontal constraint");
                    Assert.That(relationTypes, Has.Some.EqualTo((int)swConstraintType_e.swConstraintType_VERTICAL),
                        "Should have a vertical constraint");

                    tx.Rollback();
                }

                // Check: 3 lines restored
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(3), "Should have 3 lines after rollback");
                // Check: same constraints as before
                Assert.That(fixture.GetDistinctRelations().Count, Is.EqualTo(initialConstraintCount),
                    "Should have same constraints after rollback as before");
            }
        }

        /// <summary>
        /// Empty and non-empty transactions alternate, and the user's line, drawn before any of
        /// them, must survive every rollback.
        /// </summary>
        [Test]
        public void Rollback_InterleavedEmptyAndNonEmpty_PreservesUserGeometry()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                var mgr = fixture.SketchMgr;
                // The transactions in this test receive the fixture through the
                // Conversion.SketchContext cast rather than as the fixture itself.
                var ctx = (Fennetec.Addin.SW.Conversion.SketchContext)fixture;

                // User draws a line first.
                Assert.That(mgr.CreateLine(0, 0, 0, 0.1, 0, 0), Is.Not.Null);
                // The first line is drawn outside any transaction, so no rollback below may remove
                // it.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1), "after drawing user line");

                // Empty transaction trial: Start then immediately Rollback. The user's
                // line must remain in the sketch.
                using (var tx = new Transaction(ctx))
                {
                    // Start followed at once by Rollback, with no edit in between.
                    tx.Start();
                    tx.Rollback();
                }
                // An empty rollback that reached past its own start would remove the user's line
                // and drop the count to zero.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "after empty transaction rollback #1 — user line must persist");

                // Non-empty transaction: temp line exists, must vanish on rollback.
                using (var tx = new Transaction(ctx))
                {
                    tx.Start();
                    // The temporary line lies on y = 0 from x = 0.2 to 0.3, apart from the user's
                    // line from 0 to 0.1.
                    Assert.That(mgr.CreateLine(0.2, 0, 0, 0.3, 0, 0), Is.Not.Null, "temp line created inside txn");
                    Assert.That(GetAllLines(fixture).Count, Is.EqualTo(2), "inside non-empty transaction #1 — both lines present");
                    tx.Rollback();
                }
                // The count goes back to 1 and not 0, so the rollback removed only the temporary
                // line.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "after non-empty transaction rollback #1 — only user line should remain");

                // Second empty transaction: must again preserve the user line.
                using (var tx = new Transaction(ctx))
                {
                    tx.Start();
                    tx.Rollback();
                }
                // Repeating the empty case after a non-empty rollback checks that the earlier
                // rollback left nothing behind that an empty one would undo.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "after empty transaction rollback #2 — user line must persist");

                // Second non-empty transaction.
                using (var tx = new Transaction(ctx))
                {
                    tx.Start();
                    Assert.That(mgr.CreateLine(0.4, 0, 0, 0.5, 0, 0), Is.Not.Null, "temp line created inside txn");
                    Assert.That(GetAllLines(fixture).Count, Is.EqualTo(2), "inside non-empty transaction #2 — both lines present");
                    tx.Rollback();
                }
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "after non-empty transaction rollback #2 — only user line should remain");
            }
        }

        /// <summary>
        /// A transaction opened directly after a commit must roll back only its own edits and leave
        /// the committed constraint and its undo entry in place.
        /// </summary>
        [Test]
        public void Rollback_RightAfterACommit_KeepsTheCommittedEdit()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                SketchSegment segment = fixture.SketchMgr.CreateLine(0, 0, 0, 0.1, 0.01, 0);

                using (var tx = new Transaction(fixture))
                {
                    tx.Start();
                    fixture.Doc.ClearSelection2(true);
                    segment.Select4(false, null);
                    fixture.Doc.SketchAddConstraints("sgHORIZONTAL");
                    // A visible commit, so its constraint gets its own undo step, which is undone
                    // at the end of the test.
                    tx.Commit(true);
                }
                // IsHorizontal needs a non-null line; the sketch holds exactly one line at this
                // point.
                Assert.That(IsHorizontal(GetFirstLine(fixture)), Is.True,
                    "the committed constraint makes the line horizontal");

                // The next transaction opens at once after the commit.
                using (var tx = new Transaction(fixture))
                {
                    tx.Start();
                    // The trial line runs from (0.2, 0) to (0.3, 0.05), so it is sloped and
                    // separate from the user's line.
                    Assert.That(fixture.SketchMgr.CreateLine(0.2, 0, 0, 0.3, 0.05, 0),
                        Is.Not.Null, "trial line created inside the transaction");
                    tx.Rollback();
                }

                // The rollback removes the trial line and must not remove the
                // committed constraint with it.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "the rollback removes the trial line and keeps the user's line");
                // With the count at 1, GetFirstLine must return the user's line, so this checks
                // the constraint that was committed earlier.
                Assert.That(IsHorizontal(GetFirstLine(fixture)), Is.True,
                    "the rollback keeps the committed constraint");

                // Undoing afterwards reverts the committed constraint.
                fixture.Doc.EditUndo2(1);
                // One undo step now reaching the committed constraint means the rolled-back trial
                // left no entry on top of it.
                Assert.That(GetAllLines(fixture).Count, Is.EqualTo(1),
                    "undoing the commit keeps the user's line");
                Assert.That(IsHorizontal(GetFirstLine(fixture)), Is.False,
                    "undoing the commit removes its constraint");
            }
        }

        /// <summary>
        /// Compares the two end Y values with the same 1e-6 tolerance as the inline asserts; for
        /// (0, 0) to (0.1, 0.01) the gap is 0.01, so the result is false, and a null line throws.
        /// </summary>
        private static bool IsHorizontal(SketchLine line)
        {
            double yStart = (line.GetStartPoint2() as SketchPoint).Y;
            double yEnd = (line.GetEndPoint2() as SketchPoint).Y;
            return Math.Abs(yStart - yEnd) < 1e-6;
        }

        /// <summary>
        /// Collects only the SketchLine segments of the active sketch, in the order
        /// GetSketchSegments returns them, and skips other segment kinds.
        /// </summary>
        private static List<SketchLine> GetAllLines(SketchFixture fixture)
        {
            var lines = new List<SketchLine>();
            // The ?. yields null when ActiveSketch is not a Sketch, and as object[] yields null
            // for a non-array result; either way the method returns an empty list.
            var segments = (fixture.ActiveSketch as SolidWorks.Interop.sldworks.Sketch)?.GetSketchSegments() as object[];
            if (segments != null)
            {
                foreach (object obj in segments)
                {
                    if (obj is SketchLine line)
                        lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>
        /// Same scan as GetAllLines, but it stops at the first SketchLine; it returns null when
        /// there is none or when there is no sketch.
        /// </summary>
        private static SketchLine GetFirstLine(SketchFixture fixture)
        {
            var segments = (fixture.ActiveSketch as SolidWorks.Interop.sldworks.Sketch)?.GetSketchSegments() as object[];
            if (segments != null)
            {
                foreach (object obj in segments)
                {
                    if (obj is SketchLine line)
                        return line;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the scope round trip with sketch dimensions first shown and then hidden, so
        /// restoring to a fixed value cannot pass both runs.
        /// </summary>
        [Test]
        public void SuppressionScope_MutesPreferences_AndRestoresOnDispose()
        {
            // The values are captured before any fixture exists and written back in finally, even
            // if an assertion inside fails.
            bool[] originals = CapturePreferences();
            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    // A scope that always turned dimensions back on at dispose would fail the
                    // false pass, and one that always turned them off would fail the true pass.
                    foreach (bool shown in new[] { true, false })
                    {
                        AssertSuppressionRoundTrip(fixture, shown, originals);
                    }
                }
            }
            finally
            {
                RestorePreferences(originals);
            }
        }

        /// <summary>
        /// Sets the document's dimension toggle, opens a scope, checks that every muted toggle is
        /// off, then checks after dispose that all of them came back.
        /// </summary>
        private void AssertSuppressionRoundTrip(SketchFixture fixture, bool shown, bool[] originals)
        {
            // The dimension toggle is set before the scope opens, so the value the scope captures
            // is the one it must restore.
            ShowSketchDimensions(fixture, shown);

            // The using block makes Dispose run before the restoration checks below, including
            // when an assertion inside throws.
            using (var scope = new SuppressionScope(fixture))
            {
                // The checks below run after Suppress, with the scope still open.
                scope.Suppress();

                foreach (swUserPreferenceToggle_e preference in MutedPreferences)
                {
                    Assert.That(_swApp.GetUserPreferenceToggle((int)preference), Is.False,
                        string.Format("{0} should be suppressed inside the scope", preference));
                }

                Assert.That(SketchDimensionsShown(fixture), Is.False,
                    "Sketch dimensions should be hidden inside the scope");
            }

            // The originals from the start of the test still hold on the second pass, because
            // ShowSketchDimensions changes only the document toggle and none of the
            // MutedPreferences.
            AssertPreferencesAre(originals, "after the scope disposes");
            Assert.That(SketchDimensionsShown(fixture), Is.EqualTo(shown),
                "Sketch dimensions should be " + (shown ? "shown" : "hidden") + " again after the scope disposes");
        }

        /// <summary>
        /// Dimensions a 50 mm line to 80 mm twice: under a trial the length must stay at 50, and
        /// under an ordinary transaction it must become 80.
        /// </summary>
        [Test]
        public void CadTransaction_Trial_LeavesTheDimensionValueUnset_AndTheNextStartSetsIt()
        {
            using (var fixture = new SketchFixture(_swApp))
            {
                // From (0.01, 0.01) to (0.04, 0.05): dx 0.03 and dy 0.04 give a length of 0.05 m,
                // the 50 mm the asserts below expect.
                fixture.SketchMgr.CreateLine(0.01, 0.01, 0, 0.04, 0.05, 0);
                // The token identifies this fixture to CadTransaction.Start and to the Python
                // adapter calls; it is unregistered in finally.
                string token = SketchContextRegistry.Register(fixture);

                try
                {
                    // The 50 mm line is dimensioned to 80 mm. A trial must leave the
                    // line at 50 mm; an ordinary transaction sets the value.
                    Assert.That(DimensionTheLineTo80Mm(fixture, token, trial: true), Is.EqualTo(50).Within(1e-6),
                        "A trial should leave the line at 50 mm");
                    // DimensionTheLineTo80Mm calls Start but never closes the transaction, so each
                    // call is followed here by Abort or Commit.
                    Assert.That(CadTransaction.Abort(), Is.True, "Abort should succeed");
                    // The length is read again after the abort, so the trial's rollback is checked
                    // in addition to the value seen inside the trial.
                    Assert.That(LineLengthMm(fixture), Is.EqualTo(50).Within(1e-6),
                        "The line should still be 50 mm after the trial's rollback");

                    // The second Start on the same token succeeds only because the abort above
                    // closed the first transaction.
                    Assert.That(DimensionTheLineTo80Mm(fixture, token, trial: false), Is.EqualTo(80).Within(1e-6),
                        "An ordinary transaction should set the value");
                    Assert.That(CadTransaction.Commit(), Is.True, "Commit should succeed");
                }
                finally
                {
                    // Closes any transaction that a failed assertion left open before the token is
                    // unregistered.
                    CadTransaction.ReleaseAbandoned();
                    SketchContextRegistry.Unregister(token);
                }
            }
        }

        /// <summary>
        /// Opens a trial transaction, makes an edit and releases it without Commit or Abort, then
        /// checks the restored state and that a new Start still works.
        /// </summary>
        [Test]
        public void CadTransaction_ReleaseAbandoned_RestoresSuppression_AndAllowsTheNextStart()
        {
            // An abandoned transaction must not leave SketchModified suppression or
            // EnableGraphicsUpdate wedged, and must not block the next Start.
            bool[] originals = CapturePreferences();
            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    fixture.SketchMgr.CreateLine(0.01, 0.01, 0, 0.04, 0.05, 0);
                    // The view and dimension states are captured before Start, so the checks
                    // compare with the values from before the transaction and not with fixed
                    // constants.
                    var view = (IModelView)fixture.Doc.ActiveView;
                    bool graphicsEnabled = view.EnableGraphicsUpdate;
                    bool originalDimensions = SketchDimensionsShown(fixture);
                    string token = SketchContextRegistry.Register(fixture);

                    try
                    {
                        Assert.That(CadTransaction.Start(token, trial: true), Is.True, "Start should succeed");
                        // Inside a trial the viewport is frozen and SketchModified events are
                        // suppressed; the loop below checks that both come back.
                        Assert.That(view.EnableGraphicsUpdate, Is.False, "The viewport should be frozen inside the transaction");
                        Assert.That(SketchEvents.IsSuppressed, Is.True, "SketchModified should be suppressed inside the transaction");
                        // An edit made inside the transaction; the line count of 2 checked below
                        // shows that ReleaseAbandoned keeps it instead of rolling it back.
                        fixture.SketchMgr.CreateLine(0.06, 0.01, 0, 0.08, 0.03, 0);

                        // A second release must leave the same state behind.
                        for (int round = 1; round <= 2; round++)
                        {
                            CadTransaction.ReleaseAbandoned();
                            string when = $"after release {round}";
                            // Round 2 calls ReleaseAbandoned with nothing open and must leave
                            // every state as round 1 did.
                            Assert.That(CadTransaction.Active(), Is.False, "No transaction should be open " + when);
                            Assert.That(SketchEvents.IsSuppressed, Is.False, "SketchModified should not be suppressed " + when);
                            Assert.That(view.EnableGraphicsUpdate, Is.EqualTo(graphicsEnabled), "EnableGraphicsUpdate should be restored " + when);
                            Assert.That(SketchDimensionsShown(fixture), Is.EqualTo(originalDimensions), "Sketch dimension visibility should be restored " + when);
                            AssertPreferencesAre(originals, when);
                            Assert.That(GetAllLines(fixture).Count, Is.EqualTo(2),
                                "The user's line and the transaction's edit should remain " + when);
                        }

                        // The test closes the open undo record through the document before
                        // starting again; ReleaseAbandoned is checked only for the states asserted
                        // above.
                        fixture.Doc.Extension.FinishRecordingUndoObject2("Abandoned", true);
                        Assert.That(CadTransaction.Start(token, trial: true), Is.True, "Start should succeed after the release");
                        Assert.That(CadTransaction.Active(), Is.True, "The new transaction should be open");
                        // The new transaction is aborted so that the ReleaseAbandoned in finally
                        // finds nothing open.
                        Assert.That(CadTransaction.Abort(), Is.True, "The new transaction should abort");
                    }
                    finally
                    {
                        CadTransaction.ReleaseAbandoned();
                        SketchContextRegistry.Unregister(token);
                    }
                }
            }
            finally
            {
                RestorePreferences(originals);
            }
        }

        /// <summary>
        /// Commit and Abort must each restore viewport updates, event suppression, dimension
        /// visibility and the muted toggles, using one fixture and one token.
        /// </summary>
        [Test]
        public void CadTransaction_CommitAndAbort_RestoreSuppression()
        {
            // The happy path must restore the suppression too.
            bool[] originals = CapturePreferences();
            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    string token = SketchContextRegistry.Register(fixture);
                    try
                    {
                        AssertExitRestoresSuppression(fixture, token, commit: true, originals);
                        // The abort run starts from whatever state the commit run left, because
                        // the helper captures view and dimension state again on each call.
                        AssertExitRestoresSuppression(fixture, token, commit: false, originals);
                    }
                    finally
                    {
                        CadTransaction.ReleaseAbandoned();
                        SketchContextRegistry.Unregister(token);
                    }
                }
            }
            finally
            {
                RestorePreferences(originals);
            }
        }

        /// <summary>
        /// Opens a trial transaction, adds a line, then closes it with Commit or Abort and compares
        /// view, event, dimension and toggle state with the values from before Start.
        /// </summary>
        private void AssertExitRestoresSuppression(SketchFixture fixture, string token, bool commit, bool[] originals)
        {
            var view = (IModelView)fixture.Doc.ActiveView;
            bool graphicsEnabled = view.EnableGraphicsUpdate;
            bool originalDimensions = SketchDimensionsShown(fixture);
            string when = commit ? "after Commit" : "after Abort";

            Assert.That(CadTransaction.Start(token, trial: true), Is.True, "Start should succeed (" + when + ")");
            // The added line makes the transaction non-empty, so exit has real work to commit or
            // roll back.
            fixture.SketchMgr.CreateLine(0.01, 0.01, 0, 0.04, 0.05, 0);
            // Both exit paths return true on success, so one assertion covers either branch.
            Assert.That(commit ? CadTransaction.Commit() : CadTransaction.Abort(),
                Is.True, "The transaction should exit (" + when + ")");

            Assert.That(view.EnableGraphicsUpdate, Is.EqualTo(graphicsEnabled), "EnableGraphicsUpdate should be restored " + when);
            Assert.That(SketchEvents.IsSuppressed, Is.False, "SketchModified should not be suppressed " + when);
            Assert.That(SketchDimensionsShown(fixture), Is.EqualTo(originalDimensions), "Sketch dimension visibility should be restored " + when);
            AssertPreferencesAre(originals, when);
        }

        /// <summary>
        /// Drives RecoverAbandoned through two kinds of lost call, then checks that with nothing
        /// open it reports false and leaves the running pass alone.
        /// </summary>
        [Test]
        public void RecoverAbandoned_AfterALostCall_ResetsThePythonPass()
        {
            // A lost call leaves the transaction open, and the recovery then has
            // to reset the Python pass from the outside. Two shapes of the lost
            // call: with the transaction still open, and after a lost rollback.
            PyObject original = SwapInRuntime();
            try
            {
                using (var fixture = new SketchFixture(_swApp))
                {
                    fixture.SketchMgr.CreateLine(0.01, 0.01, 0, 0.04, 0.05, 0);
                    string token = SketchContextRegistry.Register(fixture);
                    try
                    {
                        // Both recovery checks read _manager._last_revision, so a manager bound to
                        // this token is attached before them.
                        AttachManager(token);

                        AssertLostCallRecovery(fixture, token, lostInRollback: false);
                        AssertLostCallRecovery(fixture, token, lostInRollback: true);

                        // A pass and the claimed revision "7" are planted again with no
                        // transaction open, so the recovery has a pass but nothing to release.
                        SetRunningPass("7");
                        Assert.That(SolidWorksAdapter.RecoverAbandoned(), Is.False,
                            "With no transaction open there should be nothing to recover");
                        Assert.That(PassRunning(), Is.True,
                            "With no transaction to release, the pass should still be running");
                        Assert.That(ClaimedRevision(), Is.EqualTo("7"),
                            "With no transaction to release, the claimed revision should stay");
                    }
                    finally
                    {
                        SolidWorksAdapter.CadTransaction.ReleaseAbandoned();
                        SketchContextRegistry.Unregister(token);
                    }
                }
            }
            finally
            {
                RestoreRuntime(original);
            }
        }

        /// <summary>
        /// Starts a trial transaction, optionally clears SwOps's private _transaction field, plants
        /// a pass, and checks that RecoverAbandoned closes the transaction and drops the pass and
        /// the claimed revision.
        /// </summary>
        private static void AssertLostCallRecovery(SketchFixture fixture, string token, bool lostInRollback)
        {
            string when = lostInRollback ? "after a lost rollback" : "with the transaction open";
            // Start goes through the same static CadTransaction that the unqualified calls in the
            // other tests reach through the static using.
            Assert.That(SolidWorksAdapter.CadTransaction.Start(token, trial: true), Is.True,
                "Start should succeed (" + when + ")");

            // Clearing the field by reflection leaves the transaction open while Ops no longer
            // holds it; GetField returns null if the field is renamed, and SetValue would then
            // throw a NullReferenceException.
            if (lostInRollback)
            {
                // A lost rollback: Ops no longer holds the transaction, so
                // ReleaseAbandoned is what has to release it.
                typeof(Fennetec.Addin.SW.Python.SwOps)
                    .GetField("_transaction", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(SolidWorksAdapter.Ops, null);
            }

            // The planted revision "7" is what ClaimedRevision must no longer return once the
            // recovery has run.
            SetRunningPass("7");
            // RecoverAbandoned returns true only when it found a transaction to release; the
            // non-Python state is checked right after.
            Assert.That(SolidWorksAdapter.RecoverAbandoned(), Is.True,
                "The recovery should find something to release " + when);
            Assert.That(CadTransaction.Active(), Is.False, "No transaction should be open " + when);
            Assert.That(SketchEvents.IsSuppressed, Is.False, "SketchModified should not be suppressed " + when);
            Assert.That(PassRunning(), Is.False, "The recovery should drop the lost pass " + when);
            Assert.That(ClaimedRevision(), Is.Null, "The recovery should release the claimed revision " + when);

            // The runtime's attributes are read while the GIL is held; disposing the Py.GIL()
            // handle releases it.
            using (Py.GIL())
            {
                // The recovery must leave passes running on their own thread, and not switch them
                // to synchronous mode, after a lost call.
                Assert.That((bool)Adapter()._runtime._async_passes, Is.True,
                    "Passes should still run on their own thread after a lost call " + when);
            }

            // Close the undo record the abandoned transaction left open.
            fixture.Doc.Extension.FinishRecordingUndoObject2("Abandoned", true);
        }

        /// <summary>
        /// A change arriving while a pass runs must set that pass's stop flag and queue its own
        /// token in _pending.
        /// </summary>
        [Test]
        public void HandleSketchChanged_WhileAPassRuns_StopsItAndWaitsForIt()
        {
            // A change that lands while a pass runs must stop that pass and
            // wait for it.
            PyObject original = SwapInRuntime();
            try
            {
                // A change with no manager must not start a pass.
                HandleSketchChanged();
                // The runtime was just swapped in and has no manager yet, so the change must leave
                // _pass empty.
                Assert.That(PassRunning(), Is.False,
                    "A change with no manager should start no pass");

                // The token "no-sketch" matches the one that HandleSketchChanged and
                // SetRunningPass use.
                AttachManager("no-sketch");

                // A running pass is planted with no claimed revision, so the change below finds a
                // pass to stop.
                SetRunningPass(null);

                // This second change arrives while the planted pass is still in _pass.
                HandleSketchChanged();

                using (Py.GIL())
                {
                    dynamic runtime = Adapter()._runtime;

                    // is_set() is called on the pass's stop object and cast to bool for the
                    // assertion.
                    Assert.That((bool)runtime._pass.stop.is_set(), Is.True,
                        "A newer change should stop the running pass");
                    // _pending[0] is the first queued token; the change is queued under the token
                    // it was handled for.
                    Assert.That((string)runtime._pending[0], Is.EqualTo("no-sketch"),
                        "The newer change should wait for the stopped pass");
                }
            }
            finally
            {
                RestoreRuntime(original);
            }
        }

        /// <summary>
        /// Imports the adapter module by name; Python caches imported modules, so every call
        /// returns the same module object, and every caller here holds the GIL.
        /// </summary>
        private static dynamic Adapter()
        {
            return Py.Import("addin.solidworks.python.solidworks_adapter");
        }

        /// <summary>
        /// Replaces the module-level _runtime with a new AdapterRuntime and returns the old one, so
        /// each test changes only a runtime that it throws away afterwards.
        /// </summary>
        private static PyObject SwapInRuntime()
        {
            using (Py.GIL())
            {
                dynamic adapter = Adapter();
                PyObject original = adapter._runtime;
                adapter._runtime = adapter.AdapterRuntime();
                return original;
            }
        }

        /// <summary>
        /// Puts back the runtime that SwapInRuntime returned; every caller does this in finally.
        /// </summary>
        private static void RestoreRuntime(PyObject original)
        {
            using (Py.GIL())
            {
                Adapter()._runtime = original;
            }
        }

        /// <summary>
        /// Builds a SuggestionManager from the module's suggestion_manager, a SolidWorks sketch IO,
        /// a transaction and a sketch state bound to the token, and a main-thread object, and sets
        /// it as the runtime's manager.
        /// </summary>
        private static void AttachManager(string token)
        {
            using (Py.GIL())
            {
                dynamic adapter = Adapter();
                adapter._runtime._manager = adapter.SuggestionManager(
                    adapter.suggestion_manager,
                    adapter.SolidWorksSketchIO(),
                    adapter.SolidWorksTransaction(token),
                    adapter.SolidWorksSketchState(token),
                    adapter.SolidWorksMainThread());
            }
        }

        /// <summary>
        /// Calls the runtime's private change handler directly, with the same fixed token used by
        /// the other Python helpers.
        /// </summary>
        private static void HandleSketchChanged()
        {
            using (Py.GIL())
            {
                Adapter()._runtime._handle_sketch_changed("no-sketch");
            }
        }

        /// <summary>
        /// Reports whether the runtime's _pass attribute comes back as a non-null value; the tests
        /// use it to tell a planted or started pass from none.
        /// </summary>
        private static bool PassRunning()
        {
            using (Py.GIL())
            {
                object pass = Adapter()._runtime._pass;
                return pass != null;
            }
        }

        /// <summary>
        /// Returns the manager's _last_revision as a string, or null when the value comes back
        /// null; it needs a manager attached first.
        /// </summary>
        private static string ClaimedRevision()
        {
            using (Py.GIL())
            {
                object revision = Adapter()._runtime._manager._last_revision;
                return revision?.ToString();
            }
        }

        /// <summary>
        /// Builds a SuggestionPass with cad_id null and changes 0, sets it as the running pass, and
        /// sets the manager's claimed revision; every caller attaches a manager first, because the
        /// last line writes to runtime._manager.
        /// </summary>
        private static void SetRunningPass(string revision)
        {
            using (Py.GIL())
            {
                dynamic adapter = Adapter();
                dynamic runtime = adapter._runtime;
                runtime._pass = adapter.SuggestionPass(
                    token: "no-sketch",
                    manager: runtime._manager,
                    cad_id: null,
                    changes: 0);
                runtime._manager._last_revision = revision;
            }
        }

        /// <summary>
        /// Starts a CadTransaction and does not close it, reads the active sketch into Python, adds
        /// an 80 mm aligned driving dimension between the line's endpoints through SketchIO, and
        /// returns the measured length in mm; the caller must then Commit or Abort.
        /// </summary>
        private static double DimensionTheLineTo80Mm(SketchFixture fixture, string token, bool trial)
        {
            Assert.That(CadTransaction.Start(token, trial), Is.True, "Start should succeed");

            using (Py.GIL())
            {
                dynamic design = Py.Import("design.design");

                // The same EntityCache instance is handed to SwFrom.Read and to AddEntity.
                var cache = new EntityCache();
                dynamic designSketch = SwFrom.Read(fixture.ActiveSketch, SketchContextRegistry.Get(token), cache);

                // The line from (10, 10) to (40, 50) mm is the sketch's only line.
                dynamic line = null;
                // The loop keeps the last curve whose class is Line; the sketch holds one line,
                // and if it held none, line would stay null and line.start would fail.
                foreach (dynamic curve in designSketch.curves.values())
                {
                    if ((string)curve.__class__.__name__ == "Line") line = curve;
                }

                // An aligned driving dimension of 80 mm between the line's own
                // endpoints, with its text placed at (40, 20, 0).
                dynamic dimension = design.LinearDimension(
                    first: line.start,
                    second: line.end,
                    orientation: design.LinearOrientation.ALIGNED,
                    value: 80.0,
                    is_driving: true,
                    text_position: design.EphemeralPoint(x: 40, y: 20, z: 0));
                // AddEntity is called with the same token that started the transaction above.
                object result = SolidWorksAdapter.SketchIO.AddEntity(dimension, token, cache);
                Assert.That(result, Is.Not.Null, "The driving dimension should be added");
            }

            // The length is read after the GIL is released: 50 is expected under a trial and 80
            // under an ordinary transaction.
            return LineLengthMm(fixture);
        }

        /// <summary>
        /// Computes the Euclidean length of the first line from its endpoints and converts it with
        /// UnitConverter.ToMm; for dx 0.03 and dy 0.04 the root is 0.05, which the trial test
        /// expects as 50 mm.
        /// </summary>
        private static double LineLengthMm(SketchFixture fixture)
        {
            SketchLine line = GetFirstLine(fixture);
            var start = (SketchPoint)line.GetStartPoint2();
            var end = (SketchPoint)line.GetEndPoint2();
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            return UnitConverter.ToMm(System.Math.Sqrt(dx * dx + dy * dy));
        }

        /// <summary>
        /// Reads the document-level toggle that the suppression checks compare before and after
        /// each scope or transaction.
        /// </summary>
        private static bool SketchDimensionsShown(SketchFixture fixture)
        {
            return fixture.Doc.Extension.GetUserPreferenceToggle(SketchDimensions, NoOption);
        }

        /// <summary>
        /// Sets the document-level toggle so the suppression round trip can start from a known
        /// value.
        /// </summary>
        private static void ShowSketchDimensions(SketchFixture fixture, bool shown)
        {
            fixture.Doc.Extension.SetUserPreferenceToggle(SketchDimensions, NoOption, shown);
        }

        /// <summary>
        /// Reads each muted toggle in array order; the result is the expected-values array for
        /// AssertPreferencesAre and RestorePreferences.
        /// </summary>
        private bool[] CapturePreferences()
        {
            return MutedPreferences.Select(p => _swApp.GetUserPreferenceToggle((int)p)).ToArray();
        }

        /// <summary>
        /// Asserts each muted toggle against the value at the same index, and names the toggle and
        /// the moment in the message.
        /// </summary>
        private void AssertPreferencesAre(bool[] expected, string when)
        {
            for (int i = 0; i < MutedPreferences.Length; i++)
            {
                Assert.That(_swApp.GetUserPreferenceToggle((int)MutedPreferences[i]), Is.EqualTo(expected[i]),
                    string.Format("{0} should be restored {1}", MutedPreferences[i], when));
            }
        }

        /// <summary>
        /// Writes each captured value back by index; it is called from finally blocks, so the
        /// session is restored even when a test fails.
        /// </summary>
        private void RestorePreferences(bool[] originals)
        {
            for (int i = 0; i < MutedPreferences.Length; i++)
            {
                _swApp.SetUserPreferenceToggle((int)MutedPreferences[i], originals[i]);
            }
        }
    }
}
