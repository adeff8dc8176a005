/*
 * Models entries from a cloud file listing, plus the results of listing a folder and of looking up
 * a parent. Each result carries a success flag, an optional error message and an auth-error flag
 * alongside its data.
 */
using System;
using System.Collections.Generic;

namespace obleTor.Core;

public class CloudEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsFile => !IsDirectory;
    public long? Size { get; set; }
    public DateTime? Modified { get; set; }
    public string? WebViewLink { get; set; }

    public string DisplaySize
    {
        get
        {
            // Directories and files with no known size display as an empty string.
            if (IsDirectory || !Size.HasValue) return "";
            return FormatBytes(Size.Value);
        }
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unitIndex = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB, so 1536 bytes
        // becomes 1.5 KB.
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }
        // The "0.#" format shows at most one decimal, so 1024 bytes shows as "1 KB".
        return $"{size:0.#} {units[unitIndex]}";
    }
}

public class CloudListResult
{
    public bool Success;
    public string? ErrorMessage;
    public bool IsAuthError;
    public List<CloudEntry> Entries { get; set; } = new();
}

public class CloudParentResult
{
    public bool Success;
    public string? ErrorMessage;
    public bool IsAuthError;
    public string? ParentId;
    public string? ParentName;
}
