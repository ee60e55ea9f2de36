using System;
using System.Security.Cryptography;
using System.Text;

namespace CommTools
{
    /// <summary>
    /// 加解密工具：AES（模块数据与激活码）、HMAC-SHA1 签名、MD5 摘要
    /// </summary>
    public static class EncryptTools
    {
        /// <summary>
        /// AES 加密
        /// </summary>
        /// <param name="data">明文</param>
        /// <param name="key">密钥，按 UTF-8 取 keySize 字节，不足补 0</param>
        /// <param name="iv">向量，按 UTF-8 取 16 字节，不足补 0；为空时全 0</param>
        /// <param name="keySize">密钥字节数：16、24 或 32</param>
        /// <param name="transformation">算法/模式/填充，如 AES/CBC/PKCS7Padding</param>
        public static byte[] AESEncrypt(byte[] data, string key, string? iv, int keySize, string transformation)
        {
            using var aes = CreateAes(key, iv, keySize, transformation);
            using var encryptor = aes.CreateEncryptor();
            return encryptor.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>
        /// AES 解密，参数同 AESEncrypt；密钥或向量不对时抛出 CryptographicException
        /// </summary>
        public static byte[] AESDecrypt(byte[] data, string key, string? iv, int keySize, string transformation)
        {
            using var aes = CreateAes(key, iv, keySize, transformation);
            using var decryptor = aes.CreateDecryptor();
            return decryptor.TransformFinalBlock(data, 0, data.Length);
        }

        /// <summary>
        /// 模块数据加密：AES/CBC/PKCS7，结果为 Base64 文本
        /// </summary>
        public static string AESEncrypt(string plain, string key, string? iv, int keySize = 16)
        {
            return Convert.ToBase64String(AESEncrypt(Encoding.UTF8.GetBytes(plain), key, iv, keySize, Transformation));
        }

        /// <summary>
        /// 模块数据解密：Base64 文本，AES/CBC/PKCS7，16 字节密钥
        /// </summary>
        public static string AESDecrypt(string cipher, string key, string? iv)
        {
            return Encoding.UTF8.GetString(AESDecrypt(Convert.FromBase64String(cipher), key, iv, 16, Transformation));
        }

        /// <summary>
        /// HMAC-SHA1 签名，结果为小写十六进制
        /// </summary>
        public static string GetHMACSHA1Code(string data, string key)
        {
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key));
            return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
        }

        /// <summary>
        /// MD5 摘要，结果为小写十六进制
        /// </summary>
        public static string GetMD5Code(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        private const string Transformation = "AES/CBC/PKCS7Padding";

        private static Aes CreateAes(string key, string? iv, int keySize, string transformation)
        {
            var parts = transformation.Split('/');
            if (parts.Length != 3 || !parts[0].Equals("AES", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException($"不支持的加密方式：{transformation}");
            }
            var aes = Aes.Create();
            aes.Mode = parts[1].ToUpperInvariant() switch
            {
                "CBC" => CipherMode.CBC,
                "ECB" => CipherMode.ECB,
                _ => throw new NotSupportedException($"不支持的加密模式：{parts[1]}")
            };
            aes.Padding = parts[2].ToUpperInvariant() switch
            {
                "PKCS7PADDING" or "PKCS5PADDING" => PaddingMode.PKCS7,
                "ZEROPADDING" => PaddingMode.Zeros,
                "NOPADDING" => PaddingMode.None,
                _ => throw new NotSupportedException($"不支持的填充方式：{parts[2]}")
            };
            aes.Key = Fit(key, keySize);
            aes.IV = Fit(iv, 16);
            return aes;
        }

        private static byte[] Fit(string? text, int size)
        {
            var bytes = new byte[size];
            var source = Encoding.UTF8.GetBytes(text ?? "");
            Array.Copy(source, bytes, Math.Min(size, source.Length));
            return bytes;
        }
    }
}
