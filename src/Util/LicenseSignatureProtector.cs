/*
 * Protects the full signed license string with DPAPI for the current user and returns it as
 * Base64. Decrypt reverses both steps and returns null for empty, malformed or undecryptable
 * input.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util;

/// <summary>
/// DPAPI (current-user scope) wrapper for the full signed license string.
/// </summary>
public static class LicenseSignatureProtector
{
    /// <summary>
    /// Must match the entropy used when protecting, or Unprotect fails and Decrypt returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obleTor.LicenseSignature.v1");

    /// <summary>
    /// Unlike Decrypt, this catches nothing, so a DPAPI failure reaches the caller.
    /// </summary>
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
