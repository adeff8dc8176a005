/*
 * Keeps an in-memory index of the files under one root folder and derives four ranked lists from
 * it: recently changed, large, stale and most used. Start loads a saved snapshot, reads drive
 * space, starts a file watcher and two timers, then launches a short first scan. Watcher events
 * are queued on a channel and applied in batches on each debounce tick. Full scans walk the tree
 * under a deadline and resume on the next scan when cut short. Both paths change the working set
 * only while holding the one-slot semaphore, then rebuild the lists; a scan that ends without an
 * exception also saves them to a JSON file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using obleTor.Models;
using obleTor.Util;

namespace obleTor.Core
{
    /// <summary>
    /// Per-file entry in the working set; the path itself is the dictionary key.
    /// </summary>
    public readonly record struct FileRecord(long Size, DateTime LastWriteUtc);

    public class DiskIndexer : IDisposable
    {
        /// <summary>
        /// A file whose last write is older than this many days counts as stale.
        /// </summary>
        private const int StaleThresholdDays = 180;
        /// <summary>
        /// Upper bound on the length of each of the four lists.
        /// </summary>
        private const int CategoryTakeCount = 50;
        private const int FullRescanMinutes = 15;
        /// <summary>
        /// Deadline for the scan that Start launches; the rescan timer and RefreshIfStale pass 20
        /// seconds instead.
        /// </summary>
        private const int InitialScanDeadlineSeconds = 4;

        /// <summary>
        /// Paths are compared ignoring case, so two spellings of one path share an entry. Event
        /// batches, scan merges and LoadSnapshot write to it; RecomputeCategories reads it without
        /// the gate through a copy.
        /// </summary>
        private readonly ConcurrentDictionary<string, FileRecord> _workingSet = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unbounded, so the watcher handlers never block or wait for room while queueing an event.
        /// </summary>
        private readonly Channel<FileSystemEventArgs> _pendingEvents = Channel.CreateUnbounded<FileSystemEventArgs>();
        /// <summary>
        /// Serialises event batches against the merge of scan results, so a scan's Clear and refill
        /// cannot interleave with event updates.
        /// </summary>
        private readonly SemaphoreSlim _mutationGate = new(1, 1);

        private FileSystemWatcher _watcher;
        private CancellationTokenSource _scanCts;
        // A walk cut short by its deadline: the folders it has still to visit and the files it found.
        private Stack<string> _walkStack;
        private ConcurrentDictionary<string, FileRecord> _walkFound;
        private System.Windows.Threading.DispatcherTimer _debounceTimer;
        private System.Windows.Threading.DispatcherTimer _fullRescanTimer;
        private bool _disposed;

        public string RootPath { get; }
        public string VolumeSerial { get; set; }
        public DateTime LastFullScanUtc { get; private set; }

        /// <summary>
        /// Each list is replaced as a whole and never changed in place, so a reader holding a
        /// reference keeps a consistent list.
        /// </summary>
        public List<FileItem> MostUsed { get; private set; } = new();
        public List<FileItem> RecentlyChanged { get; private set; } = new();
        public List<FileItem> LargeFiles { get; private set; } = new();
        public List<FileItem> StaleFiles { get; private set; } = new();

        public bool IsScanning { get; private set; }

        public long TotalBytes { get; private set; }
        /// <summary>
        /// Derived as total size minus total free space, so it includes space reserved for other
        /// users.
        /// </summary>
        public long UsedBytes { get; private set; }

        public event Action ScanStarted;
        /// <summary>
        /// Also raised by LoadSnapshot during Start, so handlers must be attached before Start to
        /// see the lists loaded from disk.
        /// </summary>
        public event Action ScanCompleted;
        /// <summary>
        /// Raised after each debounce batch that applied at least one event.
        /// </summary>
        public event Action ActivityPulse;

        public DiskIndexer(string rootPath)
        {
            RootPath = rootPath;
        }

        public void Start()
        {
            // Loading comes first so the saved lists are available before the first scan finishes.
            LoadSnapshot();
            RefreshSpaceUsage();
            StartWatcher();

            _debounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // The timer ticks on the dispatcher thread; Task.Run moves the file checks in the
            // drain onto the thread pool.
            _debounceTimer.Tick += (_, _) => _ = Task.Run(DrainPendingEvents);
            _debounceTimer.Start();

            _fullRescanTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(FullRescanMinutes)
            };
            // Each tick starts a scan, which cancels any scan still running.
            _fullRescanTimer.Tick += (_, _) => _ = RunFullScanAsync(deadlineSeconds: 20);
            _fullRescanTimer.Start();

            _ = RunFullScanAsync(deadlineSeconds: InitialScanDeadlineSeconds);
        }

        public void RefreshIfStale()
        {
            // LastFullScanUtc starts at DateTime.MinValue, so this also scans when no scan has
            // finished and no snapshot was loaded.
            if (DateTime.UtcNow - LastFullScanUtc > TimeSpan.FromMinutes(30))
                _ = RunFullScanAsync(deadlineSeconds: 20);
        }

        public void RefreshSpaceUsage()
        {
            // On any failure, or when the drive is not ready, the earlier totals are kept.
            try
            {
                var drive = new DriveInfo(RootPath);
                if (!drive.IsReady) return;
                TotalBytes = drive.TotalSize;
                UsedBytes = drive.TotalSize - drive.TotalFreeSpace;
            }
            catch { }
        }

        // --- Watcher ---

        private void StartWatcher()
        {
            try
            {
                _watcher?.Dispose();
                _watcher = new FileSystemWatcher(RootPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                _watcher.Created += OnWatcherEvent;
                _watcher.Changed += OnWatcherEvent;
                _watcher.Deleted += OnWatcherEvent;
                _watcher.Renamed += OnWatcherRenamed;
                _watcher.Error += OnWatcherError;
                _watcher.EnableRaisingEvents = true;
            }
            catch { }
        }

        /// <summary>
        /// Empties the queue in one pass under the gate, then rebuilds the lists once for the whole
        /// batch instead of once per event.
        /// </summary>
        private void DrainPendingEvents()
        {
            var anyApplied = false;

            _mutationGate.Wait();
            try
            {
                while (_pendingEvents.Reader.TryRead(out var ev))
                {
                    anyApplied = true;
                    try
                    {
                        // A rename drops the old path first, then falls through to the existence
                        // check and adds the new path.
                        if (ev is RenamedEventArgs renamed)
                            RemoveFromWorkingSet(renamed.OldFullPath);
                        if (ev.ChangeType == WatcherChangeTypes.Deleted)
                        {
                            RemoveFromWorkingSet(ev.FullPath);
                        }
                        else if (File.Exists(ev.FullPath))
                        {
                            var info = new FileInfo(ev.FullPath);
                            // Created and renamed files get the current time, so they rank at the
                            // top of RecentlyChanged. For example, a file copied in with an old
                            // write time still shows as just changed.
                            var lastWrite = ev.ChangeType == WatcherChangeTypes.Changed
                                ? info.LastWriteTimeUtc
                                : DateTime.UtcNow;
                            _workingSet[ev.FullPath] = new FileRecord(info.Length, lastWrite);
                        }
                    }
                    catch { }
                }
            }
            finally { _mutationGate.Release(); }

            // The lists are rebuilt outside the gate; RecomputeCategories works from its own copy
            // of the working set.
            if (anyApplied)
            {
                RecomputeCategories();
                ActivityPulse?.Invoke();
            }
        }

        // A path that is not a file in the working set may be a folder: the files under it go too.
        private void RemoveFromWorkingSet(string path)
        {
            // A path found as a file key is removed directly. Otherwise every key under it as a
            // folder goes. Because of the trailing separator, the prefix C:\Data\ matches
            // C:\Data\a.txt but not C:\Database\b.txt.
            if (_workingSet.TryRemove(path, out _)) return;
            var prefix = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var key in _workingSet.Keys)
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    _workingSet.TryRemove(key, out _);
        }

        // --- Full scan ---

        // Returns false when the deadline stopped the walk; the folders left to visit stay on the stack.
        private static bool WalkDirectory(Stack<string> stack, ConcurrentDictionary<string, FileRecord> dest, DateTime deadline, CancellationToken ct)
        {
            int folderCount = 0;

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // The clock is read only on every 25th folder, so a walk can go up to 24 folders
                // past its deadline.
                if (++folderCount % 25 == 0 && DateTime.UtcNow > deadline)
                    return false;

                // The walk pops from a stack, so it goes depth-first and needs no recursion.
                string currentDir = stack.Pop();

                IEnumerable<string> subDirs;
                try { subDirs = Directory.EnumerateDirectories(currentDir); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }

                foreach (var sub in subDirs)
                {
                    try
                    {
                        // Skip reparse points (junctions) to prevent double-counting and
                        // endless recursion through circular junctions.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0)
                            continue;
                    }
                    catch { continue; }
                    stack.Push(sub);
                }

                IEnumerable<string> files;
                // Subfolders are already pushed, so a folder whose files cannot be listed still
                // has its subfolders visited.
                try { files = Directory.EnumerateFiles(currentDir); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }

                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var info = new FileInfo(file);
                        // A resumed walk may visit a path again; the later record overwrites the
                        // earlier one.
                        dest[file] = new FileRecord(info.Length, info.LastWriteTimeUtc);
                    }
                    catch { }
                }
            }
            return true;
        }

        private async Task RunFullScanAsync(int deadlineSeconds)
        {
            // The older scan sees its token cancelled at its next check, throws, and leaves the
            // flag and ScanCompleted to this one.
            if (_scanCts != null) { _scanCts.Cancel(); _scanCts.Dispose(); }
            var cts = new CancellationTokenSource();
            _scanCts = cts;
            IsScanning = true;
            ScanStarted?.Invoke();

            try
            {
                await Task.Run(() =>
                {
                    // A walk that an earlier scan's deadline cut short goes on from where it stopped.
                    var fresh = _walkFound ?? new ConcurrentDictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);
                    var stack = _walkStack ?? new Stack<string>(new[] { RootPath });
                    // The saved walk state is taken here, so a walk that is cancelled instead of
                    // timing out loses its progress, and the next scan starts from the root.
                    _walkFound = null;
                    _walkStack = null;
                    var deadline = DateTime.UtcNow.AddSeconds(deadlineSeconds);

                    bool complete = WalkDirectory(stack, fresh, deadline, cts.Token);
                    // The unfinished stack and the files found so far are kept for the next scan
                    // to continue.
                    if (!complete) { _walkStack = stack; _walkFound = fresh; }

                    _mutationGate.Wait(cts.Token);
                    try
                    {
                        // Only a finished walk replaces the working set; a partial one adds to it.
                        if (complete) _workingSet.Clear();
                        foreach (var kv in fresh)
                            _workingSet[kv.Key] = kv.Value;
                    }
                    finally { _mutationGate.Release(); }
                }, cts.Token);

                // Runs only when the walk and merge did not throw; a cancelled or failed scan
                // neither rebuilds, stamps nor saves.
                RecomputeCategories();
                RefreshSpaceUsage();
                LastFullScanUtc = DateTime.UtcNow;
                SaveSnapshot();
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // A scan cancelled by a newer one leaves the flag and the event to that scan.
                if (_scanCts == cts)
                {
                    IsScanning = false;
                    ScanCompleted?.Invoke();
                }
            }
        }

        // --- Category computation ---

        private void RecomputeCategories()
        {
            // Every ordering below works on this one copy, so entries written during the rebuild
            // cannot change the result.
            var snapshot = _workingSet.ToArray();

            RecentlyChanged = snapshot
                .OrderByDescending(kv => kv.Value.LastWriteUtc)
                .Take(CategoryTakeCount)
                .Select(kv => MakeItem(kv.Key, kv.Value))
                .ToList();

            LargeFiles = snapshot
                .OrderByDescending(kv => kv.Value.Size)
                .Take(CategoryTakeCount)
                .Select(kv => MakeItem(kv.Key, kv.Value))
                .ToList();

            // With 180 days, any file last written before now minus 180 days qualifies; the oldest
            // come first.
            var staleThreshold = DateTime.UtcNow.AddDays(-StaleThresholdDays);
            StaleFiles = snapshot
                .Where(kv => kv.Value.LastWriteUtc < staleThreshold)
                .OrderBy(kv => kv.Value.LastWriteUtc)
                .Take(CategoryTakeCount)
                .Select(kv => MakeItem(kv.Key, kv.Value))
                .ToList();

            // MostUsed holds only files recorded in FileOpenLog,
            // ordered by open count, then by most recent open.
            MostUsed = snapshot
                .Select(kv => (kv.Key, kv.Value, Log: FileOpenLog.Get(kv.Key)))
                .Where(x => x.Log.HasValue)
                .OrderByDescending(x => x.Log.Value.Count)
                .ThenByDescending(x => x.Log.Value.LastOpened)
                .Take(CategoryTakeCount)
                .Select(x => MakeItem(x.Key, x.Value))
                .ToList();
        }

        /// <summary>
        /// Reads the creation time from disk for each item, so building the four lists costs one
        /// file query per listed file.
        /// </summary>
        private static FileItem MakeItem(string path, FileRecord record)
        {
            var name = Path.GetFileName(path);
            return new FileItem
            {
                FullPath = path,
                Name = name,
                DisplayName = name,
                IsFolder = false,
                ItemSize = record.Size,
                DisplaySize = FormatBytes(record.Size),
                DateModified = record.LastWriteUtc.ToLocalTime(),
                DateCreated = File.GetCreationTime(path),
                FileType = Path.GetExtension(path),
            };
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the units run out. For example, 1536
        /// becomes "1.5 KB" and 1048576 becomes "1 MB"; above that, values stay in TB.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double d = bytes;
            int i = 0;
            while (d >= 1024 && i < suffixes.Length - 1) { d /= 1024; i++; }
            return $"{d:0.#} {suffixes[i]}";
        }

        // --- Persistence ---

        private class SnapshotData
        {
            public List<string> RecentlyChangedPaths { get; set; } = new();
            public List<string> LargeFilesPaths { get; set; } = new();
            public List<string> StaleFilesPaths { get; set; } = new();
            public List<string> MostUsedPaths { get; set; } = new();
            public Dictionary<string, FileRecord> Records { get; set; } = new();
            public long TotalBytes { get; set; }
            public long UsedBytes { get; set; }
            public DateTime LastFullScanUtc { get; set; }
        }

        private string SnapshotFile
            => DiskIndexPaths.Combine((string.IsNullOrEmpty(VolumeSerial) ? RootPath.Replace(":", "").Replace("\\", "") : VolumeSerial) + ".json");

        private void SaveSnapshot()
        {
            try
            {
                var file = SnapshotFile;
                var dir = Path.GetDirectoryName(file);
                if (dir != null) Directory.CreateDirectory(dir);

                var records = new Dictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase);
                // Only files in the four lists are saved, so a snapshot holds at most 200 distinct
                // records.
                foreach (var item in RecentlyChanged.Concat(LargeFiles).Concat(StaleFiles).Concat(MostUsed))
                {
                    if (item.FullPath != null && _workingSet.TryGetValue(item.FullPath, out var rec))
                        records[item.FullPath] = rec;
                }

                var data = new SnapshotData
                {
                    RecentlyChangedPaths = RecentlyChanged.Select(f => f.FullPath).ToList(),
                    LargeFilesPaths = LargeFiles.Select(f => f.FullPath).ToList(),
                    StaleFilesPaths = StaleFiles.Select(f => f.FullPath).ToList(),
                    MostUsedPaths = MostUsed.Select(f => f.FullPath).ToList(),
                    Records = records,
                    TotalBytes = TotalBytes,
                    UsedBytes = UsedBytes,
                    LastFullScanUtc = LastFullScanUtc,
                };

                // Writing to a side file and then moving it over the target leaves the previous
                // snapshot whole if writing fails partway.
                var tmp = file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data));
                File.Move(tmp, file, overwrite: true);
            }
            catch { }
        }

        private void LoadSnapshot()
        {
            try
            {
                var file = SnapshotFile;
                if (!File.Exists(file)) return;

                var snapshot = JsonSerializer.Deserialize<SnapshotData>(File.ReadAllText(file));
                if (snapshot == null) return;

                FileItem MakeFromSnapshot(string path)
                {
                    // A listed path without a saved record becomes a bare item with the
                    // placeholder icon and no size.
                    if (!snapshot.Records.TryGetValue(path, out var rec))
                        return new FileItem { FullPath = path, Name = Path.GetFileName(path), DisplayName = Path.GetFileName(path), DisplaySize = "", Thumbnail = PlaceholderIcons.FileIcon };
                    return MakeItem(path, rec);
                }

                // The working set starts with only the saved records until the first scan fills
                // it.
                foreach (var kv in snapshot.Records)
                    _workingSet[kv.Key] = kv.Value;
                RecentlyChanged = snapshot.RecentlyChangedPaths.Select(MakeFromSnapshot).ToList();
                LargeFiles = snapshot.LargeFilesPaths.Select(MakeFromSnapshot).ToList();
                StaleFiles = snapshot.StaleFilesPaths.Select(MakeFromSnapshot).ToList();
                MostUsed = snapshot.MostUsedPaths.Select(MakeFromSnapshot).ToList();
                TotalBytes = snapshot.TotalBytes;
                UsedBytes = snapshot.UsedBytes;
                LastFullScanUtc = snapshot.LastFullScanUtc;

                ScanCompleted?.Invoke();
            }
            catch { }
        }

        // --- Auto-discovery by serial ---

        public static string TryFindDiskBySerial(string serial)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                if (VolumeInfo.GetSerial(drive.Name) == serial)
                    return drive.Name;
            }
            return null;
        }

        // --- Dispose ---

        public void Dispose()
        {
            // The flag makes repeated calls do nothing.
            if (_disposed) return;
            _disposed = true;

            _scanCts?.Cancel();
            _scanCts?.Dispose();
            _watcher?.Dispose();
            _debounceTimer?.Stop();
            _fullRescanTimer?.Stop();
            _mutationGate.Dispose();
        }

        /// <summary>
        /// These run on the watcher's threads and only queue the event; all work happens in the
        /// next drain.
        /// </summary>
        private void OnWatcherEvent(object _, FileSystemEventArgs e) => _pendingEvents.Writer.TryWrite(e);
        private void OnWatcherRenamed(object _, RenamedEventArgs e) => _pendingEvents.Writer.TryWrite(e);
        private void OnWatcherError(object _, ErrorEventArgs e)
        {
            // Rebuilding the watcher restores notifications, but events missed before the error
            // are picked up only by a later full scan.
            if (Directory.Exists(RootPath))
                StartWatcher();
        }
    }

    /// <summary>
    /// Plain data for one entry in a list of disks; the label strings default to empty.
    /// </summary>
    public class DiskListItem
    {
        public string VolumeSerial { get; set; }
        public string RootPath { get; set; } = "";
        public string DisplayLabel { get; set; } = "";
        public string FreeSpaceLabel { get; set; } = "";
    }
}
