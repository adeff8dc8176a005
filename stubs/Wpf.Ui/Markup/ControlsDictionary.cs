// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary>Resource dictionary holding the default (type-keyed) style of <see cref="ToggleSwitch"/>.</summary>
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        var style = new Style(typeof(ToggleSwitch));
        style.Setters.Add(new Setter(Control.TemplateProperty, CreateToggleSwitchTemplate()));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(Styling.Text)));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Seal();
        Add(typeof(ToggleSwitch), style);
    }

    /// <summary>A rounded track whose knob moves right (on accent colour) when checked, then the content.</summary>
    private static ControlTemplate CreateToggleSwitchTemplate()
    {
        var track = new FrameworkElementFactory(typeof(Border), "Track");
        track.SetValue(FrameworkElement.WidthProperty, 40.0);
        track.SetValue(FrameworkElement.HeightProperty, 20.0);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        track.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        track.SetResourceReference(Border.BorderBrushProperty, Styling.SubtleText);
        track.SetResourceReference(Border.BackgroundProperty, Styling.ControlBackground);

        var knob = new FrameworkElementFactory(typeof(Ellipse), "Knob");
        knob.SetValue(FrameworkElement.WidthProperty, 12.0);
        knob.SetValue(FrameworkElement.HeightProperty, 12.0);
        knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
        knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        knob.SetResourceReference(Shape.FillProperty, Styling.Text);
        track.AppendChild(knob);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // Transparent rather than null background, so the whole row takes clicks.
        var root = new FrameworkElementFactory(typeof(StackPanel), "Root");
        root.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        root.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        root.AppendChild(track);
        root.AppendChild(content);

        var template = new ControlTemplate(typeof(ToggleSwitch)) { VisualTree = root };
        template.Triggers.Add(Styling.When(ToggleSwitch.IsCheckedProperty, true,
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension(Styling.Accent), "Track"),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(Styling.Accent), "Track"),
            new Setter(Shape.FillProperty, new DynamicResourceExtension(Styling.OnAccentText), "Knob"),
            new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Knob")));
        template.Triggers.Add(Styling.When(UIElement.IsEnabledProperty, false,
            new Setter(UIElement.OpacityProperty, 0.5, "Root")));
        return template;
    }
}
