/*
 * Describes display monitors as MonitorInfo records built from GetMonitorInfo, with lookups for
 * all monitors, the primary one, and the monitor nearest a point or window. Each lookup goes
 * through InfoForHandle. Point and window lookups log failures and fall back to Primary(), which
 * relies on AllMonitors returning a non-empty list because FallbackMonitor fills an empty one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace obleTor.Util;

/// <summary>
/// Multi-monitor helpers via EnumDisplayMonitors / MonitorFromWindow /
/// MonitorFromPoint. Reports bounds and working area so callers can size and
/// place windows correctly after the primary monitor changes.
/// </summary>
public sealed class MonitorInfo
{
    /// <summary>
    /// Whole monitor rectangle in screen coordinates, so secondary monitors can have negative or
    /// offset origins.
    /// </summary>
    public Rectangle Bounds { get; init; }
    public Rectangle WorkingArea { get; init; }
    public bool IsPrimary { get; init; }
    public string DeviceName { get; init; } = "";
}

public static class MonitorHelper
{
    /// <summary>
    /// The callback returns true to keep enumerating, and monitors whose info cannot be read are
    /// skipped.
    /// </summary>
    public static List<MonitorInfo> AllMonitors()
    {
        var monitors = new List<MonitorInfo>();
        try
        {
            Interop.EnumDisplayMonitors(
                IntPtr.Zero,
                IntPtr.Zero,
                (IntPtr m, IntPtr _, ref Interop.RECT __, IntPtr ___) =>
                {
                    var info = InfoForHandle(m);
                    if (info != null) monitors.Add(info);
                    return true;
                },
                IntPtr.Zero);
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"MonitorHelper.AllMonitors failed: {ex}");
        }
        if (monitors.Count == 0) monitors.Add(FallbackMonitor());
        return monitors;
    }

    public static MonitorInfo Primary()
    {
        var all = AllMonitors();
        // all[0] is valid because AllMonitors adds a fallback when empty; if no entry is flagged
        // primary, the first enumerated monitor is used.
        return all.FirstOrDefault(m => m.IsPrimary) ?? all[0];
    }

    public static MonitorInfo FromPoint(Point pt)
    {
        try
        {
            var p = new Interop.POINT { X = pt.X, Y = pt.Y };
            // MONITOR_DEFAULTTONEAREST maps a point outside every monitor to the closest one
            // instead of returning no handle.
            IntPtr hMon = Interop.MonitorFromPoint(p, Interop.MONITOR_DEFAULTTONEAREST);
            return InfoForHandle(hMon) ?? Primary();
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"MonitorHelper.FromPoint failed: {ex}");
            return Primary();
        }
    }

    public static MonitorInfo FromWindow(IntPtr hwnd)
    {
        try
        {
            IntPtr hMon = Interop.MonitorFromWindow(hwnd, Interop.MONITOR_DEFAULTTONEAREST);
            return InfoForHandle(hMon) ?? Primary();
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"MonitorHelper.FromWindow failed: {ex}");
            return Primary();
        }
    }

    private static MonitorInfo? InfoForHandle(IntPtr hMon)
    {
        // cbSize must equal the extended struct's size so GetMonitorInfo also fills szDevice.
        var info = new Interop.MONITORINFOEX { cbSize = Marshal.SizeOf<Interop.MONITORINFOEX>() };
        if (!Interop.GetMonitorInfo(hMon, ref info)) return null;
        // The Win32 rectangles are edges; FromLTRB turns them into origin and size, for example
        // Left 1920, Right 3840 becomes X 1920, Width 1920.
        return new MonitorInfo
        {
            Bounds = Rectangle.FromLTRB(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom),
            WorkingArea = Rectangle.FromLTRB(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom),
            DeviceName = info.szDevice,
            IsPrimary = (info.dwFlags & Interop.MONITORINFOF_PRIMARY) != 0,
        };
    }

    /// <summary>
    /// Flagged primary so that Primary() selects it when it is the only entry.
    /// </summary>
    private static MonitorInfo FallbackMonitor()
    {
        // Last-resort sane default if Win32 returned nothing — keeps callers safe.
        return new MonitorInfo
        {
            Bounds = new Rectangle(0, 0, 1920, 1080),
            WorkingArea = new Rectangle(0, 0, 1920, 1040),
            DeviceName = "",
            IsPrimary = true,
        };
    }
}
