// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>
/// Window using the themed background and text colours. The native title bar is
/// kept, so <see cref="ExtendsContentIntoTitleBar"/> is stored but changes nothing.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false));

    public FluentWindow()
    {
        Styling.ApplyTo(this);
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }
}
