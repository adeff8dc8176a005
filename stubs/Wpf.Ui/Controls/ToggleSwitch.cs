// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>
/// On/off switch. Its switch look comes from the style that
/// <see cref="Markup.ControlsDictionary"/> registers for this type; without that
/// dictionary it looks like a plain toggle button.
/// </summary>
public class ToggleSwitch : ToggleButton
{
}
