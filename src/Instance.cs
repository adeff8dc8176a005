/*
 * Holds one frame's settings as plain properties with their defaults, plus a few flags that live
 * only while the program runs. GetKeyLocation builds the registry subkey from Name, so a frame's
 * stored values follow its name. Boolean type flags such as IsDisk, IsPinboard or IsVault mark
 * which kind of frame it is.
 */
using System.Windows;

namespace obleTor;

/// <summary>
/// One desktop frame's settings. InstanceController stores every persisted member as a value
/// under HKCU\SOFTWARE\obleTor\Instances\&lt;Name&gt; (WriteInstanceToKey) and reads them back by
/// name in InitInstances. Folder is "empty" until a folder, disk or container is assigned.
/// </summary>
public class Instance
{
    /// <summary>
    /// Only the name is required. Every other member keeps its default until values read back from
    /// the registry replace it.
    /// </summary>
    public Instance(string name)
    {
        Name = name;
    }

    /// <summary>
    /// For a frame named Frame1 this gives SOFTWARE\, then appName, then \Instances\Frame1.
    /// </summary>
    public string GetKeyLocation() => "SOFTWARE\\" + InstanceController.appName + "\\Instances\\" + Name;

    public string Name { get; set; }
    public string? TitleText { get; set; }
    public string? CategoryKey { get; set; }
    public string Folder { get; set; } = "empty";

    public double PosX { get; set; } = 100;
    public double PosY { get; set; } = 100;
    public double Width { get; set; } = 300;
    public double Height { get; set; } = 360;
    public double CornerRadius { get; set; } = 8;
    public double IdleOpacity { get; set; } = 1;
    public double AnimationSpeed { get; set; } = 1;
    public double MaxGrayScaleStrength { get; set; } = 1;
    public double TitleFontSize { get; set; } = 13;
    public int IconSize { get; set; } = 32;
    /// <summary>Alpha (0-255) of the frame background.</summary>
    public int Opacity { get; set; } = 120;
    /// <summary>
    /// Default 1 sorts by shown name, and FolderListing also sorts by name for any code outside 2
    /// to 5.
    /// </summary>
    public int SortBy { get; set; } = 1;
    /// <summary>
    /// Default 0 puts folders first, and FolderListing does the same for any code other than 1 and
    /// 2.
    /// </summary>
    public int FolderOrder { get; set; }

    public bool GrayScaleEnabled { get; set; }
    public bool GrayScaleEnabled_InactiveOnly { get; set; }
    public bool Minimized { get; set; }
    public bool IsShortcutsOnly { get; set; }
    public bool IsDisk { get; set; }
    public bool IsVolume { get; set; }
    public bool IsPinboard { get; set; }
    public bool IsAction { get; set; }
    public bool IsFtp { get; set; }
    public bool IsGit { get; set; }
    public bool IsVault { get; set; }
    public bool IsCloud { get; set; }
    public bool ShowHiddenFiles { get; set; }
    public bool LastAccesedToFirstRow { get; set; }
    public bool EnableCustomItemsOrder { get; set; }
    /// <summary>
    /// Even when this is on, FolderListing shows .lnk entries without their extension.
    /// </summary>
    public bool ShowFileExtension { get; set; } = true;
    public bool ShowFileExtensionIcon { get; set; }
    public bool ShowHiddenFilesIcon { get; set; }
    public bool ShowDisplayName { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool ShowInGrid { get; set; } = true;
    public bool AutoExpandonCursor { get; set; }
    public bool ShowShortcutArrow { get; set; } = true;
    public bool FolderOpenInsideFrame { get; set; }
    public bool HideTitleBarIconsWhenInactive { get; set; }
    public bool SnapWidthToIconWidth { get; set; }
    public bool SnapWidthToIconWidth_PlusScrollbarWidth { get; set; }
    public bool CheckFolderSize { get; set; }
    public bool BorderEnabled { get; set; }
    public bool ActiveBorderEnabled { get; set; }
    public bool ActiveBackgroundEnabled { get; set; }
    public bool ActiveTitleTextEnabled { get; set; }

    public string TitleFontFamily { get; set; } = "Segoe UI";
    public string ItemFontFamily { get; set; } = "Segoe UI";
    /// <summary>
    /// Colours are #AARRGGBB strings, so "#0C000000" is black at alpha 12 of 255 and "#FFFFFFFF" is
    /// opaque white.
    /// </summary>
    public string TitleBarColor { get; set; } = "#0C000000";
    public string TitleTextColor { get; set; } = "#FFFFFFFF";
    public string ActiveTitleTextColor { get; set; } = "#FFFFFFFF";
    public string BorderColor { get; set; } = "#33FFFFFF";
    public string ActiveBorderColor { get; set; } = "#66FFFFFF";
    public string ActiveBackgroundColor { get; set; } = "#33000000";
    public string ListViewBackgroundColor { get; set; } = "#0C000000";
    public string ListViewFontColor { get; set; } = "#FFFFFFFF";
    public string ListViewFontShadowColor { get; set; } = "#FF000000";
    /// <summary>
    /// An empty pattern turns that filter off. Non-empty patterns are matched against the entry
    /// name, ignoring case.
    /// </summary>
    public string FileFilterRegex { get; set; } = "";
    public string FileFilterHideRegex { get; set; } = "";
    public HorizontalAlignment TitleTextAlignment { get; set; } = HorizontalAlignment.Center;

    public string? DiskVolumeSerial { get; set; }
    public string? VolumeId { get; set; }
    public string? VolumeLetter { get; set; }
    public string? VolumeLabel { get; set; }

    public string? FtpHost { get; set; }
    /// <summary>
    /// New FTP frames default to port 21 and to the server's root path.
    /// </summary>
    public int FtpPort { get; set; } = 21;
    public string? FtpUsername { get; set; }
    /// <summary>
    /// Only the encrypted form of the password is kept on the frame.
    /// </summary>
    public string? FtpPasswordEncrypted { get; set; }
    public string FtpPath { get; set; } = "/";

    public string? VaultSalt { get; set; }
    public string? VaultWrappedKey { get; set; }
    /// <summary>
    /// New frames take the service's current DefaultIterations as their stored count.
    /// </summary>
    public int VaultIterations { get; set; } = Util.VaultCryptoService.DefaultIterations;

    public string? CloudProvider { get; set; }
    public string? CloudAccountEmail { get; set; }
    public string? CloudRefreshTokenEncrypted { get; set; }
    public string CloudCurrentFolderId { get; set; } = "";

    public int[] ShowOnVirtualDesktops { get; set; } = Array.Empty<int>();
    public List<string> LastAccessedFiles { get; set; } = new();
    public List<Tuple<string, string>> CustomOrderFiles { get; set; } = new();

    // Run-time state, not stored.
    public bool IsDiskMissing { get; set; }
    public bool IsFolderMissing { get; set; }
    public bool SkipPlaceholderAutoFit { get; set; }
    public bool isBeingRemoved { get; set; }
    /// <summary>
    /// Failed unlock attempts and the lockout end are not stored, so both reset when the program
    /// restarts.
    /// </summary>
    public int VaultFailedUnlockAttempts { get; set; }
    public DateTime? VaultLockoutUntil { get; set; }
}
