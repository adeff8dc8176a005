// Part of a small stand-in for the WPF-UI control library, which is not served here.
namespace Wpf.Ui.Appearance;

/// <summary>Colour theme picked by <see cref="Markup.ThemesDictionary.Theme"/>.</summary>
public enum ApplicationTheme
{
    Unknown,
    Dark,
    Light,
    HighContrast,
}
