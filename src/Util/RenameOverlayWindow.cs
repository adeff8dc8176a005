using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;

namespace obleTor.Util;

/// <summary>
/// A lightweight borderless TextBox window used for inline renaming of sibling widgets in edit mode.
/// Commits on Enter, or when focus is lost. Pressing Escape cancels the rename.
/// </summary>
public class RenameOverlayWindow : Window
{
    private const int DwmwaBorderColor = 34;

    public static bool IsOpen => _current != null;

    /// <summary>Commit any currently open rename editor (used when the user clicks outside it).</summary>
    public static void CommitCurrentIfAny() => _current?.CommitIfNeeded();

    /// <summary>Cancel any currently open rename editor.</summary>
    public static void CancelCurrentIfAny() => _current?.CancelIfNeeded();

    private readonly TextBox _textBox;
    private readonly Action<string?> _onCommit;
    private bool _completed;

    private static RenameOverlayWindow? _current;

    public static void Show(Window owner, Rect screenBounds, string currentName, Action<string?> onCommit)
    {
        // Another rename was requested while one is still open; treat the old one as committed.
        _current?.CommitIfNeeded();
        _current = new RenameOverlayWindow(owner, screenBounds, currentName, onCommit);
    }

    private RenameOverlayWindow(Window owner, Rect screenBounds, string currentName, Action<string?> onCommit)
    {
        _onCommit = onCommit;

        Owner = owner;
        Topmost = true;
        // Enforce a minimum size, keeping the overlay centred on the target widget.
        double w = Math.Max(screenBounds.Width, 50);
        double h = Math.Max(screenBounds.Height, 18);
        Left = screenBounds.Left - (w - screenBounds.Width) / 2.0;
        Top = screenBounds.Top - (h - screenBounds.Height) / 2.0;
        Width = w;
        Height = h;

        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;

        _textBox = new TextBox
        {
            Text = currentName,
            FontSize = 12,
            FontFamily = new FontFamily("Segoe UI"),
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = TextAlignment.Center,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1E, 0x2B)),
            CaretBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x1E, 0x2B)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 0
        };

        // Replace the default rounded-pill template with a plain rectangular ScrollViewer so the
        // inner TextBox content is never clipped to the pill shape.
        _textBox.Template = (ControlTemplate)XamlReader.Parse(@"
                <ControlTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                                  xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
                                  TargetType=""{x:Type TextBox}"">
                    <ScrollViewer x:Name=""PART_ContentHost"" Background=""Transparent""
                                  HorizontalScrollBarVisibility=""Disabled""
                                  VerticalScrollBarVisibility=""Hidden"" />
                </ControlTemplate>");

        _textBox.KeyDown += OnKeyDown;
        _textBox.LostFocus += OnLostFocus;

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = _textBox
        };
        Content = border;

        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        Activated += OnActivated;
        Deactivated += OnDeactivated;

        Show();

        // Deferred (rather than inline) so the window has time to finish activating before we steal focus via Activate()
        Dispatcher.BeginInvoke(new Action(FocusInternal), DispatcherPriority.Input);
    }

    private void FocusInternal()
    {
        // Force the overlay to take focus away from whatever window currently has it.
        var hwnd = new WindowInteropHelper(this).Handle;
        Interop.SetForegroundWindow(hwnd);
        Activate();
        Interop.SetFocus(hwnd);
        SelectAllText();
    }

    private void SelectAllText()
    {
        _textBox.Focus();
        Keyboard.Focus(_textBox);
        _textBox.SelectAll();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelIfNeeded();
            e.Handled = true;
        }
        else if (e.Key == Key.Return)
        {
            CommitIfNeeded();
            e.Handled = true;
        }
    }

    private void CommitIfNeeded()
    {
        if (_completed) return;
        _completed = true;
        if (_current == this) _current = null;
        // Callback is invoked with the final text; caller decides whether to persist it.
        _onCommit(_textBox.Text);
        Close();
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

    private void OnActivated(object? sender, EventArgs e) => SelectAllText();

    private void OnDeactivated(object? sender, EventArgs e) => CommitIfNeeded();
}
