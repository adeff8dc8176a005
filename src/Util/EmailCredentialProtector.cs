/*
 * Encrypts and decrypts the email provider's refresh tokens with Windows DPAPI under the current
 * user's key, storing the ciphertext as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util;

/// <summary>
/// Windows DPAPI protection for the email provider's refresh tokens, with an entropy string
/// scoped to this provider.
/// </summary>
public static class EmailCredentialProtector
{
    /// <summary>
    /// Fixed extra entropy; changing it makes every previously stored token undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obleTor.EmailRefreshToken.v1");

    public static string Encrypt(string plainText)
    {
        var input = Encoding.UTF8.GetBytes(plainText);
        var protectedBytes = ProtectedData.Protect(input, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public static string? Decrypt(string encryptedBase64)
    {
        // Empty, non-Base64 or undecryptable input, such as data protected by another Windows
        // user, returns null instead of throwing.
        if (string.IsNullOrEmpty(encryptedBase64))
        {
            return null;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(encryptedBase64);
            var plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch
        {
            return null;
        }
    }
}
