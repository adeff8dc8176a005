using System.Text.Json;

namespace obleTor.Util;

/// <summary>
/// How often and when each file was opened from a frame, kept in
/// %AppData%\obleTor\fileopenlog.json. Loaded at start; DiskIndexer reads it for its Most used list.
/// </summary>
public static class FileOpenLog
{
    private record Entry(int Count, DateTime LastOpened);

    private static readonly object _lock = new();
    private static Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "fileopenlog.json");

    public static void Load()
    {
        lock (_lock)
        {
            try
            {
                var stored = File.Exists(LogPath)
                    ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(LogPath))
                    : null;
                _entries = new Dictionary<string, Entry>(stored ?? new(), StringComparer.OrdinalIgnoreCase);
            }
            catch { _entries = new(StringComparer.OrdinalIgnoreCase); }
        }
    }

    /// <summary>Counts one more open of the file and saves the log.</summary>
    public static void Record(string path)
    {
        lock (_lock)
        {
            int count = _entries.TryGetValue(path, out var e) ? e.Count : 0;
            _entries[path] = new Entry(count + 1, DateTime.Now);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.WriteAllText(LogPath, JsonSerializer.Serialize(_entries));
            }
            catch { }
        }
    }

    public static (int Count, DateTime LastOpened)? Get(string path)
    {
        lock (_lock)
            return _entries.TryGetValue(path, out var e) ? (e.Count, e.LastOpened) : null;
    }
}
