// Stand-in for the Halide utility library: only the members the API calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Halide
{
    public static class Secrets
    {
        /// <summary>
        /// AES-256-CBC with PKCS7 padding. The key (32 chars) and IV (16 chars) are taken as UTF-8 bytes;
        /// the text is Base64 and the result is the UTF-8 plaintext.
        /// </summary>
        public static string Decrypt(string text, string key, string iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipher = Convert.FromBase64String(text);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }

        /// <summary>The UTF-8 bytes of the text; an empty array for null.</summary>
        public static byte[] ByteArrayFromString(string value)
        {
            return value == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(value);
        }
    }
}
