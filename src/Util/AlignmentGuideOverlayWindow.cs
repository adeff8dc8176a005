/*
 * Draws dashed guide lines across the whole virtual desktop in one click-through, topmost window
 * that never takes activation. The window is created lazily and kept in a static field. ShowGuides
 * rebuilds the canvas on every call, converts virtual-screen points into window coordinates, and
 * shows the window if it is hidden. An empty list or HideOverlay clears the canvas and hides the
 * window without closing it, so the window is reused. Because it is a WPF window, it must be used
 * from the thread that first created it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;

namespace obleTor.Util
{
    /// <summary>
    /// 可把滑鼠事件送到下層視窗，僅用於畫出「與其他容器」的延伸對齊線。
    /// </summary>
    public sealed class AlignmentGuideOverlayWindow : Window
    {
        /// <summary>
        /// These are Win32 extended-style values. TRANSPARENT with LAYERED lets mouse input fall
        /// through to windows beneath. NOACTIVATE leaves focus where it was, and TOOLWINDOW keeps
        /// the window out of Alt+Tab.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private static AlignmentGuideOverlayWindow? _instance;
        private readonly Canvas _canvas;
        private static readonly SolidColorBrush LineBrush = new SolidColorBrush(Color.FromArgb(0xD0, 0x4A, 0xA8, 0xFF));

        private AlignmentGuideOverlayWindow()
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
            // The window spans every monitor. The virtual screen origin is negative when a monitor
            // sits left of or above the primary one.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            _canvas = new Canvas();
            Content = _canvas;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND exists only from OnSourceInitialized onward. The extra styles are OR-ed
            // into the current ones here, so styles WPF already set are kept.
            nint hwnd = new WindowInteropHelper(this).Handle;
            int exstyle = (int)Interop.GetWindowLong(hwnd, GWL_EXSTYLE);
            exstyle |= WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED;
            Interop.SetWindowLong(hwnd, GWL_EXSTYLE, exstyle);
        }

        private static AlignmentGuideOverlayWindow EnsureInstance()
        {
            _instance ??= new AlignmentGuideOverlayWindow();
            return _instance;
        }

        /// <summary>
        /// 在虛擬螢幕座標中顯示兩點之間的線段。
        /// </summary>
        public static void ShowGuides(IReadOnlyList<(Point A, Point B)> guides)
        {
            // An empty list hides the overlay rather than showing a blank full-screen window.
            if (guides.Count == 0)
            {
                HideOverlay();
                return;
            }

            var overlay = EnsureInstance();
            overlay._canvas.Children.Clear();
            // Canvas coordinates are relative to the window's top-left corner. For example, if the
            // virtual screen starts at (-1920, 0), a point at (-1900, 50) is drawn at (20, 50).
            double ox = SystemParameters.VirtualScreenLeft;
            double oy = SystemParameters.VirtualScreenTop;
            foreach (var (pA, pB) in guides)
            {
                var line = new Line
                {
                    X1 = pA.X - ox,
                    Y1 = pA.Y - oy,
                    X2 = pB.X - ox,
                    Y2 = pB.Y - oy,
                    Stroke = LineBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    SnapsToDevicePixels = true
                };
                overlay._canvas.Children.Add(line);
            }

            // The first Show creates the HWND, which runs OnSourceInitialized and applies the
            // click-through styles.
            if (!overlay.IsVisible)
                overlay.Show();
        }

        public static void HideOverlay()
        {
            // This does nothing if ShowGuides has never created the window.
            _instance?._canvas.Children.Clear();
            _instance?.Hide();
        }
    }
}
