// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui;

/// <summary>
/// Shared styling helpers. The brush keys are filled in by <see cref="Markup.ThemesDictionary"/>
/// and looked up as dynamic resources by the controls; without a theme WPF's defaults show.
/// </summary>
internal static class Styling
{
    public const string WindowBackground = "WpfUiStub.WindowBackground";
    public const string Text = "WpfUiStub.Text";
    public const string SubtleText = "WpfUiStub.SubtleText";
    public const string ControlBackground = "WpfUiStub.ControlBackground";
    public const string ControlBorder = "WpfUiStub.ControlBorder";
    public const string Accent = "WpfUiStub.Accent";
    public const string Danger = "WpfUiStub.Danger";
    public const string OnAccentText = "WpfUiStub.OnAccentText";

    public static void ApplyTo(Window window)
    {
        window.SetResourceReference(Control.BackgroundProperty, WindowBackground);
        window.SetResourceReference(Control.ForegroundProperty, Text);
    }

    /// <summary>Template trigger: while <paramref name="property"/> equals <paramref name="value"/>, apply the setters.</summary>
    public static Trigger When(DependencyProperty property, object? value, params Setter[] setters)
    {
        var trigger = new Trigger { Property = property, Value = value };
        foreach (Setter setter in setters)
        {
            trigger.Setters.Add(setter);
        }
        return trigger;
    }
}
