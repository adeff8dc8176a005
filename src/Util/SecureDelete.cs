using System;
using System.IO;
using System.Security.Cryptography;

namespace obleTor.Util;

/// <summary>
/// Overwrites file contents with cryptographically random data before unlinking. Defeats
/// casual undelete. Not a defence against SSD wear levelling, RAM snapshots, or forensic
/// journal recovery — those require OS-level controls and full-disk encryption.
/// </summary>
public static class SecureDelete
{
    private const int BufferSize = 1024 * 1024; // 1 MB

    /// <summary>Overwrite then delete a single file. No-op if the file doesn't exist.</summary>
    public static void ShredFile(string path)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists)
            return;

        long size = fi.Length;
        if (size > 0)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
            var buffer = new byte[Math.Min(BufferSize, size)];
            while (size > 0)
            {
                int toWrite = (int)Math.Min(buffer.Length, size);
                RandomNumberGenerator.Fill(buffer.AsSpan(0, toWrite));
                fs.Write(buffer, 0, toWrite);
                size -= toWrite;
            }
            fs.Flush(flushToDisk: true);
        }

        File.Delete(path);
    }

    /// <summary>Overwrite every file under <paramref name="path"/> then delete the directory tree.</summary>
    public static void ShredDirectory(string path)
    {
        if (!Directory.Exists(path))
            return;

        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try { ShredFile(file); }
            catch
            {
                // best-effort: still try plain delete
                try { File.Delete(file); } catch { }
            }
        }

        Directory.Delete(path, recursive: true);
    }
}
