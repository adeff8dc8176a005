using System.IO;
using System.Windows.Threading;

namespace obleTor.Core;

public class GitRepoWatcher : IDisposable
{
    private const int PeriodicRefreshSeconds = 30;
    private const int DebounceMs = 800;

    private FileSystemWatcher? _gitDirWatcher;
    private DispatcherTimer? _debounceTimer;
    private DispatcherTimer? _periodicTimer;
    private bool _disposed;

    public string RepoPath { get; }

    /// <summary>
    /// The status after the most recent refresh. Starts as <c>null</c>
    /// until the first refresh completes.
    /// </summary>
    public GitRepoStatus? Status { get; private set; }

    /// <summary>
    /// The most recent commit timeline. Empty until the first refresh.
    /// </summary>
    public List<GitCommitEntry> Timeline { get; private set; } = new();

    /// <summary>
    /// Fires on the UI thread whenever the watcher refreshes data.
    /// </summary>
    public event Action? Updated;

    public GitRepoWatcher(string repoPath)
    {
        RepoPath = repoPath;
    }

    public void Start()
    {
        StartGitDirWatcher();

        _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
        _debounceTimer.Tick += (_, _) => { _debounceTimer.Stop(); _ = RefreshAsync(); };

        _periodicTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PeriodicRefreshSeconds) };
        _periodicTimer.Tick += (_, _) => _ = RefreshAsync();
        _periodicTimer.Start();

        _ = RefreshAsync();
    }

    private void StartGitDirWatcher()
    {
        try
        {
            var gitDir = Path.Combine(RepoPath, ".git");
            if (!Directory.Exists(gitDir)) return;
            _gitDirWatcher = new FileSystemWatcher(gitDir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                InternalBufferSize = 32768
            };

            // All events are marshalled to the UI thread and debounced
            // rather than refreshed immediately.
            void OnGitDirEvent(object? _, FileSystemEventArgs __) =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(ScheduleDebouncedRefresh));
            _gitDirWatcher.Changed += OnGitDirEvent;
            _gitDirWatcher.Created += OnGitDirEvent;
            _gitDirWatcher.Renamed += OnGitDirEvent;
            _gitDirWatcher.Deleted += OnGitDirEvent;
            _gitDirWatcher.EnableRaisingEvents = true;
        }
        catch
        {
            // Periodic refresh is the fallback for watcher failures.
        }
    }

    /// <summary>
    /// Resets the 800 ms debounce timer, deferring <see cref="RefreshAsync"/>
    /// as long as the .git folder keeps changing. Caller is responsible for
    /// being on the UI thread (DispatcherTimer is single-threaded).
    /// </summary>
    private void ScheduleDebouncedRefresh()
    {
        if (_disposed) return;
        _debounceTimer?.Stop();
        _debounceTimer?.Start();
    }

    /// <summary>
    /// Pulls status + timeline off the current git repo and raises
    /// <see cref="Updated"/> once both finish.
    /// Guarded against being disposed mid-flight.
    /// </summary>
    public async Task RefreshAsync()
    {
        var status = await GitService.GetStatusAsync(RepoPath);
        var timeline = status.Success
            ? await GitService.GetTimelineAsync(RepoPath, 20)
            : new List<GitCommitEntry>();

        if (_disposed) return;

        Status = status;
        Timeline = timeline;
        Updated?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _gitDirWatcher?.Dispose();
        _debounceTimer?.Stop();
        _periodicTimer?.Stop();
    }
}
