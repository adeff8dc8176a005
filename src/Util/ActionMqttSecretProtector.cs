/*
 * Round-trips a secret through DPAPI under the current user's scope, so only the same Windows user
 * can read it back. Base64 lets the protected bytes be stored as text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util
{
    /// <summary>
    /// MQTT 密碼在設定檔內以 DPAPI（CurrentUser）加密儲存（Base64）；程式端在執行前解密。
    /// </summary>
    public static class ActionMqttSecretProtector
    {
        /// <summary>
        /// The entropy differs from the HTTP protector's, so a value encrypted by one class fails
        /// to decrypt in the other and comes back null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obleTor.ActionMqttSecret.v1");

        public static string Encrypt(string plainText)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string? Decrypt(string encryptedBase64)
        {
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
                // Bad Base64, a value protected by another user or with other entropy, and any
                // other DPAPI error all become null. Callers cannot tell a corrupt value from a
                // missing one.
                return null;
            }
        }
    }
}
