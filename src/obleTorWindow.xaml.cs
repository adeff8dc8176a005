/*
 * Builds each desktop frame from one Instance. The constructor copies the Instance's bounds, wires
 * the window events and calls ShowContent. ShowContent collapses the three content areas and lets
 * one kind-specific partial method fill one of them through ShowPrompt or ShowKindContent. Moves
 * and resizes restart a short timer, so SaveBounds writes the Instance through the controller once
 * the changes stop. A title-bar drag moves the window directly, snaps it against the other visible
 * frames and, on release, saves it and refreshes the neighbour links. Removal goes through a
 * confirmation, hands vault and volume frames to their own partial methods, and otherwise calls
 * RemoveFrame, which restores held desktop items, deletes the registry key and closes the window.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using obleTor.Properties;
using obleTor.Util;
using Wpf.Ui.Controls;

namespace obleTor;

/// <summary>
/// One frame on the desktop, built around its Instance. This file holds what every kind of frame
/// shares: position and size (saved through the controller), moving by the title bar with snapping
/// and alignment guides, minimizing to the title bar, locking, the title-bar menu and the
/// background. What a frame shows comes from a partial file per kind, chosen from the Is* flags.
/// </summary>
public partial class obleTorWindow : FluentWindow
{
    /// <summary>
    /// Distance in device-independent units within which a dragged edge jumps to another frame's
    /// edge. It is used only by Snap.
    /// </summary>
    private const double SnapDistance = 10;

    public Instance Instance { get; }

    /// <summary>The frames whose right (LeftNeighbour) or left (RightNeighbour) edge touches this frame.</summary>
    public obleTorWindow? LeftNeighbour { get; private set; }
    public obleTorWindow? RightNeighbour { get; private set; }

    /// <summary>
    /// Every frame reaches the same controller through MainWindow. It persists Instances and keeps
    /// the list of open frames used for snapping and neighbours.
    /// </summary>
    private static InstanceController Controller => MainWindow._controller;

    /// <summary>
    /// Debounces saving of position and size. Each change restarts the timer, so a whole drag or
    /// resize writes once, 400 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _saveTimer;
    /// <summary>
    /// The point inside the window where the mouse went down. It is non-null only while a title-bar
    /// drag is in progress.
    /// </summary>
    private Point? _dragOffset;
    private bool _blurred;
    /// <summary>
    /// When set, this colour replaces the Instance's background and title-bar colours.
    /// </summary>
    private Color? _harmonyColor;
    /// <summary>
    /// The action run by the prompt button. Every ShowPrompt call replaces it.
    /// </summary>
    private Action? _promptAction;

    public obleTorWindow(Instance instance)
    {
        InitializeComponent();
        Instance = instance;
        // Bindings in the XAML resolve against the window itself.
        DataContext = this;

        Left = instance.PosX;
        Top = instance.PosY;
        Width = instance.Width;
        Height = instance.Height;

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // The tick stops the timer before saving, so one burst of changes leads to exactly one
        // SaveBounds.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveBounds(); };

        SourceInitialized += (_, _) =>
        {
            // This runs once the native handle exists. Adding WS_EX_TOOLWINDOW keeps the frame off
            // the taskbar and out of Alt+Tab, and blur needs the handle, so the stored blur
            // setting is first applied here.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            long exStyle = Interop.GetWindowLong(hwnd, Interop.GWL_EXSTYLE).ToInt64();
            Interop.SetWindowLong(hwnd, Interop.GWL_EXSTYLE, new IntPtr(exStyle | Interop.WS_EX_TOOLWINDOW));
            ApplyBlur();
        };
        // The frame is pushed to the bottom of the z-order after loading and again whenever it is
        // activated. Minimizing waits for Loaded because it sizes the window to the title bar's
        // laid-out height.
        Loaded += (_, _) => { SendToBottom(); ApplyMinimized(); };
        Activated += (_, _) => SendToBottom();
        SizeChanged += (_, _) =>
        {
            // Resizes are not saved while minimized, because the window is then only as tall as
            // the title bar.
            if (IsLoaded && !Instance.Minimized) { _saveTimer.Stop(); _saveTimer.Start(); }
        };
        LocationChanged += (_, _) =>
        {
            if (IsLoaded) { _saveTimer.Stop(); _saveTimer.Start(); }
        };
        // Any mouse press in the frame calls KeyboardRelayWindow.ReclaimFor with it. On close,
        // ActiveFrame is cleared only if it still points to this frame.
        PreviewMouseDown += (_, _) => KeyboardRelayWindow.ReclaimFor(this);
        Closed += (_, _) =>
        {
            if (KeyboardRelayWindow.ActiveFrame == this) KeyboardRelayWindow.ActiveFrame = null;
        };
        // A single Click handler serves every prompt and runs whichever action ShowPrompt stored
        // last.
        PromptButton.Click += (_, _) => _promptAction?.Invoke();

        TitleBar.ContextMenu = new ContextMenu();
        // The menu is rebuilt each time it opens, so its items match the current lock state,
        // folder existence and listing settings.
        TitleBar.ContextMenuOpening += (_, _) => BuildTitleBarMenu(TitleBar.ContextMenu);

        // The harmony colour is read once, at creation. Later changes arrive through
        // ApplyHarmonyColor.
        if (Controller.HarmonyModeEnabled) _harmonyColor = WallpaperColorService.CurrentAccentColor;
        ApplyAppearance();
        ApplyCornerRadius();
        UpdateTitle();
        ShowContent();
    }

    // ----------------------------------------------------------
    // Content per kind
    // ----------------------------------------------------------

    private void ShowContent()
    {
        // All three content areas start collapsed. The chosen kind method then makes visible only
        // the area it uses.
        FileListBox.Visibility = Visibility.Collapsed;
        PromptPanel.Visibility = Visibility.Collapsed;
        KindContent.Visibility = Visibility.Collapsed;

        // The first flag that is true wins, so the order decides when several are set. A frame
        // with none of these flags lists a folder.
        if (Instance.IsDisk) ShowDiskContent();
        else if (Instance.IsPinboard) ShowPinboardContent();
        else if (Instance.IsAction) ShowActionContent();
        else if (Instance.IsFtp) ShowFtpContent();
        else if (Instance.IsCloud) ShowCloudContent();
        else if (Instance.IsGit) ShowGitContent();
        else if (Instance.IsVault) ShowVaultContent();
        else ShowFolderContent();
    }

    /// <summary>
    /// These are partial declarations. A call to one whose body is not supplied is removed at
    /// compile time, and the frame then shows nothing for that kind.
    /// </summary>
    partial void ShowDiskContent();
    partial void ShowPinboardContent();
    partial void ShowActionContent();
    partial void ShowFtpContent();
    partial void ShowCloudContent();
    partial void ShowGitContent();
    partial void ShowVaultContent();

    /// <summary>Shows a centred message, with a button when buttonText is given.</summary>
    private void ShowPrompt(string text, string? buttonText = null, Action? onClick = null)
    {
        FileListBox.Visibility = Visibility.Collapsed;
        KindContent.Visibility = Visibility.Collapsed;
        PromptText.Text = text;
        PromptButton.Content = buttonText;
        // The button is hidden when no text is given, so a prompt without a button never runs a
        // stale action.
        PromptButton.Visibility = buttonText == null ? Visibility.Collapsed : Visibility.Visible;
        _promptAction = onClick;
        PromptPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Shows a kind's own content in place of the list and the prompt.</summary>
    private void ShowKindContent(UIElement content)
    {
        FileListBox.Visibility = Visibility.Collapsed;
        PromptPanel.Visibility = Visibility.Collapsed;
        // The previous kind content is replaced, not added to.
        KindContent.Content = content;
        KindContent.Visibility = Visibility.Visible;
    }

    public void UpdateTitle()
    {
        // Trailing separators are trimmed so that GetFileName returns the last folder name: for
        // example, C:\Notes\ gives Notes.
        string folderName = Path.GetFileName(Instance.Folder.TrimEnd('\\', '/'));
        // The title is chosen in this order: the explicit TitleText, then the folder name unless
        // Folder is the literal "empty" or gives no name, and finally Instance.Name.
        TitleTextBlock.Text = !string.IsNullOrEmpty(Instance.TitleText) ? Instance.TitleText
            : Instance.Folder != "empty" && !string.IsNullOrEmpty(folderName) ? folderName
            : Instance.Name;
    }

    // ----------------------------------------------------------
    // Appearance
    // ----------------------------------------------------------

    private static Color ParseColor(string text, Color fallback)
    {
        // Any text that ColorConverter cannot parse, such as a misspelt colour name, gives the
        // fallback instead of an exception.
        try { return (Color)ColorConverter.ConvertFromString(text); }
        catch { return fallback; }
    }

    private void ApplyAppearance()
    {
        TitleTextBlock.FontSize = Instance.TitleFontSize;
        TitleTextBlock.FontFamily = new FontFamily(Instance.TitleFontFamily);
        TitleTextBlock.HorizontalAlignment = Instance.TitleTextAlignment;
        TitleTextBlock.Foreground = new SolidColorBrush(ParseColor(Instance.TitleTextColor, Colors.White));
        // Setting the inheritable TextElement values on ContentHost lets every list or kind
        // content inside it take the item colour and font, unless that content sets its own.
        ContentHost.SetValue(TextElement.ForegroundProperty, new SolidColorBrush(ParseColor(Instance.ListViewFontColor, Colors.White)));
        ContentHost.SetValue(TextElement.FontFamilyProperty, new FontFamily(Instance.ItemFontFamily));
        // With the border turned off, a transparent brush keeps the border's thickness but shows
        // nothing.
        WindowBorder.BorderBrush = Instance.BorderEnabled
            ? new SolidColorBrush(ParseColor(Instance.BorderColor, Colors.Gray))
            : Brushes.Transparent;
        ApplyBackground();
    }

    /// <summary>The background takes the harmony colour when one is set, at the frame's opacity.</summary>
    private void ApplyBackground()
    {
        Color baseColor = _harmonyColor ?? ParseColor(Instance.ListViewBackgroundColor, Colors.Black);
        // Opacity is clamped to 0..255 and used as the alpha, so Opacity 300 gives 255 and -5
        // gives 0. The base colour's own alpha is discarded.
        byte alpha = (byte)Math.Clamp(Instance.Opacity, 0, 255);
        WindowBorder.Background = new SolidColorBrush(Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B));
        Color title = _harmonyColor ?? ParseColor(Instance.TitleBarColor, Colors.Transparent);
        // With a harmony colour, the title bar uses that colour 40 alpha steps more opaque than
        // the background, capped at 255: alpha 100 gives 140, and 230 gives 255. Without one, the
        // title-bar colour keeps its own alpha.
        TitleBar.Background = new SolidColorBrush(_harmonyColor.HasValue
            ? Color.FromArgb((byte)Math.Min(255, alpha + 40), title.R, title.G, title.B)
            : title);
    }

    public void ChangeBackgroundOpacity(int opacity)
    {
        // The background is reapplied either way, but the Instance is written only when the value
        // actually changed.
        bool changed = Instance.Opacity != opacity;
        Instance.Opacity = opacity;
        ApplyBackground();
        if (changed) Controller.WriteInstanceToKey(Instance);
    }

    public void ApplyHarmonyColor(Color? color)
    {
        // Passing null returns the frame to the Instance's own background and title-bar colours.
        _harmonyColor = color;
        ApplyBackground();
    }

    public void ChangeBlur(bool toBlur)
    {
        _blurred = toBlur;
        ApplyBlur();
    }

    private void ApplyBlur()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // There is no handle before SourceInitialized. In that case only _blurred is kept, and the
        // constructor's SourceInitialized handler applies it later.
        if (hwnd == IntPtr.Zero) return;
        var accent = new Interop.AccentPolicy
        {
            AccentState = _blurred ? Interop.ACCENT_ENABLE_BLURBEHIND : Interop.ACCENT_DISABLED,
        };
        // The accent struct is copied to unmanaged memory for the native call. The memory is freed
        // in finally, even if the call throws.
        int size = Marshal.SizeOf(accent);
        IntPtr ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(accent, ptr, false);
            var data = new Interop.WindowCompositionAttributeData
            {
                Attribute = Interop.WCA_ACCENT_POLICY,
                Data = ptr,
                SizeOfData = size,
            };
            Interop.SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    public void ApplyCornerRadius()
    {
        double r = Instance.CornerRadius;
        WindowBorder.CornerRadius = new CornerRadius(r);
        // Only the title bar's top corners are rounded, so it follows the frame's rounded top
        // while meeting the content area with a straight edge.
        TitleBar.CornerRadius = new CornerRadius(r, r, 0, 0);
    }

    public void AnimateWindowOpacity(double to, double speed)
    {
        if (speed <= 0)
        {
            // A speed of zero or less sets the opacity at once. Removing any running animation
            // first matters, because an active animation would otherwise keep overriding the local
            // value.
            BeginAnimation(OpacityProperty, null);
            Opacity = to;
            return;
        }
        // The duration is 200 ms times speed, divided by the Instance's AnimationSpeed floored at
        // 0.1. For speed 1, AnimationSpeed 2 gives 100 ms and AnimationSpeed 0 gives 2000 ms.
        double ms = 200 * speed / Math.Max(Instance.AnimationSpeed, 0.1);
        BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)));
    }

    private void SendToBottom()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // The SWP flags keep the position, size and activation unchanged, so only the z-order
        // moves.
        if (hwnd != IntPtr.Zero)
            Interop.SetWindowPos(hwnd, Interop.HWND_BOTTOM, 0, 0, 0, 0,
                Interop.SWP_NOMOVE | Interop.SWP_NOSIZE | Interop.SWP_NOACTIVATE);
    }

    // ----------------------------------------------------------
    // Position, size and minimizing
    // ----------------------------------------------------------

    private void SaveBounds()
    {
        // Nothing is saved once removal has begun, so a pending timer tick or a close-time move
        // does not write the Instance back after its key was deleted.
        if (Instance.isBeingRemoved) return;
        Instance.PosX = Left;
        Instance.PosY = Top;
        Instance.Width = Width;
        // While minimized, the window is only title-bar tall, so the stored height is kept for
        // restoring.
        if (!Instance.Minimized) Instance.Height = Height;
        Controller.WriteInstanceToKey(Instance);
    }

    private void ApplyMinimized()
    {
        ContentHost.Visibility = Instance.Minimized ? Visibility.Collapsed : Visibility.Visible;
        ResizeMode = Instance.Minimized ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        if (Instance.Minimized)
        {
            // UpdateLayout brings ActualHeight up to date before it is read. The window is then
            // the title bar's height plus 2.
            TitleBar.UpdateLayout();
            Height = TitleBar.ActualHeight + 2;
        }
        else Height = Instance.Height;
    }

    private void ToggleMinimized()
    {
        Instance.Minimized = !Instance.Minimized;
        ApplyMinimized();
        // The new state is saved immediately, not through the bounds timer.
        Controller.WriteInstanceToKey(Instance);
    }

    /// <summary>Moves the frame back onto the screens when its title bar is no longer on them.</summary>
    public void AdjustPosition()
    {
        var screens = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // The title bar must stay on screen. A height below 20, for example before layout has run,
        // is treated as 20.
        var titleRect = new Rect(Left, Top, Width, Math.Max(TitleBar.ActualHeight, 20));
        // The virtual screen is the bounding box of all monitors, so a title bar in a gap between
        // monitors of different sizes still counts as on screen.
        if (screens.Contains(titleRect)) return;

        Rect work = SystemParameters.WorkArea;
        // The frame is placed within the primary work area. Math.Max keeps the upper bound at
        // least equal to the lower one, so a frame wider than the work area goes to the left edge
        // instead of making Clamp throw.
        Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width));
        Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - titleRect.Height));
        SaveBounds();
    }

    /// <summary>
    /// Finds the frames that touch this one's left and right edges. With updateNeighbours, the
    /// frames touching it before or after the move recompute theirs too.
    /// </summary>
    public void HandleWindowMove(bool updateNeighbours)
    {
        var oldLeft = LeftNeighbour;
        var oldRight = RightNeighbour;
        var others = Controller._subWindows.Where(w => w != this && w.IsVisible).ToList();
        // Edges count as touching when they are less than one unit apart and the frames overlap
        // vertically. If several frames qualify, the first in the controller's list is taken.
        LeftNeighbour = others.FirstOrDefault(w => Math.Abs(w.Left + w.Width - Left) < 1 && OverlapsVertically(w));
        RightNeighbour = others.FirstOrDefault(w => Math.Abs(Left + Width - w.Left) < 1 && OverlapsVertically(w));
        if (!updateNeighbours) return;
        // Old and new neighbours recompute with updateNeighbours false, so the update stops after
        // one level. Distinct avoids repeats, and null entries are skipped.
        foreach (var w in new[] { oldLeft, oldRight, LeftNeighbour, RightNeighbour }.Distinct())
            w?.HandleWindowMove(false);
    }

    /// <summary>
    /// The comparisons are strict, so frames that share only a horizontal edge or a corner do not
    /// overlap.
    /// </summary>
    private bool OverlapsVertically(obleTorWindow w) => w.Top < Top + ActualHeight && Top < w.Top + w.ActualHeight;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click toggles minimizing even on a locked frame. Locking only prevents
        // dragging.
        if (e.ClickCount == 2)
        {
            ToggleMinimized();
            return;
        }
        if (Instance.IsLocked) return;
        // The offset is in window coordinates, so the point that was grabbed stays under the
        // cursor during the drag.
        _dragOffset = e.GetPosition(this);
        TitleBar.CaptureMouse();
    }

    private void TitleBar_MouseMove(object sender, MouseEventArgs e)
    {
        // The frame moves only while a drag is in progress and the left button is still down.
        if (_dragOffset is not { } offset || e.LeftButton != MouseButtonState.Pressed) return;
        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget == null) return;
        // PointToScreen returns device pixels. TransformFromDevice converts them to the
        // device-independent units that Left and Top use, and the two differ when display scaling
        // is not 100%.
        Point screen = source.CompositionTarget.TransformFromDevice.Transform(PointToScreen(e.GetPosition(this)));

        double left = screen.X - offset.X;
        double top = screen.Y - offset.Y;
        var guides = new List<(Point A, Point B)>();
        foreach (var w in Controller._subWindows.Where(w => w != this && w.IsVisible))
        {
            double wRight = w.Left + w.ActualWidth, wBottom = w.Top + w.ActualHeight;
            // Each other frame is tested against the values already snapped by earlier frames, so
            // a later frame can move this one again. A guide is still added for every frame that
            // snapped.
            left = Snap(left, ActualWidth, w.Left, wRight, out double? snappedX);
            top = Snap(top, ActualHeight, w.Top, wBottom, out double? snappedY);
            // The vertical guide runs from the higher top to the lower bottom of the two frames.
            // The horizontal guide below does the same with left and right.
            if (snappedX is { } x)
                guides.Add((new Point(x, Math.Min(top, w.Top)), new Point(x, Math.Max(top + ActualHeight, wBottom))));
            if (snappedY is { } y)
                guides.Add((new Point(Math.Min(left, w.Left), y), new Point(Math.Max(left + ActualWidth, wRight), y)));
        }
        Left = left;
        Top = top;
        if (Controller.AlignmentGuidesEnabled)
            AlignmentGuideOverlayWindow.ShowGuides(guides);
    }

    /// <summary>
    /// Snaps one axis: either edge of this frame (start, start + size) to either edge of another
    /// (otherStart, otherEnd) when they are within SnapDistance. Returns the new start and, when it
    /// snapped, the coordinate of the shared edge.
    /// </summary>
    private static double Snap(double start, double size, double otherStart, double otherEnd, out double? edge)
    {
        // Targets are tried in order, otherStart then otherEnd, and for each the start edge before
        // the end edge; the first match within SnapDistance wins. For example, with start 95, size
        // 100 and other 0..200, only |195-200| = 5 matches, which returns 100 with edge 200.
        foreach (double target in new[] { otherStart, otherEnd })
        {
            if (Math.Abs(start - target) < SnapDistance) { edge = target; return target; }
            if (Math.Abs(start + size - target) < SnapDistance) { edge = target; return target - size; }
        }
        edge = null;
        return start;
    }

    private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no drag started here is ignored, for example after a double-click or on a
        // locked frame.
        if (_dragOffset == null) return;
        _dragOffset = null;
        TitleBar.ReleaseMouseCapture();
        AlignmentGuideOverlayWindow.HideOverlay();
        // The bounds are saved at once instead of waiting for the timer. The neighbour links are
        // then refreshed around both the old and the new position.
        SaveBounds();
        HandleWindowMove(true);
    }

    // ----------------------------------------------------------
    // Title-bar menu
    // ----------------------------------------------------------

    private void BuildTitleBarMenu(ContextMenu menu)
    {
        menu.Items.Clear();
        AddMenuItem(menu, Lang.TitleBarContextMenu_Reload, RefreshFrameContents);
        // Open folder is offered only when the folder exists on disk.
        if (Directory.Exists(Instance.Folder))
            AddMenuItem(menu, Lang.TitleBarContextMenu_OpenFolder, () => OpenWithShell(Instance.Folder));
        AddMenuItem(menu, Lang.TitleBarContextMenu_Rename, BeginRenameTitle);
        AddMenuItem(menu, Instance.IsLocked ? Lang.TitleBarContextMenu_UnlockFrame : Lang.TitleBarContextMenu_LockFrame, () =>
        {
            Instance.IsLocked = !Instance.IsLocked;
            Controller.WriteInstanceToKey(Instance);
        });
        if (_folderMode) AddListingMenuItems(menu);
        menu.Items.Add(new Separator());
        AddMenuItem(menu, Lang.TitleBarContextMenu_Remove, ConfirmRemove);
    }

    /// <summary>Order and view of a frame that lists a folder; each choice is saved and shown at once.</summary>
    private void AddListingMenuItems(ContextMenu menu)
    {
        // Change applies a setting, persists the Instance and redraws, so each menu choice takes
        // effect at once.
        void Change(Action set) { set(); Controller.WriteInstanceToKey(Instance); ShowContent(); }
        void AddChoices(string header, string[] names, int firstValue, int current, Action<int> set)
        {
            var submenu = new System.Windows.Controls.MenuItem { Header = header };
            for (int i = 0; i < names.Length; i++)
            {
                // value is copied in each iteration so that every item's lambda captures its own
                // number. Sort choices run 1..5, folder-order choices run 0..2, and the item equal
                // to the current value is shown checked.
                int value = firstValue + i;
                AddMenuItem(submenu, names[i], () => Change(() => set(value)), current == value);
            }
            menu.Items.Add(submenu);
        }
        menu.Items.Add(new Separator());
        AddChoices(Lang.TitleBarContextMenu_Sortby, new[] { Lang.TitleBarContextMenu_Sortby_Name, Lang.TitleBarContextMenu_Sortby_DateModified,
            Lang.TitleBarContextMenu_Sortby_DateCreated, Lang.TitleBarContextMenu_Sortby_FileType, Lang.TitleBarContextMenu_Sortby_FileSize },
            1, Instance.SortBy, value => Instance.SortBy = value);
        AddChoices(Lang.TitleBarContextMenu_Sortby_FolderOrder, new[] { Lang.TitleBarContextMenu_Sortby_FolderIder_First,
            Lang.TitleBarContextMenu_Sortby_FolderIder_Last, Lang.TitleBarContextMenu_Sortby_FolderIder_None },
            0, Instance.FolderOrder, value => Instance.FolderOrder = value);
        AddMenuItem(menu, Lang.TitleBarContextMenu_GridView, () => Change(() => Instance.ShowInGrid = !Instance.ShowInGrid), Instance.ShowInGrid);
        AddMenuItem(menu, Lang.TitleBarContextMenu_HiddenFiles, () => Change(() => Instance.ShowHiddenFiles = !Instance.ShowHiddenFiles), Instance.ShowHiddenFiles);
        AddMenuItem(menu, Lang.TitleBarContextMenu_FileExtensions, () => Change(() => Instance.ShowFileExtension = !Instance.ShowFileExtension), Instance.ShowFileExtension);
        // The check mark shows the inverse of ShowShortcutArrow, because the item is worded as
        // hiding the arrows. A click flips the setting.
        AddMenuItem(menu, Lang.TitleBarContextMenu_HideShortcutArrows, () => Change(() => Instance.ShowShortcutArrow = !Instance.ShowShortcutArrow), !Instance.ShowShortcutArrow);
    }

    private static void AddMenuItem(ItemsControl menu, string header, Action onClick, bool isChecked = false)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header, IsChecked = isChecked };
        item.Click += (_, _) => onClick();
        menu.Items.Add(item);
    }

    private static void OpenWithShell(string path)
    {
        // UseShellExecute opens the path with its default handler, for example a folder in
        // Explorer. A failure to start is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Screen rectangle of an element in device-independent units, for the overlay editors.</summary>
    private Rect ScreenBoundsOf(FrameworkElement element)
    {
        var source = PresentationSource.FromVisual(this);
        // PointToScreen returns device pixels. Converting the top-left to device-independent units
        // places the overlay in WPF units, while ActualWidth and ActualHeight are already in those
        // units.
        Point topLeft = element.PointToScreen(new Point(0, 0));
        if (source?.CompositionTarget != null)
            topLeft = source.CompositionTarget.TransformFromDevice.Transform(topLeft);
        return new Rect(topLeft, new Size(element.ActualWidth, element.ActualHeight));
    }

    private void BeginRenameTitle()
    {
        RenameOverlayWindow.Show(this, ScreenBoundsOf(TitleBar), TitleTextBlock.Text, newTitle =>
        {
            // Blank input leaves the title unchanged. Otherwise the text is trimmed, CategoryKey
            // is cleared and the Instance is saved.
            if (string.IsNullOrWhiteSpace(newTitle)) return;
            Instance.TitleText = newTitle.Trim();
            Instance.CategoryKey = null;
            Controller.WriteInstanceToKey(Instance);
            UpdateTitle();
        });
    }

    private async void ConfirmRemove()
    {
        // Vault and volume frames use their own confirmation. These calls return immediately,
        // because the partial methods are async void.
        if (Instance.IsVault) { RemoveVaultFrame(); return; }
        if (Instance.IsVolume) { RemoveVolumeFrame(); return; }

        var box = new Wpf.Ui.Controls.MessageBox
        {
            Title = Lang.TitleBarContextMenu_RemoveMessageBox_Title,
            Content = Lang.TitleBarContextMenu_RemoveMessageBox_Content,
            PrimaryButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_Yes,
            CloseButtonText = Lang.TitleBarContextMenu_RemoveMessageBox_No,
        };
        if (await box.ShowDialogAsync() == Wpf.Ui.Controls.MessageBoxResult.Primary)
            RemoveFrame();
    }

    partial void RemoveVaultFrame();
    partial void RemoveVolumeFrame();

    /// <summary>
    /// Gives back the desktop items the frame holds, forgets its registry key, closes it and drops
    /// it from the controller. The folder a folder frame shows is left alone.
    /// </summary>
    private void RemoveFrame()
    {
        // The flag is set first, so any SaveBounds triggered while the frame closes returns
        // without writing.
        Instance.isBeingRemoved = true;
        // Desktop items are given back for shortcuts-only frames and for any folder that holds the
        // desktop meta file.
        if (Instance.IsShortcutsOnly || File.Exists(Path.Combine(Instance.Folder, InstanceController.DesktopMetaFileName)))
            InstanceController.RestoreDesktopItemsFrame(Instance.Folder);
        // With false, a missing key does not throw. Any other failure is ignored, so the frame
        // still closes.
        try { Registry.CurrentUser.DeleteSubKeyTree(Instance.GetKeyLocation(), false); } catch { }
        Close();
        Controller.RemoveInstance(Instance, this);
    }

    // ----------------------------------------------------------
    // COM interfaces used for .lnk files
    // ----------------------------------------------------------

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        /// <summary>
        /// Members are declared in the native vtable order, which ComImport calls depend on. Moving
        /// or dropping a member would call the wrong slot.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// The Guid is the interface ID requested from the COM object when it is cast to this
    /// interface.
    /// </summary>
    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistFile
    {
        void GetClassID(out Guid pClassID);
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, because IsDirty reports
        /// S_FALSE as a normal answer.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, int dwMode);
        /// <summary>
        /// fRemember is marshalled as a Win32 BOOL, the four-byte type the native method expects.
        /// </summary>
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
    }
}
