using System.IO;

namespace obleTor.Util;

/// <summary>
/// Extracts a removed volume's contents before its backing folder disappears.
///
/// A volume's contents live in a obleTor-owned folder under %LOCALAPPDATA%\obleTor\Vol. They are
/// the user's: on removal they are moved to a folder on the desktop, not the recycle bin, so they
/// keep working after the drive is gone.
///
/// The entries go into one new folder rather than loose onto the desktop, so they don't mingle
/// with whatever else is there.
/// </summary>
public static class VolumeBackupService
{
    /// <summary>
    /// Moves the contents of <paramref name="backingPath"/> to a new folder on the desktop.
    /// Returns that folder, or <c>null</c> when there was nothing to extract — an empty volume —
    /// or when the hand-off could not complete.
    /// </summary>
    public static string? ExtractToDesktop(string backingPath, string? volumeName)
    {
        try
        {
            if (!Directory.Exists(backingPath)) return null;
            // An empty volume has nothing to hand over; the name alone is not worth a folder.
            if (Directory.EnumerateFileSystemEntries(backingPath).FirstOrDefault() is null) return null;

            var destination = MakeBackupFolder(volumeName);
            Directory.CreateDirectory(destination);

            // Move entry by entry: an entry that can't be moved is logged and skipped rather
            // than failing the run.
            foreach (var entry in Directory.EnumerateFileSystemEntries(backingPath))
            {
                var target = Path.Combine(destination, Path.GetFileName(entry));
                try
                {
                    if (Directory.Exists(entry)) Directory.Move(entry, target);
                    else File.Move(entry, target);
                }
                catch (Exception ex) { CrashLogger.LogDebug($"VolumeBackupService: moving '{entry}' failed: {ex.Message}"); }
            }

            // The emptied folder is deleted; if anything is left (a file that wouldn't move) the
            // folder stays with it — dropping content to tidy the folder up would do the very
            // thing this exists to prevent.
            try { if (Directory.EnumerateFileSystemEntries(backingPath).FirstOrDefault() is null) Directory.Delete(backingPath); } catch { }

            return destination;
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VolumeBackupService.ExtractToDesktop failed: {ex}");
            return null;
        }
    }

    private static string MakeBackupFolder(string? volumeName)
    {
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm");
        var name = $"Volume Backup {stamp}";

        var suffix = Safe(volumeName);
        if (suffix.Length > 0) name += $" - {suffix}";

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var candidate = Path.Combine(desktop, name);

        // Minutes-precision stamps collide — removing two volumes a minute apart must not merge
        // them into one folder.
        for (int n = 2; Directory.Exists(candidate) || File.Exists(candidate); n++)
            candidate = Path.Combine(desktop, $"{name} ({n})");
        return candidate;
    }

    private static string Safe(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var c in value.Trim())
        {
            if (!Path.GetInvalidFileNameChars().Contains(c)) sb.Append(c);
            if (sb.Length >= 24) break;
        }
        return sb.ToString().TrimEnd('.', ' ');
    }
}
