// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>
/// Resource dictionary holding the brushes of the chosen theme. Dark and Light get a
/// small palette; Unknown and HighContrast leave the system colours alone.
/// </summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Clear();
            switch (value)
            {
                case ApplicationTheme.Dark:
                    Fill("#202020", "#FFFFFF", "#9E9E9E", "#2D2D2D", "#454545");
                    // Plain WPF controls (CheckBox labels etc.) read this key for their text.
                    this[SystemColors.ControlTextBrushKey] = this[Styling.Text];
                    break;
                case ApplicationTheme.Light:
                    Fill("#F3F3F3", "#1B1B1B", "#707070", "#FFFFFF", "#C8C8C8");
                    break;
            }
        }
    }

    private void Fill(string window, string text, string subtleText, string control, string border)
    {
        Add(Styling.WindowBackground, Brush(window));
        Add(Styling.Text, Brush(text));
        Add(Styling.SubtleText, Brush(subtleText));
        Add(Styling.ControlBackground, Brush(control));
        Add(Styling.ControlBorder, Brush(border));
        Add(Styling.Accent, Brush("#2B79D0"));
        Add(Styling.Danger, Brush("#C42B1C"));
        Add(Styling.OnAccentText, Brush("#FFFFFF"));
    }

    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
