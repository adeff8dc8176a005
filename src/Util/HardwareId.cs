using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace obleTor.Util;

/// <summary>
/// A stable, anonymous id of this machine for the licensing and report requests: a SHA-256 of the
/// Windows machine GUID (else the machine name) and the processor count.
/// </summary>
public static class HardwareId
{
    public static string Get()
    {
        string machine = Environment.MachineName;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid) machine = guid;
        }
        catch { }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + Environment.ProcessorCount));
        return Convert.ToHexString(hash);
    }
}
