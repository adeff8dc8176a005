/*
 * Checks VolumeBackupService.ExtractToDesktop, which moves a backing folder's contents, subfolders
 * included, into a new folder on the user's desktop and returns that folder's path. Backing
 * creates a temporary folder holding one file per given name, each containing its own name as
 * text.
 */
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class VolumeTests
{
    private static string Backing(params string[] files)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in files) File.WriteAllText(Path.Combine(dir, f), f);
        return dir;
    }

    [Fact]
    public void RemovedVolumeFilesMoveToANewDesktopFolder()
    {
        string backing = Backing("a.txt");
        Directory.CreateDirectory(Path.Combine(backing, "sub"));
        // Eight GUID characters keep the desktop folder name unique between runs.
        string? moved = VolumeBackupService.ExtractToDesktop(backing, "Vol " + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Assert.NotNull(moved);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(moved));
            Assert.Equal("a.txt", File.ReadAllText(Path.Combine(moved, "a.txt")));
            Assert.True(Directory.Exists(Path.Combine(moved, "sub")));
            // The backing folder itself is gone after the move, not just emptied.
            Assert.False(Directory.Exists(backing));
        }
        finally { if (moved != null) Directory.Delete(moved, true); }
    }

    [Fact]
    public void ATakenFolderNameGetsANumberAndAnEmptyVolumeGivesNull()
    {
        while (DateTime.Now.Second >= 58) Thread.Sleep(500);   // both folders in the same minute
        // The '/' in the volume name must not reach the folder name, since a path separator there
        // would make a nested path.
        string name = "Vol/" + Guid.NewGuid().ToString("N")[..8];
        string? first = VolumeBackupService.ExtractToDesktop(Backing("a.txt"), name);
        string? second = VolumeBackupService.ExtractToDesktop(Backing("b.txt"), name);
        try
        {
            Assert.DoesNotContain("/", Path.GetFileName(first));
            // A second extraction under the same name returns the first path with ' (2)' appended.
            Assert.Equal(first + " (2)", second);
            Assert.True(File.Exists(Path.Combine(second!, "b.txt")));

            string empty = Backing();
            // An empty backing folder gives null and is left in place, and a missing one also
            // gives null.
            Assert.Null(VolumeBackupService.ExtractToDesktop(empty, name));
            Assert.True(Directory.Exists(empty));
            Assert.Null(VolumeBackupService.ExtractToDesktop(Path.Combine(empty, "gone"), name));
        }
        finally
        {
            foreach (var d in new[] { first, second }) if (d != null) Directory.Delete(d, true);
        }
    }
}
