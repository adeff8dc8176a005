/*
 * Runs the program's life around a window that is only ever shown as settings. The constructor
 * creates the shared controller and turns closing into hiding. Loaded hides the window and calls
 * StartProgram, which checks the licence, restores volumes, loads frames, registers the Explorer
 * verbs, builds the settings, creates the tray icon, handles this launch's queued arguments and
 * starts the pipe loop. Later launches send one line per connection, and each line is routed on
 * the dispatcher. Container-here items are batched by a timer before a full-screen capture window
 * lets the user draw the frame.
 */
using System.IO.Pipes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using obleTor.Properties;
using obleTor.Util;
using Wpf.Ui.Controls;
using Forms = System.Windows.Forms;

namespace obleTor;

/// <summary>
/// Starts the program: creates the one InstanceController, shows the saved frames, registers the
/// Explorer verbs, serves the "obleTorIPC" pipe of second launches and holds the tray icon. The
/// window itself is the settings window; it starts hidden and the tray's Settings item shows it.
/// </summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Static so that the static ExitProgram and ShowingFrames can reach it. It is assigned in the
    /// constructor and null before then.
    /// </summary>
    public static InstanceController _controller;

    private Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only when quitting. It stops the Closing handler from cancelling and ends the pipe loop,
    /// though the loop checks it only after a connection arrives or fails.
    /// </summary>
    private bool _exiting;
    private readonly List<string> _containerHereItems = new();
    /// <summary>
    /// Every new item restarts this 600 ms wait. Items arriving 200 ms apart form one batch, and an
    /// item arriving after a tick starts another batch and another capture window.
    /// </summary>
    private readonly DispatcherTimer _containerHereTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };

    public MainWindow()
    {
        InitializeComponent();
        // Hiding or closing windows never ends the process; only the Shutdown calls in ExitProgram
        // and the licence path do.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _controller = new InstanceController();
        _containerHereTimer.Tick += (_, _) =>
        {
            // Stopping first makes the tick run once per batch instead of every 600 ms.
            _containerHereTimer.Stop();
            BeginContainerHere();
        };

        Loaded += (_, _) =>
        {
            // Hidden on first load, so the window appears only through the tray's Settings item.
            Hide();
            WindowState = WindowState.Normal;
            ShowActivated = true;
            StartProgram();
        };
        Closing += (_, e) =>
        {
            if (_exiting) return;
            // Closing the settings window only hides it, and the tray, the pipe loop and the
            // frames keep running.
            e.Cancel = true;
            Hide();
        };
    }

    private void StartProgram()
    {
        // The licence gate comes before anything else: without a licence or trial days the program quits.
        var gate = Core.LicenseService.GetGateStatus();
        // The blocking dialog opens only when the gate is unusable. Any result other than true
        // quits before any frame is created.
        if (!gate.IsUsable && new LicenseActivationDialog(blocking: true, 0).ShowDialog() != true)
        {
            // Set before Shutdown so the Closing handler does not cancel the close.
            _exiting = true;
            Application.Current.Shutdown();
            return;
        }

        // Volumes are remounted first, so the volume frames find their folders when they load.
        VirtualVolumeService.RestoreAll();
        _controller.InitInstances();
        _controller.CheckAndApplyAutoReframe();
        _controller.CheckAndApplyContextMenuAssociation();
        _controller.CheckAndApplyDesktopItemsContextMenu();
        _controller.CheckAndApplyContainerHereMarquee();
        // BuildSettings reads the first frame's Opacity for its slider, so it has to come after
        // InitInstances.
        BuildSettings();
        PowerModeService.Initialize();
        AntiDebugService.Start();
        ((App)Application.Current).StartUpdateCheckTimer();

        CreateTrayIcon();
        // Queued arguments add frames, so they are handled only after the saved frames are loaded.
        HandlePendingLaunchArguments();
        // Not awaited, so StartProgram returns while the loop keeps waiting for connections.
        _ = ServePipeAsync();
    }

    /// <summary>What App queued from the command line of this launch.</summary>
    private void HandlePendingLaunchArguments()
    {
        if (App.PendingDockFolder != null) _controller.AddInstanceWithFolder(App.PendingDockFolder);
        if (App.PendingContainerItem != null) _controller.AddInstanceWithDesktopItems(new List<string> { App.PendingContainerItem });
        // A single selected item joins a batch through the timer, while a bare container-here
        // request opens the capture window at once.
        if (App.PendingContainerHereItem != null) CollectContainerHereItem(App.PendingContainerHereItem);
        else if (App.PendingContainerHere) BeginContainerHere();
        // Cleared so that no queued request is handled twice.
        App.PendingDockFolder = App.PendingContainerItem = App.PendingContainerHereItem = null;
        App.PendingContainerHere = false;
    }

    // ----------------------------------------------------------
    // Second launches: one line per connection on "obleTorIPC"
    // ----------------------------------------------------------

    private async Task ServePipeAsync()
    {
        while (!_exiting)
        {
            try
            {
                // With a limit of one server instance, each connection gets a fresh inbound server
                // that is disposed at the end of its iteration before the next one is created.
                await using var server = new NamedPipeServerStream("obleTorIPC", PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // No cancellation token is passed, so this waits for a client even after _exiting
                // is set.
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                // Only the first line is read and anything after it is ignored. Empty or
                // whitespace-only lines do nothing.
                string? line = await reader.ReadLineAsync();
                if (!string.IsNullOrWhiteSpace(line))
                    await Dispatcher.InvokeAsync(() => RouteLaunchRequest(line.Trim()));
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"MainWindow pipe server: {ex.Message}");
                // The pause keeps a repeating failure, such as the pipe name already being in use,
                // from spinning the loop.
                await Task.Delay(500);
            }
        }
    }

    private void RouteLaunchRequest(string line)
    {
        var (kind, argument) = PipeMessage.Parse(line);
        // Frames are shown first so that a frame added by the request is not created hidden.
        _controller.EnsureFramesVisible();
        switch (kind)
        {
            case PipeRequestKind.ContainerItem:
                _controller.AddInstanceWithDesktopItems(new List<string> { argument });
                break;
            case PipeRequestKind.ContainerHereItem:
                CollectContainerHereItem(argument);
                break;
            case PipeRequestKind.ContainerHere:
                BeginContainerHere();
                break;
            default:
                // Any kind not matched above is treated as a folder to dock.
                _controller.AddInstanceWithFolder(argument);
                break;
        }
    }

    // ----------------------------------------------------------
    // Container here: collect the selected items, then let the user draw the frame on the desktop
    // ----------------------------------------------------------

    /// <summary>Explorer starts the verb once per selected item; items that arrive close together form one container.</summary>
    private void CollectContainerHereItem(string path)
    {
        _containerHereItems.Add(path);
        _containerHereTimer.Stop();
        // Stop then Start restarts the 600 ms wait from this item's arrival.
        _containerHereTimer.Start();
    }

    /// <summary>
    /// Covers the screens with a window that takes the mouse: dragging draws the rectangle through
    /// DesktopMarqueeOverlayWindow, letting go creates the container there with the collected items,
    /// and Escape cancels.
    /// </summary>
    private void BeginContainerHere()
    {
        // Copying then clearing sends items that arrive while the capture window is open to the
        // next batch. The batch may be empty.
        var items = _containerHereItems.ToList();
        _containerHereItems.Clear();

        // An alpha of 1 keeps the covering window almost invisible while still receiving clicks,
        // which fully transparent pixels would let through.
        var capture = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            Left = SystemParameters.VirtualScreenLeft,
            Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth,
            Height = SystemParameters.VirtualScreenHeight,
            Cursor = Cursors.Cross,
        };
        // Stays null until a press, so moves and releases before one are ignored.
        Point? start = null;
        // Mouse positions are relative to the window, which starts at the virtual screen's corner,
        // so adding Left and Top gives desktop coordinates. With Left -1920 a press at x 100
        // becomes -1820. Rect built from two points handles a drag in any direction.
        Rect RectTo(Point p) => new Rect(
            new Point(start!.Value.X + capture.Left, start.Value.Y + capture.Top),
            new Point(p.X + capture.Left, p.Y + capture.Top));

        // Capturing the mouse keeps move and release events arriving if the pointer leaves the
        // window.
        capture.MouseLeftButtonDown += (_, e) => { start = e.GetPosition(capture); capture.CaptureMouse(); };
        capture.MouseMove += (_, e) =>
        {
            if (start != null) DesktopMarqueeOverlayWindow.UpdateRect(RectTo(e.GetPosition(capture)));
        };
        capture.MouseLeftButtonUp += (_, e) =>
        {
            if (start == null) return;
            Rect rect = RectTo(e.GetPosition(capture));
            capture.ReleaseMouseCapture();
            capture.Close();
            DesktopMarqueeOverlayWindow.HideOverlay();
            _controller.AddContainerHereInstance(rect, items);
        };
        capture.KeyDown += (_, e) =>
        {
            // Escape closes without creating anything, and the batch, already cleared, is dropped.
            if (e.Key != Key.Escape) return;
            capture.Close();
            DesktopMarqueeOverlayWindow.HideOverlay();
        };
        capture.Show();
        // Activation gives the window keyboard focus so that Escape reaches KeyDown.
        capture.Activate();
    }

    // ----------------------------------------------------------
    // Tray icon
    // ----------------------------------------------------------

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddFrame, Lang.TrayContextMenu_AddFrame_Tooltip, ShowingFrames(_controller.AddInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddContainer, Lang.TrayContextMenu_AddContainer_Tooltip, ShowingFrames(_controller.AddContainerInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddDisk, Lang.TrayContextMenu_AddDisk_Tooltip, ShowingFrames(_controller.AddDiskInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddVolume, Lang.TrayContextMenu_AddVolume_Tooltip, ShowingFrames(AddVolume));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddPinboard, Lang.TrayContextMenu_AddPinboard_Tooltip, ShowingFrames(_controller.AddPinboardInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddAction, Lang.TrayContextMenu_AddAction_Tooltip, ShowingFrames(_controller.AddActionInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddFtp, Lang.TrayContextMenu_AddFtp_Tooltip, ShowingFrames(_controller.AddFtpInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddCloud, Lang.TrayContextMenu_AddCloud_Tooltip, ShowingFrames(_controller.AddCloudInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddGit, Lang.TrayContextMenu_AddGit_Tooltip, ShowingFrames(_controller.AddGitInstance));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_AddVault, Lang.TrayContextMenu_AddVault_Tooltip, ShowingFrames(_controller.AddVaultInstance));
        menu.Items.Add(new Forms.ToolStripSeparator());

        AddTrayItem(menu.Items, Lang.TrayContextMenu_OrganizeDesktop, Lang.TrayContextMenu_OrganizeDesktop_Tooltip,
            () => _ = _controller.OrganizeDesktopAsync());
        // Created with no click action; CheckOnClick flips the check, and CheckedChanged passes
        // the new state to the controller.
        var autoOrganize = AddTrayItem(menu.Items, Lang.TrayContextMenu_AutoOrganize, Lang.TrayContextMenu_AutoOrganize_Tooltip, null);
        autoOrganize.CheckOnClick = true;
        autoOrganize.CheckedChanged += (_, _) => _controller.SetAutoOrganizeEnabled(autoOrganize.Checked);

        var align = AddTrayItem(menu.Items, Lang.TrayContextMenu_Align, Lang.TrayContextMenu_Align_Tooltip, null);
        // One submenu item per anchor; each closure keeps its own anchor because foreach makes a
        // new variable per iteration.
        foreach (var (anchor, text) in new[]
                 {
                     (AlignAnchor.TopLeft, Lang.TrayContextMenu_Align_TopLeft),
                     (AlignAnchor.TopCenter, Lang.TrayContextMenu_Align_TopCenter),
                     (AlignAnchor.TopRight, Lang.TrayContextMenu_Align_TopRight),
                     (AlignAnchor.MiddleLeft, Lang.TrayContextMenu_Align_MiddleLeft),
                     (AlignAnchor.Center, Lang.TrayContextMenu_Align_Center),
                     (AlignAnchor.MiddleRight, Lang.TrayContextMenu_Align_MiddleRight),
                     (AlignAnchor.BottomLeft, Lang.TrayContextMenu_Align_BottomLeft),
                     (AlignAnchor.BottomCenter, Lang.TrayContextMenu_Align_BottomCenter),
                     (AlignAnchor.BottomRight, Lang.TrayContextMenu_Align_BottomRight),
                 })
        {
            AddTrayItem(align.DropDownItems, text, null, () => _controller.AlignDocks(anchor));
        }
        menu.Items.Add(new Forms.ToolStripSeparator());

        AddTrayItem(menu.Items, Lang.TrayContextMenu_DockAI, Lang.TrayContextMenu_DockAI_Tooltip, () => new DockAIWindow().Show());
        AddTrayItem(menu.Items, Lang.TrayContextMenu_Settings, Lang.TrayContextMenu_Settings_Tooltip, ShowSettings);
        var startOnLogin = AddTrayItem(menu.Items, Lang.TrayContextMenu_StartOnLogin, Lang.TrayContextMenu_StartOnLogin_Tooltip, null);
        // The check is read from the Run key before CheckedChanged is attached, so this first
        // assignment does not write the key back.
        startOnLogin.Checked = StartOnLogin;
        startOnLogin.CheckOnClick = true;
        startOnLogin.CheckedChanged += (_, _) => StartOnLogin = startOnLogin.Checked;
        AddTrayItem(menu.Items, Lang.TrayContextMenu_CheckUpdateButton, null,
            () => _ = Updater.CheckUpdateAsync("https://updates.example/version/version.json", true));
        AddTrayItem(menu.Items, Lang.TrayContextMenu_License, Lang.TrayContextMenu_License_Tooltip,
            () => new LicenseActivationDialog(blocking: false, Core.LicenseService.GetGateStatus().TrialDaysLeft).ShowDialog());
        AddTrayItem(menu.Items, Lang.TrayContextMenu_About, Lang.TrayContextMenu_About_Tooltip, ShowAbout);
        menu.Items.Add(new Forms.ToolStripSeparator());
        AddTrayItem(menu.Items, Lang.TrayContextMenu_Exit, Lang.TrayContextMenu_Exit_Tooltip, ExitProgram);

        // Align is enabled or disabled each time the menu opens, according to whether any frame
        // can be aligned.
        menu.Opening += (_, _) => align.Enabled = _controller.HasAlignableFrames();

        using var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Icon/ico.ico"))!.Stream;
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(iconStream),
            Text = "obleTor",
            ContextMenuStrip = menu,
            Visible = true,
        };
    }

    /// <summary>A new frame is added with the frames shown, also when they were hidden.</summary>
    private static Action ShowingFrames(Action add) => () =>
    {
        // Hidden frames are shown before the add, so the new frame appears with them.
        _controller.EnsureFramesVisible();
        add();
    };

    /// <summary>
    /// A null onClick gives an item with no handler, used for the submenu and the checkable items.
    /// </summary>
    private static Forms.ToolStripMenuItem AddTrayItem(Forms.ToolStripItemCollection items, string text, string? tooltip, Action? onClick)
    {
        var item = new Forms.ToolStripMenuItem(text) { ToolTipText = tooltip };
        if (onClick != null) item.Click += (_, _) => onClick();
        items.Add(item);
        return item;
    }

    private void AddVolume()
    {
        var dialog = new VolumeDialog();
        // A missing label is passed as an empty string.
        if (dialog.ShowDialog() == true)
            _controller.AddVolumeInstance(dialog.Label ?? "", dialog.Letter);
    }

    private void ShowSettings()
    {
        // Activate brings the window forward if it is already open behind others.
        Show();
        Activate();
    }

    /// <summary>The About window opens above the tray, centred on the cursor's column.</summary>
    private void ShowAbout()
    {
        Rect work = SystemParameters.WorkArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        // The cursor position is in physical pixels, and dividing by the DPI scale gives
        // device-independent units, so x 1920 at 150% becomes 1280.
        double cursorX = Forms.Cursor.Position.X / dpi.DpiScaleX;
        const double size = 420;
        // The first argument is work.Bottom - 420. The second is the cursor minus 210, clamped
        // between work.Left and work.Right - 420: with the cursor at 1280 and a work area of 0 to
        // 1280, 1070 is clamped to 860.
        new AboutWindow(work.Bottom - size, Math.Clamp(cursorX - size / 2, work.Left, work.Right - size), size, size).Show();
    }

    /// <summary>Gives the contained desktop items back (they are framed again at the next start) and quits.</summary>
    public static void ExitProgram()
    {
        var window = (MainWindow)Application.Current.MainWindow;
        // Set first so that the Closing handler no longer cancels and the pipe loop stops after
        // its current wait.
        window._exiting = true;
        try
        {
            // Restoring inside try lets the tray cleanup and the shutdown still run if it throws.
            _controller.SaveAutoReframeManifestAndRestore();
            _controller.UnhideAllNamedContainerItems();
        }
        catch (Exception ex) { CrashLogger.LogDebug($"ExitProgram restore failed: {ex}"); }
        // Hiding the icon before disposing it removes it from the tray right away.
        if (window._trayIcon != null) window._trayIcon.Visible = false;
        window._trayIcon?.Dispose();
        Application.Current.Shutdown();
    }
}
