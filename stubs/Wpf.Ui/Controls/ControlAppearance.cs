// Part of a small stand-in for the WPF-UI control library, which is not served here.
namespace Wpf.Ui.Controls;

/// <summary>Colour role of a <see cref="Button"/>.</summary>
public enum ControlAppearance
{
    Secondary,
    Primary,
    Danger,
}
