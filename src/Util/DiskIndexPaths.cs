/*
 * Resolves the per-user application data folder for disk index files. On first access, it renames
 * the older folder to the new name if only the old one exists.
 */
using System;
using System.IO;

namespace obleTor.Util;

public static class DiskIndexPaths
{
    private static readonly object _migrationLock = new();
    /// <summary>
    /// Set before the move is tried, so a failed migration is logged once and never retried in this
    /// process.
    /// </summary>
    private static bool _migrated;

    public static string Directory
    {
        get
        {
            var appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var newDir = Path.Combine(appDataRoot, "obleTor", "DiskIndex");
            TryMigrateLegacy(Path.Combine(appDataRoot, "obleTor", "DriveIndex"), newDir);
            return newDir;
        }
    }

    public static string Combine(string fileName) => Path.Combine(Directory, fileName);

    private static void TryMigrateLegacy(string legacyDir, string newDir)
    {
        // The unlocked check skips the lock after the first run, and the second check inside the
        // lock stops two threads from both attempting the move.
        if (_migrated)
        {
            return;
        }

        lock (_migrationLock)
        {
            if (_migrated)
            {
                return;
            }

            _migrated = true;
            try
            {
                if (System.IO.Directory.Exists(legacyDir)
                    && !System.IO.Directory.Exists(newDir))
                {
                    System.IO.Directory.Move(legacyDir, newDir);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"DiskIndexPaths migration failed: {ex}");
            }
        }
    }
}
