using System;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util;

/// <summary>
/// DPAPI (current-user scoped) wrapper for stored license keys. Per-user scoping
/// prevents another account on the same machine from decrypting the stored key.
/// </summary>
public static class LicenseKeyProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obleTor.License.v1");

    public static string? Encrypt(string plainText)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(plainText);
        byte[] protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string? Decrypt(string encryptedBase64)
    {
        if (string.IsNullOrEmpty(encryptedBase64)) return null;
        try
        {
            byte[] data = Convert.FromBase64String(encryptedBase64);
            byte[] bytes = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return null;
        }
    }
}
