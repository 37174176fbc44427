// Stand-in for WPF's PresentationFramework (not the real thing): WPF does not run under Mono, so
// this holds only the base type of the add-in's windows and the control types of their fields,
// which lets the add-in's types load (its idle loop reads UIManager's static state, and the
// in-host test runner loads every type). Nothing here draws; the add-in creates no palette under
// Mono.
namespace System.Windows
{
    public class Window
    {
    }
}

namespace System.Windows.Controls
{
    public class Border { }
    public class Button { }
    public class TextBlock { }
    public class TextBox { }
}
