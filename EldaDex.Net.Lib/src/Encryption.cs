using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EldaDex.Net.Lib
{
    /// <summary>
    /// Hashing and reversible encryption. Holds no state, so one instance can be shared across threads.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Creates the helper. The code is not used.
        /// </summary>
        /// <param name="mCode">The caller code.</param>
        public Encryption(string mCode)
        {
        }

        /// <summary>
        /// 32-char lowercase hex MD5 of the UTF-8 bytes of text + key. With key "" it is plain MD5(text).
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="key">The salt appended to the text.</param>
        public string MD5(string text, string key)
        {
            using (MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes((text ?? "") + (key ?? "")));
                StringBuilder sb = new StringBuilder(32);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// AES-CBC encrypts the UTF-8 text with a key derived from SHA-256(key). Returns Base64 of a random IV followed by the cipher text.
        /// </summary>
        /// <param name="plain">The plain text.</param>
        /// <param name="key">The key text.</param>
        public string Encode(string plain, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// The inverse of Encode. Returns "" for bad input or a wrong key; never throws.
        /// </summary>
        /// <param name="cipher">The Base64 text from Encode.</param>
        /// <param name="key">The key text.</param>
        public string Decode(string cipher, string key)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipher);
                using (Aes aes = CreateAes(key))
                {
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(data, 0, iv, 0, 16);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                        return new UTF8Encoding(false, true).GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            }
            return aes;
        }
    }
}
