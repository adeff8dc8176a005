/*
 * Lists one remote FTP directory through FtpWebRequest and returns its entries as FtpEntry
 * objects. TryListAsync runs the blocking List on a worker thread and converts every exception
 * into a failed ListResult with a readable message. List builds the URI from the connection info,
 * fetches the detailed listing and hands the raw text to ParseListing, which reads Unix-style
 * lines and sorts directories first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace obleTor.Core;

public class FtpConnectionInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 21;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool UsePassive { get; set; } = true;
}

public class FtpEntry
{
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsFile => !IsDirectory;
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
    public string DisplaySize => IsDirectory ? "" : FormatSize(Size);

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches TB. For example, 1536
    /// gives "1.5 KB" and 1048576 gives "1 MB", while anything larger stays in TB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var unit = 0;
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }

        return $"{value:0.#} {units[unit]}";
    }
}

/// <summary>
/// Small raw-FTP client, built on .NET's own FtpWebRequest (no extra package).
/// Deliberately minimal: username/password only, no TLS, no SFTP -- it lists directories.
/// </summary>
public static class FtpService
{
    public class ListResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<FtpEntry> Entries { get; set; } = new();
    }

    public static async Task<ListResult> TryListAsync(FtpConnectionInfo info, string path, CancellationToken cancellationToken = default)
    {
        try
        {
            // The token also goes to Task.Run, so a token that is already cancelled yields a
            // cancelled task without connecting.
            var entries = await Task.Run(() => List(info, path, cancellationToken), cancellationToken);
            return new ListResult { Success = true, Entries = entries };
        }
        catch (Exception ex)
        {
            // When cancellation has been requested, the message is "Cancelled" regardless of which
            // exception actually surfaced.
            return new ListResult
            {
                Success = false,
                ErrorMessage = cancellationToken.IsCancellationRequested ? "Cancelled" : DescribeError(ex)
            };
        }
    }

    private static List<FtpEntry> List(FtpConnectionInfo info, string path, CancellationToken ct)
    {
        var request = (FtpWebRequest)WebRequest.Create(BuildUri(info, path));
        request.Credentials = new NetworkCredential(info.Username, info.Password);
        request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
        request.UsePassive = info.UsePassive;
        request.UseBinary = true;
        request.KeepAlive = false;
        // Timeout in milliseconds for the blocking GetResponse call.
        request.Timeout = 15_000;

        // Cancelling the token aborts the in-flight request, making GetResponse or the read throw.
        // The registration is disposed when the method returns, so a later cancel no longer
        // reaches this request.
        using var ctRegistration = ct.Register(() => request.Abort());
        using var response = (FtpWebResponse)request.GetResponse();
        using var stream = response.GetResponseStream();
        using var reader = new StreamReader(stream);
        return ParseListing(reader.ReadToEnd());
    }

    private static string BuildUri(FtpConnectionInfo info, string path)
    {
        var normalized = path.StartsWith('/') ? path : "/" + path;
        return $"ftp://{info.Host}:{info.Port}{normalized}";
    }

    // Unix (ls -l style) listing lines. Many FTP servers return this; Windows/IIS-hosted
    // FTP or minimal servers may return DOS-style ("01-01-00  10:00AM  <DIR> Folder") instead,
    // which this deliberately does NOT attempt to parse.
    private static List<FtpEntry> ParseListing(string listing)
    {
        var entries = new List<FtpEntry>();
        foreach (var raw in listing.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Splits on any whitespace and drops empty runs. A line like "drwxr-xr-x 2 u g 4096
            // Jan 01 10:00 my file" yields the name from index 8 onward, while short lines such as
            // a "total" line are skipped.
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 9)
                continue;

            var isDir = line.StartsWith('d');
            var isLink = line.StartsWith('l');
            // Field 4 is the size column; a non-numeric value becomes 0 instead of dropping the
            // line.
            if (!long.TryParse(parts[4], out var size))
                size = 0;

            // Rejoining with single spaces keeps names that contain spaces, but collapses repeated
            // spaces inside a name to one.
            var name = string.Join(" ", parts.Skip(8));
            // Symbolic links keep only the text before the arrow and are listed as files, since
            // only a leading 'd' marks a directory.
            if (isLink)
            {
                var arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
                if (arrow >= 0)
                    name = name.Substring(0, arrow);
            }

            if (name is "." or "..")
                continue;

            entries.Add(new FtpEntry { Name = name, IsDirectory = isDir, Size = size });
        }

        // Sorting descending on IsDirectory puts true before false, so folders come first, then
        // names in case-insensitive order.
        return entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string DescribeError(Exception ex)
    {
        if (ex is WebException web)
        {
            // Prefers the server's own status text whenever a response came back.
            if (web.Response is FtpWebResponse ftpResponse)
                return ftpResponse.StatusDescription?.Trim() ?? ex.Message;
            return web.Status == WebExceptionStatus.Timeout ? "Connection timed out" : ex.Message;
        }

        return ex.Message;
    }
}
