using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using obleTor.Properties;

namespace obleTor.Util;

/// <summary>
/// Lightweight borderless TextBox for editing a field of a nearby Pinboard, either
/// single-line or multiline. Mirrors <see cref="RenameOverlayWindow"/>, but with a label
/// strip for single-line and larger sizing constraints.
/// </summary>
public class PinboardEditOverlayWindow : Window
{
    private const int DwmwaBorderColor = 34;

    public static bool IsOpen => _current != null;

    public static void CommitCurrentIfAny() => _current?.CommitIfNeeded();

    public static void CancelCurrentIfAny() => _current?.CancelIfNeeded();

    private readonly TextBox _textBox;
    private readonly Action<string?> _onCommit;
    private readonly bool _multiline;
    private bool _completed;

    private static PinboardEditOverlayWindow? _current;

    public static void Show(Window owner, Rect screenBounds, string currentText, bool multiline, Action<string?> onCommit)
    {
        // Commit any editor that is still open so switching directly between fields
        // doesn't silently drop its value.
        _current?.CommitIfNeeded();
        _current = new PinboardEditOverlayWindow(owner, screenBounds, currentText, multiline, onCommit);
    }

    private PinboardEditOverlayWindow(Window owner, Rect screenBounds, string currentText, bool multiline, Action<string?> onCommit)
    {
        _onCommit = onCommit;
        _multiline = multiline;

        Owner = owner;
        Topmost = true;

        Left = screenBounds.Left;
        Top = screenBounds.Top;
        Width = Math.Max(screenBounds.Width, 80);
        // Multiline needs vertical room for at least a few lines of content.
        Height = Math.Max(screenBounds.Height, multiline ? 60 : 22);

        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;

        _textBox = new TextBox
        {
            Text = currentText,
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            AcceptsReturn = multiline,
            TextAlignment = TextAlignment.Left,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            CaretBrush = Brushes.White,
            BorderThickness = new Thickness(0),
            Padding = multiline ? new Thickness(0) : new Thickness(0, 0, 6, 0),
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            MinHeight = 0
        };

        // Strip the ScrollViewer's template chrome. Multiline enables vertical scrolling
        // once text overflows the visible height.
        _textBox.Template = (ControlTemplate)XamlReader.Parse($@"
                <ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                  xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                  TargetType=""{{x:Type TextBox}}"">
                    <ScrollViewer x:Name=""PART_ContentHost"" Background=""Transparent""
                                  HorizontalScrollBarVisibility=""Hidden""
                                  VerticalScrollBarVisibility=""{(multiline ? "Auto" : "Hidden")}"" />
                </ControlTemplate>");

        _textBox.KeyDown += OnKeyDown;
        _textBox.LostFocus += OnLostFocus;

        FrameworkElement content = _textBox;

        // For single-line, add a small "Pinboard Link" label to the left of the editor so
        // users know what this field controls.
        if (!multiline)
        {
            var label = new TextBlock
            {
                Text = Lang.obleTor_PinboardLinkLabel,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 4, 0)
            };

            var panel = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(label, Dock.Left);
            panel.Children.Add(label);
            panel.Children.Add(_textBox);
            content = panel;
        }

        var chrome = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(58, 58, 58)),
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(0),
            Padding = multiline ? new Thickness(10, 8, 10, 8) : new Thickness(0),
            Child = content
        };
        Content = chrome;

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Activated += OnActivated;
        Deactivated += OnDeactivated;

        // Release any existing mouse capture so the next click isn't routed to
        // whichever element still holds it.
        if (Mouse.Captured != null)
            Mouse.Capture(null);

        Show();

        Dispatcher.BeginInvoke(new Action(FocusInternal), DispatcherPriority.Input);
    }

    private void FocusInternal()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        Interop.SetForegroundWindow(hwnd);
        Activate();
        Interop.SetFocus(hwnd);
        SetCaretAndSelectionToEnd();
    }

    private void SetCaretAndSelectionToEnd()
    {
        _textBox.Focus();
        Keyboard.Focus(_textBox);
        _textBox.CaretIndex = _textBox.Text.Length;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelIfNeeded();
            e.Handled = true;
        }
        else if (!_multiline && e.Key == Key.Return)
        {
            // Single-line commits on Enter. Multiline treats Enter as a newline and relies
            // on losing focus to finish.
            CommitIfNeeded();
            e.Handled = true;
        }
    }

    private void CommitIfNeeded()
    {
        if (_completed) return;
        _completed = true;
        if (_current == this) _current = null;

        // Close first and deliver the committed text on a later dispatcher turn.
        string text = _textBox.Text;
        Close();
        Dispatcher.BeginInvoke(new Action(() => _onCommit(text)), DispatcherPriority.Background);
    }

    private void CancelIfNeeded()
    {
        if (_completed) return;
        _completed = true;
        if (_current == this) _current = null;
        _onCommit(null);
        Close();
    }

    private void OnLostFocus(object sender, RoutedEventArgs e) => CommitIfNeeded();

    private void OnSourceInitialized(object? s, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        int corner = 1;
        Interop.DwmSetWindowAttribute(hwnd, Interop.DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
        int borderColor = -2;
        Interop.DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref borderColor, sizeof(int));

        long exStyle = Interop.GetWindowLong(hwnd, Interop.GWL_EXSTYLE).ToInt64();
        Interop.SetWindowLong(hwnd, Interop.GWL_EXSTYLE, new System.IntPtr(exStyle | Interop.WS_EX_TOOLWINDOW));
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => FocusInternal();

    private void OnActivated(object? sender, EventArgs e) => SetCaretAndSelectionToEnd();

    private void OnDeactivated(object? sender, EventArgs e) => CommitIfNeeded();
}
