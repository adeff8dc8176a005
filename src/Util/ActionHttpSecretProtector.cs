/*
 * Encrypts a text secret with Windows DPAPI under the current user's scope and a fixed entropy
 * value, returning Base64. Decrypt reverses the process and turns any failure into null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util
{
    public static class ActionHttpSecretProtector
    {
        /// <summary>
        /// Encrypt and Decrypt must use the same entropy bytes. If this string changes, values
        /// stored earlier no longer unprotect, and Decrypt returns null for them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obleTor.ActionHttpSecret.v1");

        public static string Encrypt(string plainText)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string? Decrypt(string encryptedBase64)
        {
            // Null or empty input returns null without calling DPAPI.
            if (string.IsNullOrEmpty(encryptedBase64))
                return null;
            try
            {
                byte[] protectedData = Convert.FromBase64String(encryptedBase64);
                byte[] clear = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
            catch
            {
                return null;
            }
        }
    }
}
