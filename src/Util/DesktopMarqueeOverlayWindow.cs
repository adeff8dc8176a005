/*
 * Draws the rubber-band selection rectangle as a borderless, translucent, always-on-top window
 * that mouse clicks pass through. A single lazily created window is positioned and shown by
 * UpdateRect during a drag, hidden by HideOverlay, and then reused for the next drag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace obleTor.Util;

/// <summary>
/// Lightweight click-through outline window used while rubber-band selecting icons.
/// One instance per process, reused across drags.
/// </summary>
public sealed class DesktopMarqueeOverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// Created on the first UpdateRect call and never cleared, so HideOverlay only makes it
    /// invisible.
    /// </summary>
    private static DesktopMarqueeOverlayWindow? _instance;

    private DesktopMarqueeOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        Focusable = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.Manual;

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(48, 80, 80, 80)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(112, 200, 200, 200)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The window handle exists from this point on, so the extended styles are in place before
        // the window first appears. Transparent together with layered lets mouse input fall
        // through to whatever is underneath, tool window keeps it off Alt+Tab, and no-activate
        // keeps it from taking focus.
        var hwnd = new WindowInteropHelper(this).Handle;
        var ex = (int)Interop.GetWindowLong(hwnd, GWL_EXSTYLE);
        ex |= WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
        Interop.SetWindowLong(hwnd, GWL_EXSTYLE, ex);
    }

    private static DesktopMarqueeOverlayWindow Instance()
    {
        _instance ??= new DesktopMarqueeOverlayWindow();
        return _instance;
    }

    public static void UpdateRect(Rect rectDip)
    {
        var w = Instance();
        w.Left = rectDip.X;
        w.Top = rectDip.Y;
        // A zero-width or zero-height rectangle still yields a window 1 DIP wide or tall.
        w.Width = Math.Max(1, rectDip.Width);
        w.Height = Math.Max(1, rectDip.Height);
        if (!w.IsVisible)
        {
            w.Show();
        }
    }

    /// <summary>
    /// Does nothing if UpdateRect was never called.
    /// </summary>
    public static void HideOverlay() => _instance?.Hide();
}
