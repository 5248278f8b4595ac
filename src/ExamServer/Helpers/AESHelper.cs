/*
 * Encrypt and Decrypt each build and dispose a fresh Aes through Create, so no cipher object is
 * shared between calls; with the key and IV fixed, equal plaintexts always give equal ciphertexts.
 */
namespace IXRARIX.ExamServer.Helpers
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using IXRARIX.ExamServer.Helper;

    /// <summary>
    /// AES-CBC/PKCS7 of UTF-8 text as Base64, with the music service's key and IV. Decrypt throws
    /// on input that is not ciphertext.
    /// </summary>
    public static class AESHelper
    {
        public static string Encrypt(string plainText)
        {
            using var aes = Create();
            using var encryptor = aes.CreateEncryptor();
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
        }

        public static string Decrypt(string cipherText)
        {
            using var aes = Create();
            using var decryptor = aes.CreateDecryptor();
            var cipherBytes = Convert.FromBase64String(cipherText);
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
        }

        private static Aes Create()
        {
            var aes = Aes.Create();
            // Key and IV are the UTF-8 bytes of the constants, so their byte counts, not character
            // counts, must be 16, 24 or 32 for the key and 16 for the IV, or setting them throws.
            aes.Key = Encoding.UTF8.GetBytes(Constant._MusicAIServerAESKey);
            aes.IV = Encoding.UTF8.GetBytes(Constant._MusicAIServerAESIv);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }
    }
}
