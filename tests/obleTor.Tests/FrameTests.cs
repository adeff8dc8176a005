/*
 * Covers the file helpers behind frames. InstanceController supplies collision-free naming and a
 * directory move that falls back to copying, and FolderListing lists, sorts and filters a temp
 * folder.
 */
using obleTor.Core;
using obleTor.Models;
using Xunit;

namespace obleTor.Tests;

public class FrameTests
{
    [Fact]
    public void CollisionFreeDestinationCountsUpForFilesAndFolders()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string file = Path.Combine(dir, "Report.docx");
        // A name that is still free comes back unchanged.
        Assert.Equal(file, InstanceController.MakeCollisionFreeDestination(file, false));

        File.WriteAllText(file, "");
        File.WriteAllText(Path.Combine(dir, "Report (1).docx"), "");
        // The counter goes before the extension and skips numbers already taken. With Report.docx
        // and Report (1).docx present, the result is Report (2).docx.
        Assert.Equal(Path.Combine(dir, "Report (2).docx"), InstanceController.MakeCollisionFreeDestination(file, false));

        string folder = Path.Combine(dir, "My.Project");
        Directory.CreateDirectory(folder);
        // For a folder the whole name is kept, so the dot in My.Project is not read as an
        // extension.
        Assert.Equal(Path.Combine(dir, "My.Project (1)"), InstanceController.MakeCollisionFreeDestination(folder, true));
    }

    [Fact]
    public void MoveDirectoryMovesTheTreeAndRefusesToOverwrite()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string source = Path.Combine(root, "src");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "a");

        string dest = Path.Combine(root, "dest");
        InstanceController.MoveDirectoryAcrossVolumes(source, dest);
        Assert.False(Directory.Exists(source));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "sub", "a.txt")));

        // An existing destination makes Directory.Move fail; the copy fallback then refuses to
        // overwrite a file and the source stays.
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "sub", "a.txt"), "b");
        Assert.ThrowsAny<IOException>(() => InstanceController.MoveDirectoryAcrossVolumes(source, dest));
        Assert.True(File.Exists(Path.Combine(source, "sub", "a.txt")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "sub", "a.txt")));
    }

    [Fact]
    public void FolderFrameListsFiltersAndOrders()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "zeta"));
        File.WriteAllText(Path.Combine(dir, "beta.txt"), "12345");
        File.WriteAllText(Path.Combine(dir, "alpha.log"), "1");
        File.WriteAllText(Path.Combine(dir, "gamma.tmp"), "");
        // The frame's meta file sits in the folder but must not show up in the listing.
        File.WriteAllText(Path.Combine(dir, InstanceController.DesktopMetaFileName), "");

        // The last argument is an exclusion pattern, so gamma.tmp drops out. With the empty
        // pattern before it, every other entry stays.
        List<FileItem> listed = FolderListing.List(dir, false, false, "", @"\.tmp$");
        // This sort puts the folder first and then names in order: zeta, alpha, beta.
        Assert.Equal(new[] { "zeta", "alpha", "beta" }, FolderListing.Sort(listed, 1, 0).Select(i => i.DisplayName));

        // These sort arguments order the result by size: alpha.log (1 byte), then beta.txt (5
        // bytes), with the folder zeta last.
        List<FileItem> bySize = FolderListing.Sort(listed, 5, 1);
        Assert.Equal(new[] { "alpha.log", "beta.txt", "zeta" }, bySize.Select(i => i.Name));
        // "^b" keeps only beta.txt. With the third argument true, DisplayName keeps the extension,
        // unlike the "beta" listed above.
        Assert.Equal(new[] { "beta.txt" }, FolderListing.List(dir, false, true, "^b", "").Select(i => i.DisplayName));

        // The text filter ignores case, so "BE" finds beta.txt.
        Assert.Equal(new[] { "beta.txt" }, FolderListing.Filter(bySize, "BE").Select(i => i.Name));
    }
}
