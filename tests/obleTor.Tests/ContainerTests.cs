/*
 * Runs InstanceController and PipeMessage against a temp tree in which XDG_DESKTOP_DIR points at a
 * Desktop folder, so any lookup of the desktop lands there. Next to it sits a frame folder. The
 * frame's meta file lists hidden items as "HIDDEN-FILE:" or "HIDDEN-DIR:", then the desktop path,
 * a bar and the link name in the frame. Restoring reads that list and must leave the frame empty.
 * Dispose clears the variable and deletes the whole tree, so each test starts from fresh folders.
 */
using System.Text;
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

/// <summary>Desktop containers: the verbs over the pipe, giving items back, renaming and bin names.</summary>
public class ContainerTests : IDisposable
{
    /// <summary>
    /// The suffix used by the older hiding scheme, both on the .obleTor hiding folder and on a
    /// renamed item. Restore has to recognise it.
    /// </summary>
    private const string LegacyClsid = ".{21EC2020-3AEA-1069-A2DD-08002B30309D}";
    private readonly string _root = Directory.CreateTempSubdirectory("container").FullName;
    private readonly string _desktop, _frame;

    public ContainerTests()
    {
        _desktop = Directory.CreateDirectory(Path.Combine(_root, "Desktop")).FullName;
        _frame = Directory.CreateDirectory(Path.Combine(_root, "frame")).FullName;
        // Environment.GetFolderPath(Desktop) reads this on Linux.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _desktop);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The meta file lives inside the frame folder, so a restore that leaves the frame empty has
    /// also removed it.
    /// </summary>
    private string Meta => Path.Combine(_frame, InstanceController.DesktopMetaFileName);

    private static string Touch(string path)
    {
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void ExplorerVerbsArriveOverThePipe()
    {
        // Known prefixes split at the first colon into kind and payload. A payload after ITEM: may
        // itself begin with colons, as a shell namespace path does, and must be kept whole.
        Assert.Equal((PipeRequestKind.ContainerItem, @"C:\Users\u\Desktop\a.txt"), PipeMessage.Parse(@"ITEM:C:\Users\u\Desktop\a.txt"));
        Assert.Equal((PipeRequestKind.ContainerItem, "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"), PipeMessage.Parse("ITEM:::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"));
        Assert.Equal((PipeRequestKind.ContainerHereItem, @"C:\b"), PipeMessage.Parse(@"CONTAINERHEREITEM:C:\b"));
        // A bare verb with no colon gives an empty payload.
        Assert.Equal((PipeRequestKind.ContainerHere, ""), PipeMessage.Parse("CONTAINERHERE"));
        // Text without a recognised prefix counts as a folder path to dock, even though it
        // contains a colon.
        Assert.Equal((PipeRequestKind.DockFolder, @"D:\Photos"), PipeMessage.Parse(@"D:\Photos"));
    }

    [Fact]
    public void RestoreGivesHiddenFilesAndFoldersBackAndRemovesTheMetaFile()
    {
        // In place, in the old hiding folder on the desktop, and renamed with the CLSID suffix.
        string inPlace = Touch(Path.Combine(_desktop, "a.txt"));
        // b.txt sits in the old hiding folder and D carries the suffix, while the meta lines name
        // the plain desktop paths. Restore must therefore look in both places.
        string legacyFolder = Directory.CreateDirectory(Path.Combine(_desktop, ".obleTor" + LegacyClsid)).FullName;
        Touch(Path.Combine(legacyFolder, "b.txt"));
        Directory.CreateDirectory(Path.Combine(_desktop, "D" + LegacyClsid));
        // Each hidden item has a link in the frame, and restore must delete these together with
        // the meta file.
        foreach (var link in new[] { "a.lnk", "b.lnk", "D.lnk" }) Touch(Path.Combine(_frame, link));
        File.WriteAllLines(Meta, new[]
        {
            $"HIDDEN-FILE:{inPlace}|a.lnk",
            $"HIDDEN-FILE:{Path.Combine(_desktop, "b.txt")}|b.lnk",
            $"HIDDEN-DIR:{Path.Combine(_desktop, "D")}|D.lnk",
        });

        InstanceController.RestoreDesktopItemsFrame(_frame, false);

        Assert.True(File.Exists(inPlace));
        Assert.True(File.Exists(Path.Combine(_desktop, "b.txt")));
        Assert.True(Directory.Exists(Path.Combine(_desktop, "D")));
        // The old hiding folder is removed once it has been emptied.
        Assert.False(Directory.Exists(legacyFolder));
        Assert.Empty(Directory.GetFileSystemEntries(_frame));
    }

    [Fact]
    public void RestoreMovesOtherEntriesToTheDesktopUnderAFreeName()
    {
        // report.txt and report (1).txt are taken, so the incoming report.txt must become report
        // (2).txt, and Docs must become Docs (1).
        Touch(Path.Combine(_desktop, "report.txt"));
        Touch(Path.Combine(_desktop, "report (1).txt"));
        Directory.CreateDirectory(Path.Combine(_desktop, "Docs"));
        Touch(Path.Combine(_frame, "report.txt"));
        Directory.CreateDirectory(Path.Combine(_frame, "Docs"));
        Touch(Path.Combine(_frame, "new.txt"));
        // A file and a folder cannot share a name either.
        Touch(Path.Combine(_desktop, "Notes"));
        Directory.CreateDirectory(Path.Combine(_frame, "Notes"));
        Directory.CreateDirectory(Path.Combine(_desktop, "todo"));
        Touch(Path.Combine(_frame, "todo"));

        InstanceController.RestoreDesktopItemsFrame(_frame, false);

        Assert.True(File.Exists(Path.Combine(_desktop, "report (2).txt")));
        Assert.True(Directory.Exists(Path.Combine(_desktop, "Docs (1)")));
        Assert.True(Directory.Exists(Path.Combine(_desktop, "Notes (1)")));
        Assert.True(File.Exists(Path.Combine(_desktop, "todo (1)")));
        // new.txt has no clash and keeps its name.
        Assert.True(File.Exists(Path.Combine(_desktop, "new.txt")));
        Assert.Empty(Directory.GetFileSystemEntries(_frame));
    }

    [Fact]
    public void RestoreMovesFoldersToADesktopOnAnotherDrive()
    {
        // /dev/shm is its own file system, as a desktop redirected to another drive is.
        string desktop = Directory.CreateDirectory(Path.Combine("/dev/shm", "desktop-" + Guid.NewGuid().ToString("N"))).FullName;
        // Directory.Move cannot cross file systems. The nested Docs/Old/plan.txt only arrives if
        // restore falls back to copying the tree and then clears the frame.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        try
        {
            Touch(Path.Combine(Directory.CreateDirectory(Path.Combine(_frame, "Docs", "Old")).FullName, "plan.txt"));

            InstanceController.RestoreDesktopItemsFrame(_frame, false);

            Assert.Equal("x", File.ReadAllText(Path.Combine(desktop, "Docs", "Old", "plan.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(_frame));
        }
        finally { Directory.Delete(desktop, true); }
    }

    [Fact]
    public void RenameDesktopItemRenamesOriginalLinkAndMetaLine()
    {
        // Notes.txt is tracked by the first meta line. The HIDDEN-DIR line and the CLSID line must
        // survive untouched.
        string notes = Touch(Path.Combine(_desktop, "Notes.txt"));
        Touch(Path.Combine(_frame, "Notes.lnk"));
        string other = "HIDDEN-DIR:" + Path.Combine(_desktop, "X") + "|X.lnk";
        File.WriteAllLines(Meta, new[] { $"HIDDEN-FILE:{notes}|Notes.lnk", other, "CLSID:{645FF040-5081-101B-9F08-00AA002F954E}|Bin.lnk" });

        // A rename moves the desktop original, renames the frame link to the new name plus ".lnk",
        // and rewrites that meta line in place without reordering the others.
        Assert.True(InstanceController.RenameDesktopItem(_frame, "Notes.lnk", "Ideas.txt", out string newLink));

        Assert.Equal("Ideas.txt.lnk", newLink);
        Assert.True(File.Exists(Path.Combine(_desktop, "Ideas.txt")));
        Assert.False(File.Exists(notes));
        Assert.True(File.Exists(Path.Combine(_frame, "Ideas.txt.lnk")));
        string[] lines = File.ReadAllLines(Meta);
        Assert.Equal("HIDDEN-FILE:" + Path.Combine(_desktop, "Ideas.txt") + "|Ideas.txt.lnk", lines[0]);
        Assert.Equal(other, lines[1]);

        // Shell items, untracked links and vanished originals are refused and left as they are.
        Assert.False(InstanceController.RenameDesktopItem(_frame, "Bin.lnk", "Trash", out _));
        Assert.False(InstanceController.RenameDesktopItem(_frame, "Unknown.lnk", "Y", out _));
        Assert.False(InstanceController.RenameDesktopItem(_frame, "X.lnk", "Y", out string unchanged));
        // On refusal, the out value is the old link name.
        Assert.Equal("X.lnk", unchanged);
        // After the three refusals the meta file is unchanged line for line.
        Assert.Equal(lines, File.ReadAllLines(Meta));
    }

    [Fact]
    public void RecycleBinEntriesGiveTheirOriginalNameForBothInfoFileVersions()
    {
        string bin = Directory.CreateDirectory(Path.Combine(_root, "$Recycle.Bin", "S-1-5-21")).FullName;
        string path = Path.Combine(_desktop, "Plan für 2025.docx");
        // An info file header is an 8-byte version followed by 16 more bytes, zeroed here, so the
        // name data starts at byte 24.
        byte[] header(long version) => BitConverter.GetBytes(version).Concat(new byte[16]).ToArray();

        // Version 2 (Windows 10 and later): a character count, then the path.
        File.WriteAllBytes(Path.Combine(bin, "$IAB12CD.docx"), header(2)
            .Concat(BitConverter.GetBytes(path.Length + 1)).Concat(Encoding.Unicode.GetBytes(path + "\0")).ToArray());
        // Version 1 (Vista to 8.1): a fixed 260-character field.
        byte[] field = new byte[520];
        // The rest of the field stays zero, which ends the name.
        Encoding.Unicode.GetBytes(path).CopyTo(field, 0);
        File.WriteAllBytes(Path.Combine(bin, "$IEF34GH.docx"), header(1).Concat(field).ToArray());

        // Looking up $RAB12CD.docx reads $IAB12CD.docx beside it and returns the file-name part of
        // the stored path.
        Assert.Equal("Plan für 2025.docx", InstanceController.ResolveRecycleBinOriginalName(Path.Combine(bin, "$RAB12CD.docx")));
        Assert.Equal("Plan für 2025.docx", InstanceController.ResolveRecycleBinOriginalName(Path.Combine(bin, "$REF34GH.docx")));

        // Not a bin entry, no info file, a short or unknown info file: the entry's own name.
        File.WriteAllBytes(Path.Combine(bin, "$ISHORT.txt"), header(1).Concat(new byte[100]).ToArray());
        // $ISHORT gives only 100 bytes where version 1 uses 520, and $IV3 carries a version that
        // is neither 1 nor 2. Both must fall back.
        File.WriteAllBytes(Path.Combine(bin, "$IV3.txt"), header(3).Concat(field).ToArray());
        // $RX.txt lies outside the $Recycle.Bin tree, and $RNONE.txt has no info file at all.
        Assert.Equal("$RX.txt", InstanceController.ResolveRecycleBinOriginalName(Path.Combine(_root, "$RX.txt")));
        foreach (var name in new[] { "$RNONE.txt", "$RSHORT.txt", "$RV3.txt" })
            Assert.Equal(name, InstanceController.ResolveRecycleBinOriginalName(Path.Combine(bin, name)));
    }
}
