using System.Runtime.InteropServices;
using System.Text;

namespace obleTor.Util;

/// <summary>
/// Low-level mouse hook (WH_MOUSE_LL) for the whole session. Every mouse message is raised as
/// MouseEvent with the hook code, the message (wParam) and the MSLLHOOKSTRUCT pointer (lParam), on
/// the thread that created the hook; Dispose removes it.
/// </summary>
internal sealed class MouseHook : IDisposable
{
    public const int WM_LBUTTONDOWN = 0x0201;
    private const int WH_MOUSE_LL = 14;
    private const uint GA_ROOT = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public Interop.POINT pt;
        public uint mouseData, flags, time;
        public IntPtr dwExtraInfo;
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Interop.POINT point);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    // Held in a field so the collector keeps the delegate alive while Windows calls it.
    private readonly HookProc _proc;
    private readonly IntPtr _hook;

    public event EventHandler<HookEventArgs>? MouseEvent;

    public MouseHook()
    {
        _proc = (code, wParam, lParam) =>
        {
            if (code >= 0)
                MouseEvent?.Invoke(this, new HookEventArgs { HookCode = code, wParam = wParam, lParam = lParam });
            return CallNextHookEx(_hook, code, wParam, lParam);
        };
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
    }

    public void Dispose() => UnhookWindowsHookEx(_hook);

    /// <summary>
    /// True when the screen point lies on the desktop (its top window is Progman or a WorkerW) and
    /// on none of the desktop icons.
    /// </summary>
    public static bool IsOnEmptyDesktop(Interop.POINT point)
    {
        var name = new StringBuilder(64);
        GetClassName(GetAncestor(WindowFromPoint(point), GA_ROOT), name, name.Capacity);
        if (name.ToString() is not ("Progman" or "WorkerW")) return false;
        double scale = InstanceController.GetDpiScaleForPoint(new System.Drawing.Point(point.X, point.Y));
        return !InstanceController.GetVisibleDesktopIconRects(scale).Any(r => r.Contains(point.X / scale, point.Y / scale));
    }
}

/// <summary>
/// Tells a double-click from two presses the way Windows does: the second press comes within the
/// double-click time of the first and inside the double-click rectangle centred on it. The press
/// that completes a double-click starts no new one, so a triple click counts once.
/// </summary>
internal sealed class DoubleClickTracker
{
    private uint? _lastTime;
    private int _lastX, _lastY;

    public bool Press(int x, int y, uint time, uint maxDelay, int width, int height)
    {
        bool isDouble = _lastTime is uint last && time - last <= maxDelay
                        && Math.Abs(x - _lastX) <= width / 2 && Math.Abs(y - _lastY) <= height / 2;
        _lastTime = isDouble ? null : time;
        (_lastX, _lastY) = (x, y);
        return isDouble;
    }
}
