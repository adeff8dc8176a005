/*
 * Keeps the list of desktop frames, each an Instance paired with a obleTorWindow, and stores every
 * frame as a set of values under HKCU\SOFTWARE\obleTor\Instances\<name>. At start, InitInstances
 * reads those keys, rebuilds the instances and opens their windows; the Add*Instance methods
 * create, save and show new frames, and DestroyInstance undoes all three. Container frames hide
 * Desktop items, either by setting Hidden/System attributes or by writing HideDesktopIcons values
 * for shell items, and hold .lnk links to them. Each hidden item is recorded in a per-folder meta
 * file that every restore, rename and delete path reads back. The class also registers Explorer
 * verbs, places and aligns frames on monitors, runs the AI desktop organizer and its debounced
 * watcher, and controls frame visibility and peeking.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using obleTor;
using obleTor.Core;
using obleTor.Properties;
using obleTor.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

public class InstanceController
{
    /// <summary>
    /// Set for the whole of InitInstances and cleared even when loading throws. While it is true,
    /// CheckFrameWindowsLive skips its dead-window reload, so a check that arrives mid-load does
    /// not tear down the half-built frame list.
    /// </summary>
    public bool isInitializingInstances = false;

    /// <summary>
    /// Instances, _subWindows and _subWindowsPtr are kept in step by every Add*Instance method and
    /// by InitInstances. Each new frame adds its Instance, then its window, then that window's
    /// native handle, which is read only after Show. RemoveInstance and DestroyInstance take
    /// entries back out.
    /// </summary>
    public List<Instance> Instances = new List<Instance>();
    /// <summary>
    /// Root-level settings helper for flags such as blurBackground, hasLaunched and the
    /// context-menu switches. appName is static, so it is already set when this instance field
    /// initializer runs.
    /// </summary>
    public RegistryHelper reg = new RegistryHelper(appName);
    public List<obleTorWindow> _subWindows = new List<obleTorWindow>();
    public List<nint> _subWindowsPtr = new List<nint>();
    public bool AlignmentGuidesEnabled = true;
    public bool LowPowerModeEnabled = true;
    /// <summary>
    /// True while frames are shown normally; ChangeVisibility flips it. PeekFrames and EndPeekAsync
    /// only act while it is false. _isPeeking marks a temporary reveal that CommitPeek can turn
    /// into a real show.
    /// </summary>
    private bool Visible = true;
    private bool _isPeeking;

    /// <summary>
    /// Used as the registry root name and, through it, in every Instances and Volumes key path
    /// built in this class. Changing it changes where all frames are stored and read.
    /// </summary>
    public static string appName = "obleTor";

    /// <summary>
    /// Name of the hidden meta file kept in each container folder. Each line is one tracked item:
    /// "CLSID:{GUID}|link.lnk", "SHELLNS:shell-path|link.lnk", "HIDDEN-FILE:full-path|link.lnk" or
    /// "HIDDEN-DIR:full-path|link.lnk". The text after '|' is the link's file name in the same
    /// folder, and that is how the restore, rename and delete methods find the line for a given
    /// link.
    /// </summary>
    public const string DesktopMetaFileName = ".obletor-desktop";
    private const string DesktopHideCLSID = "{21EC2020-3AEA-1069-A2DD-08002B30309D}";
    /// <summary>
    /// Folder name made of a ".obleTor." prefix plus a CLSID suffix. RestoreDesktopItemsFrame and
    /// EnsureDesktopFileContainer build its path under a given folder. DescribeDesktopEntry skips
    /// any Desktop entry starting with ".obleTor.", so such folders never reach the organizer.
    /// </summary>
    private const string DesktopFileContainerName = ".obleTor.{21EC2020-3AEA-1069-A2DD-08002B30309D}";

    /// <summary>
    /// Codes passed to SHChangeNotify. UPDATEDIR with a PATHW item names one folder whose contents
    /// changed. ASSOCCHANGED is the wider association-change notice. FLUSH makes the call wait
    /// until the notification has been delivered.
    /// </summary>
    private const int SHCNE_UPDATEDIR = 0x00001000;
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSH = 0x1000;

    /// <summary>
    /// Text file with one target per line. SaveAutoReframeManifestAndRestore writes it;
    /// CheckAndApplyAutoReframe consumes and deletes it. Each line is either a file-system path or
    /// "::{GUID}", the forms CreateHiddenContainerInsideCollection accepts.
    /// </summary>
    private static readonly string AutoReframeManifestPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "autoframe.txt");
    /// <summary>
    /// Temp-folder log that GetShellDisplayName and CreateShellItemLink append to on every call,
    /// giving a trace of each name lookup, PIDL parse and link save.
    /// </summary>
    private static string _shellLinkLogPath = Path.Combine(Path.GetTempPath(), "obletor_shelllink.log");
    /// <summary>
    /// Shared by every FindEmptySpotAvoidingDesktopIcons call. Random is not thread-safe, so
    /// placement calls must not run in parallel.
    /// </summary>
    private static readonly Random _placementRandom = new Random();

    /// <summary>
    /// Watcher on the user Desktop, plus a one-shot debounce timer. Both are null while
    /// auto-organize is off: EnableAutoOrganize creates them and DisableAutoOrganize disposes and
    /// nulls them. The dispatcher callback checks the timer for null, so an event queued just
    /// before disabling does nothing.
    /// </summary>
    private FileSystemWatcher _autoOrganizeWatcher;
    private DispatcherTimer _autoOrganizeDebounceTimer;
    /// <summary>
    /// Debounce delays. A newly created item waits 10 s before classification, and a rename counted
    /// as real waits only 400 ms. A rename counts as real when it comes at least 1200 ms after the
    /// item's creation event, or when the item was not created while watched.
    /// </summary>
    private const int AutoOrganizeCreatedDebounceMs = 10000;
    private const int AutoOrganizeRenamedDebounceMs = 400;
    private const int AutoOrganizeMinRealRenameGapMs = 1200;
    /// <summary>
    /// Paths seen since the last organize pass, and the creation time of each path that may still
    /// be renamed. Both collections are written from watcher threads and read on the dispatcher, so
    /// every access locks the collection itself. Paths compare case-insensitively, like the file
    /// system.
    /// </summary>
    private readonly HashSet<string> _autoOrganizePending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _autoOrganizeCreatedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turning the mode on subscribes to wallpaper accent changes, starts the service and, when an
    /// accent is already known, applies it at once instead of waiting for the next change. Turning
    /// it off unsubscribes, stops the service and passes null to every window's ApplyHarmonyColor.
    /// </summary>
    public bool HarmonyModeEnabled
    {
        get => _harmonyModeEnabled;
        set
        {
            _harmonyModeEnabled = value;
            if (value)
            {
                WallpaperColorService.AccentColorChanged += OnHarmonyAccentChanged;
                WallpaperColorService.Start();
                if (WallpaperColorService.CurrentAccentColor is { } c)
                    ApplyHarmonyToWindows(c);
            }
            else
            {
                WallpaperColorService.AccentColorChanged -= OnHarmonyAccentChanged;
                WallpaperColorService.Stop();
                ApplyHarmonyToWindows(null);
            }
        }
    }
    private bool _harmonyModeEnabled;

    /// <summary>
    /// Also checks the flag, so an event raised after the mode was switched off cannot recolour the
    /// windows.
    /// </summary>
    private void OnHarmonyAccentChanged(System.Windows.Media.Color color)
    {
        if (_harmonyModeEnabled)
            ApplyHarmonyToWindows(color);
    }

    private void ApplyHarmonyToWindows(System.Windows.Media.Color? color)
    {
        foreach (var window in _subWindows)
            window.ApplyHarmonyColor(color);
    }

    private DispatcherTimer _diskPresencePollTimer;

    /// <summary>
    /// Creates a single 7-second DispatcherTimer for disk frames. A second call returns early, so
    /// the call at the end of every InitInstances reload does not stack timers.
    /// </summary>
    private void SetupDiskPresencePolling()
    {
        if (_diskPresencePollTimer != null)
            return;
        _diskPresencePollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
        _diskPresencePollTimer.Tick += OnDiskPresencePollTick;
        _diskPresencePollTimer.Start();
    }

    /// <summary>
    /// Checks each disk frame whose Folder is not the "empty" placeholder, and raises
    /// DiskChangeNotifier only when the state changes. A disk that vanishes raises (folder, false)
    /// once; nothing more is raised until it reappears, which raises (folder, true).
    /// </summary>
    private void OnDiskPresencePollTick(object sender, EventArgs e)
    {
        foreach (var instance in Instances.Where(i => i.IsDisk && i.Folder != "empty"))
        {
            bool nowMissing = !Directory.Exists(instance.Folder);
            if (nowMissing != instance.IsDiskMissing)
            {
                instance.IsDiskMissing = nowMissing;
                DiskChangeNotifier.Raise(instance.Folder, !nowMissing);
            }
        }
    }

    // ----------------------------------------------------------
    // Legacy "Drive" value names are replaced by their "Disk" counterparts.
    // ----------------------------------------------------------
    private static void RemoveLegacyDriveValues(RegistryKey key)
    {
        // Each delete is wrapped on its own, so a failure on one value name does not stop the
        // other. Missing values are skipped before the delete is attempted.
        foreach (var name in new[] { "IsDrive", "DriveVolumeSerial" })
        {
            try { if (key.GetValue(name) != null) key.DeleteValue(name, false); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Opens the frame's key writable and removes one value, ignoring a missing key or value.
    /// InitInstances calls it right after copying an IsDrive or DriveVolumeSerial value into its
    /// Disk property, so that value name is not met again on later loads.
    /// </summary>
    private void DeleteLegacyValue(string regKeyName, string valueName)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(
                       "SOFTWARE\\" + appName + "\\Instances\\" + regKeyName, true))
                key?.DeleteValue(valueName, false);
        }
        catch (Exception) { }
    }

    // ----------------------------------------------------------
    // WriteOverInstanceToKey: save instance under a new key name (rename)
    // Deletes the old key after the new data is written
    // ----------------------------------------------------------
    public void WriteOverInstanceToKey(Instance instance, string oldKey)
    {
        // Builds the key path from instance.Name directly, not from GetKeyLocation, and writes the
        // same value set as WriteInstanceToKey. The old key tree is deleted afterwards, so oldKey
        // must differ from instance.Name, or the key just written is removed.
        try
        {
            using (var settings = Registry.CurrentUser.CreateSubKey("SOFTWARE\\" + appName + "\\Instances\\" + instance.Name))
            {
                settings.SetValue("Name", instance.Name);
                settings.SetValue("PosX", instance.PosX);
                settings.SetValue("PosY", instance.PosY);
                settings.SetValue("Width", instance.Width);
                settings.SetValue("Height", instance.Height);
                settings.SetValue("IconSize", instance.IconSize);
                settings.SetValue("CornerRadius", instance.CornerRadius);
                settings.SetValue("IdleOpacity", instance.IdleOpacity);
                settings.SetValue("AnimationSpeed", instance.AnimationSpeed);
                settings.SetValue("MaxGrayScaleStrength", instance.MaxGrayScaleStrength);
                settings.SetValue("GrayScaleEnabled", instance.GrayScaleEnabled);
                settings.SetValue("GrayScaleEnabled_InactiveOnly", instance.GrayScaleEnabled_InactiveOnly);
                settings.SetValue("Minimized", instance.Minimized);
                if (instance.Folder != null) settings.SetValue("Folder", instance.Folder);
                settings.SetValue("IsShortcutsOnly", instance.IsShortcutsOnly);
                settings.SetValue("IsDisk", instance.IsDisk);
                if (instance.DiskVolumeSerial != null)
                    settings.SetValue("DiskVolumeSerial", instance.DiskVolumeSerial);
                // Runs after DiskVolumeSerial is stored, so keys that still carry the Drive value
                // names lose them on every save; WriteInstanceToKey makes the same call.
                RemoveLegacyDriveValues(settings);
                settings.SetValue("IsVolume", instance.IsVolume);
                if (instance.VolumeId != null) settings.SetValue("VolumeId", instance.VolumeId);
                if (instance.VolumeLetter != null) settings.SetValue("VolumeLetter", instance.VolumeLetter);
                if (instance.VolumeLabel != null) settings.SetValue("VolumeLabel", instance.VolumeLabel);
                settings.SetValue("IsPinboard", instance.IsPinboard);
                settings.SetValue("IsAction", instance.IsAction);
                settings.SetValue("IsFtp", instance.IsFtp);
                if (instance.FtpHost != null) settings.SetValue("FtpHost", instance.FtpHost);
            settings.SetValue("FtpPort", instance.FtpPort);
            if (instance.FtpUsername != null) settings.SetValue("FtpUsername", instance.FtpUsername);
            if (instance.FtpPasswordEncrypted != null) settings.SetValue("FtpPasswordEncrypted", instance.FtpPasswordEncrypted);
            settings.SetValue("FtpPath", instance.FtpPath);
            settings.SetValue("IsGit", instance.IsGit);
            settings.SetValue("IsVault", instance.IsVault);
            if (instance.VaultSalt != null) settings.SetValue("VaultSalt", instance.VaultSalt);
            settings.SetValue("VaultIterations", instance.VaultIterations);
            if (instance.VaultWrappedKey != null) settings.SetValue("VaultWrappedKey", instance.VaultWrappedKey);
            settings.SetValue("IsCloud", instance.IsCloud);
            if (instance.CloudProvider != null) settings.SetValue("CloudProvider", instance.CloudProvider);
            if (instance.CloudAccountEmail != null) settings.SetValue("CloudAccountEmail", instance.CloudAccountEmail);
            if (instance.CloudRefreshTokenEncrypted != null) settings.SetValue("CloudRefreshTokenEncrypted", instance.CloudRefreshTokenEncrypted);
            settings.SetValue("CloudCurrentFolderId", instance.CloudCurrentFolderId);
                if (instance.TitleFontFamily != null) settings.SetValue("TitleFontFamily", instance.TitleFontFamily);
                if (instance.ItemFontFamily != null) settings.SetValue("ItemFontFamily", instance.ItemFontFamily);
                settings.SetValue("ShowHiddenFiles", instance.ShowHiddenFiles);
                settings.SetValue("LastAccesedToFirstRow", instance.LastAccesedToFirstRow);
                settings.SetValue("EnableCustomItemsOrder", instance.EnableCustomItemsOrder);
                settings.SetValue("ShowFileExtension", instance.ShowFileExtension);
                settings.SetValue("ShowFileExtensionIcon", instance.ShowFileExtensionIcon);
                settings.SetValue("ShowHiddenFilesIcon", instance.ShowHiddenFilesIcon);
                settings.SetValue("ShowDisplayName", instance.ShowDisplayName);
                settings.SetValue("IsLocked", instance.IsLocked);
                settings.SetValue("ShowInGrid", instance.ShowInGrid);
                settings.SetValue("AutoExpandonCursor", instance.AutoExpandonCursor);
                settings.SetValue("ShowShortcutArrow", instance.ShowShortcutArrow);
                settings.SetValue("FolderOpenInsideFrame", instance.FolderOpenInsideFrame);
                settings.SetValue("HideTitleBarIconsWhenInactive", instance.HideTitleBarIconsWhenInactive);
                settings.SetValue("SnapWidthToIconWidth", instance.SnapWidthToIconWidth);
                settings.SetValue("SnapWidthToIconWidth_PlusScrollbarWidth", instance.SnapWidthToIconWidth_PlusScrollbarWidth);
                settings.SetValue("CheckFolderSize", instance.CheckFolderSize);
                if (instance.TitleBarColor != null) settings.SetValue("TitleBarColor", instance.TitleBarColor);
                if (instance.TitleTextColor != null) settings.SetValue("TitleTextColor", instance.TitleTextColor);
                if (instance.ActiveTitleTextColor != null) settings.SetValue("ActiveTitleTextColor", instance.ActiveTitleTextColor);
                settings.SetValue("TitleTextAlignment", instance.TitleTextAlignment.ToString());
                if (instance.TitleText != null) settings.SetValue("TitleText", instance.TitleText);
                // A null CategoryKey deletes the stored value instead of skipping it. Otherwise, a
                // frame whose category was cleared would get the old key back at the next start,
                // and InitInstances would translate it into the title again.
                if (instance.CategoryKey != null) settings.SetValue("CategoryKey", instance.CategoryKey);
                else settings.DeleteValue("CategoryKey", false);
                if (instance.BorderColor != null) settings.SetValue("BorderColor", instance.BorderColor);
                settings.SetValue("BorderEnabled", instance.BorderEnabled);
                settings.SetValue("ActiveBorderEnabled", instance.ActiveBorderEnabled);
                settings.SetValue("ActiveBackgroundEnabled", instance.ActiveBackgroundEnabled);
                settings.SetValue("ActiveTitleTextEnabled", instance.ActiveTitleTextEnabled);
                if (instance.FileFilterRegex != null) settings.SetValue("FileFilterRegex", instance.FileFilterRegex);
                if (instance.FileFilterHideRegex != null) settings.SetValue("FileFilterHideRegex", instance.FileFilterHideRegex);
                if (instance.ListViewBackgroundColor != null) settings.SetValue("ListViewBackgroundColor", instance.ListViewBackgroundColor);
                if (instance.ActiveBackgroundColor != null) settings.SetValue("ActiveBackgroundColor", instance.ActiveBackgroundColor);
                if (instance.ActiveBorderColor != null) settings.SetValue("ActiveBorderColor", instance.ActiveBorderColor);
                if (instance.ListViewFontColor != null) settings.SetValue("ListViewFontColor", instance.ListViewFontColor);
                if (instance.ListViewFontShadowColor != null) settings.SetValue("ListViewFontShadowColor", instance.ListViewFontShadowColor);
                settings.SetValue("Opacity", instance.Opacity);
                settings.SetValue("SortBy", instance.SortBy);
                settings.SetValue("FolderOrder", instance.FolderOrder);
                // Only written here when non-empty. WriteInstanceToKey also writes an empty list,
                // as an empty string, which InitInstances reads back as an empty array.
                if (instance.ShowOnVirtualDesktops != null && instance.ShowOnVirtualDesktops.Length > 0)
                    settings.SetValue("ShowOnVirtualDesktops", string.Join(",", instance.ShowOnVirtualDesktops));
                if (instance.LastAccessedFiles != null && instance.LastAccessedFiles.Count > 0)
                    settings.SetValue("LastAccessedFiles", instance.LastAccessedFiles.ToArray(), RegistryValueKind.MultiString);
                if (instance.CustomOrderFiles != null && instance.CustomOrderFiles.Count > 0)
                    settings.SetValue("CustomOrderFiles", instance.CustomOrderFiles.Select(t => t.Item1 + "," + t.Item2).ToArray(), RegistryValueKind.MultiString);
                settings.SetValue("TitleFontSize", instance.TitleFontSize);
            }
        }
        catch (Exception)
        {
            // A failed write keeps the old key, so the frame's settings are not lost.
            return;
        }

        // Delete old key after the new data is written
        Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\" + appName + "\\Instances\\" + oldKey, false);
    }

    /// <summary>
    /// Re-applies the stored blur choice to every open window through ChangeBlur. The Add methods
    /// call it after showing a new window so that window gets the same background type. When no
    /// blurBackground value exists, nothing changes.
    /// </summary>
    private void ApplyBlurPreferenceFromRegistry()
    {
        if (reg.KeyExistsRoot("blurBackground"))
        {
            ChangeBlur((bool)reg.ReadKeyValueRoot("blurBackground"));
        }
    }

    // ----------------------------------------------------------
    // WriteInstanceToKey
    // ----------------------------------------------------------
    public void WriteInstanceToKey(Instance instance)
    {
        // Nameless instances are never saved. CreateSubKey on GetKeyLocation opens the key if it
        // already exists, so this both creates and overwrites. Any registry error is swallowed,
        // leaving the values written before it in place.
        if (string.IsNullOrEmpty(instance.Name)) return;

        try
        {
            using (var settings = Registry.CurrentUser.CreateSubKey(instance.GetKeyLocation()))
            {
                // RegistryKey.SetValue stores int as DWORD, string as REG_SZ and string[] as
                // REG_MULTI_SZ; any other type, such as double or bool, is stored as its ToString
                // text, for example "True" or "12.5". InitInstances therefore parses every value
                // from ToString. Nullable strings are only written when set, so a null leaves any
                // earlier stored value untouched.
                if (instance.Name != null) settings.SetValue("Name", instance.Name);
                settings.SetValue("PosX", instance.PosX);
                settings.SetValue("PosY", instance.PosY);
                settings.SetValue("Width", instance.Width);
                settings.SetValue("Height", instance.Height);
                settings.SetValue("IconSize", instance.IconSize);
                settings.SetValue("CornerRadius", instance.CornerRadius);
                settings.SetValue("IdleOpacity", instance.IdleOpacity);
                settings.SetValue("AnimationSpeed", instance.AnimationSpeed);
                settings.SetValue("MaxGrayScaleStrength", instance.MaxGrayScaleStrength);
                settings.SetValue("GrayScaleEnabled", instance.GrayScaleEnabled);
                settings.SetValue("GrayScaleEnabled_InactiveOnly", instance.GrayScaleEnabled_InactiveOnly);
                settings.SetValue("Minimized", instance.Minimized);
                if (instance.Folder != null) settings.SetValue("Folder", instance.Folder);
                settings.SetValue("IsShortcutsOnly", instance.IsShortcutsOnly);
                settings.SetValue("IsDisk", instance.IsDisk);
                if (instance.DiskVolumeSerial != null)
                    settings.SetValue("DiskVolumeSerial", instance.DiskVolumeSerial);
                RemoveLegacyDriveValues(settings);
                settings.SetValue("IsVolume", instance.IsVolume);
                if (instance.VolumeId != null) settings.SetValue("VolumeId", instance.VolumeId);
                if (instance.VolumeLetter != null) settings.SetValue("VolumeLetter", instance.VolumeLetter);
                if (instance.VolumeLabel != null) settings.SetValue("VolumeLabel", instance.VolumeLabel);
                settings.SetValue("IsPinboard", instance.IsPinboard);
                settings.SetValue("IsAction", instance.IsAction);
                settings.SetValue("IsFtp", instance.IsFtp);
                if (instance.FtpHost != null) settings.SetValue("FtpHost", instance.FtpHost);
                settings.SetValue("FtpPort", instance.FtpPort);
                if (instance.FtpUsername != null) settings.SetValue("FtpUsername", instance.FtpUsername);
                if (instance.FtpPasswordEncrypted != null) settings.SetValue("FtpPasswordEncrypted", instance.FtpPasswordEncrypted);
                settings.SetValue("FtpPath", instance.FtpPath);
                settings.SetValue("IsGit", instance.IsGit);
                settings.SetValue("IsVault", instance.IsVault);
                if (instance.VaultSalt != null) settings.SetValue("VaultSalt", instance.VaultSalt);
                settings.SetValue("VaultIterations", instance.VaultIterations);
                if (instance.VaultWrappedKey != null) settings.SetValue("VaultWrappedKey", instance.VaultWrappedKey);
                settings.SetValue("IsCloud", instance.IsCloud);
                if (instance.CloudProvider != null) settings.SetValue("CloudProvider", instance.CloudProvider);
                if (instance.CloudAccountEmail != null) settings.SetValue("CloudAccountEmail", instance.CloudAccountEmail);
                if (instance.CloudRefreshTokenEncrypted != null) settings.SetValue("CloudRefreshTokenEncrypted", instance.CloudRefreshTokenEncrypted);
                settings.SetValue("CloudCurrentFolderId", instance.CloudCurrentFolderId);
                if (instance.TitleFontFamily != null) settings.SetValue("TitleFontFamily", instance.TitleFontFamily);
                if (instance.ItemFontFamily != null) settings.SetValue("ItemFontFamily", instance.ItemFontFamily);
                settings.SetValue("ShowHiddenFiles", instance.ShowHiddenFiles);
                settings.SetValue("LastAccesedToFirstRow", instance.LastAccesedToFirstRow);
                settings.SetValue("EnableCustomItemsOrder", instance.EnableCustomItemsOrder);
                settings.SetValue("ShowFileExtension", instance.ShowFileExtension);
                settings.SetValue("ShowFileExtensionIcon", instance.ShowFileExtensionIcon);
                settings.SetValue("ShowHiddenFilesIcon", instance.ShowHiddenFilesIcon);
                settings.SetValue("ShowDisplayName", instance.ShowDisplayName);
                settings.SetValue("IsLocked", instance.IsLocked);
                settings.SetValue("ShowInGrid", instance.ShowInGrid);
                settings.SetValue("AutoExpandonCursor", instance.AutoExpandonCursor);
                settings.SetValue("ShowShortcutArrow", instance.ShowShortcutArrow);
                settings.SetValue("FolderOpenInsideFrame", instance.FolderOpenInsideFrame);
                settings.SetValue("HideTitleBarIconsWhenInactive", instance.HideTitleBarIconsWhenInactive);
                settings.SetValue("SnapWidthToIconWidth", instance.SnapWidthToIconWidth);
                settings.SetValue("SnapWidthToIconWidth_PlusScrollbarWidth", instance.SnapWidthToIconWidth_PlusScrollbarWidth);
                settings.SetValue("CheckFolderSize", instance.CheckFolderSize);
                if (instance.TitleBarColor != null) settings.SetValue("TitleBarColor", instance.TitleBarColor);
                if (instance.TitleTextColor != null) settings.SetValue("TitleTextColor", instance.TitleTextColor);
                if (instance.ActiveTitleTextColor != null) settings.SetValue("ActiveTitleTextColor", instance.ActiveTitleTextColor);
                settings.SetValue("TitleTextAlignment", instance.TitleTextAlignment.ToString());
                if (instance.TitleText != null) settings.SetValue("TitleText", instance.TitleText);
                if (instance.CategoryKey != null) settings.SetValue("CategoryKey", instance.CategoryKey);
                else settings.DeleteValue("CategoryKey", false);
                if (instance.BorderColor != null) settings.SetValue("BorderColor", instance.BorderColor);
                settings.SetValue("BorderEnabled", instance.BorderEnabled);
                settings.SetValue("ActiveBorderEnabled", instance.ActiveBorderEnabled);
                settings.SetValue("ActiveBackgroundEnabled", instance.ActiveBackgroundEnabled);
                settings.SetValue("ActiveTitleTextEnabled", instance.ActiveTitleTextEnabled);
                if (instance.FileFilterRegex != null) settings.SetValue("FileFilterRegex", instance.FileFilterRegex);
                if (instance.FileFilterHideRegex != null) settings.SetValue("FileFilterHideRegex", instance.FileFilterHideRegex);
                if (instance.ListViewBackgroundColor != null) settings.SetValue("ListViewBackgroundColor", instance.ListViewBackgroundColor);
                if (instance.ActiveBackgroundColor != null) settings.SetValue("ActiveBackgroundColor", instance.ActiveBackgroundColor);
                if (instance.ActiveBorderColor != null) settings.SetValue("ActiveBorderColor", instance.ActiveBorderColor);
                if (instance.ListViewFontColor != null) settings.SetValue("ListViewFontColor", instance.ListViewFontColor);
                if (instance.ListViewFontShadowColor != null) settings.SetValue("ListViewFontShadowColor", instance.ListViewFontShadowColor);
                settings.SetValue("Opacity", instance.Opacity);
                settings.SetValue("SortBy", instance.SortBy);
                settings.SetValue("FolderOrder", instance.FolderOrder);
                // Written even when empty, as "". InitInstances splits on ',', ';' or space and
                // drops empty parts, so "" reads back as an empty array.
                if (instance.ShowOnVirtualDesktops != null)
                    settings.SetValue("ShowOnVirtualDesktops", string.Join(",", instance.ShowOnVirtualDesktops));

                if (instance.LastAccessedFiles != null && instance.LastAccessedFiles.Count > 0)
                {
                    settings.SetValue("LastAccessedFiles", instance.LastAccessedFiles.ToArray(), RegistryValueKind.MultiString);
                }

                if (instance.CustomOrderFiles != null && instance.CustomOrderFiles.Count > 0)
                    settings.SetValue("CustomOrderFiles", instance.CustomOrderFiles.Select(t => t.Item1 + "," + t.Item2).ToArray(), RegistryValueKind.MultiString);

                settings.SetValue("TitleFontSize", instance.TitleFontSize);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A missing AssociateFolderContextMenu value counts as enabled, so a fresh install registers
    /// the verb; only a stored false removes it. Because registration runs on every call, the
    /// command is also rewritten with the current executable path.
    /// </summary>
    public void CheckAndApplyContextMenuAssociation()
    {
        bool shouldAssociate = !reg.KeyExistsRoot("AssociateFolderContextMenu")
                               || (bool)reg.ReadKeyValueRoot("AssociateFolderContextMenu");

        if (shouldAssociate)
            RegisterFolderContextMenu();
        else
            UnregisterFolderContextMenu();
    }

    // Whether the desktop-items context menu should be registered. Reads the
    // registry flag of the same name; defaults to enabled.
    public void CheckAndApplyDesktopItemsContextMenu()
    {
        bool shouldAssociate = !reg.KeyExistsRoot("AssociateDesktopItemsContextMenu")
                               || (bool)reg.ReadKeyValueRoot("AssociateDesktopItemsContextMenu");

        if (shouldAssociate)
            RegisterDesktopItemsContextMenu();
        else
            UnregisterDesktopItemsContextMenu();
    }

    /// <summary>
    /// Writes a per-user verb under HKCU\Software\Classes\Directory\shell. Explorer replaces "%1"
    /// with the selected folder, giving a command line such as "C:\…\obleTor.exe" --dock
    /// "D:\Photos". The menu icon is resource 0 of the running executable.
    /// </summary>
    public static void RegisterFolderContextMenu()
    {
        // MainModule.FileName is the path of the running executable, so if the program is moved
        // and started again, the next registration points the verb at the new location.
        string exePath = Process.GetCurrentProcess().MainModule.FileName;

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Directory\shell\DockWithObleTor"))
        {
            key.SetValue("", Lang.ShellContextMenu_FolderVerb);
            key.SetValue("Icon", "\"" + exePath + "\",0");
            key.SetValue("MultiSelectModel", "Document");
        }

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Directory\shell\DockWithObleTor\command"))
        {
            key.SetValue("", "\"" + exePath + "\" --dock \"%1\"");
        }
    }

    /// <summary>
    /// Deleting the verb key tree also removes its command subkey. The false argument means an
    /// already absent key is not treated as an error.
    /// </summary>
    public static void UnregisterFolderContextMenu()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Directory\shell\DockWithObleTor", false);
    }

    // ----------------------------------------------------------
    // DESKTOP ITEMS: "--container-item" verb on files, folders and the
    // shell namespace items that can sit on the Desktop.
    // ----------------------------------------------------------
    public static void RegisterDesktopItemsContextMenu()
    {
        // The same label, icon and command go under AllFilesystemObjects, "*" (all files) and
        // Directory, so the verb appears for files and folders. They are then repeated under each
        // Desktop shell-namespace CLSID, because those items have no file-system class to inherit
        // from. Each command passes the item as "%1" after --container-item.
        string exePath = Process.GetCurrentProcess().MainModule.FileName;
        string label = Lang.ShellContextMenu_DesktopItemsVerb;
        string iconPath = "\"" + exePath + "\",0";
        string itemVerb = "\"" + exePath + "\" --container-item \"%1\"";

        foreach (string path in new[]
                 {
                     @"Software\Classes\AllFilesystemObjects\shell\ContainerDesktopItems",
                     @"Software\Classes\*\shell\ContainerDesktopItems",
                     @"Software\Classes\Directory\shell\ContainerDesktopItems"
                 })
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("", label);
                key.SetValue("Icon", iconPath);
                key.SetValue("MultiSelectModel", "Player");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\command"))
            {
                key.SetValue("", itemVerb);
            }
        }

        foreach (var ve in VirtualDesktopCLSIDs)
        {
            // The verb goes under Software\Classes\CLSID\{GUID}\shell, so Explorer offers it on that
            // particular shell item.
            string path = @"Software\Classes\CLSID\" + ve.clsid + @"\shell\ContainerDesktopItems";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("", label);
                key.SetValue("Icon", iconPath);
                key.SetValue("MultiSelectModel", "Player");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\command"))
            {
                key.SetValue("", itemVerb);
            }
        }
    }

    /// <summary>
    /// Removes exactly the key paths that RegisterDesktopItemsContextMenu creates. The two lists
    /// must stay in step, or a verb is left behind after the option is turned off.
    /// </summary>
    public static void UnregisterDesktopItemsContextMenu()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AllFilesystemObjects\shell\ContainerDesktopItems", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\ContainerDesktopItems", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Directory\shell\ContainerDesktopItems", false);
        foreach (var ve in VirtualDesktopCLSIDs)
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + ve.clsid + @"\shell\ContainerDesktopItems", false);
        }
    }

    // ----------------------------------------------------------
    // CONTAINER HERE: verb on the desktop background plus a per-item
    // "--container-here-item" verb on files, folders and shell items.
    // ----------------------------------------------------------
    public void CheckAndApplyContainerHereMarquee()
    {
        // Same rule as the other switches: an absent AssociateContainerHereMarquee value means the
        // verbs are registered.
        bool shouldAssociate = !reg.KeyExistsRoot("AssociateContainerHereMarquee")
                               || (bool)reg.ReadKeyValueRoot("AssociateContainerHereMarquee");

        if (shouldAssociate)
            RegisterContainerHereContextMenu();
        else
            UnregisterContainerHereContextMenu();
    }

    /// <summary>
    /// Registers two verbs with the same label. One sits on the desktop background and starts the
    /// program with --container-here and no item. The other sits on files, folders and shell items
    /// and passes the selected item after --container-here-item. UnregisterContainerHereContextMenu
    /// deletes the same paths.
    /// </summary>
    public static void RegisterContainerHereContextMenu()
    {
        string exePath = Process.GetCurrentProcess().MainModule.FileName;
        string iconPath = "\"" + exePath + "\",0";
        string label = Lang.ShellContextMenu_ContainerHereVerb;

        // Whole-desktop marquee overlay
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\DesktopBackground\shell\ContainerHereWithObleTor"))
        {
            key.SetValue("", label);
            key.SetValue("Icon", iconPath);
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\DesktopBackground\shell\ContainerHereWithObleTor\command"))
        {
            key.SetValue("", "\"" + exePath + "\" --container-here");
        }

        // Single-item container
        string itemVerb = "\"" + exePath + "\" --container-here-item \"%1\"";

        foreach (string path in new[]
                 {
                     @"Software\Classes\AllFilesystemObjects\shell\ContainerHereWithObleTorItem",
                     @"Software\Classes\*\shell\ContainerHereWithObleTorItem",
                     @"Software\Classes\Directory\shell\ContainerHereWithObleTorItem"
                 })
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("", label);
                key.SetValue("Icon", iconPath);
                key.SetValue("MultiSelectModel", "Player");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\command"))
            {
                key.SetValue("", itemVerb);
            }
        }

        // Shell namespace objects on the Desktop (This PC, Network, …)
        foreach (var ve in VirtualDesktopCLSIDs)
        {
            string path = @"Software\Classes\CLSID\" + ve.clsid + @"\shell\ContainerHereWithObleTorItem";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
            {
                key.SetValue("", label);
                key.SetValue("Icon", iconPath);
                key.SetValue("MultiSelectModel", "Player");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path + @"\command"))
            {
                key.SetValue("", itemVerb);
            }
        }

    }

    public static void UnregisterContainerHereContextMenu()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\DesktopBackground\shell\ContainerHereWithObleTor", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AllFilesystemObjects\shell\ContainerHereWithObleTorItem", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\ContainerHereWithObleTorItem", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Directory\shell\ContainerHereWithObleTorItem", false);

        foreach (var ve in VirtualDesktopCLSIDs)
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\CLSID\" + ve.clsid + @"\shell\ContainerHereWithObleTorItem", false);
        }
    }

    // Shell namespace items that can appear on the Desktop.
    private static readonly (string clsid, string path)[] VirtualDesktopCLSIDs =
    {
        ("{20D04FE0-3AEA-1069-A2D8-08002B30309D}", @"::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"), // This PC
        ("{645FF040-5081-101B-9F08-00AA002F954E}", @"::{645FF040-5081-101B-9F08-00AA002F954E}"), // Recycle Bin
        ("{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", @"::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"), // Network
        ("{59031A47-3F72-44A7-89C5-5595FE6B30EE}", @"::{59031A47-3F72-44A7-89C5-5595FE6B30EE}"), // User's Files
        ("{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}", @"::{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}"), // Control Panel
        ("{018D5C66-4533-4307-9B53-224DE2ED1FE6}", @"::{018D5C66-4533-4307-9B53-224DE2ED1FE6}"), // OneDrive
        ("{ED7BA470-8E54-465E-825C-99712043E01C}", @"::{ED7BA470-8E54-465E-825C-99712043E01C}"), // All Tasks
        ("{4234d49b-0245-4df3-b780-3893943456e1}", @"::{4234d49b-0245-4df3-b780-3893943456e1}"), // Apps
        ("{2227A280-3AEA-1069-A2DE-08002B30309D}", @"::{2227A280-3AEA-1069-A2DE-08002B30309D}"), // Printers
        ("{7007ACC7-3202-11D1-AAD2-00805FC1270E}", @"::{7007ACC7-3202-11D1-AAD2-00805FC1270E}"), // Network Connections
        ("{26EE0668-A00A-44D7-9371-BEB064C98683}", @"::{26EE0668-A00A-44D7-9371-BEB064C98683}"), // Control Panel (Category View)
        ("{D20EA4E1-3957-11d2-A40B-0C5020524153}", @"::{D20EA4E1-3957-11d2-A40B-0C5020524153}"), // Administrative Tools
        ("{031E4825-7B94-4dc3-B131-E946B44C8DD5}", @"::{031E4825-7B94-4dc3-B131-E946B44C8DD5}"), // Libraries
        ("{679f85cb-0220-4080-b29b-5540cc05aab6}", @"::{679f85cb-0220-4080-b29b-5540cc05aab6}")  // Quick Access
    };

    // ----------------------------------------------------------
    // Desktop icon visibility for shell namespace items
    // ----------------------------------------------------------
    private static void SetDesktopIconHidden(string clsid, bool hidden, bool refresh = true)
    {
        // Writes the same DWORD (1 hides, 0 shows) under both the NewStartPanel and
        // ClassicStartMenu keys, creating them if needed. Callers that change several icons pass
        // refresh=false and call RefreshDesktopListView once at the end.
        // IsVirtualDesktopItemVisible reads back only the NewStartPanel value.
        int value = hidden ? 1 : 0;
        foreach (string keyPath in new[]
                 {
                     @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel",
                     @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\ClassicStartMenu"
                 })
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue(clsid, value, RegistryValueKind.DWord);
            }
        }

        if (refresh)
            RefreshDesktopListView();
    }

    // ----------------------------------------------------------
    // Shell operations: WinAPI for desktop refresh
    // ----------------------------------------------------------

    /// Notify the shell of an association change and send a "Policy"
    /// WM_SETTINGCHANGE to Progman and every WorkerW window.
    private static void RefreshDesktopListView()
    {
        // First a flushed association-change notice, then WM_SETTINGCHANGE carrying the string
        // "Policy" to each candidate desktop window. Together these make the Desktop pick up the
        // HideDesktopIcons values just written.
        Interop.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);

        const uint WM_SETTINGCHANGE = 0x001A;
        const uint SMTO_ABORTIFHUNG = 2;
        foreach (IntPtr hwnd in GetDesktopHostWindows())
        {
            // SMTO_ABORTIFHUNG with a 2000 ms cap means a hung desktop window delays this loop by
            // at most 2 s per window instead of blocking the caller indefinitely.
            Interop.SendMessageTimeout(hwnd, WM_SETTINGCHANGE, IntPtr.Zero, "Policy", SMTO_ABORTIFHUNG, 2000, out _);
        }
    }

    /// Progman (if present) followed by every top-level WorkerW window.
    private static IEnumerable<IntPtr> GetDesktopHostWindows()
    {
        // Lazy iterator. Passing the previous WorkerW as FindWindowEx's child-after argument walks
        // the top-level WorkerW windows one by one until it returns zero. With no WorkerW, only
        // Progman is yielded; with neither, the sequence is empty.
        IntPtr progman = Interop.FindWindow("Progman", null);
        if (progman != IntPtr.Zero)
            yield return progman;

        for (IntPtr ww = IntPtr.Zero; ; )
        {
            ww = Interop.FindWindowEx(IntPtr.Zero, ww, "WorkerW", null);
            if (ww == IntPtr.Zero) break;
            yield return ww;
        }
    }

    /// Notify the shell that the contents of <paramref name="folderPath"/> changed.
    private static void RefreshDesktopItems(string folderPath)
    {
        // SHCNF_PATHW expects a pointer to a wide string, so the path is copied into unmanaged
        // UTF-16 memory, which is freed in finally even if the call throws. The following
        // zero-event FLUSH call waits until queued notices have been processed.
        IntPtr ptr = Marshal.StringToHGlobalUni(folderPath);
        try
        {
            Interop.SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW, ptr, IntPtr.Zero);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }

        Interop.SHChangeNotify(0, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
    }

    // ----------------------------------------------------------
    // Meta file persistence
    // ----------------------------------------------------------
    /// <summary>
    /// Write the meta file and mark it hidden. An existing meta file is set to
    /// normal attributes first so it can be overwritten.
    /// </summary>
    private static void WriteMetaFile(string metaPath, IEnumerable<string> lines)
    {
        // File.WriteAllLines throws UnauthorizedAccessException on a file marked Hidden, which is
        // why the attributes are reset to Normal first. If the reset fails, the write reports the
        // real error to the caller; every caller in this class wraps the call in try/catch.
        if (File.Exists(metaPath))
        {
            try { File.SetAttributes(metaPath, FileAttributes.Normal); } catch { }
        }
        File.WriteAllLines(metaPath, lines);
        // Setting only Hidden replaces every other attribute the meta file had, such as ReadOnly.
        File.SetAttributes(metaPath, FileAttributes.Hidden);
    }

    /// <summary>
    /// CreateDirectory does nothing for an existing folder, so this both finds and creates the
    /// folder and always returns its full path.
    /// </summary>
    private static string EnsureDesktopFileContainer(string folder)
    {
        string path = Path.Combine(folder, DesktopFileContainerName);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string MapPathToVirtualCLSID(string path)
    {
        if (string.Equals(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            return "::{59031A47-3F72-44A7-89C5-5595FE6B30EE}";
        return path;
    }

    // ----------------------------------------------------------
    // ADD INSTANCE WITH DESKTOP ITEMS
    //
    // Hides the given desktop items into the "Desktop Items" container
    // folder and opens a frame on it if none exists yet.
    // ----------------------------------------------------------

    public void AddInstanceWithDesktopItems(List<string> items)
    {
        // All Desktop-items calls share one collection under %AppData%\obleTor\ContainerItems. The
        // existing-frame check runs before items are added, so repeated calls add to the frame
        // already showing that folder instead of opening a second one. This includes
        // CheckAndApplyAutoReframe after a restart. An empty list changes nothing.
        if (items.Count == 0) return;

        string containerRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", "ContainerItems");
        Directory.CreateDirectory(containerRoot);
        // The returned path is compared with each frame's Folder ignoring case. It has no trailing
        // separator, matching the trimmed Folder that AddInstanceWithFolder stores.
        string targetDir = FindOrCreateDesktopItemsSubfolder(containerRoot);

        bool recoverExistingInstance = Instances.Any(i =>
            string.Equals(i.Folder, targetDir, StringComparison.OrdinalIgnoreCase));

        CreateHiddenContainerInsideCollection(targetDir, items);

        // Create frame instance pointing straight at the container
        if (!recoverExistingInstance)
            AddInstanceWithFolder(targetDir, true);
    }

    /// <summary>
    /// Shared routine behind every "hide into container" path. It normalises the incoming paths,
    /// skips items already tracked in the collection's meta file, and creates one uniquely named
    /// .lnk per item. It hides Desktop originals and shell icons, then rewrites the meta file.
    /// Items outside the Desktop get only a link and no meta line, so no restore path ever touches
    /// their originals.
    /// </summary>
    private void CreateHiddenContainerInsideCollection(string collectionDir, List<string> items)
    {
        if (items.Count == 0) return;

        // Trimming happens before Distinct, so " C:\a.txt" and "c:\A.TXT" count as one item. After
        // that, the profile folder is mapped to its CLSID form.
        items = items
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        items = items.Select(MapPathToVirtualCLSID).ToList();

        // Shell namespace items first; only the first item per display name is kept.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // OrderByDescending on a bool puts true first, so "::{" and "shell:" items come before
        // file paths. The Where then keeps only the first item per display name, so when the
        // profile folder arrives both as a path and as "::{…}", the shell item wins. seenNames.Add
        // runs lazily inside ToList, in the sorted order.
        items = items
            .OrderByDescending(a => a.StartsWith("::{", StringComparison.Ordinal)
                                 || a.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
            .Where(a => seenNames.Add(GetShellDisplayName(a)))
            .ToList();

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        // Names already in use are collected without extensions, so an existing "Notes.lnk" or
        // folder "Notes" reserves "Notes". Each new link takes the first free name of "Notes",
        // "Notes (1)", "Notes (2)" and so on. That name is added to the set, so two new items with
        // the same display name in one call also get distinct names.
        HashSet<string> takenNames = new HashSet<string>(
            Directory.GetFileSystemEntries(collectionDir).Select(Path.GetFileNameWithoutExtension),
            StringComparer.OrdinalIgnoreCase);

        // Load existing meta so we can skip duplicates
        string metaPath = Path.Combine(collectionDir, DesktopMetaFileName);
        // existingMeta is a case-insensitive lookup of the lines already in the file. newMeta
        // starts as a copy of those lines and receives every line added below, so the rewritten
        // file keeps the old entries plus the new ones.
        HashSet<string> existingMeta = File.Exists(metaPath)
            ? new HashSet<string>(File.ReadAllLines(metaPath), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        List<string> newMeta = existingMeta.ToList();
        bool topLevelItemsChanged = false;

        foreach (var item in items)
        {
            bool isClsid = item.StartsWith("::{", StringComparison.Ordinal);
            bool isShellNamespace = !isClsid && item.StartsWith("shell:", StringComparison.OrdinalIgnoreCase);

            // Skip shell items that are already tracked.
            if (isClsid)
            {
                // For "::{20D04FE0-…}", Substring(3) drops "::{", TrimEnd strips the closing
                // brace, and braces are put back, so Guid.TryParse sees "{20D04FE0-…}". The
                // upper-case "{GUID}" is the form stored in meta lines, so finding it in any
                // existing line means the item is already in this collection.
                if (Guid.TryParse("{" + item.Substring(3).TrimEnd('}') + "}", out Guid existingGuid))
                {
                    string normClsid = "{" + existingGuid.ToString().ToUpperInvariant() + "}";
                    if (existingMeta.Any(e => e.Contains(normClsid)))
                        continue;
                }
            }
            else if (isShellNamespace
                     && existingMeta.Any(e => e.StartsWith("SHELLNS:" + item + "|", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            string baseName = SanitizeFileName(GetShellDisplayName(item));
            string finalName = baseName;
            int number = 1;
            while (takenNames.Contains(finalName)) finalName = $"{baseName} ({number++})";
            takenNames.Add(finalName);

            // Shell items are hidden through HideDesktopIcons with the refresh deferred; one
            // RefreshDesktopListView after the loop covers them all. If the CLSID does not parse,
            // the link is still created but nothing is hidden or recorded.
            if (isClsid)
            {
                string newLnkName = finalName + ".lnk";
                CreateShellItemLink(Path.Combine(collectionDir, newLnkName), item);
                if (Guid.TryParse("{" + item.Substring(3).TrimEnd('}') + "}", out Guid clsidGuid))
                {
                    string normalizedClsid = "{" + clsidGuid.ToString().ToUpperInvariant() + "}";
                    SetDesktopIconHidden(normalizedClsid, true, false);
                    newMeta.Add("CLSID:" + normalizedClsid + "|" + newLnkName);
                }
            }
            else if (isShellNamespace)
            {
                string newLnkName = finalName + ".lnk";
                CreateShellItemLink(Path.Combine(collectionDir, newLnkName), item);
                newMeta.Add("SHELLNS:" + item + "|" + newLnkName);
            }
            else if (File.Exists(item) || Directory.Exists(item))
            {
                // Items directly on the Desktop are hidden in place and linked.
                string dir = Path.GetDirectoryName(item);
                // Both the user Desktop and the all-users Desktop count. The parent folder is
                // compared as a string, so only direct children match; items in Desktop subfolders
                // only get a link here, unlike in ContainerItemIntoFrame, which moves them up
                // first.
                if (string.Equals(dir, desktopPath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(dir, commonDesktopPath, StringComparison.OrdinalIgnoreCase))
                {
                    bool isDir = Directory.Exists(item);
                    string linkName = finalName + ".lnk";
                    topLevelItemsChanged = true;

                    if (isDir)
                    {
                        // An existing HIDDEN-DIR line whose link file still exists means the
                        // folder is already in this collection, so it is skipped. A line whose
                        // link is gone is dropped from both sets and rebuilt, which repairs an
                        // entry whose .lnk was deleted.
                        var existing = existingMeta.FirstOrDefault(e => e.StartsWith("HIDDEN-DIR:" + item + "|", StringComparison.OrdinalIgnoreCase));
                        if (existing != null && File.Exists(Path.Combine(collectionDir, existing.Split('|').LastOrDefault() ?? "")))
                            continue;

                        if (existing != null) { existingMeta.Remove(existing); newMeta.Remove(existing); }
                        try
                        {
                            // The folder's attributes are replaced outright with
                            // Hidden|System|Directory, dropping any others such as ReadOnly; files
                            // inside keep theirs. A failure here is ignored, so the link and meta
                            // line are still created even for a folder that stayed visible.
                            File.SetAttributes(item, FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory);
                        }
                        catch { }
                        CreateShellItemLink(Path.Combine(collectionDir, linkName), item);
                        newMeta.Add("HIDDEN-DIR:" + item + "|" + linkName);
                    }
                    else
                    {
                        var existing = existingMeta.FirstOrDefault(e => e.StartsWith("HIDDEN-FILE:" + item + "|", StringComparison.OrdinalIgnoreCase));
                        if (existing != null && File.Exists(Path.Combine(collectionDir, existing.Split('|').LastOrDefault() ?? "")))
                            continue;

                        if (existing != null) { existingMeta.Remove(existing); newMeta.Remove(existing); }
                        try
                        {
                            // Unlike the folder case above, files OR the two flags onto their
                            // existing attributes, so bits such as ReadOnly survive. The restore
                            // paths can later clear just Hidden and System.
                            File.SetAttributes(item, File.GetAttributes(item) | FileAttributes.Hidden | FileAttributes.System);
                        }
                        catch { }
                        CreateShellItemLink(Path.Combine(collectionDir, linkName), item);
                        newMeta.Add("HIDDEN-FILE:" + item + "|" + linkName);
                    }
                }
                else
                {
                    // File/folder outside Desktop — just create a link
                    CreateShellItemLink(Path.Combine(collectionDir, finalName + ".lnk"), item);
                }
            }
            else
            {
                // Anything that is neither a shell path nor an existing file or folder, such as a
                // path that has vanished, still gets a link built from the raw string by
                // CreateShellItemLink.
                CreateShellItemLink(Path.Combine(collectionDir, finalName + ".lnk"), item);
            }
        }

        // Any CLSID line, old or new, triggers the icon-list refresh. Changes to Desktop files
        // need the separate folder notice.
        if (newMeta.Any(e => e.StartsWith("CLSID:", StringComparison.Ordinal))) RefreshDesktopListView();
        if (topLevelItemsChanged) RefreshDesktopItems(desktopPath);

        // Only lines with the four known prefixes survive, so blank or unknown lines from the old
        // file are dropped on rewrite. Nothing is written when the list is empty, which avoids
        // creating a meta file for a collection that only received plain links.
        var metaToWrite = newMeta.Where(e => e.StartsWith("CLSID:", StringComparison.Ordinal)
                                          || e.StartsWith("SHELLNS:", StringComparison.Ordinal)
                                          || e.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal)
                                          || e.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal)).ToList();
        if (metaToWrite.Count > 0)
        {
            try { WriteMetaFile(metaPath, metaToWrite); } catch { }
        }
    }

    /// <summary>
    /// Returns the first "Desktop Items*" subfolder (alphabetical order),
    /// creating "Desktop Items" if none exists yet.
    /// </summary>
    private static string FindOrCreateDesktopItemsSubfolder(string folder)
    {
        // The pattern matches names that begin "Desktop Items", such as "Desktop Items" and
        // "Desktop Items (2)". Sorting the full paths picks "…\Desktop Items" first because it is
        // a prefix of the other. The same name prefix is how UnhideAllNamedContainerItems,
        // InitInstances and SaveAutoReframeManifestAndRestore tell this collection apart from
        // named containers.
        string existing = Directory.GetDirectories(folder, "Desktop Items*")
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (existing != null) return existing;

        string dir = Path.Combine(folder, "Desktop Items");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Restore items from a container frame folder back to the Desktop:
    /// unhide tracked items, delete their links, move every other file and
    /// folder to the Desktop and delete the meta file.
    /// <paramref name="sendRefresh"/> allows callers to batch Desktop refreshes.
    /// </summary>
    public static void RestoreDesktopItemsFrame(string frameFolder, bool sendRefresh = true)
    {
        // A missing folder means there is nothing to restore. The method is static and reads only
        // the folder and its meta file, so RestoreAllContainerItemsStandalone can run it without
        // any loaded Instance.
        if (!Directory.Exists(frameFolder)) return;

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        var trackedLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // anyClsid and anyHidden make each of the two kinds of shell refresh run only when
        // something of that kind actually changed.
        bool anyClsid = false;
        bool anyHidden = false;

        // Phase 1: unhide everything tracked in the meta file
        if (File.Exists(metaPath))
        {
            foreach (var line in File.ReadAllLines(metaPath))
            {
                if (line.StartsWith("CLSID:", StringComparison.Ordinal))
                {
                    // The part before '|' is the CLSID as stored, already normalised, and is
                    // written back to HideDesktopIcons with value 0. The link name after '|' is
                    // remembered so that Phase 2 deletes that link instead of moving it.
                    string[] parts = line.Substring(6).Split('|');
                    SetDesktopIconHidden(parts[0], false, false);
                    if (parts.Length > 1) trackedLinks.Add(parts[1]);
                    anyClsid = true;
                }
                else if (line.StartsWith("SHELLNS:", StringComparison.Ordinal))
                {
                    string[] parts = line.Substring(8).Split('|');
                    if (parts.Length > 1) trackedLinks.Add(parts[1]);
                }
                else if (line.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal))
                {
                    string[] parts = line.Substring(12).Split('|');
                    string rawPath = parts[0];
                    // When the file is where the meta line says, only Hidden and System are
                    // cleared and all other bits stay. Otherwise, the file is looked for by name
                    // inside the DesktopFileContainerName folder on the Desktop and moved back to
                    // the recorded path.
                    if (File.Exists(rawPath))
                    {
                        try
                        {
                            File.SetAttributes(rawPath, File.GetAttributes(rawPath) & ~(FileAttributes.Hidden | FileAttributes.System));
                            anyHidden = true;
                        }
                        catch { }
                    }
                    else
                    {
                        string legacyContainer = Path.Combine(desktopPath, DesktopFileContainerName);
                        if (Directory.Exists(legacyContainer))
                        {
                            // That folder's attributes are reset to Normal before the file is
                            // moved out. A failed move, for example when a file already sits at
                            // the target, is ignored.
                            try { File.SetAttributes(legacyContainer, FileAttributes.Normal); } catch { }
                            string legacyPath = Path.Combine(legacyContainer, Path.GetFileName(rawPath));
                            try
                            {
                                if (File.Exists(legacyPath))
                                {
                                    File.Move(legacyPath, rawPath);
                                    anyHidden = true;
                                }
                            }
                            catch { }
                        }
                    }
                    if (parts.Length > 1) trackedLinks.Add(parts[1]);
                }
                else if (line.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal))
                {
                    string[] parts = line.Substring(11).Split('|');
                    string rawPath = parts[0];
                    try
                    {
                        if (Directory.Exists(rawPath))
                        {
                            // Directories get Normal, which clears all their attribute bits, not
                            // only Hidden and System. If the recorded folder is gone, a directory
                            // at the recorded path plus the ".{21EC2020-…}" suffix is renamed back
                            // to the recorded path.
                            File.SetAttributes(rawPath, FileAttributes.Normal);
                            anyHidden = true;
                        }
                        else
                        {
                            string legacyPath = rawPath + ".{21EC2020-3AEA-1069-A2DD-08002B30309D}";
                            if (Directory.Exists(legacyPath))
                            {
                                File.SetAttributes(legacyPath, FileAttributes.Normal);
                                Directory.Move(legacyPath, rawPath);
                                anyHidden = true;
                            }
                        }
                    }
                    catch { }
                    if (parts.Length > 1) trackedLinks.Add(parts[1]);
                }
            }
        }

        // With sendRefresh false, callers that restore several folders, such as
        // SaveAutoReframeManifestAndRestore and SweepOrphanedContainerFolders, send one pair of
        // refreshes themselves after their loop.
        if (sendRefresh && anyClsid)
            RefreshDesktopListView();
        if (sendRefresh && anyHidden)
            RefreshDesktopItems(desktopPath);

        // Phase 2: delete tracked links, move other real files back to the Desktop
        foreach (var file in Directory.GetFiles(frameFolder, "*", System.IO.SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(file);
            if (name.Equals(DesktopMetaFileName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (trackedLinks.Contains(name))
            {
                try { File.Delete(file); } catch { }
            }
            else if (!Path.GetExtension(name).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                string destination = MakeCollisionFreeDestination(Path.Combine(desktopPath, name), false);
                try { File.Move(file, destination); } catch { }
            }
        }

        // Every subfolder is moved to the Desktop, with " (1)", " (2)" and so on appended while a
        // file or directory of that name exists (MakeCollisionFreeDestination, as for the files
        // above), and copied when the Desktop is on another drive. A failed move leaves the folder
        // where it is.
        foreach (var dir in Directory.GetDirectories(frameFolder))
        {
            string destination = MakeCollisionFreeDestination(Path.Combine(desktopPath, Path.GetFileName(dir)), true);
            try { MoveDirectoryAcrossVolumes(dir, destination); } catch { }
        }

        try
        {
            // The DesktopFileContainerName folder on the Desktop is deleted only once it is empty,
            // after its attributes are reset; a non-empty one stays.
            string legacyContainer = Path.Combine(desktopPath, DesktopFileContainerName);
            if (Directory.Exists(legacyContainer))
            {
                File.SetAttributes(legacyContainer, FileAttributes.Normal);
                if (Directory.GetFileSystemEntries(legacyContainer).Length == 0)
                    Directory.Delete(legacyContainer);
            }
        }
        catch { }

        // The meta file is deleted last, so if anything above stops the method, the record stays
        // for a later restore to retry.
        try { if (File.Exists(metaPath)) File.Delete(metaPath); } catch { }
    }

    /// <summary>
    /// Hide or unhide every item tracked in a container folder's meta file,
    /// without moving anything.
    /// </summary>
    private static void SetContainerItemsHidden(string folder, bool hidden, bool refresh = true)
    {
        // SHELLNS lines are ignored because those items never had a Desktop icon hidden. Only
        // CLSID, HIDDEN-FILE and HIDDEN-DIR entries are flipped, and nothing is moved or deleted.
        string metaPath = Path.Combine(folder, DesktopMetaFileName);
        if (!File.Exists(metaPath)) return;

        bool anyClsid = false;
        bool anyFileSystem = false;
        foreach (var line in File.ReadAllLines(metaPath))
        {
            if (line.StartsWith("CLSID:", StringComparison.Ordinal))
            {
                SetDesktopIconHidden(line.Substring(6).Split('|')[0], hidden, false);
                anyClsid = true;
            }
            else if (line.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal))
            {
                string path = line.Substring(12).Split('|')[0];
                if (File.Exists(path))
                {
                    try
                    {
                        var attrs = File.GetAttributes(path);
                        File.SetAttributes(path, hidden
                            ? attrs | FileAttributes.Hidden | FileAttributes.System
                            : attrs & ~(FileAttributes.Hidden | FileAttributes.System));
                        anyFileSystem = true;
                    }
                    catch { }
                }
            }
            else if (line.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal))
            {
                string path = line.Substring(11).Split('|')[0];
                if (Directory.Exists(path))
                {
                    try
                    {
                        // Directories get exactly Directory, or Directory|Hidden|System, so any
                        // other attribute the folder had is dropped in both directions.
                        File.SetAttributes(path, hidden
                            ? FileAttributes.Directory | FileAttributes.Hidden | FileAttributes.System
                            : FileAttributes.Directory);
                        anyFileSystem = true;
                    }
                    catch { }
                }
            }
        }

        if (refresh && anyClsid)
            RefreshDesktopListView();
        if (refresh && anyFileSystem)
            RefreshDesktopItems(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
    }

    /// <summary>
    /// Named containers are all folders whose name does not start with "Desktop Items". This
    /// unhides their tracked items in place without touching links or meta files, and InitInstances
    /// hides them again when it creates the windows. anyUnhidden is set for every such frame, even
    /// one without a meta file, so the two refreshes are sent once at the end.
    /// </summary>
    public void UnhideAllNamedContainerItems()
    {
        bool anyUnhidden = false;
        foreach (var instance in Instances)
        {
            if (!string.IsNullOrEmpty(instance.Folder)
                && !Path.GetFileName(instance.Folder).StartsWith("Desktop Items", StringComparison.OrdinalIgnoreCase))
            {
                SetContainerItemsHidden(instance.Folder, false, false);
                anyUnhidden = true;
            }
        }

        if (anyUnhidden)
        {
            RefreshDesktopListView();
            RefreshDesktopItems(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }
    }

    // Rename the original item of a container link, repoint the link and
    // update the meta entry.
    public static bool RenameDesktopItem(string frameFolder, string lnkFileName, string newName, out string newLnkFileName)
    {
        // Only HIDDEN-FILE and HIDDEN-DIR entries can be renamed, since only they have a real
        // original. The original is renamed inside its own folder, the link is re-pointed and
        // saved, the link file is renamed, and the meta line is rewritten. The method returns
        // false before changing anything when the meta file, line or original is missing, or when
        // the move fails.
        newLnkFileName = lnkFileName;
        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        string dotLnkPath = Path.Combine(frameFolder, lnkFileName);

        // Each step is appended, with a time stamp, to obletor_rename.log in the temp folder, so a
        // failed rename can be traced afterwards.
        string log = Path.Combine(Path.GetTempPath(), "obletor_rename.log");
        void Log(string m) => File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {m}\n");

        Log($"RenameDesktopItem: lnk={lnkFileName} newName={newName}");

        if (!File.Exists(metaPath)) { Log("FAIL: no meta"); return false; }

        var lines = File.ReadAllLines(metaPath).ToList();
        // Lines are matched by their "|link" suffix ignoring case, so the link's file name is the
        // key into the meta file.
        string matchLine = lines.FirstOrDefault(l => l.EndsWith("|" + lnkFileName, StringComparison.OrdinalIgnoreCase));
        Log($"matchLine={matchLine ?? "NULL"}");
        if (matchLine == null) return false;

        bool isDir = matchLine.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal);
        bool isFile = matchLine.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal);
        if (!isDir && !isFile) { Log("FAIL: unknown prefix"); return false; }

        string originalPath = matchLine.Substring(isDir ? 11 : 12).Split('|')[0];
        Log($"originalPath={originalPath} isDir={isDir} isFile={isFile}");
        Log($"DirExists={Directory.Exists(originalPath)} FileExists={File.Exists(originalPath)}");

        if (isDir && !Directory.Exists(originalPath)) { Log("FAIL: dir not found"); return false; }
        if (isFile && !File.Exists(originalPath)) { Log("FAIL: file not found"); return false; }

        // newName is used as the complete new file name and nothing is added to it, so renaming
        // "a.txt" to "b" gives a file named "b" with no extension.
        string newPath = Path.Combine(Path.GetDirectoryName(originalPath), newName);
        Log($"Moving {originalPath} -> {newPath}");
        try
        {
            if (isDir) Directory.Move(originalPath, newPath);
            else       File.Move(originalPath, newPath);
        }
        catch (Exception ex) { Log($"FAIL Move: {ex.Message}"); return false; }

        // Repoint the container link to the renamed item
        try
        {
            // Re-pointing uses the shell link COM object through IShellLinkW: the existing .lnk is
            // loaded, SetPath is given the new location, and the result is saved over the old
            // file. Errors are ignored, and the rename of the original is kept either way. It is a
            // method of its own, so the window's COM types are loaded only when it runs.
            static void Repoint(string dotLnkPath, string newPath)
            {
                var sl = (obleTorWindow.IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
                ((obleTorWindow.IPersistFile)sl).Load(dotLnkPath, 0);
                sl.SetPath(newPath);
                ((obleTorWindow.IPersistFile)sl).Save(dotLnkPath, true);
            }
            Repoint(dotLnkPath, newPath);
        }
        catch { }

        // If renaming the link file fails, newLnkFileName falls back to the old name, so the out
        // value and the meta line both name the link that actually exists. Example: renaming the
        // target of "Notes.lnk" to "Ideas.txt" gives "Ideas.txt.lnk".
        newLnkFileName = newName + ".lnk";
        string newDotLnk = Path.Combine(frameFolder, newLnkFileName);
        try { File.Move(dotLnkPath, newDotLnk); }
        catch { newLnkFileName = lnkFileName; }

        // The line is replaced at its old index, so the order of entries in the meta file is kept.
        int idx = lines.IndexOf(matchLine);
        string prefix = isDir ? "HIDDEN-DIR:" : "HIDDEN-FILE:";
        if (idx >= 0) lines[idx] = prefix + newPath + "|" + newLnkFileName;
        try { WriteMetaFile(metaPath, lines); } catch { }

        return true;
    }

    // Remove an item from the container and send the ORIGINAL file or
    // folder to the Recycle Bin.
    public static void DeleteContainedItemOriginal(string frameFolder, string lnkFileName)
    {
        // The meta line is removed and saved before the original is recycled. When it was the last
        // line, the meta file itself is deleted. Only an IOException while reading ends the method
        // early.
        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        List<string> lines;
        try
        {
            if (!File.Exists(metaPath)) return;
            lines = File.ReadAllLines(metaPath).ToList();
        }
        catch (IOException) { return; }

        string matchLine = lines.FirstOrDefault(l => l.EndsWith("|" + lnkFileName, StringComparison.OrdinalIgnoreCase));
        if (matchLine == null) return;
        lines.Remove(matchLine);
        try { if (lines.Count > 0) WriteMetaFile(metaPath, lines); else File.Delete(metaPath); } catch { }

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        bool changedDesktop = false;
        if (matchLine.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal))
        {
            string rawPath = matchLine.Substring(12).Split('|')[0];
            if (File.Exists(rawPath))
            {
                // Attributes are reset to Normal first, and then Microsoft.VisualBasic's
                // FileSystem sends the item to the Recycle Bin, showing only error dialogs.
                // changedDesktop is set only when the recycle call returns.
                try { File.SetAttributes(rawPath, FileAttributes.Normal); } catch { }
                try { FileSystem.DeleteFile(rawPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); changedDesktop = true; } catch { }
            }
        }
        else if (matchLine.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal))
        {
            string rawPath = matchLine.Substring(11).Split('|')[0];
            if (Directory.Exists(rawPath))
            {
                try { File.SetAttributes(rawPath, FileAttributes.Normal); } catch { }
                try { FileSystem.DeleteDirectory(rawPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); changedDesktop = true; } catch { }
            }
        }
        else if (matchLine.StartsWith("CLSID:", StringComparison.Ordinal))
        {
            // Shell items cannot be recycled, so the CLSID case only makes the icon visible on the
            // Desktop again and refreshes the icon list straight away.
            SetDesktopIconHidden(matchLine.Substring(6).Split('|')[0], false, false);
            RefreshDesktopListView();
        }

        if (changedDesktop) RefreshDesktopItems(desktopPath);
    }

    // Remove an item from the container and make it visible on the Desktop again.
    public static void UncontainSingleItem(string frameFolder, string lnkFileName)
    {
        // Reverses one entry. It unhides the original or the shell icon, drops the entry's meta
        // line (deleting the meta file when it was the last), deletes the container's link, then
        // removes a same-named link lying on the Desktop. Unlike RestoreDesktopItemsFrame, nothing
        // is moved back.
        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        string dotLnkPath = Path.Combine(frameFolder, lnkFileName);
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        bool refreshClsidListView = false;
        bool changedDesktop = false;
        string restoredTarget = null;

        if (File.Exists(metaPath))
        {
            var lines = File.ReadAllLines(metaPath).ToList();
            var matchLine = lines.FirstOrDefault(l => l.EndsWith("|" + lnkFileName, StringComparison.OrdinalIgnoreCase));
            if (matchLine != null)
            {
                if (matchLine.StartsWith("CLSID:", StringComparison.Ordinal))
                {
                    SetDesktopIconHidden(matchLine.Substring(6).Split('|')[0], false, false);
                    refreshClsidListView = true;
                }
                else if (matchLine.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal))
                {
                    string rawPath = matchLine.Substring(12).Split('|')[0];
                    try
                    {
                        if (File.Exists(rawPath))
                        {
                            // Only Hidden and System are cleared. restoredTarget keeps the
                            // original's path so the Desktop-link cleanup below cannot delete it
                            // when the original is itself a .lnk carrying the container link's
                            // name.
                            var attrs = File.GetAttributes(rawPath);
                            File.SetAttributes(rawPath, attrs & ~(FileAttributes.Hidden | FileAttributes.System));
                            restoredTarget = rawPath;
                            changedDesktop = true;
                        }
                    }
                    catch { }
                }
                else if (matchLine.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal))
                {
                    string rawPath = matchLine.Substring(11).Split('|')[0];
                    try
                    {
                        if (Directory.Exists(rawPath))
                        {
                            File.SetAttributes(rawPath, FileAttributes.Normal);
                            changedDesktop = true;
                        }
                        else
                        {
                            string legacyPath = rawPath + ".{21EC2020-3AEA-1069-A2DD-08002B30309D}";
                            if (Directory.Exists(legacyPath))
                            {
                                File.SetAttributes(legacyPath, FileAttributes.Normal);
                                Directory.Move(legacyPath, rawPath);
                                changedDesktop = true;
                            }
                        }
                    }
                    catch { }
                }
                lines.Remove(matchLine);
                try { if (lines.Count > 0) WriteMetaFile(metaPath, lines); else File.Delete(metaPath); } catch { }
            }
        }

        try { if (File.Exists(dotLnkPath)) File.Delete(dotLnkPath); } catch { }

        // Remove a leftover same-named link on the Desktop unless it is the restored item itself.
        string desktopLink = Path.Combine(desktopPath, lnkFileName);
        if (File.Exists(desktopLink) && !string.Equals(desktopLink, restoredTarget, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(desktopLink); } catch { }
        }

        if (refreshClsidListView) RefreshDesktopListView();
        if (changedDesktop) RefreshDesktopItems(desktopPath);
    }

    /// <summary>
    /// Put a single item into a container frame. Desktop items are hidden and
    /// linked; items elsewhere are moved into the frame folder; shell items
    /// without a file system path and drive roots get a link only.
    /// </summary>
    public static void ContainerItemIntoFrame(string frameFolder, string filePath)
    {
        // Mapping comes first, so the profile folder is handled as a shell item. There are three
        // outcomes. Shell CLSID items get a link plus a HideDesktopIcons entry. Items on the
        // Desktop, or moved up to it, are hidden in place with a link and meta line. Other
        // existing items, drive roots aside, are physically moved into the frame folder.
        filePath = MapPathToVirtualCLSID(filePath);

        if (filePath.StartsWith("::{", StringComparison.Ordinal))
        {
            // Substring(2) leaves "{GUID}", which Guid.TryParse accepts with braces. A CLSID
            // already listed in the meta file is left alone, so dropping the same shell item twice
            // creates no second link.
            if (Guid.TryParse(filePath.Substring(2), out Guid clsidGuid))
            {
                string normalizedClsid = "{" + clsidGuid.ToString().ToUpperInvariant() + "}";
                string clsidMetaPath = Path.Combine(frameFolder, DesktopMetaFileName);
                bool alreadyTracked = File.Exists(clsidMetaPath)
                    && File.ReadAllLines(clsidMetaPath).Any(l => l.StartsWith("CLSID:" + normalizedClsid + "|", StringComparison.OrdinalIgnoreCase));
                if (!alreadyTracked)
                {
                    string clsidBaseName = SanitizeFileName(GetShellDisplayName(filePath));
                    var clsidTakenNames = new HashSet<string>(
                        Directory.GetFileSystemEntries(frameFolder).Select(Path.GetFileNameWithoutExtension),
                        StringComparer.OrdinalIgnoreCase);
                    string clsidFinalName = clsidBaseName;
                    int clsidNum = 1;
                    while (clsidTakenNames.Contains(clsidFinalName)) clsidFinalName = $"{clsidBaseName} ({clsidNum++})";
                    string clsidLnkName = clsidFinalName + ".lnk";
                    CreateShellItemLink(Path.Combine(frameFolder, clsidLnkName), filePath);
                    HideCLSIDAndUpdateMeta(frameFolder, normalizedClsid, clsidLnkName);
                }
            }
            return;
        }

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        HashSet<string> existingMeta = File.Exists(metaPath)
            ? new HashSet<string>(File.ReadAllLines(metaPath), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        List<string> newMeta = existingMeta.ToList();

        string baseName = SanitizeFileName(GetShellDisplayName(filePath));
        var takenNames = new HashSet<string>(
            Directory.GetFileSystemEntries(frameFolder).Select(Path.GetFileNameWithoutExtension),
            StringComparer.OrdinalIgnoreCase);
        string finalName = baseName;
        int number = 1;
        while (takenNames.Contains(finalName)) finalName = $"{baseName} ({number++})";
        string lnkName = finalName + ".lnk";
        string lnkPath = Path.Combine(frameFolder, lnkName);

        string parentDir = Path.GetDirectoryName(filePath);
        bool onDesktop = string.Equals(parentDir, desktopPath, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(parentDir, commonDesktopPath, StringComparison.OrdinalIgnoreCase);

        // Items nested below the Desktop are first moved to the Desktop itself.
        if (!onDesktop && (File.Exists(filePath) || Directory.Exists(filePath)))
        {
            // A path counts as below the Desktop only when a separator follows the Desktop path,
            // so "…\Desktop2\x" does not match "…\Desktop". Such items are moved up to the user
            // Desktop and then treated as Desktop items. If that move fails, they fall through to
            // the branch that moves them into the frame folder.
            bool belowDesktop = parentDir != null
                && (parentDir.StartsWith(desktopPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || parentDir.StartsWith(commonDesktopPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            if (belowDesktop)
            {
                string destination = Path.Combine(desktopPath, Path.GetFileName(filePath));
                try
                {
                    if (File.Exists(filePath)) File.Move(filePath, destination);
                    else Directory.Move(filePath, destination);
                    filePath = destination;
                    onDesktop = true;
                }
                catch { }
            }
        }

        bool hiddenChanged = false;
        if (onDesktop && Directory.Exists(filePath))
        {
            var existing = existingMeta.FirstOrDefault(e => e.StartsWith("HIDDEN-DIR:" + filePath + "|", StringComparison.OrdinalIgnoreCase));
            // Skipped when the item is already tracked and its link still exists, as in
            // CreateHiddenContainerInsideCollection. A stale line whose link is gone is replaced.
            if (!(existing != null && File.Exists(Path.Combine(frameFolder, existing.Split('|').LastOrDefault() ?? ""))))
            {
                if (existing != null) { existingMeta.Remove(existing); newMeta.Remove(existing); }
                try { File.SetAttributes(filePath, FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory); } catch { }
                CreateShellItemLink(lnkPath, filePath);
                newMeta.Add("HIDDEN-DIR:" + filePath + "|" + lnkName);
                hiddenChanged = true;
            }
        }
        else if (onDesktop && File.Exists(filePath))
        {
            var existing = existingMeta.FirstOrDefault(e => e.StartsWith("HIDDEN-FILE:" + filePath + "|", StringComparison.OrdinalIgnoreCase));
            if (!(existing != null && File.Exists(Path.Combine(frameFolder, existing.Split('|').LastOrDefault() ?? ""))))
            {
                if (existing != null) { existingMeta.Remove(existing); newMeta.Remove(existing); }
                try { File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden | FileAttributes.System); } catch { }
                CreateShellItemLink(lnkPath, filePath);
                newMeta.Add("HIDDEN-FILE:" + filePath + "|" + lnkName);
                hiddenChanged = true;
            }
        }
        else if (parentDir != null && (Directory.Exists(filePath) || File.Exists(filePath)))
        {
            bool isDir = Directory.Exists(filePath);
            // TrimEnd removes a trailing separator so GetFileName sees the last segment. For a
            // Recycle Bin "$R…" entry, the original name is recovered.
            // MakeCollisionFreeDestination then appends " (n)" if the frame folder already holds
            // that name.
            string originalName = ResolveRecycleBinOriginalName(filePath.TrimEnd(Path.DirectorySeparatorChar));
            string destination = MakeCollisionFreeDestination(Path.Combine(frameFolder, originalName), isDir);
            try
            {
                if (isDir) MoveDirectoryAcrossVolumes(filePath, destination);
                else File.Move(filePath, destination);
            }
            catch { }
        }
        else
        {
            // The item does not exist as a file or folder, for example a "shell:" path, or it is a
            // drive root, which cannot be moved. Only a link is made here, and no meta line is
            // written for it.
            CreateShellItemLink(lnkPath, filePath);
        }

        var metaToWrite = newMeta.Where(e => e.StartsWith("CLSID:", StringComparison.Ordinal)
                                          || e.StartsWith("SHELLNS:", StringComparison.Ordinal)
                                          || e.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal)
                                          || e.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal)).ToList();
        if (metaToWrite.Count > 0)
        {
            try { WriteMetaFile(metaPath, metaToWrite); } catch { }
        }

        if (hiddenChanged) RefreshDesktopItems(desktopPath);
    }

    /// <summary>
    /// Returns the path unchanged when it is free; otherwise counts up from 1, checking both files
    /// and directories. "C:\F\Report.docx" becomes "C:\F\Report (1).docx", then "(2)" and so on.
    /// For a directory the whole name is the base, so "My.Project" becomes "My.Project (1)" instead
    /// of being split at the dot.
    /// </summary>
    public static string MakeCollisionFreeDestination(string destPath, bool isDir)
    {
        if (!File.Exists(destPath) && !Directory.Exists(destPath))
            return destPath;

        string dir = Path.GetDirectoryName(destPath);
        string name = Path.GetFileName(destPath.TrimEnd(Path.DirectorySeparatorChar));
        string baseName = isDir ? name : Path.GetFileNameWithoutExtension(name);
        string extension = isDir ? "" : Path.GetExtension(name);
        int number = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(dir, $"{baseName} ({number++}){extension}");
        } while (File.Exists(candidate) || Directory.Exists(candidate));
        return candidate;
    }

    /// <summary>
    /// Move a directory tree, falling back to copy + delete when
    /// <see cref="Directory.Move"/> fails (e.g. across volumes).
    /// </summary>
    public static void MoveDirectoryAcrossVolumes(string sourceDir, string destDir)
    {
        try
        {
            // Directory.Move throws IOException across volumes, and also for other I/O failures
            // such as an existing destination. In every such case the tree is copied and the
            // source deleted. Other exception types, and errors raised during the fallback, reach
            // the caller.
            Directory.Move(sourceDir, destDir);
        }
        catch (IOException)
        {
            CopyDirectoryRecursive(sourceDir, destDir);
            Directory.Delete(sourceDir, true);
        }
    }

    /// <summary>
    /// Depth-first copy: creates the target, copies files without overwriting (File.Copy throws if
    /// a file already exists), then recurses into each subfolder.
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
            File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), false);
        foreach (var dir in Directory.GetDirectories(sourceDir))
            CopyDirectoryRecursive(dir, Path.Combine(destDir, Path.GetFileName(dir)));
    }

    /// <summary>
    /// Hide a shell namespace item by its CLSID, track it in meta,
    /// and notify the shell so the ListView updates.
    /// </summary>
    public static void HideCLSIDAndUpdateMeta(string frameFolder, string clsid, string lnkFileName)
    {
        // The icon is hidden before the meta line is written, and the line is appended only when
        // an identical one, ignoring case, is not already present. The refresh runs every time,
        // even when the entry already existed.
        SetDesktopIconHidden(clsid, true, false);

        string metaPath = Path.Combine(frameFolder, DesktopMetaFileName);
        var metaLines = File.Exists(metaPath) ? File.ReadAllLines(metaPath).ToList() : new List<string>();
        string clsidEntry = "CLSID:" + clsid + "|" + lnkFileName;
        if (!metaLines.Any(l => l.Equals(clsidEntry, StringComparison.OrdinalIgnoreCase)))
        {
            metaLines.Add(clsidEntry);
            try { WriteMetaFile(metaPath, metaLines); } catch { }
        }

        RefreshDesktopListView();
    }

    // ==========================================================
    // AUTO-REFRAME
    // ==========================================================

    public void SaveAutoReframeManifestAndRestore()
    {
        // Restores every "Desktop Items*" collection and records what each one held, so that
        // CheckAndApplyAutoReframe can put the same items back into a container on the next run.
        // CLSID lines become "::{GUID}" again; SHELLNS, HIDDEN-FILE and HIDDEN-DIR lines give
        // their raw path. Each folder's meta file is read before RestoreDesktopItemsFrame deletes
        // it.
        string itemsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "ContainerItems");
        if (!Directory.Exists(itemsRoot)) return;

        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var targets = new List<string>();
        bool anyFrame = false;
        foreach (var dir in Directory.GetDirectories(itemsRoot, "Desktop Items*"))
        {
            anyFrame = true;
            string metaPath = Path.Combine(dir, DesktopMetaFileName);
            if (File.Exists(metaPath))
            {
                foreach (var line in File.ReadAllLines(metaPath))
                {
                    if (line.StartsWith("CLSID:", StringComparison.Ordinal))
                        targets.Add("::" + line.Substring(6).Split('|')[0]);
                    else if (line.StartsWith("SHELLNS:", StringComparison.Ordinal))
                        targets.Add(line.Substring(8).Split('|')[0]);
                    else if (line.StartsWith("HIDDEN-FILE:", StringComparison.Ordinal))
                        targets.Add(line.Substring(12).Split('|')[0]);
                    else if (line.StartsWith("HIDDEN-DIR:", StringComparison.Ordinal))
                        targets.Add(line.Substring(11).Split('|')[0]);
                }
            }
            RestoreDesktopItemsFrame(dir, false);
        }
        // Refreshes are sent once for all folders, because each restore above passed sendRefresh
        // false.
        if (anyFrame)
        {
            RefreshDesktopListView();
            RefreshDesktopItems(desktopPath);
        }

        if (targets.Count > 0)
        {
            // Distinct drops targets repeated across folders. With nothing tracked, no manifest is
            // written.
            File.WriteAllLines(AutoReframeManifestPath, targets.Distinct().ToList());
        }
    }

    public void CheckAndApplyAutoReframe()
    {
        // The manifest is deleted before the items are re-contained, so the same list is never
        // applied twice, even if AddInstanceWithDesktopItems throws. Blank lines are ignored. All
        // targets go into the single "Desktop Items" collection, reusing its frame when one
        // already shows that folder.
        if (!File.Exists(AutoReframeManifestPath))
            return;

        List<string> targets = File.ReadAllLines(AutoReframeManifestPath)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .ToList();

        File.Delete(AutoReframeManifestPath);

        if (targets.Count > 0)
        {
            AddInstanceWithDesktopItems(targets);
        }
    }

    // ==========================================================
    // HELPERS
    // ==========================================================

    /// <summary>
    /// Resolve the original file name of an item sitting in the Recycle Bin
    /// by reading its companion <c>$I</c> file. Returns the item's own file
    /// name if it isn't a bin entry or can't be resolved.
    /// </summary>
    public static string ResolveRecycleBinOriginalName(string path)
    {
        // A Recycle Bin entry is recognised by a "$R" name inside a path containing
        // "$Recycle.Bin"; its info file has the same name with "$I" in place of "$R". The info
        // file's first 8 bytes hold a format number. For 2, a 4-byte character count at offset 24
        // is followed by that many UTF-16 characters from offset 28. For 1, a fixed field of 260
        // UTF-16 characters (520 bytes) at offset 24 holds the path up to its first null.
        string fileName = Path.GetFileName(path);
        try
        {
            string dir = Path.GetDirectoryName(path);
            if (dir == null || !fileName.StartsWith("$R", StringComparison.OrdinalIgnoreCase))
                return fileName;
            if (dir.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) < 0)
                return fileName;

            string infoPath = Path.Combine(dir, "$I" + fileName.Substring(2));
            if (!File.Exists(infoPath))
                return fileName;

            byte[] data = File.ReadAllBytes(infoPath);
            if (data.Length < 24)
                return fileName;

            long version = BitConverter.ToInt64(data, 0);
            string originalPath;
            if (version == 2 && data.Length >= 28)
            {
                int charCount = BitConverter.ToInt32(data, 24);
                int byteCount = charCount * 2;
                // Example: a count of 20 needs 40 bytes after offset 28, so the file must be at
                // least 68 bytes long. A non-positive count or a shorter file falls back to the
                // entry's own name.
                if (charCount <= 0 || data.Length < 28 + byteCount)
                    return fileName;
                originalPath = Encoding.Unicode.GetString(data, 28, byteCount).TrimEnd('\0');
            }
            else if (version == 1 && data.Length >= 544)
            {
                originalPath = Encoding.Unicode.GetString(data, 24, 520).Split('\0')[0];
            }
            else
            {
                return fileName;
            }

            // Only the last segment of the stored path is returned, so "C:\Docs\plan.txt" yields
            // "plan.txt". An empty result also falls back, as does any exception.
            string originalName = Path.GetFileName(originalPath);
            return string.IsNullOrEmpty(originalName) ? fileName : originalName;
        }
        catch
        {
            return fileName;
        }
    }

    private static string GetShellDisplayName(string path)
    {
        File.AppendAllText(_shellLinkLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] GetShellDisplayName({path})\n");
        if (path.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0)
            return ResolveRecycleBinOriginalName(path);

        try
        {
            using (var shellObject = Microsoft.WindowsAPICodePack.Shell.ShellObject.FromParsingName(path))
            {
                string name = shellObject.Name ?? Path.GetFileName(path);
                File.AppendAllText(_shellLinkLogPath, "  → \"" + name + "\"\n");
                return name;
            }
        }
        catch (Exception ex)
        {
            string fallback = string.IsNullOrEmpty(Path.GetFileName(path)) ? path : Path.GetFileName(path);
            File.AppendAllText(_shellLinkLogPath, $"  THREW: {ex.Message} → fallback \"{fallback}\"\n");
            return fallback;
        }
    }

    /// <summary>Sanitize a name for use as a Windows file name.</summary>
    internal static string SanitizeFileName(string name)
    {
        // Each character that Windows forbids in file names is replaced one for one by '_', so
        // "Q1: plan?" becomes "Q1_ plan_". Leading and trailing spaces are then trimmed. Display
        // names pass through here before becoming link names.
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (char ch in name)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Create a .lnk shortcut pointing to a shell item. The item's PIDL is used
    /// when it can be parsed, otherwise the plain path.
    /// </summary>
    private static void CreateShellItemLink(string lnkPath, string sourcePath)
    {
        // The source is parsed into a PIDL with SHParseDisplayName and stored in the link, so
        // "::{GUID}" and "shell:" items without a file path can be linked. When parsing fails or
        // SetIDList throws, the raw string is used as the target path. Every failure is logged and
        // swallowed, so callers always continue, possibly with no link on disk.
        IntPtr pidl = IntPtr.Zero;
        try
        {
            File.AppendAllText(_shellLinkLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] CreateShellItemLink start: lnk={lnkPath} src={sourcePath}\n");
            // Creates the COM object registered for this CLSID and uses it through IShellLinkW and
            // IPersistFile. A null type means the class could not be found, and the method returns
            // without creating anything.
            Type shellLinkType = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"));
            if (shellLinkType == null)
            {
                File.AppendAllText(_shellLinkLogPath, "  shellLinkType null\n");
                return;
            }

            var link = (obleTorWindow.IShellLinkW)Activator.CreateInstance(shellLinkType);
            int hr = Interop.SHParseDisplayName(sourcePath, IntPtr.Zero, out pidl, 0u, out uint _);
            File.AppendAllText(_shellLinkLogPath, $"  SHParseDisplayName hr=0x{hr:X8} pidl={pidl}\n");
            if (hr == 0 && pidl != IntPtr.Zero)
            {
                try
                {
                    link.SetIDList(pidl);
                    File.AppendAllText(_shellLinkLogPath, "  SetIDList OK\n");
                }
                catch (Exception ex)
                {
                    File.AppendAllText(_shellLinkLogPath, "  SetIDList FAILED (" + ex.Message + "), falling back to SetPath\n");
                    link.SetPath(sourcePath);
                }
            }
            else
            {
                link.SetPath(sourcePath);
            }

            ((obleTorWindow.IPersistFile)link).Save(lnkPath, true);
            try
            {
                // Ensures the saved link itself carries neither Hidden nor System; a failure here
                // is ignored.
                File.SetAttributes(lnkPath, File.GetAttributes(lnkPath) & ~(FileAttributes.Hidden | FileAttributes.System));
            }
            catch { }
            File.AppendAllText(_shellLinkLogPath, $"  persist.Save OK → {lnkPath} attrs={File.GetAttributes(lnkPath)}\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(_shellLinkLogPath, $"  EXCEPTION: {ex.Message}\n{ex.StackTrace}\n");
        }
        finally
        {
            // The PIDL from SHParseDisplayName is freed with CoTaskMemFree in finally, whichever
            // path the method took after it was set.
            if (pidl != IntPtr.Zero)
                Interop.CoTaskMemFree(pidl);
        }
    }

    public void AddInstanceWithFolder(string folderPath, bool isContainer = false)
    {
        // The frame is named after the folder's last segment; trailing slashes are trimmed first,
        // so "D:\Photos\" gives "Photos". A drive root such as "D:\" trims to "D:", which has no
        // file name, so the path itself is used. A name already taken in memory or in the registry
        // gets _1, _2 and so on appended: "Photos", "Photos_1", "Photos_2".
        string normalizedPath = folderPath.TrimEnd('\\', '/');
        string baseName = Path.GetFileName(normalizedPath);
        if (string.IsNullOrEmpty(baseName))
            baseName = normalizedPath;
        string name = UniqueInstanceName(baseName);

        // The position is computed from the instance's own Width and Height, so the whole frame
        // fits the working area.
        Instance newInstance = new Instance("empty");
        newInstance.Name = name;
        newInstance.Folder = normalizedPath;
        // A "Desktop Items" collection opens as a container like the others (no link arrows), so
        // RestoreAllContainerItemsStandalone finds it too.
        newInstance.IsShortcutsOnly = isContainer;
        newInstance.ShowShortcutArrow = !isContainer;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;
        Instances.Add(newInstance);

        // Order matters. The key is written before the window is built, and the handle is read
        // only after Show, because WindowInteropHelper.Handle is zero until the native window
        // exists.
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    /// <summary>baseName, or baseName_1, _2 and so on when a frame in memory or in the registry has it.</summary>
    public string UniqueInstanceName(string baseName)
    {
        string name = baseName;
        int number = 1;
        while (Instances.Any(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) ||
               Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + appName + "\\Instances\\" + name) != null)
            name = $"{baseName}_{number++}";
        return name;
    }

    // ==========================================================
    // PLACEMENT AND ALIGNMENT
    // ==========================================================

    internal static double GetDpiScaleForPoint(System.Drawing.Point point)
    {
        // Returns the effective DPI of the monitor nearest the point divided by 96, so 144 DPI
        // gives 1.5. When the monitor query fails or throws, the DPI of the screen device context
        // is used instead. Dividing working-area pixels by this value gives WPF device-independent
        // units.
        try
        {
            var hMon = Interop.MonitorFromPoint(
                new Interop.POINTL { X = point.X, Y = point.Y },
                Interop.MONITOR_DEFAULTTONEAREST);
            if (hMon != IntPtr.Zero
                && Interop.GetDpiForMonitor(hMon, Interop.MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out uint dpiX, out _) == 0)
                return dpiX / 96.0;
        }
        catch { }
        using var screen = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        return screen.DpiX / 96.0;
    }

    /// <summary>
    /// Find a random point inside the working area (DIPs) of the monitor under
    /// the cursor that overlaps neither existing frames nor Desktop icons.
    /// Falls back to avoiding frames only, then to the centre of the area.
    /// </summary>
    private Point GetNewInstancePosition(double width, double height)
    {
        // Cursor position and working area are in physical pixels, and they are divided by the
        // cursor monitor's scale. Example at 1.5: a working area 2880 px wide is 1920 DIPs, and a
        // frame 300 wide gives maxX = 1620, so any x up to 1620 keeps it inside. A frame wider
        // than the area makes maxX equal minX, which pins it to the left edge.
        var cursor = System.Windows.Forms.Cursor.Position;
        var monitor = MonitorHelper.FromPoint(cursor);
        double scale = GetDpiScaleForPoint(cursor);
        var wa = monitor.WorkingArea;
        double minX = wa.Left / scale;
        double minY = wa.Top / scale;
        double maxX = Math.Max(minX, (wa.Right / scale) - width);
        double maxY = Math.Max(minY, (wa.Bottom / scale) - height);

        // Existing frames are taken from their saved Instance positions, which are already in
        // DIPs, the same space as the candidate rectangle.
        var existingRects = _subWindows.Select(w => new Rect(
            w.Instance.PosX, w.Instance.PosY,
            w.Instance.Width, w.Instance.Height)).ToList();
        var intruders = GetVisibleDesktopIconRects(scale);
        var protectedRects = existingRects.Concat(intruders).ToList();

        // Two searches: the first avoids frames and Desktop icons, the second avoids frames only.
        // The centre of the allowed range is the last resort and may overlap other frames.
        var pos = FindEmptySpotAvoidingDesktopIcons(width, height, minX, minY, maxX, maxY, protectedRects);
        if (pos != null) return pos.Value;

        // Second chance: only avoid existing frames.
        pos = FindEmptySpotAvoidingDesktopIcons(width, height, minX, minY, maxX, maxY, existingRects);
        if (pos != null) return pos.Value;

        return new Point((minX + maxX) / 2, (minY + maxY) / 2);
    }

    private static double RandomBetween(double min, double max, Random rnd)
    {
        // The difference of two uniform draws lies between -1 and 1 and peaks at 0, so results
        // cluster toward the middle of the range. Example with min 0 and max 100: draws 0.9 and
        // 0.3 give offset 0.6 and result 50 + 0.6 × 50 = 80. An empty or inverted range returns
        // min.
        if (max <= min) return min;
        double offset = rnd.NextDouble() - rnd.NextDouble();
        double mid = (min + max) / 2.0;
        double half = (max - min) / 2.0;
        return mid + offset * half;
    }

    /// <summary>
    /// True while at least one frame is visible and not minimized.
    /// </summary>
    public bool HasAlignableFrames()
    {
        // Uses the same filter as AlignDocks, so false means AlignDocks would move nothing.
        return _subWindows.Any(w => !w.Instance.Minimized && w.IsVisible);
    }

    /// <summary>
    /// Arrange visible frames per monitor. Frames are sorted by area (largest
    /// first) and packed into rows that fit the monitor's working width; the
    /// anchor decides where the rows start and in which direction they grow.
    /// </summary>
    public void AlignDocks(AlignAnchor anchor)
    {
        const double spacing = 12.0;
        // This first scale, from the screen device context, is only used to turn each frame's
        // centre from DIPs back into pixels to find its monitor. The ToList calls run the grouping
        // at once, so reassigning scale per monitor inside the loop does not change the groups.
        double scale;
        using (var screen = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            scale = screen.DpiX / 96.0;

        foreach (var screenGroup in _subWindows
            .Where(w => !w.Instance.Minimized && w.IsVisible)
            .ToList()
            .GroupBy(w => MonitorHelper.FromPoint(
                new System.Drawing.Point((int)((w.Instance.PosX + w.Instance.Width / 2) * scale),
                                    (int)((w.Instance.PosY + w.Instance.Height / 2) * scale))).DeviceName)
            .ToList())
        {
            // Falls back to the primary monitor when the grouped device name no longer matches any
            // current monitor.
            var monitor = MonitorHelper.AllMonitors().FirstOrDefault(m => m.DeviceName == screenGroup.Key)
                          ?? MonitorHelper.Primary();
            var wa = monitor.WorkingArea;
            // The per-monitor scale is sampled one pixel inside the working area's top-left
            // corner, so the point lies on this monitor and not on a neighbour.
            scale = GetDpiScaleForPoint(new System.Drawing.Point(wa.Left + 1, wa.Top + 1));
            double visibleLeft   = wa.Left   / scale;
            double visibleTop    = wa.Top    / scale;
            double visibleRight  = wa.Right  / scale;
            double visibleBottom = wa.Bottom / scale;
            double usableWidth   = visibleRight - visibleLeft;

            // Largest frames first.
            var sortedGroup = screenGroup
                .OrderByDescending(w => w.Instance.Width * w.Instance.Height)
                .ToList();

            var stacks = new List<List<obleTorWindow>>();
            var cur = new List<obleTorWindow>();
            double curW = 0;
            // Greedy rows: a frame joins the current row while the row width plus a 12-DIP gap
            // plus the frame still fits; otherwise it starts a new row. Example, usable width 1000
            // and widths 600, 300, 250: 600 + 12 + 300 = 912 fits, but 912 + 12 + 250 = 1174 does
            // not, giving rows [600, 300] and [250]. A frame wider than the whole area still gets
            // a row of its own.
            foreach (var w in sortedGroup)
            {
                double thisW = w.Instance.Width;
                double newW = cur.Count == 0 ? thisW : curW + spacing + thisW;
                if (cur.Count > 0 && newW > usableWidth)
                {
                    stacks.Add(cur);
                    cur = new List<obleTorWindow> { w };
                    curW = thisW;
                }
                else
                {
                    cur.Add(w);
                    curW = newW;
                }
            }
            if (cur.Count > 0) stacks.Add(cur);
            if (stacks.Count == 0) continue;

            // Each row is as tall as its tallest frame, and totalStacksH adds the 12-DIP gaps
            // between rows. The anchor is split into vertical growth (up from the bottom, centred,
            // or down from the top) and a horizontal start (right edge, centred, or left edge).
            var stackHeights = stacks.Select(s => s.Max(w => w.Instance.Height)).ToList();
            double totalStacksH = stackHeights.Sum() + spacing * (stacks.Count - 1);
            bool growUp = anchor is AlignAnchor.BottomLeft or AlignAnchor.BottomCenter or AlignAnchor.BottomRight;
            bool centerVert = anchor is AlignAnchor.MiddleLeft or AlignAnchor.Center or AlignAnchor.MiddleRight;
            bool rightSide = anchor is AlignAnchor.TopRight or AlignAnchor.MiddleRight or AlignAnchor.BottomRight;
            bool centerHorz = anchor is AlignAnchor.TopCenter or AlignAnchor.Center or AlignAnchor.BottomCenter;

            // For bottom anchors, y starts at the bottom edge and moves up. The clamp that follows
            // keeps y at least totalStacksH below the top, so rows taller than the area overflow
            // at the bottom, not above the top. Example: bottom 1040 with rows 300 and 188 high
            // places the first row at 740, steps over the gap to 728, and places the second row at
            // 540.
            double y = growUp
                ? visibleBottom
                : centerVert ? visibleTop + (visibleBottom - visibleTop - totalStacksH) / 2 : visibleTop;

            // Keep the whole arrangement below the top edge.
            y = growUp
                ? Math.Max(y, visibleTop + totalStacksH)
                : Math.Max(y, visibleTop);

            for (int i = 0; i < stacks.Count; i++)
            {
                var stackH = stackHeights[i];
                if (growUp) y -= stackH;
                // The actual row width, frames plus gaps, is needed only for centring. For right
                // anchors, x starts at the right edge and each frame is placed to its left, so the
                // first and largest frame in the row touches the edge.
                double stackActual = stacks[i].Sum(w => w.Instance.Width) + spacing * (stacks[i].Count - 1);

                double x = rightSide
                    ? visibleRight
                    : centerHorz ? visibleLeft + (usableWidth - stackActual) / 2 : visibleLeft;

                foreach (var w in stacks[i])
                {
                    double fw = w.Instance.Width;
                    double wx = rightSide ? x - fw : x;
                    // Both the window and its Instance get the new position; nothing is written to
                    // the registry here.
                    w.Left = wx;
                    w.Top = y;
                    w.Instance.PosX = wx;
                    w.Instance.PosY = y;
                    if (rightSide) x -= fw + spacing;
                    else           x += fw + spacing;
                }
                if (growUp)   y -= spacing;
                else          y += stackH + spacing;
            }
        }
    }

    /// <summary>Find a random empty spot up to 200 tries. Returns null on failure.</summary>
    private Point? FindEmptySpotAvoidingDesktopIcons(
        double width,
        double height,
        double minX, double minY, double maxX, double maxY,
        List<Rect> intruders)
    {
        // Tries up to 200 random top-left corners. Each is tested as a full width × height
        // rectangle against every protected rectangle grown by 10 DIPs on each side, so a frame
        // keeps at least that margin from icons and other frames. A null result tells the caller
        // to relax the constraints.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            double x = RandomBetween(minX, maxX, _placementRandom);
            double y = RandomBetween(minY, maxY, _placementRandom);
            var candidateRect = new Rect(x, y, width, height);
            if (!intruders.Any(r => candidateRect.IntersectsWith(Rect.Inflate(r, 10, 10))))
                return new Point(x, y);
        }
        return null;
    }

    /// <summary>
    /// Enumerate Desktop icon rectangles from the explorer desktop ListView.
    /// Returns empty list on any failure. Rects are in screen DIPs.
    /// </summary>
    internal static List<Rect> GetVisibleDesktopIconRects(double scale)
    {
        // Desktop icons live in a SysListView32 owned by Explorer, whose SHELLDLL_DefView parent
        // is looked for under Progman first. When Progman has none, EnumWindows stops at the first
        // top-level window that does. A missing window, a refused process handle, a timed-out
        // message or any exception returns whatever was collected, possibly an empty list.
        const uint PROCESS_ACCESS = 0x0438; // VM_OPERATION | VM_READ | VM_WRITE | QUERY_INFORMATION
        const uint LVM_GETITEMCOUNT = 0x1004;
        const uint LVM_GETITEMPOSITION = 0x1010;
        const uint LVM_GETITEMSPACING = 0x1033;
        const uint SMTO_ABORTIFHUNG = 2;
        const uint MEM_COMMIT_RESERVE = 0x3000;
        const uint PAGE_READWRITE = 4;
        const uint MEM_RELEASE = 0x8000;

        var rects = new List<Rect>();
        try
        {
            var progman = Interop.FindWindow("Progman", null);
            IntPtr defView = Interop.FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (defView == IntPtr.Zero)
            {
                Interop.EnumWindows((hWnd, lParam) =>
                {
                    var found = Interop.FindWindowEx(hWnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                    if (found != IntPtr.Zero) { defView = found; return false; }
                    return true;
                }, IntPtr.Zero);
            }

            if (defView == IntPtr.Zero)
            {
                return rects;
            }

            var listView = Interop.FindWindowEx(defView, IntPtr.Zero, "SysListView32", null);
            if (listView == IntPtr.Zero)
            {
                return rects;
            }

            Interop.GetWindowThreadProcessId(listView, out uint processId);
            var hProcess = Interop.OpenProcess(PROCESS_ACCESS, false, processId);
            if (hProcess == IntPtr.Zero)
            {
                return rects;
            }

            try
            {
                // Every message uses a 200 ms abort-if-hung timeout, so a busy Explorer cannot
                // freeze frame placement. A zero return means a timeout or failure.
                if (Interop.SendMessageTimeoutPtr(listView, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 200, out IntPtr countResult) == IntPtr.Zero)
                    return rects;
                int itemCount = countResult.ToInt32();

                // LVM_GETITEMPOSITION writes a POINT through the pointer in lParam, and that
                // pointer must be valid inside the ListView's own process. So 8 bytes are
                // allocated there with VirtualAllocEx, read back with ReadProcessMemory after each
                // message, and freed in finally.
                var pPoint = Interop.VirtualAllocEx(hProcess, IntPtr.Zero, 8, MEM_COMMIT_RESERVE, PAGE_READWRITE);
                if (pPoint == IntPtr.Zero)
                {
                    return rects;
                }

                try
                {
                    // Icon box size from the ListView's item spacing (90x90 if unavailable).
                    double actualWidth = 90;
                    double actualHeight = 90;
                    if (Interop.SendMessageTimeoutPtr(listView, LVM_GETITEMSPACING, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 200, out var spacingPtr) != IntPtr.Zero)
                    {
                        // LVM_GETITEMSPACING packs the width into the low 16 bits and the height
                        // into the next 16, in pixels. Example 0x0064004B at scale 1.25: width
                        // 0x4B = 75 px gives 60 DIPs, and height 0x64 = 100 px gives 80 DIPs. A
                        // zero part keeps the 90 × 90 default.
                        long spacing = spacingPtr.ToInt64();
                        double gridWidth  = (spacing & 0xFFFF) / scale;
                        double gridHeight = ((spacing >> 16) & 0xFFFF) / scale;
                        if (gridWidth > 0) actualWidth = gridWidth;
                        if (gridHeight > 0) actualHeight = gridHeight;
                    }

                    for (int i = 0; i < itemCount; i++)
                    {
                        if (Interop.SendMessageTimeoutPtr(listView, LVM_GETITEMPOSITION, i, pPoint, SMTO_ABORTIFHUNG, 200, out var positionResult) == IntPtr.Zero)
                            break;

                        var pointBytes = new byte[8];
                        Interop.ReadProcessMemory(hProcess, pPoint, pointBytes, 8, out positionResult);
                        // Bytes 0–3 and 4–7 are the item's X and Y in ListView client pixels.
                        // ClientToScreen turns them into screen pixels, and dividing by scale
                        // gives DIPs. Every icon gets the same spacing-sized box.
                        var pt = new Interop.POINT { X = BitConverter.ToInt32(pointBytes, 0), Y = BitConverter.ToInt32(pointBytes, 4) };
                        Interop.ClientToScreen(listView, ref pt);
                        rects.Add(new Rect(pt.X / scale, pt.Y / scale, actualWidth, actualHeight));
                    }
                }
                finally
                {
                    Interop.VirtualFreeEx(hProcess, pPoint, 0, MEM_RELEASE);
                }
            }
            finally
            {
                Interop.CloseHandle(hProcess);
            }
        }
        catch
        {
        }
        return rects;
    }

    // ==========================================================
    // INSTANCE MANAGEMENT
    // ==========================================================

    public void AddInstance()
    {
        // Any in-memory instance whose Folder is "empty" is dropped from Instances first, so at
        // most one such instance stays listed; its window and registry key are not touched here.
        // The tick count makes each "frame_…" name, and therefore its registry key, unique.
        Instance? instance = Instances.FirstOrDefault(i => i.Folder == "empty");
        if (instance != null)
            Instances.Remove(instance);

        Instance newInstance = new Instance("empty");
        newInstance.Name = "frame_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewGatewayTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;
        Instances.Add(newInstance);

        // Saved and shown through Instances.Last(), which is the instance just added, by way of
        // MainWindow._controller.
        MainWindow._controller.WriteInstanceToKey(Instances.Last());
        obleTorWindow window = new obleTorWindow(Instances.Last());
        window.ChangeBackgroundOpacity(Instances.Last().Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // ----------------------------------------------------------
    // CONTAINER FRAME: shortcuts-only frame backed by its own folder
    // ----------------------------------------------------------
    public void AddContainerInstance()
    {
        // A shortcuts-only frame backed by a new GUID folder under %AppData%\obleTor. The GUID also
        // becomes the frame name and therefore its registry key. IsShortcutsOnly is the flag that
        // the restore, organizer and standalone-restore code use to recognise containers.
        Instance newInstance = new Instance("empty");
        newInstance.Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", Guid.NewGuid().ToString());
        Directory.CreateDirectory(newInstance.Folder);
        newInstance.IsShortcutsOnly = true;
        newInstance.ShowShortcutArrow = false;
        newInstance.Name = Path.GetFileName(newInstance.Folder);
        newInstance.TitleText = Lang.obleTor_NewContainerTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // Create a container frame in the given rectangle, optionally seeded
    // with the selected shell items.
    public void AddContainerHereInstance(Rect? rect, List<string> items)
    {
        // A null rectangle means no area was drawn, and nothing is created. The frame takes the
        // rectangle's position and size but is never smaller than 160 × 130, so a 90 × 40 drag
        // gives 160 × 130.
        if (rect == null)
            return;

        Instance newInstance = new Instance("empty");
        newInstance.Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", Guid.NewGuid().ToString());
        Directory.CreateDirectory(newInstance.Folder);
        newInstance.IsShortcutsOnly = true;
        newInstance.ShowShortcutArrow = false;
        // Named by ticks instead of by its GUID folder, unlike AddContainerInstance, so here the
        // key name and folder name differ. IsShortcutsOnly still marks it as a container for the
        // restore and organize code.
        newInstance.Name = "containerhere_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewContainerTitle;
        newInstance.Width = Math.Max(rect.Value.Width, 160);
        newInstance.Height = Math.Max(rect.Value.Height, 130);
        newInstance.PosX = rect.Value.X;
        newInstance.PosY = rect.Value.Y;

        // The user drew this frame, so keep its size and position.
        newInstance.SkipPlaceholderAutoFit = true;

        if (items.Count > 0)
        {
            // Fill the container before the window appears.
            CreateHiddenContainerInsideCollection(newInstance.Folder, items);
        }

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    /// <summary>
    /// Folder stays at "empty", so disk polling skips the frame and InitInstances keeps it through
    /// its "empty" branch until a disk folder is assigned.
    /// </summary>
    public void AddDiskInstance()
    {
        Instance newInstance = new Instance("empty");
        newInstance.IsDisk = true;
        newInstance.Name = "disk_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewDiskTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // ----------------------------------------------------------
    // VIRTUAL VOLUMES: a frame backed by a virtual volume.
    // Returns false when the volume could not be created.
    // ----------------------------------------------------------
    public bool AddVolumeInstance(string label, char? letter)
    {
        // A blank label becomes the localised default. If VirtualVolumeService.Create returns
        // null, the method stops before any frame exists. With letter 'V' the frame opens "V:\"
        // and stores "V"; with letter 0 it opens the backing folder and VolumeLetter stays null,
        // so no letter value is written.
        if (string.IsNullOrWhiteSpace(label)) label = Lang.obleTor_NewVolumeTitle;
        var rec = VirtualVolumeService.Create(label, letter);
        if (rec == null) return false;

        // Mount root when a letter is assigned, otherwise the backing folder
        string root = rec.Letter != 0 ? rec.Letter + ":\\" : rec.BackingPath;

        Instance newInstance = new Instance("empty");
        newInstance.Name = "volume_" + DateTime.Now.Ticks.ToString();
        newInstance.IsVolume = true;
        newInstance.VolumeId = rec.Id;
        newInstance.VolumeLetter = rec.Letter == 0 ? null : rec.Letter.ToString();
        newInstance.VolumeLabel = label;
        newInstance.Folder = root;
        newInstance.TitleText = label;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
        return true;
    }

    public void AddPinboardInstance()
    {
        Instance newInstance = new Instance("empty");
        newInstance.IsPinboard = true;
        newInstance.Name = "pinboard_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewPinboardTitle;
        // Pinboard and action frames override only the default width (230 and 200); everything
        // else comes from the Instance defaults, and the position search uses the new width.
        newInstance.Width = 230;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // ----------------------------------------------------------
    // ACTION FRAME
    // ----------------------------------------------------------
    public void AddActionInstance()
    {
        Instance newInstance = new Instance("empty");
        newInstance.IsAction = true;
        newInstance.Name = "action_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewActionTitle;
        newInstance.Width = 200;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // ----------------------------------------------------------
    // FTP FRAME
    // ----------------------------------------------------------
    public void AddFtpInstance()
    {
        // Same create, save and show sequence as the other Add methods, with only IsFtp, a
        // tick-based name and the title set.
        Instance newInstance = new Instance("empty");
        newInstance.IsFtp = true;
        newInstance.Name = "ftp_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewFtpTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    public void AddCloudInstance()
    {
        Instance newInstance = new Instance("empty");
        newInstance.IsCloud = true;
        newInstance.Name = "cloud_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewCloudTitle;
        // Cloud frames start 260 tall, and the position search uses that height.
        newInstance.Height = 260;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    public void AddGitInstance()
    {
        Instance newInstance = new Instance("empty");
        newInstance.IsGit = true;
        newInstance.Name = "git_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewGitTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    // ----------------------------------------------------------
    // VAULT FRAME: folder inside %LocalAppData%\obleTor\Vaults
    // ----------------------------------------------------------
    public void AddVaultInstance()
    {
        // Vaults live under %LocalAppData%\obleTor\Vaults\<GUID>, not under the roaming %AppData%
        // used by containers. Each gets an "items" subfolder created up front.
        Instance newInstance = new Instance("empty");
        newInstance.IsVault = true;
        newInstance.Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "obleTor", "Vaults", Guid.NewGuid().ToString());
        Directory.CreateDirectory(newInstance.Folder);
        Directory.CreateDirectory(Path.Combine(newInstance.Folder, "items"));
        newInstance.Name = "vault_" + DateTime.Now.Ticks.ToString();
        newInstance.TitleText = Lang.obleTor_NewVaultTitle;
        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    /// <summary>
    /// Only drops the pair from the two in-memory lists. The window, its handle in _subWindowsPtr,
    /// the registry key and the folder are all left for the caller.
    /// </summary>
    public void RemoveInstance(Instance instance, obleTorWindow window)
    {
        Instances.Remove(instance);
        _subWindows.Remove(window);
    }

    /// <summary>
    /// Complete removal of a frame: returns its container items to the
    /// Desktop, then deletes the registry key, the folder and the window.
    /// </summary>
    private void DestroyInstance(Instance instance, bool sendRefresh = true)
    {
        // The lists are updated and isBeingRemoved is set before any file work. The restore must
        // run before Directory.Delete: the recursive delete would otherwise destroy real files
        // moved into a container and leave Desktop originals hidden with no meta file to find
        // them. Key and folder deletes ignore failure. The window is closed last, after its handle
        // has been removed from _subWindowsPtr.
        var window = _subWindows.FirstOrDefault(w => w.Instance == instance);
        string keyLocation = instance.GetKeyLocation();
        string folder = instance.Folder;

        Instances.Remove(instance);
        if (window != null) _subWindows.Remove(window);

        instance.isBeingRemoved = true;

        // Put contained desktop items back before the folder is deleted.
        RestoreDesktopItemsFrame(folder, sendRefresh);

        try { Registry.CurrentUser.DeleteSubKeyTree(keyLocation); }
        catch { }

        try { Directory.Delete(folder, true); }
        catch { }

        if (window != null)
        {
            _subWindowsPtr.Remove(new WindowInteropHelper(window).Handle);
            window.Close();
        }
    }

    // ----------------------------------------------------------
    // CLEANUP
    // ----------------------------------------------------------

    /// <summary>
    /// Remove every registered virtual volume and orphaned shell namespace entries.
    /// </summary>
    private static void RemoveAllVolumeEntries()
    {
        // Every volume id stored under HKCU\SOFTWARE\obleTor\Volumes is removed, whether or not a
        // frame uses it. ShellNamespaceService.RemoveOrphans is then called with an empty set.
        // Each step ignores its own errors.
        using var volumesRoot = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + appName + "\\Volumes");
        if (volumesRoot == null) return;
        foreach (var id in volumesRoot.GetSubKeyNames())
        {
            try { VirtualVolumeService.Remove(id); }
            catch (Exception) { }
        }
        try { ShellNamespaceService.RemoveOrphans(new HashSet<string>()); }
        catch (Exception) { }
    }

    /// <summary>
    /// Restore and delete container folders that have no matching frame.
    /// </summary>
    private void SweepOrphanedContainerFolders()
    {
        // Looks only in %AppData%\obleTor\ContainerItems. A subfolder that no loaded frame points
        // at but that still has a meta file is restored to the Desktop and then deleted; folders
        // without a meta file are left alone. InitInstances runs this after loading instances and
        // before creating windows, so the known-folder set is complete.
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "ContainerItems");
            if (!Directory.Exists(root)) return;

            var knownFolders = new HashSet<string>(
                Instances.Where(i => !string.IsNullOrEmpty(i.Folder)).Select(i => i.Folder),
                StringComparer.OrdinalIgnoreCase);

            bool anyUnhidden = false;
            foreach (var dir in Directory.GetDirectories(root))
            {
                if (knownFolders.Contains(dir)) continue;
                string metaPath = Path.Combine(dir, DesktopMetaFileName);
                if (!File.Exists(metaPath)) continue;

                try
                {
                    RestoreDesktopItemsFrame(dir, false);
                    Directory.Delete(dir, true);
                    anyUnhidden = true;
                }
                catch { }
            }

            if (anyUnhidden)
            {
                RefreshDesktopListView();
                RefreshDesktopItems(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }
        }
        catch { }
    }

    /// <summary>
    /// Shred the vault staging folder in the temp directory.
    /// </summary>
    private static void ShredVaultTempCache()
    {
        try
        {
            // Hands the VaultStaging folder in the temp directory to SecureDelete.ShredDirectory;
            // any exception is ignored.
            string staging = Path.Combine(Path.GetTempPath(), "obleTor", "VaultStaging");
            SecureDelete.ShredDirectory(staging);
        }
        catch { }
    }

    /// <summary>
    /// Restore the items of every container frame listed in the registry,
    /// without depending on the in-memory instances.
    /// </summary>
    public static void RestoreAllContainerItemsStandalone()
    {
        // Works from the registry alone. Each Instances subkey whose IsShortcutsOnly text parses
        // to true and that has a Folder is restored with refreshes deferred, and then one pair of
        // refreshes is sent. bool.Parse on "True"/"False" matches how WriteInstanceToKey stores
        // bools; a value that does not parse skips only that key.
        try { RemoveAllVolumeEntries(); }
        catch (Exception) { }

        using (var instancesKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + appName + "\\Instances"))
        {
            if (instancesKey == null) return;
            bool anyUnhidden = false;
            foreach (var name in instancesKey.GetSubKeyNames())
            {
                try
                {
                    using var subKey = instancesKey.OpenSubKey(name);
                    if (subKey == null) continue;
                    var stored = subKey.GetValue("IsShortcutsOnly");
                    bool isContainer = stored != null && bool.Parse(stored.ToString());
                    string folder = subKey.GetValue("Folder") as string;
                    if (!isContainer || string.IsNullOrEmpty(folder)) continue;

                    RestoreDesktopItemsFrame(folder, false);
                    anyUnhidden = true;
                }
                catch { /* skip malformed entries */ }
            }

            if (anyUnhidden)
            {
                RefreshDesktopListView();
                RefreshDesktopItems(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }
        }
    }

    // ----------------------------------------------------------
    // DESKTOP ORGANIZER — group desktop items into labeled frames
    // ----------------------------------------------------------

    /// <summary>
    /// Create a container frame for a category and hide the given items into it.
    /// </summary>
    private void CreateNamedContainer(string categoryName, List<string> items)
    {
        // Builds the container like AddContainerInstance, but also stores categoryName as
        // CategoryKey and shows its translation for the current UI language (Lang.Culture when
        // set). Items are hidden into the folder before the instance is saved and its window
        // opened. An empty list creates nothing.
        if (items.Count == 0) return;

        var newInstance = new Instance("empty");
        newInstance.Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "obleTor", Guid.NewGuid().ToString());
        Directory.CreateDirectory(newInstance.Folder);
        newInstance.IsShortcutsOnly = true;
        newInstance.ShowShortcutArrow = false;
        newInstance.Name = Path.GetFileName(newInstance.Folder);
        newInstance.CategoryKey = categoryName;
        string culture = Lang.Culture?.Name ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
        newInstance.TitleText = CategoryTranslator.Translate(categoryName, culture);

        var pt = GetNewInstancePosition(newInstance.Width, newInstance.Height);
        newInstance.PosX = pt.X;
        newInstance.PosY = pt.Y;

        CreateHiddenContainerInsideCollection(newInstance.Folder, items);

        Instances.Add(newInstance);
        WriteInstanceToKey(newInstance);
        obleTorWindow window = new obleTorWindow(newInstance);
        window.ChangeBackgroundOpacity(newInstance.Opacity);
        _subWindows.Add(window);
        window.Show();
        _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);

        ApplyBlurPreferenceFromRegistry();
    }

    private static string ResolveShortcutTarget(string path)
    {
        try
        {
            // Loads the .lnk into a shell link object and reads its target into a 260-character
            // buffer. An empty result or any error returns the .lnk path itself, so callers always
            // get a usable string.
            var link = (obleTorWindow.IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
            ((obleTorWindow.IPersistFile)link).Load(path, 0);
            var sb = new StringBuilder(260);
            link.GetPath(sb, 260, IntPtr.Zero, 0);
            string val = sb.ToString();
            return string.IsNullOrEmpty(val) ? path : val;
        }
        catch { return path; }
    }

    /// <summary>
    /// Reads only the NewStartPanel value: an int 0 means shown, any other int means hidden. A
    /// missing key, a missing value or a non-int value falls through to the default below.
    /// </summary>
    private static bool IsVirtualDesktopItemVisible(string clsid)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel"))
            {
                var value = key?.GetValue(clsid);
                if (value is int i) return i == 0;
            }
        }
        catch { }
        // Without a setting only the Recycle Bin is shown by default
        return clsid.Equals(@"{645FF040-5081-101B-9F08-00AA002F954E}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits the Desktop into the shell items currently shown, taken from VirtualDesktopCLSIDs and
    /// named through the shell, and the user-Desktop entries that DescribeDesktopEntry accepts. The
    /// all-users Desktop is not read. OrganizeDesktopAsync runs this on a worker thread, and it
    /// touches no WPF objects.
    /// </summary>
    private (List<(string raw, string name, string kind)> sys, List<(string raw, string name, string kind)> regular)
        ReadDesktopItemsForOrganizer()
    {
        var sys = new List<(string raw, string name, string kind)>();
        var regular = new List<(string raw, string name, string kind)>();

        // Shell namespace items currently shown on the Desktop
        foreach (var ve in VirtualDesktopCLSIDs)
        {
            string clsid = ve.clsid;
            string raw = ve.path;
            if (!IsVirtualDesktopItemVisible(clsid)) continue;
            sys.Add((raw, GetShellDisplayName(raw), @"system item"));
        }

        // Physical desktop entries
        string userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (Directory.Exists(userDesktop))
        {
            foreach (var entry in Directory.GetFileSystemEntries(userDesktop))
            {
                var info = DescribeDesktopEntry(entry);
                if (info != null) regular.Add((entry, info.Value.name, info.Value.kind));
            }
        }

        return (sys, regular);
    }

    /// <summary>
    /// Returns null for the meta file, desktop.ini, ".obleTor." folders, hidden or system entries,
    /// and entries whose attributes cannot be read. The hidden/system rule also excludes items
    /// already hidden into containers. Otherwise it returns a display name and a plain-English kind
    /// for the AI model.
    /// </summary>
    private static (string name, string kind)? DescribeDesktopEntry(string path)
    {
        string name = Path.GetFileName(path);
        if (name.Equals(DesktopMetaFileName, StringComparison.OrdinalIgnoreCase))
            return null;
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            return null;
        if (name.StartsWith(".obleTor.", StringComparison.OrdinalIgnoreCase))
            return null;

        FileAttributes attrs;
        try { attrs = File.GetAttributes(path); }
        catch { return null; }
        if ((attrs & FileAttributes.Hidden) != 0 || (attrs & FileAttributes.System) != 0)
            return null;

        bool isDir = (attrs & FileAttributes.Directory) != 0;
        string display = isDir ? name : Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(display)) display = name;

        string kind;
        if (isDir)
        {
            kind = @"folder";
        }
        else if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "Notes - Shortcut.lnk" pointing to C:\Work\notes.txt gets kind "shortcut to
            // a txt file" and display "Notes (Work) - Shortcut". The target's parent folder name
            // is added as a hint, placed before a trailing " - Shortcut".
            string target = ResolveShortcutTarget(path);
            string ext = Path.GetExtension(target);
            kind = Directory.Exists(target) ? "shortcut to a folder" :
                   string.IsNullOrEmpty(ext) ? "shortcut" : $"shortcut to a {ext.TrimStart('.')} file";
            try
            {
                string parent = Path.GetFileName(Path.GetDirectoryName(target));
                if (!string.IsNullOrWhiteSpace(parent))
                    display = display.EndsWith(" - Shortcut", StringComparison.OrdinalIgnoreCase)
                        ? display[..^" - Shortcut".Length] + " (" + parent + ") - Shortcut"
                        : display + " (" + parent + ")";
            }
            catch { }
        }
        else
        {
            string ext = Path.GetExtension(path);
            // Plain files: "report.pdf" gives "pdf file", and a name with no extension gives
            // "file".
            kind = string.IsNullOrEmpty(ext) ? @"file" : $"{ext.TrimStart('.')} file";
        }
        return (display, kind);
    }

    /// <summary>
    /// The flow is: notify, dissolve every existing container (items back on the Desktop, folders
    /// and keys deleted), read the Desktop, and classify regular items with the local model. Then
    /// one "Desktop" container is created for shell items and one per category. The method returns
    /// at once when the embedding model is not downloaded. Windows are created after the awaits, so
    /// it must be started on the dispatcher thread for the continuations to run there.
    /// </summary>
    public async Task OrganizeDesktopAsync()
    {
        if (!DockAiModel.IsEmbeddingModelDownloaded)
            return;

        new ToastContentBuilder()
            .AddText("Organizing your desktop…", hintStyle: AdaptiveTextStyle.TitleSubtle)
            .AddText("obleTor is grouping your desktop items with the local AI model. This may take a moment.")
            .Show();

        // Return the items of existing container frames to the Desktop first.
        var containerGateways = Instances
            .Where(i => i.IsShortcutsOnly)
            .ToList();
        // DestroyInstance runs with refreshes deferred, followed by one icon-list refresh and one
        // Desktop refresh. The Desktop must be fully restored before it is read below.
        foreach (var gateway in containerGateways)
            DestroyInstance(gateway, false);
        if (containerGateways.Count > 0)
        {
            RefreshDesktopListView();
            RefreshDesktopItems(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        }

        // Read the Desktop on a background task.
        var (sys, regular) = await Task.Run(() => ReadDesktopItemsForOrganizer());
        // Checked after the containers were dissolved, so items that were only hidden in
        // containers are counted here.
        if (sys.Count == 0 && regular.Count == 0)
        {
            new ToastContentBuilder()
                .AddText("Nothing to organize")
                .AddText("Your desktop is already empty.")
                .Show();
            return;
        }

        List<DesktopOrganizerGroup> aiGroups;
        try
        {
            // With no regular items the model is not called. A classification failure leaves no AI
            // groups, so every regular item ends up in "Other" below.
            if (regular.Count == 0)
                aiGroups = new List<DesktopOrganizerGroup>();
            else
                aiGroups = await Task.Run(() => DesktopOrganizerAi.Classify(
                    regular.Select(r => (r.name, r.kind)).ToList()));
        }
        catch (Exception)
        {
            aiGroups = new List<DesktopOrganizerGroup>();
        }

        int containersCreated = 0;

        // Shell namespace items go into their own container
        if (sys.Count > 0)
        {
            // All visible shell items form a single "Desktop" container, which
            // CreateNamedContainer translates like any other category.
            CreateNamedContainer("Desktop", sys.Select(s => s.raw).ToList());
            containersCreated++;
        }

        // Regular items split by AI category
        var placedIdx = new HashSet<int>();
        // Each item index is placed at most once, because placedIdx.Add returns false for repeats;
        // the first non-"Other" group listing an index keeps it. Example with 5 items and groups
        // A{0,1}, Other{2}, B{1,3}: A gets 0 and 1, B gets 3, and "Other" gets 2 and then the
        // unplaced 4.
        foreach (var group in aiGroups)
        {
            if (string.Equals(group.Name, "Other", StringComparison.OrdinalIgnoreCase)) continue;
            var groupItems = group.ItemIndices.Where(placedIdx.Add).Select(i => regular[i].raw).ToList();
            if (groupItems.Count > 0)
            {
                CreateNamedContainer(group.Name, groupItems);
                containersCreated++;
            }
        }

        // Remainder into "Other"
        var otherItems = new List<string>();
        // The model's own "Other" indices are added first, then every index no group placed, so
        // nothing read from the Desktop is left out.
        var otherGroup = aiGroups.FirstOrDefault(g => string.Equals(g.Name, "Other", StringComparison.OrdinalIgnoreCase));
        if (otherGroup != null)
        {
            foreach (var idx in otherGroup.ItemIndices)
                if (placedIdx.Add(idx)) otherItems.Add(regular[idx].raw);
        }
        for (int i = 0; i < regular.Count; i++)
            if (placedIdx.Add(i)) otherItems.Add(regular[i].raw);
        if (otherItems.Count > 0)
        {
            CreateNamedContainer("Other", otherItems);
            containersCreated++;
        }

        new ToastContentBuilder()
            .AddText("Desktop organized")
            .AddText(containersCreated == 1 ? "Created 1 container." : $"Created {containersCreated} containers.")
            .Show();
    }

    // ----------------------------------------------------------
    // AUTO ORGANIZE ON NEW DESKTOP ITEM
    // ----------------------------------------------------------

    public void SetAutoOrganizeEnabled(bool enabled)
    {
        if (enabled) EnableAutoOrganize();
        else DisableAutoOrganize();
    }

    private void EnableAutoOrganize()
    {
        // Idempotent: returns when a watcher already exists. The watcher covers only the Desktop's
        // top level and name changes, meaning creates and renames. If setup throws, the field is
        // reset to null and no timer is made, so the feature stays off. The debounce timer is
        // created stopped and is started only by the first event.
        if (_autoOrganizeWatcher != null) return;

        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (!Directory.Exists(desktop)) return;

        try
        {
            _autoOrganizeWatcher = new FileSystemWatcher(desktop)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
            };
            _autoOrganizeWatcher.Created += OnAutoOrganizeFileChanged;
            _autoOrganizeWatcher.Renamed += OnAutoOrganizeFileChanged;
            _autoOrganizeWatcher.EnableRaisingEvents = true;
        }
        catch { _autoOrganizeWatcher = null; return; }

        // Pre-warm the embedding model in the background.
        Task.Run(DesktopOrganizerAi.WarmUp);

        _autoOrganizeDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(AutoOrganizeCreatedDebounceMs)
        };
        _autoOrganizeDebounceTimer.Tick += OnAutoOrganizeDebounce;
    }

    private void DisableAutoOrganize()
    {
        // Disposing the watcher stops new events, and because the dispatcher callback checks for a
        // null timer, an event already queued cannot restart it. Pending paths and creation times
        // are cleared under their own locks.
        _autoOrganizeWatcher?.Dispose();
        _autoOrganizeWatcher = null;
        _autoOrganizeDebounceTimer?.Stop();
        _autoOrganizeDebounceTimer = null;
        lock (_autoOrganizePending) _autoOrganizePending.Clear();
        lock (_autoOrganizeCreatedAt) _autoOrganizeCreatedAt.Clear();
    }

    /// <summary>
    /// Runs on watcher threads. Every event adds its path to the pending set and restarts one
    /// shared timer, so a burst of events ends in a single pass using the interval of the last
    /// event. Example: created at 0 s and renamed at 0.5 s (under 1200 ms) still counts as new, so
    /// the pass runs at 10.5 s. A file renamed 5 s after creation is classified 400 ms later.
    /// </summary>
    private void OnAutoOrganizeFileChanged(object sender, FileSystemEventArgs e)
    {
        lock (_autoOrganizePending)
            _autoOrganizePending.Add(e.FullPath);

        int intervalMs = AutoOrganizeCreatedDebounceMs;
        if (e.ChangeType == WatcherChangeTypes.Created)
        {
            // Record creation time so a following rename can be classified.
            lock (_autoOrganizeCreatedAt)
                _autoOrganizeCreatedAt[e.FullPath] = DateTime.UtcNow;
        }
        else if (e is RenamedEventArgs re)
        {
            lock (_autoOrganizeCreatedAt)
            {
                // The old path also stays in the pending set. When the pass runs, that path no
                // longer exists, so DescribeDesktopEntry returns null for it and only the new name
                // is organised.
                if (_autoOrganizeCreatedAt.TryGetValue(re.OldFullPath, out var createdAt))
                {
                    _autoOrganizeCreatedAt.Remove(re.OldFullPath);
                    if ((DateTime.UtcNow - createdAt).TotalMilliseconds >= AutoOrganizeMinRealRenameGapMs)
                    {
                        // Renamed a while after creation: classify soon.
                        intervalMs = AutoOrganizeRenamedDebounceMs;
                    }
                    else
                    {
                        // Renamed right after creation: keep tracking under the
                        // new name and wait the full creation delay.
                        _autoOrganizeCreatedAt[re.FullPath] = createdAt;
                    }
                }
                else
                {
                    // Rename of an item that already existed: classify soon.
                    intervalMs = AutoOrganizeRenamedDebounceMs;
                }
            }
        }

        // DispatcherTimer must be used from its own thread, so the restart is posted to the
        // application dispatcher. With no Application, nothing is scheduled.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_autoOrganizeDebounceTimer == null) return;
            _autoOrganizeDebounceTimer.Stop();
            _autoOrganizeDebounceTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
            _autoOrganizeDebounceTimer.Start();
        }));
    }

    private void OnAutoOrganizeDebounce(object sender, EventArgs e)
    {
        // Stopping first makes the timer fire once until the next event restarts it. The async
        // pass is started without being awaited, so its exceptions are not observed here.
        _autoOrganizeDebounceTimer.Stop();
        _ = AutoOrganizeDebounceTickCoreAsync();
    }

    private async Task AutoOrganizeDebounceTickCoreAsync()
    {
        // When the model is missing, the pending paths are kept for a later pass. Otherwise the
        // set is copied and cleared under its lock, so events arriving during classification start
        // a new batch. The creation records for these paths are dropped as well.
        if (!DockAiModel.IsEmbeddingModelDownloaded) return;

        List<string> newPaths;
        lock (_autoOrganizePending)
        {
            newPaths = _autoOrganizePending.ToList();
            _autoOrganizePending.Clear();
        }
        lock (_autoOrganizeCreatedAt)
            foreach (var p in newPaths) _autoOrganizeCreatedAt.Remove(p);

        var described = new List<(string raw, string name, string kind)>();
        foreach (var path in newPaths)
        {
            var info = DescribeDesktopEntry(path);
            if (info != null) described.Add((path, info.Value.name, info.Value.kind));
        }

        if (described.Count == 0) return;

        List<DesktopOrganizerGroup> aiGroups;
        try
        {
            aiGroups = await Task.Run(() => DesktopOrganizerAi.Classify(
                described.Select(d => (d.name, d.kind)).ToList()));
        }
        catch
        {
            return; // model unavailable — new items simply stay on the Desktop.
        }

        // Unlike OrganizeDesktopAsync, this reuses existing containers. A group joins the first
        // shortcuts-only frame whose CategoryKey has the same main keyword, compared ignoring
        // case; otherwise a new named container is created. A group that throws is skipped without
        // affecting the others, and "Other" gets no special treatment here.
        foreach (var group in aiGroups)
        {
            try
            {
                var groupItems = group.ItemIndices.Select(i => described[i].raw).ToList();
                if (groupItems.Count == 0) continue;

                // Find an existing container frame for this group's main keyword
                string groupMain = DesktopOrganizerAi.GetCategoryBucket(group.Name);
                var existingInstance = Instances.FirstOrDefault(i =>
                    i.IsShortcutsOnly && !string.IsNullOrEmpty(i.CategoryKey)
                                      && string.Equals(DesktopOrganizerAi.GetCategoryBucket(i.CategoryKey),
                                                        groupMain, StringComparison.OrdinalIgnoreCase));

                if (existingInstance != null)
                {
                    CreateHiddenContainerInsideCollection(existingInstance.Folder, groupItems);
                }
                else
                {
                    CreateNamedContainer(group.Name, groupItems);
                }
            }
            catch (Exception) { /* skip problematic groups */ }
        }
    }

    // ----------------------------------------------------------
    // WINDOW STATE
    // ----------------------------------------------------------

    public void ChangeBlur(bool toBlur)
    {
        // Broadcast to every open window. Frames opened later get the setting through
        // ApplyBlurPreferenceFromRegistry.
        foreach (var window in _subWindows)
            window.ChangeBlur(toBlur);
    }

    public void ChangeBackgroundOpacity(int opacity)
    {
        foreach (var window in _subWindows)
            window.ChangeBackgroundOpacity(opacity);
    }

    /// <summary>
    /// A window whose handle is zero counts as dead. Unless forced, nothing happens while there are
    /// no windows or InitInstances is running. When forced, or when every window is dead, all
    /// windows are closed, the three lists cleared and everything reloaded from the registry. When
    /// only some windows are dead, every window re-runs AdjustPosition.
    /// </summary>
    public void CheckFrameWindowsLive(bool forceFullReload = false)
    {
        int deadWindows = 0;
        foreach (var window in _subWindows)
        {
            if (new WindowInteropHelper(window).Handle == IntPtr.Zero)
                deadWindows++;
        }

        if (forceFullReload || (_subWindows.Count != 0 && !isInitializingInstances))
        {
            if (forceFullReload || deadWindows == _subWindows.Count)
            {
                foreach (var window in _subWindows)
                    window.Close();
                _subWindows.Clear();
                _subWindowsPtr.Clear();
                Instances.Clear();
                InitInstances();
            }

            if (deadWindows != _subWindows.Count)
            {
                foreach (var window in _subWindows)
                    window.AdjustPosition();
            }
        }
    }

    public void ChangeVisibility()
    {
        // Toggles all frames. On show, BeginAnimation with null removes any running or held
        // opacity animation, which would otherwise override the local Opacity = 1, for example a
        // fade left at 0 by EndPeekAsync.
        if (Visible)
        {
            foreach (var window in _subWindows)
                window.Hide();
            Visible = false;
            return;
        }

        foreach (var window in _subWindows)
        {
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = 1;
            window.Show();
        }
        Visible = true;
    }

    public bool FramesVisible => Visible;

    public void EnsureFramesVisible()
    {
        if (!Visible)
            ChangeVisibility();
    }

    /// <summary>
    /// Reveals hidden frames temporarily. Each window is shown at opacity 0, and its fade-in starts
    /// on the next rendered frame through a one-shot CompositionTarget.Rendering handler that
    /// unsubscribes itself. Low-power mode passes 0 instead of 1 as the second argument to
    /// AnimateWindowOpacity. Nothing happens while frames are already visible or a peek is running.
    /// </summary>
    public void PeekFrames()
    {
        if (Visible || _isPeeking) return;

        _isPeeking = true;
        bool instant = PowerModeService.IsLowPowerModeActive;
        foreach (var window in _subWindows)
        {
            window.Opacity = 0;
            window.Show();
            EventHandler handler = null;
            handler = (s, e) =>
            {
                CompositionTarget.Rendering -= handler;
                window.AnimateWindowOpacity(1, instant ? 0 : 1);
            };
            CompositionTarget.Rendering += handler;
        }
    }

    /// <summary>
    /// Turns a running peek into normal visibility. It clears the fade animation, pins opacity at 1
    /// and sets Visible, so a later EndPeekAsync or ChangeVisibility treats the frames as shown.
    /// </summary>
    public void CommitPeek()
    {
        if (!_isPeeking) return;

        _isPeeking = false;
        Visible = true;
        foreach (var window in _subWindows)
        {
            window.BeginAnimation(UIElement.OpacityProperty, null);
            window.Opacity = 1;
        }
    }

    /// <summary>
    /// Fades all windows out, waits 240 ms (120 ms in low-power mode), then hides them. The hide is
    /// skipped when a CommitPeek, ChangeVisibility or new peek happened during the wait, which the
    /// Visible/_isPeeking check detects.
    /// </summary>
    public async Task EndPeekAsync()
    {
        if (!_isPeeking) return;

        _isPeeking = false;
        bool instant = PowerModeService.IsLowPowerModeActive;
        foreach (var window in _subWindows)
            window.AnimateWindowOpacity(0, instant ? 0 : 1);

        await Task.Delay(instant ? 120 : 240);

        if (Visible || _isPeeking) return;
        foreach (var window in _subWindows)
            window.Hide();
    }

    // ----------------------------------------------------------
    // INITIALIZATION: load all frames from the registry
    // ----------------------------------------------------------
    public void InitInstances()
    {
        // Reads every Instances subkey into a new Instance and decides from its Folder whether to
        // keep it. It then fixes category keys and titles, sweeps orphaned containers, creates and
        // shows one window per kept instance, and re-hides named container items. Everything sits
        // inside one try, so an exception stops loading at that point.
        isInitializingInstances = true;
        try
        {
            using (RegistryKey instancesKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + appName + "\\Instances"))
            {
                if (instancesKey != null)
                {
                    string[] keyNames = instancesKey.GetSubKeyNames();
                    // hasLaunched is recorded as soon as any saved frame exists, so the first-run
                    // welcome below only fires for a user who never had frames.
                    if (keyNames.Length != 0)
                        reg.WriteToRegistryRoot("hasLaunched", true);

                    foreach (string keyName in keyNames)
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\" + appName + "\\Instances\\" + keyName))
                        {
                            if (key == null) continue;

                            // Each value is converted by its name, and unknown names are ignored.
                            // Numbers are parsed from ToString with TryParse and keep the
                            // constructor default on failure. Bools use bool.Parse, so bad text
                            // throws and ends the whole load through the outer catch.
                            Instance instance = new Instance("");
                            foreach (string valueName in key.GetValueNames())
                            {
                                object value = key.GetValue(valueName);
                                if (value == null) continue;

                                switch (valueName)
                                {
                                    case "PosX":
                                        if (double.TryParse(value.ToString(), out double posX)) instance.PosX = posX;
                                        break;
                                    case "PosY":
                                        if (double.TryParse(value.ToString(), out double posY)) instance.PosY = posY;
                                        break;
                                    case "Width":
                                        if (double.TryParse(value.ToString(), out double width)) instance.Width = width;
                                        break;
                                    case "Height":
                                        if (double.TryParse(value.ToString(), out double height)) instance.Height = height;
                                        break;
                                    case "IconSize":
                                        if (int.TryParse(value.ToString(), out int iconSize)) instance.IconSize = iconSize;
                                        break;
                                    case "CornerRadius":
                                        if (double.TryParse(value.ToString(), out double cornerRadius)) instance.CornerRadius = cornerRadius;
                                        break;
                                    case "IdleOpacity":
                                        if (double.TryParse(value.ToString(), out double idleOpacity)) instance.IdleOpacity = idleOpacity;
                                        break;
                                    case "AnimationSpeed":
                                        if (double.TryParse(value.ToString(), out double animationSpeed)) instance.AnimationSpeed = animationSpeed;
                                        break;
                                    case "MaxGrayScaleStrength":
                                        if (double.TryParse(value.ToString(), out double grayScale)) instance.MaxGrayScaleStrength = grayScale;
                                        break;
                                    case "GrayScaleEnabled":
                                        instance.GrayScaleEnabled = bool.Parse(value.ToString());
                                        break;
                                    case "GrayScaleEnabled_InactiveOnly":
                                        instance.GrayScaleEnabled_InactiveOnly = bool.Parse(value.ToString());
                                        break;
                                    case "Name":
                                        instance.Name = value.ToString();
                                        break;
                                    case "Folder":
                                        instance.Folder = value.ToString();
                                        break;
                                    case "IsShortcutsOnly":
                                        instance.IsShortcutsOnly = bool.Parse(value.ToString());
                                        break;
                                    case "IsDisk":
                                    // The Drive and Disk value names both set the same property;
                                    // the Drive name is then deleted from the key, so it is read
                                    // only once.
                                    case "IsDrive":
                                        instance.IsDisk = bool.Parse(value.ToString());
                                        if (valueName == "IsDrive")
                                            DeleteLegacyValue(keyName, valueName);
                                        break;
                                    case "DiskVolumeSerial":
                                    case "DriveVolumeSerial":
                                        instance.DiskVolumeSerial = value.ToString();
                                        if (valueName == "DriveVolumeSerial")
                                            DeleteLegacyValue(keyName, valueName);
                                        break;
                                    case "IsVolume":
                                        instance.IsVolume = bool.Parse(value.ToString());
                                        break;
                                    case "VolumeId":
                                        instance.VolumeId = value.ToString();
                                        break;
                                    case "VolumeLetter":
                                        instance.VolumeLetter = value.ToString();
                                        break;
                                    case "VolumeLabel":
                                        instance.VolumeLabel = value.ToString();
                                        break;
                                    case "IsPinboard":
                                        instance.IsPinboard = bool.Parse(value.ToString());
                                        break;
                                    case "IsAction":
                                        instance.IsAction = bool.Parse(value.ToString());
                                        break;
                                    case "IsFtp":
                                        instance.IsFtp = bool.Parse(value.ToString());
                                        break;
                                    case "FtpHost":
                                        instance.FtpHost = value.ToString();
                                        break;
                                    case "FtpPort":
                                        instance.FtpPort = Convert.ToInt32(value);
                                        break;
                                    case "FtpUsername":
                                        instance.FtpUsername = value.ToString();
                                        break;
                                    case "FtpPasswordEncrypted":
                                        instance.FtpPasswordEncrypted = value.ToString();
                                        break;
                                    case "FtpPath":
                                        instance.FtpPath = value.ToString();
                                        break;
                                    case "IsGit":
                                        instance.IsGit = bool.Parse(value.ToString());
                                        break;
                                    case "IsVault":
                                        instance.IsVault = bool.Parse(value.ToString());
                                        break;
                                    case "VaultSalt":
                                        instance.VaultSalt = value.ToString();
                                        break;
                                    case "VaultIterations":
                                        instance.VaultIterations = Convert.ToInt32(value);
                                        break;
                                    case "VaultWrappedKey":
                                        instance.VaultWrappedKey = value.ToString();
                                        break;
                                    case "IsCloud":
                                        instance.IsCloud = bool.Parse(value.ToString());
                                        break;
                                    case "CloudProvider":
                                        instance.CloudProvider = value.ToString();
                                        break;
                                    case "CloudAccountEmail":
                                        instance.CloudAccountEmail = value.ToString();
                                        break;
                                    case "CloudRefreshTokenEncrypted":
                                        instance.CloudRefreshTokenEncrypted = value.ToString();
                                        break;
                                    case "CloudCurrentFolderId":
                                        instance.CloudCurrentFolderId = value.ToString();
                                        break;
                                    case "TitleFontFamily":
                                        instance.TitleFontFamily = value.ToString();
                                        break;
                                    case "ItemFontFamily":
                                        instance.ItemFontFamily = value.ToString();
                                        break;
                                    case "Minimized":
                                        instance.Minimized = bool.Parse(value.ToString());
                                        break;
                                    case "ShowHiddenFiles":
                                        instance.ShowHiddenFiles = bool.Parse(value.ToString());
                                        break;
                                    case "LastAccesedToFirstRow":
                                        instance.LastAccesedToFirstRow = bool.Parse(value.ToString());
                                        break;
                                    case "EnableCustomItemsOrder":
                                        instance.EnableCustomItemsOrder = bool.Parse(value.ToString());
                                        break;
                                    case "ShowFileExtension":
                                        instance.ShowFileExtension = bool.Parse(value.ToString());
                                        break;
                                    case "ShowFileExtensionIcon":
                                        instance.ShowFileExtensionIcon = bool.Parse(value.ToString());
                                        break;
                                    case "ShowHiddenFilesIcon":
                                        instance.ShowHiddenFilesIcon = bool.Parse(value.ToString());
                                        break;
                                    case "ShowDisplayName":
                                        instance.ShowDisplayName = bool.Parse(value.ToString());
                                        break;
                                    case "IsLocked":
                                        instance.IsLocked = bool.Parse(value.ToString());
                                        break;
                                    case "ShowInGrid":
                                        instance.ShowInGrid = bool.Parse(value.ToString());
                                        break;
                                    case "AutoExpandonCursor":
                                        instance.AutoExpandonCursor = bool.Parse(value.ToString());
                                        break;
                                    case "ShowShortcutArrow":
                                        instance.ShowShortcutArrow = bool.Parse(value.ToString());
                                        break;
                                    case "FolderOpenInsideFrame":
                                        instance.FolderOpenInsideFrame = bool.Parse(value.ToString());
                                        break;
                                    case "HideTitleBarIconsWhenInactive":
                                        instance.HideTitleBarIconsWhenInactive = bool.Parse(value.ToString());
                                        break;
                                    case "SnapWidthToIconWidth":
                                        instance.SnapWidthToIconWidth = bool.Parse(value.ToString());
                                        break;
                                    case "SnapWidthToIconWidth_PlusScrollbarWidth":
                                        instance.SnapWidthToIconWidth_PlusScrollbarWidth = bool.Parse(value.ToString());
                                        break;
                                    case "CheckFolderSize":
                                        instance.CheckFolderSize = bool.Parse(value.ToString());
                                        break;
                                    case "TitleBarColor":
                                        instance.TitleBarColor = value.ToString();
                                        break;
                                    case "TitleTextColor":
                                        instance.TitleTextColor = value.ToString();
                                        break;
                                    case "TitleText":
                                        instance.TitleText = value.ToString();
                                        break;
                                    case "CategoryKey":
                                        instance.CategoryKey = value.ToString();
                                        break;
                                    case "TitleTextAlignment":
                                        if (Enum.TryParse(value.ToString(), out HorizontalAlignment alignment))
                                            instance.TitleTextAlignment = alignment;
                                        break;
                                    case "BorderColor":
                                        instance.BorderColor = value.ToString();
                                        break;
                                    case "BorderEnabled":
                                        instance.BorderEnabled = bool.Parse(value.ToString());
                                        break;
                                    case "ActiveBorderEnabled":
                                        instance.ActiveBorderEnabled = bool.Parse(value.ToString());
                                        break;
                                    case "ActiveBackgroundEnabled":
                                        instance.ActiveBackgroundEnabled = bool.Parse(value.ToString());
                                        break;
                                    case "ActiveTitleTextEnabled":
                                        instance.ActiveTitleTextEnabled = bool.Parse(value.ToString());
                                        break;
                                    case "FileFilterRegex":
                                        instance.FileFilterRegex = value.ToString();
                                        break;
                                    case "FileFilterHideRegex":
                                        instance.FileFilterHideRegex = value.ToString();
                                        break;
                                    case "ListViewBackgroundColor":
                                        instance.ListViewBackgroundColor = value.ToString();
                                        break;
                                    case "ActiveBackgroundColor":
                                        instance.ActiveBackgroundColor = value.ToString();
                                        break;
                                    case "ActiveBorderColor":
                                        instance.ActiveBorderColor = value.ToString();
                                        break;
                                    case "ActiveTitleTextColor":
                                        instance.ActiveTitleTextColor = value.ToString();
                                        break;
                                    case "ListViewFontColor":
                                        instance.ListViewFontColor = value.ToString();
                                        break;
                                    case "ListViewFontShadowColor":
                                        instance.ListViewFontShadowColor = value.ToString();
                                        break;
                                    case "Opacity":
                                        if (int.TryParse(value.ToString(), out int opacity)) instance.Opacity = opacity;
                                        break;
                                    case "SortBy":
                                        if (int.TryParse(value.ToString(), out int sortBy)) instance.SortBy = sortBy;
                                        else instance.SortBy = 1;
                                        break;
                                    case "FolderOrder":
                                        if (int.TryParse(value.ToString(), out int folderOrder)) instance.FolderOrder = folderOrder;
                                        break;
                                    case "ShowOnVirtualDesktops":
                                        if (value is string desktops)
                                        {
                                            try
                                            {
                                                // Separators ',', ';' and space are all accepted and
                                                // empty parts dropped, so "1, 2" and "1;2" both give
                                                // [1, 2]. A non-number makes int.Parse throw, and
                                                // the whole list is discarded.
                                                instance.ShowOnVirtualDesktops = desktops
                                                    .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(int.Parse)
                                                    .ToArray();
                                            }
                                            catch (Exception) { }
                                        }
                                        break;
                                    case "LastAccessedFiles":
                                        if (value is string[] lastAccessed)
                                            instance.LastAccessedFiles = new List<string>(lastAccessed);
                                        break;
                                    case "CustomOrderFiles":
                                        if (value is string[] customOrder)
                                        {
                                            instance.CustomOrderFiles = customOrder
                                                .Select(s =>
                                                {
                                                    // The order value follows the last comma; a file name may hold commas.
                                                    int comma = s.LastIndexOf(',');
                                                    return Tuple.Create(s.Substring(0, comma), s.Substring(comma + 1));
                                                })
                                                .ToList();
                                        }
                                        break;
                                    case "TitleFontSize":
                                        if (double.TryParse(value.ToString(), out double titleFontSize)) instance.TitleFontSize = titleFontSize;
                                        break;
                                }
                            }

                            // Keep rules: the "empty" placeholder is always kept. Disk frames are
                            // kept even when missing, after trying to find the disk again by its
                            // volume serial. Existing paths are kept, and a missing container
                            // folder is recreated empty. Any other missing folder is kept only
                            // when its key still opens, flagged IsFolderMissing; anything else is
                            // not loaded.
                            if (instance.Folder == "empty")
                            {
                                Instances.Add(instance);
                            }
                            else if (instance.IsDisk)
                            {
                                instance.IsDiskMissing = !Directory.Exists(instance.Folder);
                                if (instance.IsDiskMissing && instance.DiskVolumeSerial != null)
                                {
                                    // Example: a disk that was E:\ and now mounts as F:\ is found
                                    // by TryFindDiskBySerial from its stored serial, and the frame
                                    // switches to the returned folder. The new path is saved only
                                    // when the instance is next written.
                                    string found = DiskIndexer.TryFindDiskBySerial(instance.DiskVolumeSerial);
                                    if (found != null)
                                    {
                                        instance.Folder = found;
                                        instance.IsDiskMissing = false;
                                    }
                                }
                                Instances.Add(instance);
                            }
                            else if (Path.Exists(instance.Folder))
                            {
                                Instances.Add(instance);
                            }
                            else if (instance.IsShortcutsOnly)
                            {
                                try { Directory.CreateDirectory(instance.Folder); } catch { }
                                Instances.Add(instance);
                            }
                            else if (Registry.CurrentUser.OpenSubKey(instance.GetKeyLocation(), true) is RegistryKey instanceKey)
                            {
                                instanceKey.Dispose();
                                instance.IsFolderMissing = true;
                                Instances.Add(instance);
                            }
                        }
                    }
                }
                else
                {
                    // With no Instances key at all, a single default gateway frame is created and
                    // saved; its window is created with the others below.
                    Instance defaultInstance = new Instance("frame_" + DateTime.Now.Ticks.ToString());
                    defaultInstance.TitleText = Lang.obleTor_NewGatewayTitle;
                    Instances.Add(defaultInstance);
                    MainWindow._controller.WriteInstanceToKey(Instances[0]);
                }
            }

            // Containers titled with a known category label get that label as category key.
            foreach (var instance in Instances)
            {
                // Containers saved with a title that is a known category label but no CategoryKey
                // get that title as their key and are re-saved, so the translation step below can
                // localise their titles too.
                if (instance.IsShortcutsOnly && string.IsNullOrEmpty(instance.CategoryKey)
                    && !string.IsNullOrEmpty(instance.TitleText)
                    && CategoryTranslator.IsKnownCategoryLabel(instance.TitleText))
                {
                    instance.CategoryKey = instance.TitleText;
                    WriteInstanceToKey(instance);
                }
            }

            // Titles of categorised frames are re-translated on every start, so changing the UI
            // language renames them, and any other TitleText on such a frame is replaced.
            string culture = Lang.Culture?.Name ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
            foreach (var instance in Instances)
            {
                if (!string.IsNullOrEmpty(instance.CategoryKey))
                    instance.TitleText = CategoryTranslator.Translate(instance.CategoryKey, culture);
            }

            SweepOrphanedContainerFolders();
            ShredVaultTempCache();

            foreach (var instance in Instances)
            {
                // Window creation, Show, then the handle: the same order as in the Add methods.
                // ApplyBlurPreferenceFromRegistry runs after each window and reaches every window
                // opened so far.
                obleTorWindow window = new obleTorWindow(instance);
                _subWindows.Add(window);
                window.ChangeBackgroundOpacity(instance.Opacity);
                window.Show();
                _subWindowsPtr.Add(new WindowInteropHelper(window).Handle);
                ApplyBlurPreferenceFromRegistry();

                // Named containers re-hide their tracked items here, each call with its own
                // refresh. "Desktop Items" collections are skipped, as in
                // UnhideAllNamedContainerItems, and frames without a meta file return at once.
                if (!string.IsNullOrEmpty(instance.Folder)
                    && !Path.GetFileName(instance.Folder).StartsWith("Desktop Items", StringComparison.OrdinalIgnoreCase))
                {
                    SetContainerItemsHidden(instance.Folder, true, true);
                }
            }

            foreach (var window in _subWindows)
            {
                // Runs only after every window exists, so the RightNeighbour and LeftNeighbour
                // references can point at windows created later in the loop above. Each window gets
                // HandleWindowMove(true), and its two neighbours get HandleWindowMove(false).
                window.HandleWindowMove(true);
                if (window.RightNeighbour != null)
                    window.RightNeighbour.HandleWindowMove(false);
                if (window.LeftNeighbour != null)
                    window.LeftNeighbour.HandleWindowMove(false);
            }

            // First-run path: an Instances key that exists but is empty, with no hasLaunched flag,
            // creates one gateway through AddInstance and shows a welcome toast. hasLaunched is
            // set first, so this happens only once.
            if (Instances.Count == 0 && !reg.KeyExistsRoot("hasLaunched"))
            {
                reg.WriteToRegistryRoot("hasLaunched", true);
                AddInstance();
                new ToastContentBuilder()
                    .AddText("Welcome to obleTor!", hintStyle: AdaptiveTextStyle.TitleSubtle)
                    .AddText("A default gateway was created automatically. Right-click the tray icon to add more gateways or customize.")
                    .Show();
            }
        }
        catch (Exception) { }

        // Outside the try, so disk polling starts and the flag is cleared even when loading failed
        // part-way.
        SetupDiskPresencePolling();
        isInitializingInstances = false;
    }

    /// <summary>
    /// Iterates a copy of the window list, so changes to _subWindows during the calls cannot break
    /// the loop.
    /// </summary>
    public void RefreshAllCornerRadii()
    {
        foreach (var window in _subWindows.ToList())
            window.ApplyCornerRadius();
    }
}
