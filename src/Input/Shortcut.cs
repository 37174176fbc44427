/*
 * The panel actions a key press can stand for; Keyboard raises them and UIManager carries them out.
 */
namespace Fennetec.Addin.SW.Input
{
    public enum Shortcut
    {
        Accept,
        Cancel,
        Prev,
        Next,
        Dof,
    }
}
