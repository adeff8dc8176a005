using System;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using obleTor.Properties;

namespace obleTor.Util;

public static class PowerModeService
{
    private static bool _initialized;
    private const string RegRoot = @"SOFTWARE\obleTor";
    private const string NotifiedValue = "LowPowerModeNotified";

    /// <summary>
    /// True when Low Power Mode is currently active. Requires the config opt-in
    /// AND the system being on battery.
    /// </summary>
    public static bool IsLowPowerModeActive { get; private set; }

    public static event Action<bool>? LowPowerModeChanged;

    /// <summary>
    /// Wires up the system-wide battery-mode listener. Callers may invoke
    /// this more than once; only the first call subscribes.
    /// </summary>
    public static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == PowerModes.StatusChange)
                    Reevaluate();
            };
            Reevaluate();
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"PowerModeService.Initialize failed (SystemEvents unavailable): {ex}");
        }
    }

    /// <summary>
    /// Re-derive the active flag from the current AC/battery state and the
    /// config opt-in. Fires <see cref="LowPowerModeChanged"/> only when the
    /// flag actually flips.
    /// </summary>
    public static void Reevaluate()
    {
        bool onBattery = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline;
        bool active = onBattery && MainWindow._controller.LowPowerModeEnabled;

        if (active == IsLowPowerModeActive)
            return;

        IsLowPowerModeActive = active;
        LowPowerModeChanged?.Invoke(IsLowPowerModeActive);

        if (IsLowPowerModeActive)
            MaybeNotifyFirstActivation();
    }

    private static void MaybeNotifyFirstActivation()
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegRoot);
        if (key.GetValue(NotifiedValue) is not null)
            return;

        key.SetValue(NotifiedValue, "True");
        new ToastContentBuilder()
            .AddText(Lang.obleTor_LowPowerModeToastTitle, AdaptiveTextStyle.TitleSubtle)
            .AddText(Lang.obleTor_LowPowerModeToastBody)
            .Show();
    }
}
