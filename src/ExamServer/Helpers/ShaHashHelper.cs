namespace IXRARIX.ExamServer.Helpers
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Text.Json.Serialization;
    using System.IO;
    using System.Security.Cryptography;
    using Microsoft.AspNetCore.Mvc;
    /// <summary>
    /// Every method returns lowercase hex with two characters per byte: 40 characters for SHA1 and
    /// HMACSHA1, 64 for SHA256 and HMACSHA256. Stored values compared against these must use the
    /// same case.
    /// </summary>
    public sealed class ShaHashHelper
    {
        /// <summary>
        /// with SHA1 hash algorithm
        /// to encrypt the ""Code"
        /// convert the encrypted information to hexadecimal
        /// </summary>
        public static string GetSHA1(string Code)
        {
            // On .NET 6 Encoding.Default is UTF-8, so this matches the UTF-8 input used by the
            // other string overloads.
            var bytes = Encoding.Default.GetBytes(Code);
            HashAlgorithm Sha = SHA1.Create();
            bytes = Sha.ComputeHash(bytes);
            var Sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // "x2" pads each byte to two digits, e.g. 0x0A becomes "0a". Without padding the
                // output length would vary and hashes would not compare equal.
                Sb.Append(bytes[i].ToString("x2"));
            }
            return Sb.ToString();
        }
        /// <summary>
        /// processing buffer data
        /// with SHA1 hash algorithm
        /// convert the encrypted information to hexadecimal
        /// </summary>
        public static string GetSHA1(byte[] buffer)
        {
            HashAlgorithm Sha = SHA1.Create();
            var hashValue = Sha.ComputeHash(buffer);
            var Sb = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                Sb.Append(hashValue[i].ToString("x2"));
            }
            return Sb.ToString();
        }
        /// <summary>
        /// with SHA1 hash algorithm
        /// to encrypt the content of the stream
        /// convert the encrypted information to hexadecimal
        /// </summary>
        public static string GetSHA1(Stream stream)
        {
            // The buffer is sized from Length, so the stream must be seekable and positioned at
            // its start. It is neither rewound nor disposed here.
            byte[] buffer = new byte[stream.Length];
            stream.ReadExactly(buffer, 0, buffer.Length);
            HashAlgorithm Sha = SHA1.Create();
            var hashValue = Sha.ComputeHash(buffer);
            var Sb = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                Sb.Append(hashValue[i].ToString("x2"));
            }
            return Sb.ToString();
        }

        /// <summary>
        /// with HMACSHA1 hash algorithm
        /// to encrypt the ""Code" 
        /// use the key of "SecretKey "
        /// convert the encrypted information to hexadecimal
        /// </summary>
        public static string GetSHA1(string Code, string SecretKey)
        {
            // The key is the UTF-8 bytes of SecretKey. HMAC takes a key of any length and hashes
            // keys longer than the 64-byte block first. A null Code or SecretKey throws from
            // GetBytes.
            HMACSHA1 Sha = new HMACSHA1(Encoding.UTF8.GetBytes(SecretKey));
            byte[] buffer;
            buffer = Encoding.UTF8.GetBytes(Code);
            byte[] hashValue;
            hashValue = Sha.ComputeHash(buffer);
            StringBuilder Sb = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                Sb.Append(hashValue[i].ToString("x2"));
            }
            return Sb.ToString();
        }

        /// <summary>
        /// with HMACSHA1 hash algorithm
        /// to encrypt the buffer
        /// use the key of "SecretKey "
        /// convert the encrypted information to hexadecimal
        /// </summary>
        public static string GetSHA1(byte[] buffer, string SecretKey)
        {
            // Keyed the same way as the string overload, so both agree when buffer holds the UTF-8
            // bytes of that string.
            HMACSHA1 Sha = new HMACSHA1(Encoding.UTF8.GetBytes(SecretKey));
            byte[] hashValue;
            hashValue = Sha.ComputeHash(buffer);
            StringBuilder Sb = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                Sb.Append(hashValue[i].ToString("x2"));
            }
            return Sb.ToString();
        }

        /// <summary>
        /// with SHA2 hash algorithm
        /// convert the encrypted information to hexadecimal
        /// 获取处理的 Buffer 的SHA256的HASH值
        /// </summary>
        public static string GetSHA256(byte[] buffer)
        {
            SHA256 SHA256Hasher = SHA256.Create();
            byte[] hashValue = SHA256Hasher.ComputeHash(buffer);
            // 将字节数组转换为十六进制字符串
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                builder.Append(hashValue[i].ToString("x2"));
            }
            return builder.ToString();
        }
        /// <summary>
        /// with SHA256 hash algorithm
        /// convert the encrypted information to hexadecimal
        /// 获取字符串的SHA256的HASH值
        /// </summary>
        public static string GetSHA256(string Code)
        {
            SHA256 SHA256Hasher = SHA256.Create();
            // Text is hashed as UTF-8, so "é" contributes two bytes, not one.
            byte[] hashValue = SHA256Hasher.ComputeHash(Encoding.UTF8.GetBytes(Code));
            // 将字节数组转换为十六进制字符串
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                builder.Append(hashValue[i].ToString("x2"));
            }
            return builder.ToString();
        }
        /// <summary>
        /// with HMACSHA256 hash algorithm
        /// convert the encrypted information to hexadecimal
        /// 通过 HMACSHA256 算法计算十六进制的HASH值
        /// </summary>
        public static string GetSHA256(byte[] buffer, string SecretKey)
        {
            byte[] secretKeyData = Encoding.UTF8.GetBytes(SecretKey);
            // HMACSHA256 also accepts any key length; keys longer than its 64-byte block are
            // hashed before use.
            HMACSHA256 SHA256Hasher = new HMACSHA256(secretKeyData);
            byte[] hashValue = SHA256Hasher.ComputeHash(buffer);
            // 将字节数组转换为十六进制字符串
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                builder.Append(hashValue[i].ToString("x2"));
            }
            return builder.ToString();
        }


        /// <summary>
        /// with HMACSHA256 hash algorithm
        /// convert the encrypted information to hexadecimal
        /// 通过 HMACSHA256 算法计算十六进制的HASH值
        /// </summary>
        public static string GetSHA256(string Code, string SecretKey)
        {
            byte[] Data = Encoding.UTF8.GetBytes(Code);
            byte[] SecretKeyData = Encoding.UTF8.GetBytes(SecretKey);
            HMACSHA256 SHA256Hasher = new HMACSHA256(SecretKeyData);
            byte[] hashValue = SHA256Hasher.ComputeHash(Data);
            // 将字节数组转换为十六进制字符串
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < hashValue.Length; i++)
            {
                builder.Append(hashValue[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
