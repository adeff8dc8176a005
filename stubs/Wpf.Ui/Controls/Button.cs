// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Wpf.Ui.Controls;

/// <summary>Button coloured by <see cref="Appearance"/>, showing <see cref="Icon"/> (if set) before its content.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Button));

    private static readonly ControlTemplate DefaultTemplate = CreateTemplate();

    public Button()
    {
        Template = DefaultTemplate;
        Padding = new Thickness(12, 5, 12, 5);
        SetResourceReference(BorderBrushProperty, Styling.ControlBorder);
        ApplyAppearance();
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void ApplyAppearance()
    {
        (string background, string foreground) = Appearance switch
        {
            ControlAppearance.Primary => (Styling.Accent, Styling.OnAccentText),
            ControlAppearance.Danger => (Styling.Danger, Styling.OnAccentText),
            _ => (Styling.ControlBackground, Styling.Text),
        };
        SetResourceReference(BackgroundProperty, background);
        SetResourceReference(ForegroundProperty, foreground);
    }

    private static ControlTemplate CreateTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border), "Root");
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
        panel.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
        root.AppendChild(panel);

        var icon = new FrameworkElementFactory(typeof(ContentPresenter), "Icon");
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon)) { RelativeSource = RelativeSource.TemplatedParent });
        icon.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
        panel.AppendChild(icon);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        panel.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        template.Triggers.Add(Styling.When(IconProperty, null, new Setter(VisibilityProperty, Visibility.Collapsed, "Icon")));
        template.Triggers.Add(Styling.When(IsMouseOverProperty, true, new Setter(OpacityProperty, 0.88, "Root")));
        template.Triggers.Add(Styling.When(IsPressedProperty, true, new Setter(OpacityProperty, 0.75, "Root")));
        template.Triggers.Add(Styling.When(IsEnabledProperty, false, new Setter(OpacityProperty, 0.5, "Root")));
        template.Seal();
        return template;
    }
}
