/*
 * Checks the rules that decide whether a key press is handled as an add-in shortcut or left alone
 * as typing, menu navigation or input meant for another window. Each test describes what is in
 * front and focused with a KeyTarget, calls Keyboard.IsShortcut, and checks the verdict and, for
 * refusals, the reason text it returns. Further tests pin the typing grace window in milliseconds
 * and the window class names that count as text boxes.
 */
using Fennetec.Addin.SW.Input;
using NUnit.Framework;

namespace Fennetec.Addin.SW.Tests.Input {
  [TestFixture]
  public class KeyboardTests {
    // A key typed into the sketch: our main frame in the middle of working,
    // nothing else looking at the keyboard.
    static KeyTarget InSketch() {
      // Only MainFrameInFront is set, so tests that copy this baseline and flip one flag can trace
      // a refusal to that flag.
      return new KeyTarget { MainFrameInFront = true };
    }

    [Test]
    public void AKeyInTheSketchIsAShortcut() {
      // The reason out parameter is required by the signature, but it is only checked when the
      // verdict is a refusal.
      Assert.IsTrue(Keyboard.IsShortcut(InSketch(), out _));
    }

    [Test]
    public void AKeyOnThePanelIsAShortcut() {
      // The panel is not a SOLIDWORKS dialog, even though it is a window
      // of ours.
      Assert.IsTrue(Keyboard.IsShortcut(new KeyTarget { PanelInFront = true }, out _));
    }

    [Test]
    public void AKeyOnThePanelIgnoresSolidWorksMenusAndTextBoxes() {
      // Sweeping before a selector panel opens: the SOLIDWORKS Tools menu
      // is open, and a text box in the SOLIDWORKS ribbon holds focus. The
      // key belongs to the panel that is opening.
      // With the panel in front, InMenu and Typing are ignored, while the same flags refuse a key
      // in the sketch in the tests below.
      Assert.IsTrue(Keyboard.IsShortcut(
        new KeyTarget { PanelInFront = true, InMenu = true, Typing = true },
        out _));
    }

    [Test]
    public void AKeyTypedIntoATextBoxIsNot() {
      var target = InSketch();
      target.Typing = true;

      string reason;
      Assert.IsFalse(Keyboard.IsShortcut(target, out reason));
      StringAssert.Contains("text box", reason);
    }

    [Test]
    public void AKeyInASolidWorksDialogIsNot() {
      string reason;
      Assert.IsFalse(Keyboard.IsShortcut(
        new KeyTarget { OtherSolidWorksWindowInFront = true }, out reason));
      StringAssert.Contains("SOLIDWORKS window", reason);
    }

    [Test]
    public void AKeyInAnotherApplicationIsNotOurs() {
      string reason;
      // Neither the main frame nor the panel is in front, so the reason names the foreground
      // window rather than the modifier. The front-window check is therefore reached before the
      // modifier check.
      Assert.IsFalse(Keyboard.IsShortcut(
        new KeyTarget { Modified = true }, out reason));
      Assert.AreEqual("another application is in front", reason);
    }

    [Test]
    public void AKeyOnThePanelIsNotUnderAModalDialog() {
      // A MessageBox over the panel: acting on the key would reach behind
      // the dialog that is answering it.
      string reason;
      // PanelInFront alone passes, so MainFrameDisabled is what turns this case into a refusal.
      Assert.IsFalse(Keyboard.IsShortcut(
        new KeyTarget { PanelInFront = true, MainFrameDisabled = true }, out reason));
      StringAssert.Contains("modal", reason);
    }

    [Test]
    public void AKeyWithAModifierIsNot() {
      var target = InSketch();
      target.Modified = true;

      string reason;
      Assert.IsFalse(Keyboard.IsShortcut(target, out reason));
      StringAssert.Contains("modifier", reason);
    }

    [Test]
    public void AKeyInAnOpenMenuIsNot() {
      var target = InSketch();
      target.InMenu = true;

      string reason;
      Assert.IsFalse(Keyboard.IsShortcut(target, out reason));
      StringAssert.Contains("menu", reason);
    }

    /// <summary>
    /// The first argument says whether a text box has focus now, and the second gives the
    /// milliseconds since a key was typed into one, or null. Since 249 passes and 250 fails, the
    /// grace ends strictly before 250 ms.
    /// </summary>
    [Test]
    public void AKeyRightBehindOneTypedIntoATextBoxIsTyped() {
      // A text box holding focus now is typing.
      Assert.IsTrue(Keyboard.Typing(true, null), "focused now");
      // A key 1 ms after one typed counts as typing, too.
      Assert.IsTrue(Keyboard.Typing(false, 1), "1 ms ago");
      // Still inside the grace is still typing.
      Assert.IsTrue(Keyboard.Typing(false, 249), "just inside the grace");
      // The grace is over once it runs out, and never when nothing moves.
      Assert.IsFalse(Keyboard.Typing(false, 250), "at the grace");
      Assert.IsFalse(Keyboard.Typing(false, null), "never");
    }

    [Test]
    public void EditControlsAreRecognizedByClass() {
      // The edit controls SOLIDWORKS and this addin actually use.
      foreach (var edit in new[] { "Edit", "RichEdit20W", "RICHEDIT50W",
                                   "WindowsForms10.EDIT.app.0.141b42a_r6_ad1" }) {
        // The class name is the failure message, so a failure shows which entry was rejected. Both
        // RichEdit20W and RICHEDIT50W pass, so matching does not hinge on one casing of that
        // prefix.
        Assert.IsTrue(Keyboard.IsEditClass(edit), edit);
      }

      // And not, say, the sketch: SOLIDWORKS throws its own keystrokes into
      // that one already, so it never owned focus to begin with.
      Assert.IsFalse(Keyboard.IsEditClass("AfxFrameOrView140u"));
      // A null class name must return false rather than throw.
      Assert.IsFalse(Keyboard.IsEditClass(null));
    }
  }
}
