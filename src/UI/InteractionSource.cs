/*
 * Which surface an interaction with the suggestion panel came from: a click on the panel or a
 * keyboard shortcut. UIManager uses it to pick the PANEL_* or SHORTCUT_* telemetry trigger.
 */
namespace Fennetec.Addin.SW.UI
{
    public enum InteractionSource
    {
        Panel = 0,
        Shortcut = 1
    }
}
