/*
 * Pins a folder under This PC by writing per-user registry keys: a CLSID whose Instance property
 * bag points the stock shell folder at the target path, plus an entry under the My Computer
 * NameSpace key that refers to it. GuidFor hashes each volume id to a stable GUID, so Register,
 * Rename and Unregister reach the same keys without storing it. Register also stores the volume id
 * as an ownership value, which RemoveOrphans reads to delete entries whose volume is gone. Each
 * change ends with a shell notification, and failures are logged, not thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util
{
    /// <summary>
    /// Registers a pi Dock volume as a real shell namespace folder - the
    /// mechanism Dropbox/OneDrive/Google Drive use for their folders in the
    /// This PC tree. An Instance CLSID with a TargetFolderPath property bag
    /// points the shell's stock folder implementation (shell32.dll) at the
    /// target folder.
    /// Per-user registry writes only (HKCU).
    /// </summary>
    public static class ShellNamespaceService
    {
        private const string NameSpaceRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MyComputer\NameSpace";
        private const string ClsidRoot = @"Software\Classes\CLSID";
        private const string OwnerValueName = "obleTorVolumeId";
        private const string FolderShellExtensionClsid = "{0E5AAE11-A475-4c5b-AB00-C66DE400274E}";

        /// <summary>
        /// MD5 yields exactly the 16 bytes the Guid constructor takes, and the id is lowercased
        /// first, so "Vol1" and "vol1" give the same GUID; format "B" is the braced form used as
        /// the key name.
        /// </summary>
        public static string GuidFor(string volumeId)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes("obleTor.Volume:" + volumeId.ToLowerInvariant()));
            return new Guid(hash).ToString("B");
        }

        /// <summary>Creates/updates the namespace entries for one volume.</summary>
        public static bool Register(string volumeId, string displayName, string targetFolder)
        {
            string guid = GuidFor(volumeId);
            // Any exception is logged and reported as false, and keys written before the failure
            // stay in place.
            try
            {
                // The folder must exist or the shell has nothing to enumerate.
                Directory.CreateDirectory(targetFolder);

                // CreateSubKey opens or creates, so registering an existing volume again
                // overwrites its values instead of failing.
                using (var clsid = Registry.CurrentUser.CreateSubKey(ClsidRoot + @"\" + guid))
                {
                    clsid.SetValue("", displayName);
                    clsid.SetValue(OwnerValueName, volumeId); // ownership marker for cleanup
                    clsid.SetValue("System.IsPinnedToNameSpaceTree", 1, RegistryValueKind.DWord);
                    using (var icon = clsid.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", @"%SystemRoot%\system32\imageres.dll,-30", RegistryValueKind.ExpandString);
                    using (var inproc = clsid.CreateSubKey("InProcServer32"))
                    {
                        inproc.SetValue("", @"%SystemRoot%\system32\shell32.dll", RegistryValueKind.ExpandString);
                        inproc.SetValue("ThreadingModel", "Apartment");
                    }
                    using (var instance = clsid.CreateSubKey("Instance"))
                    {
                        instance.SetValue("CLSID", FolderShellExtensionClsid);
                        using (var bag = instance.CreateSubKey("InitPropertyBag"))
                        {
                            bag.SetValue("Attributes", 0x11, RegistryValueKind.DWord);
                            bag.SetValue("TargetFolderPath", targetFolder);
                        }
                    }
                    using (var shellFolder = clsid.CreateSubKey("ShellFolder"))
                    {
                        shellFolder.SetValue("Attributes", unchecked((int)0xF080004D), RegistryValueKind.DWord);
                        shellFolder.SetValue("FolderValueFlags", 0x28, RegistryValueKind.DWord);
                    }
                }
                // Pin under This PC.
                using (var ns = Registry.CurrentUser.CreateSubKey(NameSpaceRoot + @"\" + guid))
                    ns.SetValue("", displayName);

                // Notifies only once both the CLSID and the pin exist, so Explorer refreshes with
                // a complete entry.
                NotifyChanged();
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"ShellNamespaceService.Register({volumeId}) failed: {ex}");
                return false;
            }
        }

        public static void Rename(string volumeId, string displayName)
        {
            string guid = GuidFor(volumeId);
            try
            {
                // OpenSubKey returns null for a volume that was never registered, and the
                // null-conditional call then skips it, so Rename never creates keys.
                using (var clsid = Registry.CurrentUser.OpenSubKey(ClsidRoot + @"\" + guid, writable: true))
                    clsid?.SetValue("", displayName);
                using (var ns = Registry.CurrentUser.OpenSubKey(NameSpaceRoot + @"\" + guid, writable: true))
                    ns?.SetValue("", displayName);
                NotifyChanged();
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"ShellNamespaceService.Rename({volumeId}) failed: {ex}");
            }
        }

        public static void Unregister(string volumeId) => UnregisterGuid(GuidFor(volumeId));

        private static void UnregisterGuid(string guid)
        {
            try
            {
                // Missing keys are ignored, so unregistering twice or an unknown volume only
                // notifies; the pin goes before the CLSID it refers to.
                Registry.CurrentUser.DeleteSubKeyTree(NameSpaceRoot + @"\" + guid, throwOnMissingSubKey: false);
                Registry.CurrentUser.DeleteSubKeyTree(ClsidRoot + @"\" + guid, throwOnMissingSubKey: false);
                NotifyChanged();
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"ShellNamespaceService.UnregisterGuid({guid}) failed: {ex}");
            }
        }

        /// <summary>
        /// Removes namespace entries left behind for volumes that no longer
        /// exist (crash, force quit). Only touches CLSIDs carrying our
        /// ownership marker.
        /// </summary>
        public static void RemoveOrphans(ISet<string> liveVolumeIds)
        {
            try
            {
                using var clsidRoot = Registry.CurrentUser.OpenSubKey(ClsidRoot);
                if (clsidRoot == null) return;
                // GetSubKeyNames returns an array, so deleting keys through UnregisterGuid's
                // separate handles does not disturb this loop.
                foreach (string guid in clsidRoot.GetSubKeyNames())
                {
                    string owner;
                    using (var clsid = clsidRoot.OpenSubKey(guid))
                        owner = clsid?.GetValue(OwnerValueName) as string;
                    // CLSIDs without a string marker, including other applications', are skipped.
                    // The marker holds the id as given to Register, so matching uses
                    // liveVolumeIds' own comparer: with live {"a"} and markers "a" and "b", only
                    // b's keys are removed.
                    if (owner != null && !liveVolumeIds.Contains(owner))
                    {
                        CrashLogger.LogDebug($"ShellNamespaceService: removing orphaned entry for '{owner}'.");
                        UnregisterGuid(guid);
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogDebug($"ShellNamespaceService.RemoveOrphans failed: {ex}");
            }
        }

        private static void NotifyChanged()
        {
            // Failures here are swallowed so that Register still returns true once its registry
            // writes have succeeded.
            // SHCNE_ASSOCCHANGED with SHCNF_FLUSH: Explorer reloads the This PC tree.
            try { Interop.SHChangeNotify(0x08000000, 0x1000, IntPtr.Zero, IntPtr.Zero); }
            catch { }
        }
    }
}
