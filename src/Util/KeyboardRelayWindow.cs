/*
 * An invisible 1×1 window placed off-screen takes keyboard focus and forwards keys and typed text
 * to whichever obleTorWindow is stored in ActiveFrame. ReclaimFor sets that target, creates the
 * single instance if needed and pulls it to the foreground. When the relay loses activation to a
 * window owned by another process, or to no window, it commits any pending inline rename.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace obleTor.Util;

public class KeyboardRelayWindow : Window
{
    /// <summary>
    /// Shared target of all relayed input; while null, every key and text event passes through
    /// unhandled.
    /// </summary>
    public static obleTorWindow? ActiveFrame;
    /// <summary>
    /// Assigned only by EnsureCreated and never cleared in this class, so one relay serves every
    /// frame.
    /// </summary>
    private static KeyboardRelayWindow? _instance;

    public static void EnsureCreated()
    {
        if (_instance == null)
        {
            _instance = new KeyboardRelayWindow();
        }
    }

    public static void ReclaimFor(obleTorWindow frame)
    {
        // Assigned before focusing so keys that arrive right after activation reach this frame.
        ActiveFrame = frame;
        EnsureCreated();
        _instance!.ActivateAndFocus();
    }

    private KeyboardRelayWindow()
    {
        Width = 1;
        Height = 1;
        Left = -2000;
        Top = -2000;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        // Transparency needs WindowStyle.None, which is set above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Opacity = 0;
        ResizeMode = ResizeMode.NoResize;
        Focusable = true;

        KeyDown += OnRelayKeyDown;
        TextInput += OnRelayTextInput;
        Deactivated += (_, _) =>
        {
            // Only skip the commit if another obleTor window took focus.
            // If focus went to a non-obleTor app (or nowhere), whichever
            // window currently holds the inline rename TextBox gets its
            // text committed.
            IntPtr fg = Interop.GetForegroundWindow();
            // With no foreground window fgPid stays 0, which counts as not ours, so the rename is
            // committed.
            uint fgPid = 0;
            if (fg != IntPtr.Zero) Interop.GetWindowThreadProcessId(fg, out fgPid);
            bool fgIsOurs = fgPid != 0 && (int)fgPid == System.Diagnostics.Process.GetCurrentProcess().Id;
            if (fgIsOurs) return;

            RenameOverlayWindow.CommitCurrentIfAny();
        };
        // Showing here creates the native handle that ActivateAndFocus reads through
        // WindowInteropHelper.
        Show();
    }

    /// <summary>
    /// Only Delete, F2, Backspace, Escape and F5 are consumed, and only with a target; other keys
    /// keep routing.
    /// </summary>
    private void OnRelayKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && ActiveFrame != null)
        {
            ActiveFrame.PerformDeleteSelectedItems();
            e.Handled = true;
        }
        else if (e.Key == Key.F2 && ActiveFrame != null)
        {
            ActiveFrame.BeginRenameForCurrentSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Back && ActiveFrame != null)
        {
            ActiveFrame.RelaySearchBackspace();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && ActiveFrame != null)
        {
            ActiveFrame.RelaySearchEscape();
            e.Handled = true;
        }
        else if (e.Key == Key.F5 && ActiveFrame != null)
        {
            ActiveFrame.RefreshFrameContents();
            e.Handled = true;
        }
    }

    private void OnRelayTextInput(object? sender, TextCompositionEventArgs e)
    {
        // Control characters such as the one Backspace produces are skipped, because KeyDown
        // already relays that key.
        if (ActiveFrame != null && !string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]))
        {
            ActiveFrame.RelaySearchTextInput(e.Text);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus is claimed at both the Win32 and WPF levels.
    /// </summary>
    private void ActivateAndFocus()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        Interop.SetForegroundWindow(hwnd);
        Activate();
        Interop.SetFocus(hwnd);
        Focus();
    }
}
