/*
 * Decides, for each sketch signal, which state the suggestion queue moves to and whether to clear,
 * dismiss or recompute suggestions. A caller either uses Advance to decide and commit in one step,
 * or calls DetermineTransition, inspects the result and then passes it to ApplyTransition.
 * SuggestionContext holds the session facts the decision reads, and fetches the revision lazily
 * through a delegate. SuggestionTransition carries the target state plus revision bookkeeping, and
 * SuggestionDecision is the action and reason Advance returns. Only the current state and the last
 * delivered revision persist between calls.
 */
using System;
using Fennetec.Addin.SW.Interop;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Core.Sketch
{
    // Pure decision layer: what should happen next, given the current state and a signal.
    // Given the same state, signal and context it always transitions the same way, which is
    // what makes the suggestion lifecycle testable without a live SolidWorks session.
    public sealed class SuggestionStateMachine
    {
        /// <summary>
        /// Assigned only in ApplyTransition.
        /// </summary>
        private SuggestionState _state;

        public SuggestionState State { get { return _state; } }

        // True while a sketch tool is armed and waiting to draw. While armed, signals that
        // fire because the tool is idling (selection changes, etc.) must not disturb the
        // queue. Armed covers both ToolActive and Holding.
        public bool IsArmed { get { return _state == SuggestionState.ToolActive || _state == SuggestionState.Holding; } }

        // Revision that produced the suggestions last delivered, or -1 when nothing has been
        // delivered. Compared against the live revision, it tells whether the waiting
        // suggestions are still valid.
        private int _lastDeliveredRevision = -1;

        // True while the queue is at rest: Idle or Dismissed.
        private bool AtRest
        {
            get { return _state == SuggestionState.Idle || _state == SuggestionState.Dismissed; }
        }

        public SuggestionDecision Advance(SuggestionSignal signal, in SuggestionContext ctx)
        {
            // A transition that is decided but never applied leaves both the state and the
            // recorded revision untouched.
            SuggestionTransition transition = DetermineTransition(signal, in ctx);
            ApplyTransition(in transition);
            return SuggestionDecision.Of(transition.Action, transition.Reason);
        }

        //Purely decides where the queue should go next - without committing anything - so a
        //caller can evaluate the outcome (e.g. run a suggester to filter suggestions) before
        //making the transition real (via ApplyTransition).
        public SuggestionTransition DetermineTransition(SuggestionSignal signal, in SuggestionContext ctx)
        {
            // Sketch exited: always clear, from any state.
            if (!ctx.InSketch || signal == SuggestionSignal.SketchDeactivated)
            {
                // Already out of the sketch, so a repeated exit signal does not produce a second
                // ClearAll.
                if (_state == SuggestionState.OutOfSketch)
                    return SuggestionTransition.None(SuggestionState.OutOfSketch);
                return SuggestionTransition.Of(SuggestionState.OutOfSketch, SuggestionAction.ClearAll, "SKETCH_DEACTIVATED");
            }

            bool idle = ctx.IsIdle;

            // Undo/Redo completed: clear stale suggestions, resting at Idle when idle and
            // holding otherwise. Handled ahead of the suppression and undo/redo gate.
            if (signal == SuggestionSignal.UndoRedoCompleted)
            {
                // Recording the current revision means that if the queue later becomes idle from
                // Holding at that same revision, it dismisses instead of recomputing.
                return SuggestionTransition.Of(idle ? SuggestionState.Idle : SuggestionState.Holding,
                    SuggestionAction.ClearStale, "UNDO_REDO_CLEARED", ctx.Revision());
            }

            // Past this point, while suppressed or mid undo/redo, every signal keeps the current
            // state and produces no action.
            if (ctx.Suppressed || ctx.UndoRedoActive) return SuggestionTransition.None(_state);

            // A suggestion was just accepted: recompute, resting at Idle when idle and
            // holding otherwise.
            if (signal == SuggestionSignal.SuggestionAccepted)
            {
                // Records the revision at the moment of acceptance. A later return to idle from a
                // non-resting state at that same revision dismisses rather than recomputes.
                return SuggestionTransition.Deliver(idle ? SuggestionState.Idle : SuggestionState.Holding,
                    "POST_ACCEPT", ctx.Revision());
            }

            // Sketch entered: a command already running means go straight to active, an
            // idle sketch shows the queue right away, and otherwise a tool may be armed
            // and waiting.
            if (signal == SuggestionSignal.SketchActivated)
            {
                // Activate clears the delivered revision. After entering a sketch, the first tool
                // exit or idle check can therefore never match it and always recomputes.
                if (ctx.CommandActive) return SuggestionTransition.Activate(SuggestionState.ToolActive);
                if (idle) return SuggestionTransition.Deliver(SuggestionState.Idle, "SKETCH_ACTIVATED", ctx.Revision());
                return SuggestionTransition.Activate(SuggestionState.Selecting);
            }

            // Only a change in the command's active state is handled here.
            bool wasCommandActive = _state == SuggestionState.ToolActive;
            // wasCommandActive counts only ToolActive. Holding with no command skips this block,
            // while Holding with a command enters it and, being armed, moves to ToolActive with no
            // action.
            if (ctx.CommandActive != wasCommandActive)
            {
                if (ctx.CommandActive)
                {
                    // Already armed: nothing to clear.
                    if (IsArmed) return SuggestionTransition.None(SuggestionState.ToolActive);
                    // The revision-less Of keeps the last delivered revision while the tool is
                    // active, so it can still match when the tool closes.
                    return SuggestionTransition.Of(SuggestionState.ToolActive, SuggestionAction.ClearForTool, "TOOL_ACTIVE");
                }

                // Command closed. When idle, dismiss rather than recompute if nothing changed
                // since the last delivery; otherwise recompute. When not idle, hold.
                if (idle)
                {
                    int revision = ctx.Revision();
                    // Example: suggestions were delivered at revision 7, then a tool is armed and
                    // closed without drawing, leaving the revision at 7, so the queue is
                    // dismissed. Had drawing moved it to 8, the queue recomputes and records 8. A
                    // revision of -1 never matches, so it always recomputes.
                    if (revision >= 0 && revision == _lastDeliveredRevision)
                        return SuggestionTransition.Of(SuggestionState.Dismissed, SuggestionAction.Dismiss, "SUGGESTIONS_DISMISSED");
                    return SuggestionTransition.Deliver(SuggestionState.Idle, "TOOL_EXIT_IDLE_RECOMPUTE", revision);
                }

                // Not idle once the command closes, such as when a selection remains or the panel
                // is closed, so the queue waits in Holding with no action.
                return SuggestionTransition.None(SuggestionState.Holding);
            }

            // Idle or Dismissed means suggestions are already shown or deliberately hidden, so
            // becoming idle again below triggers nothing.
            var wasAtRest = AtRest;

            // Sketch solved: recompute once no command is running and the sketch is idle.
            if (signal == SuggestionSignal.Solved)
            {
                // A solve while a command runs or the sketch is not idle produces no action; only
                // the resting state is re-derived.
                if (!ctx.CommandActive && idle) return SuggestionTransition.Deliver(SuggestionState.Idle, "SKETCH_MODIFIED", ctx.Revision());
                return SuggestionTransition.None(RestingState(in ctx));
            }

            // Becoming idle from a state that was not at rest: dismiss if nothing changed
            // since the last delivery, otherwise recompute.
            if (idle && !wasAtRest)
            {
                int revision = ctx.Revision();
                if (revision >= 0 && revision == _lastDeliveredRevision)
                    return SuggestionTransition.Of(SuggestionState.Dismissed, SuggestionAction.Dismiss, "SUGGESTIONS_DISMISSED");
                return SuggestionTransition.Deliver(SuggestionState.Idle, "DESELECT_IDLE", revision);
            }

            // Every other signal only re-derives the resting state, with no action.
            return SuggestionTransition.None(RestingState(in ctx));
        }

        public void ApplyTransition(in SuggestionTransition t)
        {
            _state = t.To;
            // Leaving the sketch or activating a tool forgets the delivered revision. Otherwise
            // only a revision of 0 or more overwrites it, so None, Dismiss and ClearForTool leave
            // it unchanged.
            if (t.To == SuggestionState.OutOfSketch || t.ResetRevision) _lastDeliveredRevision = -1;
            else if (t.RecordRevision >= 0) _lastDeliveredRevision = t.RecordRevision;
        }

        private SuggestionState RestingState(in SuggestionContext ctx)
        {
            if (ctx.CommandActive) return SuggestionState.ToolActive;
            // Dismissed stays Dismissed while the sketch is idle, so a plain idle signal does not
            // bring hidden suggestions back.
            if (ctx.IsIdle) return _state == SuggestionState.Dismissed ? SuggestionState.Dismissed : SuggestionState.Idle;
            // Not idle and no command: an armed queue stays Holding, and anything else is
            // Selecting.
            return IsArmed ? SuggestionState.Holding : SuggestionState.Selecting;
        }
    }

    public readonly struct SuggestionTransition
    {
        public SuggestionState To { get; }
        public SuggestionAction Action { get; }
        public string Reason { get; }
        public int RecordRevision { get; }
        public bool ResetRevision { get; }

        private SuggestionTransition(SuggestionState to, SuggestionAction action, string reason, int recordRevision, bool resetRevision = false)
        {
            To = to; Action = action; Reason = reason; RecordRevision = recordRevision; ResetRevision = resetRevision;
        }

        /// <summary>
        /// None and the three-argument Of pass -1, which ApplyTransition treats as "keep the stored
        /// revision". Only Activate sets ResetRevision.
        /// </summary>
        public static SuggestionTransition None(SuggestionState to)
            => new SuggestionTransition(to, SuggestionAction.None, null, -1);
        public static SuggestionTransition Activate(SuggestionState to)
            => new SuggestionTransition(to, SuggestionAction.None, null, -1, resetRevision: true);
        public static SuggestionTransition Of(SuggestionState to, SuggestionAction action, string reason)
            => new SuggestionTransition(to, action, reason, -1);
        public static SuggestionTransition Of(SuggestionState to, SuggestionAction action, string reason, int rev)
            => new SuggestionTransition(to, action, reason, rev);
        /// <summary>
        /// The only factory that yields Recompute.
        /// </summary>
        public static SuggestionTransition Deliver(SuggestionState to, string reason, int rev)
            => new SuggestionTransition(to, SuggestionAction.Recompute, reason, rev);
    }

    // Snapshot of the session state the state machine needs to pick a transition.
    public readonly struct SuggestionContext
    {
        /// <summary>
        /// Invoked on demand, so the revision is fetched only on branches that compare or record
        /// it.
        /// </summary>
        private readonly Func<int> _revision;

        public bool InSketch { get; }
        public bool CommandActive { get; }
        public int SelectionCount { get; }
        public bool PanelOpen { get; }
        public bool Suppressed { get; }
        public bool UndoRedoActive { get; }

        // Current sketch revision, or -1 when no revision source is available.
        public int Revision()
        {
            return _revision == null ? -1 : _revision();
        }

        public SuggestionContext(bool inSketch, bool commandActive, int selectionCount,
            bool panelOpen, bool suppressed, bool undoRedoActive, Func<int> revision)
        {
            InSketch = inSketch;
            CommandActive = commandActive;
            SelectionCount = selectionCount;
            PanelOpen = panelOpen;
            Suppressed = suppressed;
            UndoRedoActive = undoRedoActive;
            _revision = revision;
        }

        /// <summary>
        /// All six conditions must hold. For example, an open panel with one selected entity is not
        /// idle.
        /// </summary>
        public bool IsIdle { get { return InSketch && !CommandActive && SelectionCount == 0 && PanelOpen && !Suppressed && !UndoRedoActive; } }
    }

    public readonly struct SuggestionDecision
    {
        public SuggestionAction Action { get; }
        public string Reason { get; }

        public SuggestionDecision(SuggestionAction action, string reason)
        {
            Action = action;
            Reason = reason;
        }

        public static SuggestionDecision Of(SuggestionAction action, string reason)
        {
            return new SuggestionDecision(action, reason);
        }

        public static readonly SuggestionDecision None = new SuggestionDecision(SuggestionAction.None, null);
    }

}
