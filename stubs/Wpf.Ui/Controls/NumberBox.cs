// Part of a small stand-in for the WPF-UI control library, which is not served here.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// Text box for a number. <see cref="Value"/> follows the text as it is typed (null when
/// empty), clamped to <see cref="Minimum"/>..<see cref="Maximum"/> and rounded to
/// <see cref="MaxDecimalPlaces"/>; the text is rewritten from the value when the value is
/// set in code or the box loses focus.
/// </summary>
public class NumberBox : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumberBox)d).OnValueChanged(), (d, v) => ((NumberBox)d).Coerce((double?)v)));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MinValue, OnLimitChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumberBox), new PropertyMetadata(double.MaxValue, OnLimitChanged));

    public static readonly DependencyProperty MaxDecimalPlacesProperty = DependencyProperty.Register(
        nameof(MaxDecimalPlaces), typeof(int), typeof(NumberBox), new PropertyMetadata(6, OnLimitChanged));

    private bool _syncing;

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public int MaxDecimalPlaces
    {
        get => (int)GetValue(MaxDecimalPlacesProperty);
        set => SetValue(MaxDecimalPlacesProperty, value);
    }

    private int Places => Math.Clamp(MaxDecimalPlaces, 0, 15);

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        if (_syncing)
        {
            return;
        }
        string text = Text.Trim();
        if (text.Length == 0)
        {
            Sync(() => Value = null);
        }
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number))
        {
            Sync(() => Value = number);
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        ShowValue();
    }

    private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

    private double? Coerce(double? value) => value is { } number && !double.IsNaN(number)
        ? Math.Round(Math.Clamp(number, Minimum, Math.Max(Minimum, Maximum)), Places)
        : null;

    private void OnValueChanged()
    {
        if (!_syncing)
        {
            ShowValue();
        }
    }

    private void ShowValue()
    {
        string text = Value?.ToString(Places == 0 ? "0" : "0." + new string('#', Places), CultureInfo.CurrentCulture) ?? "";
        if (Text != text)
        {
            Sync(() =>
            {
                Text = text;
                CaretIndex = text.Length;
            });
        }
    }

    /// <summary>Runs a Text or Value update without echoing it back to the other one.</summary>
    private void Sync(Action update)
    {
        _syncing = true;
        try
        {
            update();
        }
        finally
        {
            _syncing = false;
        }
    }
}
