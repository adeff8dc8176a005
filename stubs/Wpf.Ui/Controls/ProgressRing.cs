// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Wpf.Ui.Controls;

/// <summary>Busy indicator: an arc that spins while <see cref="IsIndeterminate"/> is true and the ring is visible.</summary>
public class ProgressRing : Control
{
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
        new PropertyMetadata(false, (d, _) => ((ProgressRing)d).UpdateSpin()));

    private static readonly ControlTemplate DefaultTemplate = CreateTemplate();
    private readonly RotateTransform _rotation = new();

    public ProgressRing()
    {
        Template = DefaultTemplate;
        Focusable = false;
        Width = Height = 32;
        SetResourceReference(ForegroundProperty, Styling.Accent);
        IsVisibleChanged += (_, _) => UpdateSpin();
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("Arc") is Ellipse arc)
        {
            arc.RenderTransform = _rotation;
        }
    }

    private void UpdateSpin() => _rotation.BeginAnimation(RotateTransform.AngleProperty, IsIndeterminate && IsVisible
        ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
        : null);

    private static ControlTemplate CreateTemplate()
    {
        var arc = new FrameworkElementFactory(typeof(Ellipse), "Arc");
        arc.SetValue(Shape.StrokeProperty, new TemplateBindingExtension(ForegroundProperty));
        arc.SetValue(Shape.StrokeThicknessProperty, 3.0);
        arc.SetValue(Shape.StrokeDashArrayProperty, new DoubleCollection { 8, 100 });
        arc.SetValue(Shape.StrokeDashCapProperty, PenLineCap.Round);
        arc.SetValue(RenderTransformOriginProperty, new Point(0.5, 0.5));
        var template = new ControlTemplate(typeof(ProgressRing)) { VisualTree = arc };
        template.Seal();
        return template;
    }
}
