// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>Text box showing <see cref="PlaceholderText"/> while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(null, (d, _) => ((TextBox)d).UpdatePlaceholder()));

    private PlaceholderAdorner? _placeholder;

    public TextBox()
    {
        Padding = new Thickness(6, 4, 6, 4);
        SetResourceReference(BackgroundProperty, Styling.ControlBackground);
        SetResourceReference(ForegroundProperty, Styling.Text);
        SetResourceReference(BorderBrushProperty, Styling.ControlBorder);
        // Adorners outlive their element's visibility, so follow IsVisible explicitly.
        IsVisibleChanged += (_, _) => UpdatePlaceholder();
    }

    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        bool show = IsVisible && string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(PlaceholderText);
        if (show && _placeholder is null && AdornerLayer.GetAdornerLayer(this) is { } layer)
        {
            _placeholder = new PlaceholderAdorner(this);
            layer.Add(_placeholder);
        }
        else if (!show && _placeholder is not null)
        {
            AdornerLayer.GetAdornerLayer(this)?.Remove(_placeholder);
            _placeholder = null;
        }
        _placeholder?.InvalidateVisual();
    }

    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox _box;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var text = new FormattedText(_box.PlaceholderText ?? string.Empty, CultureInfo.CurrentUICulture,
                _box.FlowDirection, new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
                _box.FontSize, _box.Foreground ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, _box.ActualWidth - _box.Padding.Left - _box.Padding.Right - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // The plain TextBox template adds a couple of pixels inside border and padding.
            var origin = new Point(_box.BorderThickness.Left + _box.Padding.Left + 2, _box.BorderThickness.Top + _box.Padding.Top);
            drawingContext.PushOpacity(0.55);
            drawingContext.DrawText(text, origin);
            drawingContext.Pop();
        }
    }
}
