/*
 * The states of the suggestion queue that SuggestionStateMachine moves between. A fresh machine
 * starts out of the sketch (the zero value).
 */
namespace Fennetec.Addin.SW.Core.Sketch
{
    /// <summary>
    /// Where the suggestion queue stands for the sketch under edit.
    /// </summary>
    public enum SuggestionState
    {
        /// <summary>No sketch is open for edit.</summary>
        OutOfSketch = 0,

        /// <summary>Sketch idle: suggestions are shown.</summary>
        Idle = 1,

        /// <summary>The user is selecting; no tool is armed.</summary>
        Selecting = 2,

        /// <summary>A sketch command is running.</summary>
        ToolActive = 3,

        /// <summary>A tool was armed and the sketch is not idle yet; the queue waits.</summary>
        Holding = 4,

        /// <summary>Suggestions were dismissed and stay hidden until something changes.</summary>
        Dismissed = 5
    }
}
