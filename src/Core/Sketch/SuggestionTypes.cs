namespace Fennetec.Addin.SW.Core.Sketch
{
    /// <summary>
    /// Every event that might concern the constraint-suggestion
    /// engine. The orchestrator translates each variant into a
    /// <see cref="SuggestionAction"/>.
    /// </summary>
    public enum SuggestionSignal
    {
        /// <summary>Periodic UI pulse.</summary>
        Tick = 0,

        /// <summary>The sketch just opened for edit.</summary>
        SketchActivated = 1,

        /// <summary>The sketch left edit mode.</summary>
        SketchDeactivated = 2,

        /// <summary>The sketch was solved.</summary>
        Solved = 3,

        /// <summary>Native SW undo/redo completed.</summary>
        UndoRedoCompleted = 4,

        /// <summary>The user accepted a constraint proposal.</summary>
        SuggestionAccepted = 5,

        // Names the state-machine tests use for the same signals.
        IdleTick = Tick,
        Activate = SketchActivated,
        Deactivate = SketchDeactivated
    }

    /// <summary>
    /// The orchestrator's action decision for a signal.
    /// </summary>
    public enum SuggestionAction
    {
        /// <summary>Skip this signal (debounced or no-op).</summary>
        None = 0,

        /// <summary>Clear the cache for the active tool.</summary>
        ClearForTool = 1,

        /// <summary>Empty-space dismiss; suppress re-detection.</summary>
        Dismiss = 2,

        /// <summary>Restore and redetect.</summary>
        Restore = 3,

        /// <summary>Recompute cached suggestions.</summary>
        Recompute = 4,

        /// <summary>Sketch fully closed — clear every per-sketch signal.</summary>
        ClearAll = 5,

        /// <summary>Clear stale state.</summary>
        ClearStale = 6,
    }
}
