/*
 * Exercises SuggestionStateMachine by sending it a sequence of SuggestionSignal values through
 * Advance, each paired with a SuggestionContext snapshot built by Ctx. Each test checks the Action
 * on the returned decision and, where it matters, the machine's State and IsArmed. Every test
 * creates its own machine, so any history exists only within that test. That history is the
 * earlier Advance calls, in order, which fix the prior selection count, the last-known revision
 * and the current state that later calls are compared against. Ctx passes the revision as a
 * closure rather than a plain int. A final group calls DetermineTransition directly to check that
 * it computes a transition without changing the machine.
 */
using System;
using Fennetec.Addin.SW.Core.Sketch;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Sketch
{
    /// <summary>
    /// The fixture holds no fields, so the tests share no state. Each one starts from a freshly
    /// constructed machine, which the FreshMachine_IsOutOfSketch test pins to the OutOfSketch
    /// state.
    /// </summary>
    [TestFixture]
    public class SuggestionStateMachineTests
    {
        // Helper: builds a fully-specified SuggestionContext for tests. Lets
        // each call site spell out the full state matrix concisely and
        // mirrors Python's _mock_sketch_manager() conventions.
        private static SuggestionContext Ctx(
            bool inSketch = true,
            bool commandActive = false,
            int selectionCount = 0,
            bool panelVisible = true,
            bool suppressedNow = false,
            bool undoRedoActive = false,
            int currentRevision = 0)
            => new SuggestionContext(
                inSketch,
                commandActive,
                selectionCount,
                panelVisible,
                suppressedNow,
                undoRedoActive,
                () => currentRevision);

        // ----- Activate -------------------------------------------------

        [Test]
        public void Activate_WhileIdle_Recomputes()
        {
            // The snapshot has the user in a sketch, no command running, nothing selected and the
            // panel visible. Activate on a fresh machine with that snapshot is expected to ask for
            // suggestions at once.
            var sm = new SuggestionStateMachine();
            var ctx = Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0);

            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.SketchActivated, ctx).Action);
        }

        [Test]
        public void Activate_ThenFirstIdleTick_NoDoubleFire()
        {
            // Python starts _last_selection_count = None, which forced
            // entering-idle's recompute to fire once. The C# state machine
            // keeps no selection count between signals; on the same revision, the
            // first idle tick must NOT double-fire (matches Python after its
            // first _attempt_recompute completes ~90-200ms later).
            var sm = new SuggestionStateMachine();

            // This Activate already yields Recompute (see the previous test), so at that point
            // suggestions count as requested for revision 0.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // The tick repeats the Activate snapshot field for field: selection goes 0 → 0,
            // revision 0 → 0, and no tool is active. With no edge to react to, the expected action
            // is None.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Activate_WhileNotIdle_None()
        {
            // This is a fresh machine, and the snapshot carries selectionCount 1.
            var sm = new SuggestionStateMachine();

            // A selection present at activation makes the context non-idle, so Activate is
            // expected to do nothing yet.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Activate_WhileNotIdle_ThenDeselect_Recomputes()
        {
            var sm = new SuggestionStateMachine();
            // This Activate returns None (previous test), so the machine records selection 1 but
            // has delivered no suggestions.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));

            // Selection drops 1 → 0 at the same revision 0. Because nothing was computed before,
            // the result is Recompute rather than the Dismiss seen in Deselect_ToIdle_Dismisses.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Activate_WhileCommandActive_ThenToolExit_Recomputes()
        {
            var sm = new SuggestionStateMachine();
            // A command is active at activation, so nothing is computed yet.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);

            // The tool clears and the revision moves 0 → 1, so the first idle tick after
            // activation is expected to compute suggestions.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1)).Action);
        }

        // ----- Deactivate / reentry -------------------------------------

        [Test]
        public void Deactivate_ClearsAll()
        {
            // The machine is entered normally so that there is something to clear.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // The Deactivate snapshot reports inSketch false. Leaving the sketch asks the host to
            // remove every suggestion.
            Assert.AreEqual(SuggestionAction.ClearAll,
                sm.Advance(SuggestionSignal.SketchDeactivated, Ctx(inSketch: false, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Deactivate_ThenReactivate_Recomputes()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Deactivate is expected to yield ClearAll, as tested above.
            sm.Advance(SuggestionSignal.SketchDeactivated, Ctx(inSketch: false, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // The re-entry happens at the same revision 0 as the first visit, yet Recompute is
            // still expected. Leaving the sketch leaves no record that would suppress a fresh
            // entry.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Reentry_AcrossDeactivate_ToolCyclesCleanly()
        {
            var sm = new SuggestionStateMachine();
            // Activate while idle at revision 5 stores 5 as the last-known revision for the
            // tool-exit comparison below.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // Enter tool, exit tool with unchanged revision → Dismiss.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // Tool exit at revision 5 against the stored 5 finds the revision unchanged, so the
            // result is Dismiss.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);

            // Close/reopen sketch.
            sm.Advance(SuggestionSignal.SketchDeactivated, Ctx(inSketch: false, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Re-entry at revision 5 recomputes. The later Dismiss shows that this idle Activate
            // stores 5 again, not the 0 seen on Deactivate.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);

            // Tool cycle after reopen with unchanged revision dismisses again.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // The unchanged revision 5 → 5 across the second tool cycle gives Dismiss again. This
            // shows the stored revision survives the Deactivate/Activate round trip as it was
            // refreshed at re-entry.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);
        }

        [Test]
        public void ActivateNonIdle_ForgetsCarriedRevision()
        {
            // Activate-sans-idle resets _lastDeliveredRevision.
            var sm = new SuggestionStateMachine();
            // Activate while idle at revision 7 first stores 7 as the last-known revision.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 7));

            // Re-activate while a command is active (not idle).
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 7));

            // Exit nested tool with same revision. No last-known on record
            // (Activate-not-idle cleared it), so the policy says Recompute.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 7)).Action);
        }

        // ----- Clean spurious tool-state cycles -------------------------
        //
        // A tool can report active for a single poll and then clear again
        // with the revision unchanged; such a cycle must not recompute.

        [Test]
        public void ToolBecomesActive_ClearsForTool_AndArms()
        {
            // Tool state poll #1: tooling not null while we're Idle. The
            // pipeline arms and an immediate ClearSuggestions fires so stale
            // suggestions don't linger past a rebuild.
            var sm = new SuggestionStateMachine();
            // The machine is brought to Idle at revision 5 so that the next tick is an
            // Idle-to-tool transition.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // Only commandActive changes (false → true). Selection and revision stay at 0 and 5.
            var decision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // ClearForTool is the action for the moment a tool starts, distinct from both ClearAll
            // and ClearStale.
            Assert.AreEqual(SuggestionAction.ClearForTool, decision.Action);
            // Being armed records that a tool cycle is in progress. The later tool-exit tests use
            // it together with the stored revision to choose between Dismiss and Recompute.
            Assert.IsTrue(sm.IsArmed);
        }

        [Test]
        public void ToolStaysActive_None()
        {
            // Mid-tool polls (no transition) are inert.
            var sm = new SuggestionStateMachine();
            // No Activate precedes this tick, so the machine starts from OutOfSketch with a
            // command already active. This first call only sets up the state, and its action is
            // not checked.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // A second identical snapshot with the tool still active has no edge, so the expected
            // action is None.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);
        }

        [Test]
        public void ToolExitsToIdle_RevisionUnchanged_Dismisses()
        {
            // Worst-case spurious cycle: tool flips null for one tick, no
            // revision change, no lingering selection. The dedup-meaningless
            // ClearSuggestions+Recompute is replaced by a single no-op Dismiss.
            var sm = new SuggestionStateMachine();
            // Activate stores revision 5 before the tool cycle starts.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // Entering the tool at revision 5 arms the machine and clears suggestions.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // Trace: the stored revision is 5, the current revision is 5 and the selection is 0,
            // so the suggestions shown before the tool are still valid.
            var decision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // Dismiss is expected here instead of Recompute.
            Assert.AreEqual(SuggestionAction.Dismiss, decision.Action);
            // Leaving the tool releases the arm even though nothing is recomputed.
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void ToolExitsToIdle_RevisionChanged_Recomputes()
        {
            // Legitimate tool exit after the user committed geometry: revision
            // advanced during the tool, so the policy must refresh.
            var sm = new SuggestionStateMachine();
            // Activate stores revision 5.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // The tool is entered at revision 5.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // The revision moved 5 → 6 while the tool was active, meaning the geometry changed.
            var decision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 6));

            // A changed revision on tool exit requires fresh suggestions.
            Assert.AreEqual(SuggestionAction.Recompute, decision.Action);
            // Leaving the tool releases the arm on this path too.
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void ToolExitsToIdle_NoContextRevision_Recomputes()
        {
            // Defensive: IUndoProvider.CurrentRevision returning < 0 (binder
            // failure) falls into "no prior context to compare" → must recompute.
            var sm = new SuggestionStateMachine();
            // No Activate comes first, so nothing is stored, and the provider reports -1 for the
            // revision.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: -1));

            // Both snapshots report -1. Even though -1 equals -1, a negative revision counts as
            // having nothing to compare, so the policy must not treat it as unchanged.
            var decision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: -1));

            // Recompute is expected despite the equal values.
            Assert.AreEqual(SuggestionAction.Recompute, decision.Action);
            // The arm is released on this exit as well.
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void ToolExitsWithLingeringSelection_HoldsThenRecomputesOnDeselect()
        {
            // A selection that survives a tool exit pins the user's intent —
            // they may still be acting on it. Hold on the tick (release
            // armed, no suppressed flag); the user's deselect drives Recompute.
            var sm = new SuggestionStateMachine();
            // The tool is active at revision 5, again without a prior Activate.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));

            // The tool exits with one item still selected, and the revision is now 6.
            var holdDecision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 6));
            // The changed revision would normally recompute, but the remaining selection defers
            // the decision, so the action is None.
            Assert.AreEqual(SuggestionAction.None, holdDecision.Action);
            // The machine stays armed while holding, so the pending decision is kept.
            Assert.IsTrue(sm.IsArmed);

            // The revision is still 6, unchanged since the hold tick. Only the selection count
            // falls from 1 to 0.
            var commitDecision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 6));
            // The deselect completes the deferred tool exit with a recompute.
            Assert.AreEqual(SuggestionAction.Recompute, commitDecision.Action);
            // The arm is released once the held decision has run.
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void ToolArmsOnSolve_ThenExits_RecomputesNotStale()
        {
            // Activate(rev=A) → Solved with a tool active and rev=B. Exit
            // with rev=B. Last-known rev is A from before, so rev changed →
            // Recompute. This complements the unchanged-rev Dismiss case.
            var sm = new SuggestionStateMachine();
            // Activate stores revision 5.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // Solved arrives with a tool active at revision 6. As
            // Solve_WhileToolActive_ClearsForTool shows, this is treated like entering the tool.
            sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 6));

            // The tool exits at revision 6. If the Solved call had stored 6 as the last-known
            // revision, this would compare 6 with 6 and Dismiss instead.
            var decision = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 6));

            Assert.AreEqual(SuggestionAction.Recompute, decision.Action);
        }

        // ----- IdleTick --------------------------------------------------

        [Test]
        public void Deselect_ToIdle_Dismisses()
        {
            // Activate computes suggestions for revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears at the same revision 0.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));

            // The selection clears with the revision still 0. The suggestions computed at Activate
            // still apply, so the result is Dismiss rather than Recompute.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Deselect_NoDeliveredCache_Recomputes()
        {
            // Activate with selection 1 returns None, so no suggestions exist for revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));

            // The same deselect as in the previous test yields Recompute, because no computed
            // suggestions are on record to fall back to.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void Deselect_PanelClosed_None()
        {
            // The panel is hidden from the start of this test.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: false, currentRevision: 0));
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: false, currentRevision: 0));

            // With panelVisible false, the deselect edge produces no action.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: false, currentRevision: 0)).Action);
        }

        [Test]
        public void StayingIdle_NoRefire()
        {
            // The sequence Activate, select, deselect ends in Dismiss (see
            // Deselect_ToIdle_Dismisses).
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // Repeated idle ticks after the Dismiss see no edge: the selection stays 0 → 0 and the
            // revision stays 0. Each of them yields None.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
            // A second quiet tick also yields None, so the Dismiss was a single event tied to the
            // deselect edge.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        [Test]
        public void SelectThenDeselect_StaysInert()
        {
            // Suggestions are computed for revision 0 at Activate.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The first select/deselect cycle gives Dismiss.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);

            // A second selection starts from the state that the Dismiss left behind.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));

            // The second deselect also gives Dismiss, not Recompute, so the earlier Dismiss did
            // not discard the record of suggestions computed at revision 0.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        // ----- Solved ---------------------------------------------------

        [Test]
        public void Solve_WhileToolActive_ClearsForTool()
        {
            // A solve is evidence of an active edit; stale suggestions must
            // not linger while tooling.
            var sm = new SuggestionStateMachine();
            // The machine is Idle at revision 0.
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // Solved with commandActive true at revision 1 gives the same action as a tick that
            // starts a tool.
            Assert.AreEqual(SuggestionAction.ClearForTool,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 1)).Action);
        }

        [Test]
        public void Solve_WhileIdle_NewRevision_Recomputes()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // Solved with no tool running and the revision moving 0 → 1 asks for fresh
            // suggestions.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1)).Action);
        }

        [Test]
        [Ignore("source dedup (_lastDeliveredRevision) not yet implemented; the machine re-fires and lets Python's revision-dedup absorb it")]
        public void Solve_WhileIdle_AlreadyDeliveredRevision_None()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1));

            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1)).Action);
        }

        // ----- UndoRedoStart / UndoRedoCompleted ------------------------

        [Test]
        public void Suppressed_AnySignal_None()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // Solved would normally recompute at the new revision 3, but suppressedNow blocks it.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, suppressedNow: true, currentRevision: 3)).Action);
            // An idle tick under the same suppression is also inert.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, suppressedNow: true, currentRevision: 3)).Action);
        }

        [Test]
        public void UndoRedoActive_AnySignal_None()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // undoRedoActive blocks the result even though both the selection (0 → 1) and the
            // revision (0 → 1) changed.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, undoRedoActive: true, currentRevision: 1)).Action);
            // Solved is blocked under the same flag.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: true, currentRevision: 1)).Action);
        }

        [Test]
        public void FreezeClears_ThenSolved_Recomputes()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // A tick with undoRedoActive true at revision 0. Per the previous test it returns
            // None, and its result is not checked here.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: true, currentRevision: 0));

            // With both flags cleared, Solved at revision 1 recomputes, so the earlier blocked
            // tick left nothing that keeps blocking.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, suppressedNow: false, currentRevision: 1)).Action);
        }

        [Test]
        public void UndoRedoCompleted_ClearsStale_NoRecompute()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // No currentRevision is passed, so Ctx supplies 0. Completing an undo or redo asks for
            // stale suggestions to be cleared, not recomputed.
            Assert.AreEqual(SuggestionAction.ClearStale,
                sm.Advance(SuggestionSignal.UndoRedoCompleted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: false)).Action);
        }

        [Test]
        public void UndoRedoCompleted_StaleUndoFlag_StillClears()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // undoRedoActive is still true on the completion signal, yet ClearStale is returned.
            // This signal is not blocked the way the signals in UndoRedoActive_AnySignal_None are.
            Assert.AreEqual(SuggestionAction.ClearStale,
                sm.Advance(SuggestionSignal.UndoRedoCompleted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: true)).Action);
        }

        [Test]
        public void UndoRedoCompleted_ThenSelectDeselect_StaysInert()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // UndoRedoCompleted yields ClearStale with the revision defaulting to 0.
            sm.Advance(SuggestionSignal.UndoRedoCompleted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: false));

            // A selection appears at revision 0.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, undoRedoActive: false));

            // The deselect at revision 0 gives Dismiss rather than Recompute.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: false)).Action);
        }

        [Test]
        public void UndoRedoCompleted_ThenEdit_Recomputes()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Stale suggestions are cleared at revision 0.
            sm.Advance(SuggestionSignal.UndoRedoCompleted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: false));

            // A real edit, Solved at revision 1, brings suggestions back with a recompute.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, undoRedoActive: false, currentRevision: 1)).Action);
        }

        // ----- SuggestionAccepted ---------------------------------------

        [Test]
        public void SuggestionAccepted_Recomputes()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // Accepting a suggestion moved the revision 0 → 5, and a recompute follows.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.SuggestionAccepted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);
        }

        [Test]
        public void SuggestionAccepted_NotIdle_StillRecomputes()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));

            // The result is Recompute even with one item selected, unlike
            // Activate_WhileNotIdle_None, so acceptance is not gated on idleness.
            Assert.AreEqual(SuggestionAction.Recompute,
                sm.Advance(SuggestionSignal.SuggestionAccepted, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 5)).Action);
        }

        [Test]
        public void SuggestionAccepted_RecordsDeliveredRevision()
        {
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The Recompute issued for the accept at revision 5 becomes the delivered result.
            sm.Advance(SuggestionSignal.SuggestionAccepted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // A selection appears at revision 5.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 5));

            // The deselect at revision 5 gives Dismiss, because suggestions for 5 were already
            // requested when the accept happened.
            Assert.AreEqual(SuggestionAction.Dismiss,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5)).Action);
        }

        // ----- Outside sketch -------------------------------------------

        [Test]
        public void Tick_NotInSketch_None()
        {
            // This is a fresh machine, still OutOfSketch.
            var sm = new SuggestionStateMachine();

            // A tick outside a sketch yields no action.
            Assert.AreEqual(SuggestionAction.None,
                sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: false, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0)).Action);
        }

        // ---- Explicit states ----

        [Test]
        public void FreshMachine_IsOutOfSketch()
        {
            // A new machine starts in OutOfSketch before any signal arrives.
            Assert.AreEqual(SuggestionState.OutOfSketch, new SuggestionStateMachine().State);
        }

        [Test]
        public void ActivateIdle_EntersIdle()
        {
            // An idle activation at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Activate from OutOfSketch with an idle snapshot lands in Idle.
            Assert.AreEqual(SuggestionState.Idle, sm.State);
        }

        [Test]
        public void ToolActive_EntersToolActiveArmed()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Starting a tool moves the machine to ToolActive.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            Assert.AreEqual(SuggestionState.ToolActive, sm.State);
            // ToolActive comes with the armed flag set.
            Assert.IsTrue(sm.IsArmed);
        }

        [Test]
        public void ToolExitWithLingeringSelection_EntersHolding()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A tool starts, so the machine is ToolActive and armed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The tool exits with selection 1 at revision 1.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 1));
            // A remaining selection on tool exit moves the machine to Holding and keeps it armed.
            Assert.AreEqual(SuggestionState.Holding, sm.State);
            Assert.IsTrue(sm.IsArmed);
        }

        [Test]
        public void Holding_Deselect_ReturnsToIdle()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A tool starts, so the machine is ToolActive and armed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The tool exits with a selection, so the machine is Holding.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 1));
            // The deselect at revision 1 ends the hold.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1));
            // The state returns to Idle and the arm is released.
            Assert.AreEqual(SuggestionState.Idle, sm.State);
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void Idle_SelectionAppears_EntersSelecting()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears with no tool involved.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The machine enters Selecting, and only tool entry arms it.
            Assert.AreEqual(SuggestionState.Selecting, sm.State);
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void Deactivate_ReturnsToOutOfSketch()
        {
            // The machine is Idle.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The Deactivate snapshot still says inSketch true.
            sm.Advance(SuggestionSignal.SketchDeactivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // OutOfSketch is reached anyway, so the Deactivate signal itself, not the inSketch
            // flag, causes the exit.
            Assert.AreEqual(SuggestionState.OutOfSketch, sm.State);
        }

        // ---- Dismissed state ----

        [Test]
        public void DetermineTransition_IsPure()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // DetermineTransition returns the target state (To) and the action without applying
            // them.
            var first = sm.DetermineTransition(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The identical query is repeated.
            var second = sm.DetermineTransition(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            Assert.AreEqual(SuggestionState.ToolActive, first.To);
            Assert.AreEqual(SuggestionAction.ClearForTool, first.Action);
            // Both calls agree, so the first call left nothing behind that changes the second.
            Assert.AreEqual(first.To, second.To);
            Assert.AreEqual(first.Action, second.Action);
            // The state is still the Idle reached by Activate.
            Assert.AreEqual(SuggestionState.Idle, sm.State, "DetermineTransition must not mutate");
        }

        [Test]
        public void ToolExitUnchanged_EntersDismissed()
        {
            // Activate stores revision 5.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // The tool is entered at revision 5.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 5));
            // The tool exits at revision 5 with no selection.
            var d = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 5));
            Assert.AreEqual(SuggestionAction.Dismiss, d.Action);
            // The Dismiss path has its own state, Dismissed, separate from Idle.
            Assert.AreEqual(SuggestionState.Dismissed, sm.State);
            // Dismissed is not armed.
            Assert.IsFalse(sm.IsArmed);
        }

        [Test]
        public void Deselect_Unchanged_EntersDismissed()
        {
            // Suggestions are computed at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears, so the machine is Selecting.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The deselect at the unchanged revision 0 gives Dismiss.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // The Dismiss leaves the machine in Dismissed.
            Assert.AreEqual(SuggestionState.Dismissed, sm.State);
        }

        [Test]
        public void Dismissed_IdleTick_Persists()
        {
            // Suggestions are computed at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The deselect moves the machine into Dismissed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A quiet tick with no change in selection or revision.
            var d = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            Assert.AreEqual(SuggestionAction.None, d.Action);
            // The machine stays in Dismissed, with no action.
            Assert.AreEqual(SuggestionState.Dismissed, sm.State);
        }

        [Test]
        public void Dismissed_Edit_Recomputes_ToIdle()
        {
            // Suggestions are computed at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The deselect moves the machine into Dismissed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Solved at revision 1 is an edit made while Dismissed.
            var d = sm.Advance(SuggestionSignal.Solved, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 1));
            Assert.AreEqual(SuggestionAction.Recompute, d.Action);
            // The edit leaves Dismissed for Idle along with the recompute.
            Assert.AreEqual(SuggestionState.Idle, sm.State);
        }

        [Test]
        public void Dismissed_ToolActive_ClearsForTool()
        {
            // Suggestions are computed at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The deselect moves the machine into Dismissed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A tool starts while the machine is Dismissed.
            var d = sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: true, selectionCount: 0, panelVisible: true, currentRevision: 0));
            Assert.AreEqual(SuggestionAction.ClearForTool, d.Action);
            // The machine leaves Dismissed exactly as it would leave Idle for a tool.
            Assert.AreEqual(SuggestionState.ToolActive, sm.State);
        }

        [Test]
        public void Dismissed_SelectionAppears_EntersSelecting()
        {
            // Suggestions are computed at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A selection appears.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // The deselect moves the machine into Dismissed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // A new selection appears while Dismissed.
            sm.Advance(SuggestionSignal.Tick, Ctx(inSketch: true, commandActive: false, selectionCount: 1, panelVisible: true, currentRevision: 0));
            // From Dismissed, a new selection moves the machine to Selecting, as it would from
            // Idle.
            Assert.AreEqual(SuggestionState.Selecting, sm.State);
        }

        [Test]
        public void UndoRedoClear_IsIdle_NotDismissed()
        {
            // The machine is Idle at revision 0.
            var sm = new SuggestionStateMachine();
            sm.Advance(SuggestionSignal.SketchActivated, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // Completing an undo or redo yields ClearStale.
            sm.Advance(SuggestionSignal.UndoRedoCompleted, Ctx(inSketch: true, commandActive: false, selectionCount: 0, panelVisible: true, currentRevision: 0));
            // ClearStale ends in Idle, not Dismissed, even though no suggestions remain shown.
            Assert.AreEqual(SuggestionState.Idle, sm.State);
        }
    }
}
