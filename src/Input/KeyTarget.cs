/*
 * What is in front and focused at the moment a key goes down. Keyboard fills one in from the live
 * window state; Keyboard.IsShortcut decides from it alone, so tests can state a case directly.
 */
namespace Fennetec.Addin.SW.Input
{
    public class KeyTarget
    {
        /// <summary>The SOLIDWORKS main frame is the foreground window.</summary>
        public bool MainFrameInFront { get; set; }

        /// <summary>Our suggestion panel is the foreground window.</summary>
        public bool PanelInFront { get; set; }

        /// <summary>Some other SOLIDWORKS window (a dialog, a property page) is in front.</summary>
        public bool OtherSolidWorksWindowInFront { get; set; }

        /// <summary>The main frame is disabled, i.e. a modal dialog is answering.</summary>
        public bool MainFrameDisabled { get; set; }

        /// <summary>A text box has focus, or had it a moment ago (see Keyboard.Typing).</summary>
        public bool Typing { get; set; }

        /// <summary>A menu is open.</summary>
        public bool InMenu { get; set; }

        /// <summary>Ctrl, Alt, Shift or Windows is held with the key.</summary>
        public bool Modified { get; set; }
    }
}
