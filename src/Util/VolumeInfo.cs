using System.Runtime.InteropServices;
using System.Text;

namespace obleTor.Util;

// Native volume information lookup: fetches name, serial number, and filesystem
// directly from the system kernel via GetVolumeInformation P/Invoke
public static class VolumeInfo
{
    // The native P/Invoke signature for the Windows kernel function
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maxComponentLength,
        out uint fileSystemFlags,
        StringBuilder fileSystemNameBuffer,
        int fileSystemNameSize);

    // Retrieves the hexadecimal volume serial number (e.g., "ABC123DC") for a given root path
    public static string? GetSerial(string rootPath)
    {
        try
        {
            var volBuf = new StringBuilder(261);
            var fsBuf = new StringBuilder(261);
            if (GetVolumeInformation(
                    rootPath,
                    volBuf, volBuf.Capacity,
                    out var serial,
                    out var maxLen,
                    out var flags,
                    fsBuf, fsBuf.Capacity))
            {
                return serial.ToString("X8");
            }
            return null;
        }
        catch
        {
            return null;
        }
    }
}
