// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Base of the icon elements: hosts one visual child that draws the icon.</summary>
public abstract class IconElement : FrameworkElement
{
    private UIElement? _child;

    protected UIElement? Child
    {
        get => _child;
        set
        {
            if (_child is not null)
            {
                RemoveVisualChild(_child);
            }
            _child = value;
            if (_child is not null)
            {
                AddVisualChild(_child);
            }
            InvalidateMeasure();
        }
    }

    protected override int VisualChildrenCount => _child is null ? 0 : 1;

    protected override Visual GetVisualChild(int index) =>
        index == 0 && _child is not null ? _child : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size availableSize)
    {
        _child?.Measure(availableSize);
        return _child?.DesiredSize ?? default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _child?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
