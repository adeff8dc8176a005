/*
 * Checks DiskIndexer's large, recently changed, stale and most-used lists on small temp trees.
 * ScanAsync hooks ScanCompleted, calls RefreshIfStale, waits up to 30 s and then deletes the index
 * file saved under the volume serial. Each indexer gets a GUID serial, so every run writes its own
 * index file. Call reaches private methods by reflection, which lets a test run a scan with a
 * deadline or feed watcher events and drain them without timers. Open counts for the most-used
 * list come from FileOpenLog.Record.
 */
using System.Reflection;
using obleTor.Core;
using obleTor.Util;
using Xunit;

namespace obleTor.Tests;

public class DiskTests
{
    /// <summary>Runs one full scan of the folder, as a frame's indexer does; its timers and Dispose need WPF.</summary>
    private static async Task<DiskIndexer> ScanAsync(string root)
    {
        var indexer = new DiskIndexer(root) { VolumeSerial = "test-" + Guid.NewGuid().ToString("N") };
        var done = new TaskCompletionSource();
        indexer.ScanCompleted += () => done.TrySetResult();
        indexer.RefreshIfStale();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The scan saves its index as "<serial>.json" under DiskIndexPaths, and the file is
        // removed here.
        File.Delete(DiskIndexPaths.Combine(indexer.VolumeSerial + ".json"));
        return indexer;
    }

    /// <summary>Calls one of the indexer's own steps: a scan with its deadline, a watcher event, the debounced drain.</summary>
    private static object? Call(DiskIndexer indexer, string method, params object?[] args)
        => typeof(DiskIndexer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(indexer, args);

    /// <summary>
    /// Writes a zero-filled file of the given size, creating parent folders first, and backdates
    /// its last write time by ageDays.
    /// </summary>
    private static string Write(string path, int size, double ageDays)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    [Fact]
    public async Task ScanPutsLargeRecentAndOldFilesInTheirLists()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Write(Path.Combine(root, "large.bin"), 100_000, 10);
            Write(Path.Combine(root, "sub", "recent.txt"), 3, 0);
            Write(Path.Combine(root, "old.txt"), 5, 400);

            var indexer = await ScanAsync(root);

            Assert.Equal("large.bin", indexer.LargeFiles[0].Name);
            // 100,000 bytes in KB of 1024 is 97.66. Formatted to one decimal that is 97.7, with
            // the current culture's decimal separator.
            Assert.Equal($"{97.7:0.#} KB", indexer.LargeFiles[0].DisplaySize);
            Assert.Equal("recent.txt", indexer.RecentlyChanged[0].Name);
            // old.txt at 400 days is the only stale file, while large.bin at 10 days and
            // recent.txt at 0 days are not.
            Assert.Equal(new[] { "old.txt" }, indexer.StaleFiles.Select(f => f.Name));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task OpenedFilesRankByCountAndOnlyFilesOlderThanHalfAYearAreStale()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // 179 and 181 days lie on either side of the cutoff the test name calls half a year.
            string once = Write(Path.Combine(root, "once.txt"), 1, 179);
            string twice = Write(Path.Combine(root, "twice.txt"), 1, 181);
            Write(Path.Combine(root, "never.txt"), 1, 1);
            // once.txt is recorded once and twice.txt twice. never.txt is not recorded and must
            // not appear among the most used.
            FileOpenLog.Record(once);
            FileOpenLog.Record(twice);
            FileOpenLog.Record(twice);

            var indexer = await ScanAsync(root);

            Assert.Equal(new[] { "twice.txt", "once.txt" }, indexer.MostUsed.Select(f => f.Name));
            Assert.Equal(new[] { "twice.txt" }, indexer.StaleFiles.Select(f => f.Name));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task ScanDoesNotFollowALinkedFolder()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Write(Path.Combine(root, "a.txt"), 1, 1);
            // The link points back at root. Following it would list a.txt a second time or loop,
            // so a single a.txt shows the link was not followed.
            Directory.CreateSymbolicLink(Path.Combine(root, "loop"), root);

            var indexer = await ScanAsync(root);

            Assert.Equal(new[] { "a.txt" }, indexer.LargeFiles.Select(f => f.Name));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task AScanCutShortByItsDeadlineKeepsTheListsAndGoesOnAtTheNextScan()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Thirty folders each hold one file, so a walk that is cut short leaves some of them
            // out.
            for (int i = 0; i < 30; i++) Write(Path.Combine(root, $"d{i}", $"f{i}.txt"), 1, 1);
            var indexer = await ScanAsync(root);
            Assert.Equal(30, indexer.LargeFiles.Count);

            // A deadline of 0 s stops the walk at its 25th folder.
            await (Task)Call(indexer, "RunFullScanAsync", 0)!;
            // The cut-short rescan keeps the 30 entries it already had instead of swapping them
            // for a partial list.
            Assert.Equal(30, indexer.LargeFiles.Count);

            // A new indexer on the same serial starts with empty lists, so its first cut-short
            // scan fills them only in part.
            var fresh = new DiskIndexer(root) { VolumeSerial = indexer.VolumeSerial };
            await (Task)Call(fresh, "RunFullScanAsync", 0)!;
            Assert.InRange(fresh.LargeFiles.Count, 1, 29);
            // A second cut-short scan goes on where the first one stopped and completes the list.
            await (Task)Call(fresh, "RunFullScanAsync", 0)!;
            Assert.Equal(30, fresh.LargeFiles.Count);
            // Removes the index file these scans saved under the shared serial.
            File.Delete(DiskIndexPaths.Combine(indexer.VolumeSerial + ".json"));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task RenamedFilesAndDeletedFoldersLeaveTheLists()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Write(Path.Combine(root, "a.txt"), 1, 1);
            Write(Path.Combine(root, "sub", "b.txt"), 2, 1);
            Write(Path.Combine(root, "sub", "deeper", "c.txt"), 3, 1);
            var indexer = await ScanAsync(root);

            // The file system is changed first, and then the matching watcher events are fed in by
            // hand. DrainPendingEvents applies them as the debounced drain would.
            File.Move(Path.Combine(root, "a.txt"), Path.Combine(root, "renamed.txt"));
            Directory.Delete(Path.Combine(root, "sub"), true);
            // RenamedEventArgs takes the new name before the old one.
            Call(indexer, "OnWatcherRenamed", null, new RenamedEventArgs(WatcherChangeTypes.Renamed, root, "renamed.txt", "a.txt"));
            // A single Deleted event for the folder must drop b.txt and c.txt beneath it, not just
            // an entry named sub.
            Call(indexer, "OnWatcherEvent", null, new FileSystemEventArgs(WatcherChangeTypes.Deleted, root, "sub"));
            Call(indexer, "DrainPendingEvents");

            Assert.Equal(new[] { "renamed.txt" }, indexer.LargeFiles.Select(f => f.Name));
        }
        finally { Directory.Delete(root, true); }
    }
}
