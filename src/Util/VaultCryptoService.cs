/*
 * Encrypts data with AES-256-GCM under a random master key, which is itself encrypted under a key
 * derived from a password. All methods are stateless, so the caller keeps the salt, iteration
 * count and wrapped key, and derives the KEK again to unwrap the VMK before items can be read.
 * Each blob carries its own nonce and tag; a wrapped 32-byte VMK becomes a 60-byte blob. Failed
 * authentication is null from Decrypt but an exception from DecryptBlobToFile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace obleTor.Util
{
    /// <summary>
    /// Stateless cryptographic primitives for the secret vault.
    ///
    /// Design (envelope encryption):
    ///   - One random 256-bit Vault Master Key (VMK) encrypts every vault item.
    ///   - The VMK is wrapped under a Key Encryption Key (KEK) derived from the
    ///     user's password with PBKDF2-SHA256.
    /// </summary>
    public static class VaultCryptoService
    {
        public const int VmkSizeBytes = 32;      // 256-bit Vault Master Key (AES-256)
        public const int SaltSizeBytes = 16;     // per NIST SP 800-132 §5.1
        private const int NonceSizeBytes = 12;   // per NIST SP 800-38D (GCM standard)
        private const int TagSizeBytes = 16;     // 128-bit auth tag

        // PBKDF2-SHA256 iteration count used when the caller has no stored value.
        public const int DefaultIterations = 300_000;

        /// <summary>Generates a fresh random 256-bit Vault Master Key.</summary>
        public static byte[] GenerateVmk() => RandomNumberGenerator.GetBytes(VmkSizeBytes);

        /// <summary>Generates a fresh random 128-bit salt for PBKDF2.</summary>
        public static byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSizeBytes);

        /// <summary>
        /// Derives a 256-bit KEK from a password via PBKDF2-SHA256.
        /// </summary>
        public static byte[] DeriveKek(string password, byte[] salt, int iterations)
        {
            // Output length reuses VmkSizeBytes, giving a 32-byte AES-256 key; the same password,
            // salt and iteration count always reproduce it, and a change in any one makes
            // UnwrapVmk return null.
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                VmkSizeBytes);
        }

        /// <summary>
        /// AES-256-GCM encrypt. Output layout: [nonce:12][ciphertext][tag:16].
        /// aad, when non-null, binds the blob to caller context (GCM auth'd).
        /// </summary>
        public static byte[] Encrypt(byte[] plaintext, byte[] key, byte[] aad = null)
        {
            // A fresh random nonce per call makes two encryptions of the same plaintext differ; it
            // is stored in the blob so Decrypt can read it back.
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[TagSizeBytes];

            using (var gcm = new AesGcm(key, TagSizeBytes))
                gcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);

            // Example: 100 bytes of plaintext give 12 + 100 + 16 = 128 bytes; empty plaintext
            // still gives 28.
            var blob = new byte[NonceSizeBytes + ciphertext.Length + TagSizeBytes];
            Buffer.BlockCopy(nonce, 0, blob, 0, NonceSizeBytes);
            Buffer.BlockCopy(ciphertext, 0, blob, NonceSizeBytes, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, blob, NonceSizeBytes + ciphertext.Length, TagSizeBytes);
            return blob;
        }

        /// <summary>
        /// AES-256-GCM decrypt a blob produced by <see cref="Encrypt"/>.
        /// Returns null (not throws) on authentication failure - wrong key,
        /// tampered blob, or wrong aad - so callers never have to catch.
        /// </summary>
        public static byte[] Decrypt(byte[] blob, byte[] key, byte[] aad = null)
        {
            // 28 bytes is the smallest blob Encrypt makes, so shorter input returns null before
            // any slicing.
            if (blob.Length < NonceSizeBytes + TagSizeBytes)
                return null;

            // Example: a 128-byte blob gives cipherLen 100 at offsets 12 to 111, with the tag at
            // 112.
            int cipherLen = blob.Length - NonceSizeBytes - TagSizeBytes;
            var nonce = new byte[NonceSizeBytes];
            var ciphertext = new byte[cipherLen];
            var tag = new byte[TagSizeBytes];

            Buffer.BlockCopy(blob, 0, nonce, 0, NonceSizeBytes);
            Buffer.BlockCopy(blob, NonceSizeBytes, ciphertext, 0, cipherLen);
            Buffer.BlockCopy(blob, NonceSizeBytes + cipherLen, tag, 0, TagSizeBytes);

            var plaintext = new byte[cipherLen];
            try
            {
                // The catch below takes only CryptographicException, which covers the .NET 8
                // tag-mismatch exception; a null key, or a null blob above, throws to the caller.
                using (var gcm = new AesGcm(key, TagSizeBytes))
                {
                    gcm.Decrypt(nonce, ciphertext, tag, plaintext, aad);
                    return plaintext;
                }
            }
            catch (CryptographicException)
            {
                return null; // authentication/decryption failed
            }
        }

        /// <summary>Wraps a VMK under a KEK for on-disk storage.</summary>
        public static byte[] WrapVmk(byte[] vmk, byte[] kek) => Encrypt(vmk, kek);

        /// <summary>Unwraps a VMK from disk. Null on wrong key.</summary>
        public static byte[] UnwrapVmk(byte[] wrapped, byte[] kek) => Decrypt(wrapped, kek);

        /// <summary>Vault setup: a fresh VMK and salt, and the VMK wrapped under the password's KEK.</summary>
        public static (byte[] vmk, byte[] salt, int iterations, byte[] wrappedKey) CreateVault(string password, int iterations)
        {
            byte[] vmk = GenerateVmk();
            byte[] salt = GenerateSalt();
            byte[] kek = DeriveKek(password, salt, iterations);
            byte[] wrappedKey = WrapVmk(vmk, kek);
            return (vmk, salt, iterations, wrappedKey);
        }

        /// <summary>Vault unlock: the VMK, or null when the password is wrong.</summary>
        public static byte[] UnlockVault(string password, byte[] salt, byte[] wrappedKey, int iterations)
        {
            byte[] kek = DeriveKek(password, salt, iterations);
            return UnwrapVmk(wrappedKey, kek);
        }

        /// <summary>
        /// Encrypts a plaintext file (e.g. one vault item) to an encrypted blob
        /// on disk under the given VMK.
        /// </summary>
        public static void EncryptFileToBlob(string sourcePath, string destBlobPath, byte[] vmk)
        {
            // The whole file is read into memory, and no aad is used, matching DecryptBlobToFile.
            byte[] plaintext = File.ReadAllBytes(sourcePath);
            byte[] blob = Encrypt(plaintext, vmk);
            File.WriteAllBytes(destBlobPath, blob);
        }

        /// <summary>
        /// Decrypts an encrypted blob back to a plaintext file on disk.
        /// Throws <see cref="CryptographicException"/> on authentication failure.
        /// </summary>
        public static void DecryptBlobToFile(string blobPath, string destPath, byte[] vmk)
        {
            byte[] blob = File.ReadAllBytes(blobPath);
            byte[] plaintext = Decrypt(blob, vmk);
            // Decrypt's null becomes an exception here, and the destination is written only after
            // authentication passes, so a bad blob creates no output file.
            if (plaintext == null)
                throw new CryptographicException("Vault item blob failed to authenticate: " + blobPath);
            File.WriteAllBytes(destPath, plaintext);
        }

        /// <summary>
        /// Zeroes a key's bytes in memory. Best-effort only - GC/JIT can leave
        /// copies elsewhere.
        /// </summary>
        public static void ZeroKey(byte[] key)
        {
            // The caller's array is overwritten in place, so it must not be used as a key
            // afterwards; null is ignored.
            if (key != null)
                CryptographicOperations.ZeroMemory(key);
        }
    }
}
