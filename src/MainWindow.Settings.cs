using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using obleTor.Properties;
using obleTor.Util;
using Wpf.Ui.Controls;
using Forms = System.Windows.Forms;

namespace obleTor;

/// <summary>
/// The settings window's content: switches kept as root values under HKCU\SOFTWARE\obleTor, the
/// background opacity, reloading all frames, settings export and import; also the tray's start on
/// login and the double-click on the empty desktop that hides or shows the frames.
/// </summary>
public partial class MainWindow
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private MouseHook? _mouseHook;
    private readonly DoubleClickTracker _doubleClick = new();

    private static bool ReadFlag(string name, bool fallback) =>
        _controller.reg.KeyExistsRoot(name) ? (bool)_controller.reg.ReadKeyValueRoot(name) : fallback;

    /// <summary>Applies the stored switches to the program and fills the settings window with them.</summary>
    private void BuildSettings()
    {
        var c = _controller;
        c.AlignmentGuidesEnabled = ReadFlag("AlignmentGuidesEnabled", true);
        c.LowPowerModeEnabled = ReadFlag("LowPowerModeEnabled", true);
        if (c.HarmonyModeEnabled != ReadFlag("HarmonyModeEnabled", false)) c.HarmonyModeEnabled = !c.HarmonyModeEnabled;
        SetDoubleClickHook(ReadFlag("DoubleClickHide", true));

        SettingsPanel.Children.Clear();
        AddSwitch(Lang.obleTorFrameSettings_AutoUpdate, "AutoUpdate", true, _ => { });
        AddSwitch(Lang.obleTorFrameSettings_LowPowerModeLabel, "LowPowerModeEnabled", true, on =>
        {
            c.LowPowerModeEnabled = on;
            PowerModeService.Reevaluate();
        }).ToolTip = Lang.obleTorFrameSettings_LowPowerModeTooltip;
        AddSwitch(Lang.obleTorFrameSettings_DoubleClickHide, "DoubleClickHide", true, SetDoubleClickHook);
        AddSwitch(Lang.obleTorFrameSettings_AlignmentGuides, "AlignmentGuidesEnabled", true, on => c.AlignmentGuidesEnabled = on);
        AddSwitch(Lang.obleTorFrameSettings_HarmonyMode, "HarmonyModeEnabled", false, on => c.HarmonyModeEnabled = on);
        AddSwitch(Lang.obleTorFrameSettings_BlurBackground, "blurBackground", false, c.ChangeBlur);
        AddSwitch(Lang.obleTorFrameSettings_FolderContextMenu, "AssociateFolderContextMenu", true, _ => c.CheckAndApplyContextMenuAssociation());
        AddSwitch(Lang.obleTorFrameSettings_DesktopItemsContextMenu, "AssociateDesktopItemsContextMenu", true, _ => c.CheckAndApplyDesktopItemsContextMenu());
        AddSwitch(Lang.obleTorFrameSettings_ContainerHereMarquee, "AssociateContainerHereMarquee", true, _ => c.CheckAndApplyContainerHereMarquee());

        SettingsPanel.Children.Add(new TextBlock { Text = Lang.obleTorFrameSettings_BackgroundOpacity, Margin = new Thickness(0, 12, 0, 4) });
        var opacity = new Slider { Minimum = 0, Maximum = 255, Value = c.Instances.FirstOrDefault()?.Opacity ?? 120 };
        opacity.ValueChanged += (_, e) => c.ChangeBackgroundOpacity((int)e.NewValue);
        SettingsPanel.Children.Add(opacity);

        AddButton(Lang.obleTorFrameSettings_ReloadAllFramesButton, () => c.CheckFrameWindowsLive(true));
        AddButton(Lang.obleTorFrameSettings_ExportSettings, ExportSettings);
        AddButton(Lang.obleTorFrameSettings_ImportSettings, ImportSettings);
    }

    /// <summary>A switch shows the stored value (or the fallback); a click stores the new one and applies it.</summary>
    private ToggleSwitch AddSwitch(string text, string name, bool fallback, Action<bool> apply)
    {
        var toggle = new ToggleSwitch { Content = text, IsChecked = ReadFlag(name, fallback), Margin = new Thickness(0, 4, 0, 4) };
        toggle.Click += (_, _) =>
        {
            bool on = toggle.IsChecked == true;
            _controller.reg.WriteToRegistryRoot(name, on);
            apply(on);
        };
        SettingsPanel.Children.Add(toggle);
        return toggle;
    }

    private void AddButton(string text, Action onClick)
    {
        var button = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) => onClick();
        SettingsPanel.Children.Add(button);
    }

    private void ExportSettings()
    {
        var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "obleTor-settings.json" };
        if (dialog.ShowDialog(this) == true) RegExporter.Export(dialog.FileName);
    }

    /// <summary>Writes the file's values back, applies the Explorer verbs, reloads every frame, shows the imported
    /// switches and re-evaluates low-power mode.</summary>
    private void ImportSettings()
    {
        var dialog = new OpenFileDialog { Filter = "JSON|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        RegExporter.Import(dialog.FileName);
        _controller.CheckAndApplyContextMenuAssociation();
        _controller.CheckAndApplyDesktopItemsContextMenu();
        _controller.CheckAndApplyContainerHereMarquee();
        _controller.CheckFrameWindowsLive(true);
        BuildSettings();
        PowerModeService.Reevaluate();
    }

    /// <summary>The tray's Start on login switch: the program's path as a value under HKCU\...\Run.</summary>
    private static bool StartOnLogin
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(InstanceController.appName) != null;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(InstanceController.appName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(InstanceController.appName, false);
        }
    }

    private void SetDoubleClickHook(bool on)
    {
        _mouseHook?.Dispose();
        _mouseHook = null;
        if (!on) return;
        _mouseHook = new MouseHook();
        _mouseHook.MouseEvent += OnMouseHookEvent;
    }

    /// <summary>
    /// Inside the hook only the double-click is told apart; the desktop test, which asks Explorer
    /// for the icon positions, and the toggle run after the hook has returned. The first hide by
    /// double-click explains itself once.
    /// </summary>
    private void OnMouseHookEvent(object? sender, HookEventArgs e)
    {
        if (e.wParam != MouseHook.WM_LBUTTONDOWN) return;
        var info = Marshal.PtrToStructure<MouseHook.MSLLHOOKSTRUCT>(e.lParam);
        var size = Forms.SystemInformation.DoubleClickSize;
        if (!_doubleClick.Press(info.pt.X, info.pt.Y, info.time, (uint)Forms.SystemInformation.DoubleClickTime, size.Width, size.Height))
            return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!MouseHook.IsOnEmptyDesktop(info.pt)) return;
            _controller.ChangeVisibility();
            if (_controller.FramesVisible || _controller.reg.KeyExistsRoot("DoubleClickHideNotified")) return;
            _controller.reg.WriteToRegistryRoot("DoubleClickHideNotified", true);
            new ToastContentBuilder()
                .AddText(Lang.MainWindow_DoubleClickHideFirstUse_Title, AdaptiveTextStyle.TitleSubtle)
                .AddText(Lang.MainWindow_DoubleClickHideFirstUse_Body)
                .Show();
        });
    }
}
