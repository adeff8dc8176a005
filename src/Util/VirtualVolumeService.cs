using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace obleTor.Util;

/// <summary>
/// Creates, renames, mounts, and deletes obleTor's virtual drives — volumes whose contents
/// live in a real folder (under <see cref="BackingRoot"/>) instead of on a physical disk.
///
/// A virtual volume has two parts:
///  1. A folder that holds the actual files, registered through
///     <see cref="ShellNamespaceService"/>.
///  2. A drive letter (chosen by the user, or auto-picked) with a label, so it shows up as a
///     drive in This PC. The letter is DEFINED with kernel32's DefineDosDevice API (the same
///     mapping `subst` builds), which points the drive at the volume's backing folder.
///
/// DefineDosDevice mappings do not survive a reboot; <see cref="RestoreAll"/> brings them back
/// from the records kept in the registry, and re-points the dock's instance records at them.
/// </summary>
public static class VirtualVolumeService
{
    private const string RegistryPath = @"SOFTWARE\obleTor\Volumes";
    private const string InstancesPath = @"SOFTWARE\obleTor\Instances";
    private const string MountPoints2Path =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2";

    // SHChangeNotify event ids and flags (shlobj.h).
    private const int ShcneDriveRemoved = 0x80;
    private const int ShcneDriveAdd = 0x100;
    private const int ShcneUpdateItem = 0x2000;
    private const uint ShcnfFlush = 0x1000;
    private const uint ShcnfPathWFlush = 0x1005;

    // DefineDosDevice flags.
    private const uint DddRawTargetPath = 0x1;
    private const uint DddRemoveRawDefinition = 0x3;

    /// <summary>Backing folder for every virtual drive. Under %LOCALAPPDATA% rather than roaming AppData: drivers and big file trees shouldn't sync.</summary>
    public static string BackingRoot =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "obleTor", "Vol");

    public sealed class VolumeRecord
    {
        public string Id { get; init; } = "";
        public string BackingPath { get; init; } = "";
        public string? Label { get; init; }
        public char Letter { get; init; }   // '\0' when the volume has no drive letter
    }

    // =========================================================================================
    // Drive letters
    // =========================================================================================

    /// <summary>Free drive letters, from Z: down to D:.</summary>
    public static List<char> GetAvailableLetters()
    {
        var used = DriveInfo.GetDrives().Select(d => char.ToUpperInvariant(d.Name[0])).ToHashSet();
        var free = new List<char>();
        for (char c = 'Z'; c >= 'D'; c--)
            if (!used.Contains(c)) free.Add(c);
        return free;
    }

    public static bool IsLetterAvailable(char letter) =>
        GetAvailableLetters().Contains(char.ToUpperInvariant(letter));

    private static string DefaultLabel(string? label) =>
        string.IsNullOrWhiteSpace(label) ? Properties.Lang.obleTor_NewVolumeTitle : label.Trim();

    /// <summary>
    /// The label with a trailing "<c> (X:)</c>" tag removed, where X is <paramref name="letter"/>.
    /// '\0' means the volume has no letter, and the label is only trimmed; a trailing tag with a
    /// different letter is part of the name and is kept.
    /// </summary>
    private static string StripLetterTag(string? label, char letter)
    {
        var t = (label ?? "").Trim();
        if (letter == '\0') return t;

        var tag = $"({letter}:)";
        return t.EndsWith(tag, StringComparison.OrdinalIgnoreCase) ? t[..^tag.Length].TrimEnd() : t;
    }

    // =========================================================================================
    // Create / list / delete
    // =========================================================================================

    /// <summary>
    /// Creates a new virtual volume: its backing folder, its shell-namespace registration
    /// (<see cref="ShellNamespaceService"/>), and, when <paramref name="letter"/> is given, a
    /// drive letter for it.
    ///
    /// A requested letter that can't be mounted is reported back as '\0' on the returned record
    /// rather than an error.
    /// </summary>
    public static VolumeRecord? Create(string? label, char? letter)
    {
        try
        {
            label = DefaultLabel(label);

            // The backing folder and the namespace registration are both named by the new id.
            var id = MakeUniqueId(label);
            var backing = Path.Combine(BackingRoot, id);
            Directory.CreateDirectory(backing);

            if (!ShellNamespaceService.Register(id, label, backing))
            {
                return null;
            }

            char granted = '\0';
            if (letter is { } wanted)
            {
                var l = char.ToUpperInvariant(wanted);
                if (MountLetter(l, backing))
                {
                    granted = l;
                    SetLetterLabel(l, label);
                    Interop.SHChangeNotify(ShcneDriveAdd, ShcnfPathWFlush, $@"{l}:\", IntPtr.Zero);
                }
            }

            WriteRecord(id, backing, label, granted);
            return new VolumeRecord { Id = id, BackingPath = backing, Label = label, Letter = granted };
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.Create({letter}) failed: {ex}");
            return null;
        }
    }

    public static VolumeRecord? Get(string id)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegistryPath + "\\" + id);
            if (k?.GetValue("BackingPath") is not string b) return null;
            var letter = k.GetValue("Letter") as string ?? "";
            return new VolumeRecord
            {
                Id = id,
                BackingPath = b,
                Label = k.GetValue("Label") as string,
                Letter = letter.Length > 0 ? char.ToUpperInvariant(letter[0]) : '\0',
            };
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.Get({id}) failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Removes a virtual volume: its drive letter, its registration, and its files.
    /// Returns the desktop folder that now holds those files, or <c>null</c> when there was
    /// nothing to extract — see <see cref="VolumeBackupService.ExtractToDesktop"/>.
    /// </summary>
    public static string? Remove(string id)
    {
        try
        {
            var r = Get(id);
            if (r is null) return null;

            if (r.Letter != '\0')
            {
                UnmountLetter(r.Letter);
                ClearLetterLabel(r.Letter);
                Interop.SHChangeNotify(ShcneDriveRemoved, ShcnfPathWFlush, $@"{r.Letter}:\", IntPtr.Zero);
            }
            ShellNamespaceService.Unregister(id);

            // The contents are the user's files: they go to a folder of their own on the desktop,
            // not to the recycle bin, so they can keep using them after the drive is gone.
            var extracted = VolumeBackupService.ExtractToDesktop(r.BackingPath, r.Label);

            using var k = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            k?.DeleteSubKeyTree(id, throwOnMissingSubKey: false);
            return extracted;
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.Remove({id}) failed: {ex}");
            return null;
        }
    }

    public static void Rename(string id, string? label)
    {
        try
        {
            var r = Get(id);
            if (r is null) return;
            WriteRecord(id, r.BackingPath, label, r.Letter);
            ShellNamespaceService.Rename(id, label);
            if (r.Letter != '\0')
            {
                if (string.IsNullOrWhiteSpace(label)) ClearLetterLabel(r.Letter);
                else SetLetterLabel(r.Letter, label);
                Interop.SHChangeNotify(ShcneUpdateItem, ShcnfPathWFlush, $@"{r.Letter}:\", IntPtr.Zero);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.Rename({id}) failed: {ex}");
        }
    }

    /// <summary>
    /// A real drive has connected and wants <paramref name="letter"/>, which a virtual drive is
    /// currently holding. The real drive always wins: the virtual volume gives its letter up and
    /// moves to the first free letter, or goes without one when none is free.
    /// </summary>
    /// <returns>The volume that moved, its label, the letter it gave up and the letter it got
    /// ('\0' for none); <c>null</c> when no volume held the letter.</returns>
    public static (string volumeId, string? label, char yielded, char granted)? YieldLetterToRealDevice(char letter)
    {
        letter = char.ToUpperInvariant(letter);
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (root is null) return null;

            foreach (var id in root.GetSubKeyNames())
            {
                var r = Get(id);
                if (r is null || r.Letter != letter) continue;

                UnmountLetter(letter);
                ClearLetterLabel(letter);

                // The letter just unmounted is free again, but it belongs to the real drive now.
                var free = GetAvailableLetters();
                free.Remove(letter);
                var granted = free.Count > 0 ? free[0] : '\0';
                if (granted != '\0' && MountLetter(granted, r.BackingPath))
                {
                    SetLetterLabel(granted, DefaultLabel(r.Label));
                }
                else
                {
                    granted = '\0';
                    CrashLogger.LogDebug($"VirtualVolumeService.YieldLetterToRealDevice({letter}): no free letter, continuing without one.");
                }

                WriteRecord(id, r.BackingPath, r.Label, granted);
                RepointFrames(id, granted, r.Label, r.BackingPath);
                Interop.SHChangeNotify(ShcneDriveAdd, ShcnfFlush, IntPtr.Zero, IntPtr.Zero);
                return (id, r.Label, letter, granted);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.YieldLetterToRealDevice({letter}) failed: {ex}");
        }
        return null;
    }

    /// <summary>
    /// Remounts every virtual volume from its backing folder. Called when the dock starts and
    /// after a reboot (which discards DefineDosDevice mappings).
    /// </summary>
    /// <returns>
    /// Volumes that couldn't get the letter they asked for and were given
    /// another: (id, label, letter it asked for, letter it got).
    /// </returns>
    public static List<(string id, string? label, char asked, char given)> RestoreAll()
    {
        var moved = new List<(string id, string? label, char asked, char given)>();
        try
        {
            // Volumes from before the id-keyed layout are still keyed and filed by their letter.
            // Move them to an id-keyed home BEFORE the loop below mounts anything.
            MigrateLetterKeyedRecords();

            using var root = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (root is null) return moved;

            var ids = new HashSet<string>(root.GetSubKeyNames(), StringComparer.OrdinalIgnoreCase);

            foreach (var id in root.GetSubKeyNames())
            {
                var r = Get(id);
                if (r is null) continue;

                Directory.CreateDirectory(r.BackingPath);
                ShellNamespaceService.Register(id, DefaultLabel(r.Label), r.BackingPath);

                // Re-point any frames still referencing this volume before mounting the letter.
                RepointFrames(id, r.Letter, r.Label, r.BackingPath);

                if (r.Letter == '\0') continue;                 // no letter: nothing to mount

                // A label carrying its own letter tag ("Name (X:)") is cleaned up in the record.
                var stripped = StripLetterTag(r.Label, r.Letter);
                if (!string.Equals(stripped, r.Label, StringComparison.Ordinal))
                {
                    WriteRecord(id, r.BackingPath, stripped, r.Letter);
                    r = Get(id) ?? r;
                }

                // What is on the letter decides: our own mapping is reused; anything else
                // makes the volume move to a free letter instead.
                var granted = r.Letter;
                if (!IsLetterAvailable(r.Letter) && !IsOurMapping(r.Letter, r.BackingPath))
                {
                    var free = GetAvailableLetters();
                    if (free.Count == 0)
                    {
                        CrashLogger.LogDebug($"VirtualVolumeService.RestoreAll: {r.Letter}: is taken and no letter is free.");
                        continue;
                    }
                    granted = free[0];
                }

                Directory.CreateDirectory(r.BackingPath);
                if (IsOurMapping(granted, r.BackingPath) || MountLetter(granted, r.BackingPath))
                {
                    SetLetterLabel(granted, DefaultLabel(r.Label));
                    if (granted != r.Letter)
                    {
                        ClearLetterLabel(r.Letter);
                        WriteRecord(id, r.BackingPath, r.Label, granted);
                        moved.Add((id, r.Label, r.Letter, granted));
                    }
                    RepointFrames(id, granted, r.Label, r.BackingPath);
                }
            }

            // Drop registrations for volumes whose records are gone entirely — e.g. only half
            // of a Remove ever ran, or the record was deleted by hand.
            ShellNamespaceService.RemoveOrphans(ids);

            Interop.SHChangeNotify(ShcneDriveAdd, ShcnfFlush, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.RestoreAll failed: {ex}");
        }

        return moved;
    }

    // =========================================================================================
    // Backing folder names
    // =========================================================================================

    /// <summary>
    /// A label turned into a unique, filesystem-safe id: that id names the backing folder AND the
    /// shell-namespace registration. Invalid file-name characters are dropped, the result is
    /// capped at 24 characters, and a " (n)" suffix is added until it is unused.
    /// </summary>
    private static string MakeUniqueId(string? label)
    {
        var sb = new StringBuilder();
        foreach (var c in (label ?? "").Trim())
        {
            if (!Path.GetInvalidFileNameChars().Contains(c)) sb.Append(c);
            if (sb.Length >= 24) break;
        }
        var stem = sb.ToString().TrimEnd('.', ' ');
        if (stem.Length == 0) stem = "Volume";

        var id = stem;
        for (int n = 2; Directory.Exists(Path.Combine(BackingRoot, id)) || Get(id) is not null; n++)
            id = $"{stem} ({n})";
        return id;
    }

    /// <summary>
    /// Moves records that predate the id-keyed layout — keyed by drive letter — to an id-keyed
    /// record, moving the backing folder under <see cref="BackingRoot"/> with the new id and
    /// re-pointing the instance records at it.
    /// </summary>
    private static void MigrateLetterKeyedRecords()
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            if (root is null) return;

            foreach (var sub in root.GetSubKeyNames())
            {
                if (sub.Length != 1 || !char.IsLetter(sub[0])) continue;

                var letter = char.ToUpperInvariant(sub[0]);
                string backing;
                string? label;
                using (var k = root.OpenSubKey(sub))
                {
                    // A record with a Letter value is already id-keyed: a one-letter label gives a one-letter id.
                    if (k?.GetValue("BackingPath") is not string b || k.GetValue("Letter") != null) continue;
                    backing = b;
                    label = k.GetValue("Label") as string;
                }
                var id = MakeUniqueId(label);
                var target = Path.Combine(BackingRoot, id);
                Directory.CreateDirectory(BackingRoot);

                // Unmount first: the DOS definition points at the very folder being moved.
                UnmountLetter(letter);
                if (Directory.Exists(backing) && !Directory.Exists(target))
                    Directory.Move(backing, target);
                else
                    Directory.CreateDirectory(target);

                WriteRecord(id, target, label, letter);
                root.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
                RepointFrames(id, letter, label, target);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.MigrateLetterKeyedRecords failed: {ex}");
        }
    }

    /// <summary>
    /// Points every instance record of this volume at its current letter (or, without one, at its
    /// backing folder) and label. A record that carries no <c>VolumeId</c> yet is adopted when its
    /// <c>VolumeLetter</c> is this volume's letter.
    /// </summary>
    private static void RepointFrames(string id, char letter, string? label, string backingPath)
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(InstancesPath, writable: true);
            if (root is null) return;

            foreach (var iid in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(iid, writable: true);
                if (k is null) continue;

                var vid = k.GetValue("VolumeId") as string;
                if (vid is null)
                {
                    if (letter == '\0') continue;
                    var vlet = k.GetValue("VolumeLetter") as string;
                    if (string.IsNullOrEmpty(vlet)) continue;
                    if (char.ToUpperInvariant(vlet[0]) != letter) continue;
                    k.SetValue("VolumeId", id);
                }
                else if (!string.Equals(vid, id, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (letter == '\0')
                {
                    k.DeleteValue("VolumeLetter", throwOnMissingValue: false);
                    k.SetValue("Folder", backingPath);
                }
                else
                {
                    k.SetValue("VolumeLetter", letter.ToString());
                    k.SetValue("Folder", $@"{letter}:\");
                }
                k.SetValue("TitleText", DefaultLabel(label));
                k.SetValue("VolumeLabel", DefaultLabel(label));
            }
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.RepointFrames({id}) failed: {ex}");
        }
    }

    // =========================================================================================
    // DOS device mappings
    // =========================================================================================

    /// <summary>Whether <paramref name="letter"/> is currently mapped to <paramref name="backingPath"/>.</summary>
    private static bool IsOurMapping(char letter, string backingPath)
    {
        try
        {
            var buffer = new char[1024];
            var length = Interop.QueryDosDevice($"{letter}:", buffer, (uint)buffer.Length);
            if (length == 0) return false;

            var target = new string(buffer, 0, (int)length).Split('\0')[0];
            if (target.StartsWith(@"\??\", StringComparison.Ordinal)) target = target[4..];
            return string.Equals(target.TrimEnd('\\'), backingPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.IsOurMapping({letter}) failed: {ex}");
            return false;
        }
    }

    private static bool MountLetter(char letter, string backingPath)
    {
        var ok = Interop.DefineDosDevice(DddRawTargetPath, $"{letter}:", @"\??\" + backingPath);
        if (!ok)
            CrashLogger.LogDebug($"VirtualVolumeService.Mount({letter}) failed: Win32 error {Marshal.GetLastWin32Error()}");
        return ok;
    }

    /// <summary>Removes every definition stacked on the letter (at most 16 attempts).</summary>
    private static void UnmountLetter(char letter)
    {
        for (int i = 0; i < 16; i++)
        {
            if (!IsLetterMapped(letter)) return;
            if (!Interop.DefineDosDevice(DddRemoveRawDefinition, $"{letter}:", null)) break;
        }
        if (IsLetterMapped(letter))
            CrashLogger.LogDebug($"VirtualVolumeService.Unmount({letter}): letter still mapped after removing definitions.");
    }

    private static bool IsLetterMapped(char letter)
    {
        try
        {
            var buffer = new char[1024];
            return Interop.QueryDosDevice($"{letter}:", buffer, (uint)buffer.Length) != 0;
        }
        catch
        {
            return false;
        }
    }

    // =========================================================================================
    // Registry records and labels
    // =========================================================================================

    private static void WriteRecord(string id, string backingPath, string? label, char letter)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RegistryPath + "\\" + id);
        k.SetValue("BackingPath", backingPath);
        k.SetValue("Label", label ?? "");
        k.SetValue("Letter", letter.ToString());
    }

    /// <summary>Sets the label Explorer shows for the drive letter.</summary>
    private static void SetLetterLabel(char letter, string label)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey($@"{MountPoints2Path}\{letter}");
            k.SetValue("_LabelFromReg", label);
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.SetLabel({letter}) failed: {ex}");
        }
    }

    private static void ClearLetterLabel(char letter)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey($@"{MountPoints2Path}\{letter}", writable: true);
            k?.DeleteValue("_LabelFromReg", throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            CrashLogger.LogDebug($"VirtualVolumeService.ClearLabel({letter}) failed: {ex}");
        }
    }
}
