/*
 * Reverses a TripleDES encryption of UTF-8 text, deriving the cipher key from a passphrase.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dorrabex.QMagic.WebTerminal.Helpers
{
    public static class CryptoHelper
    {
        // Base64 metni, anahtarın MD5 özetiyle TripleDES (ECB, PKCS7) olarak çözer.
        public static string Decrypt(string text, string key)
        {
            using (MD5 md5 = MD5.Create())
            using (TripleDES des = TripleDES.Create())
            {
                // The 16-byte MD5 hash serves as a two-key TripleDES key; bad Base64 or padding
                // that does not check out throws instead of returning null.
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] Encrypted = Convert.FromBase64String(text);
                byte[] Plain = des.CreateDecryptor().TransformFinalBlock(Encrypted, 0, Encrypted.Length);
                return Encoding.UTF8.GetString(Plain);
            }
        }
    }
}
