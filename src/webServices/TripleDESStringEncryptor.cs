/*
 * Encrypts and decrypts strings with TripleDES in ECB mode and PKCS7 padding, keyed as
 * XMLgetValue's decryption is, and carried as Base64 text: each reads the other's output.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace webServices
{
    /// <summary>
    /// Both public methods go through Transform, which builds the key and cipher again on each call
    /// and differs between them only in direction. Text goes in as UTF-8 bytes and comes out as
    /// Base64 when encrypting, and the reverse when decrypting, so DecryptString(EncryptString(s))
    /// gives s back.
    /// </summary>
    public class TripleDESStringEncryptor
    {
        public string EncryptString(string plainText)
        {
            byte[] data = UTF8Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(Transform(data, true));
        }

        public string DecryptString(string encryptedText)
        {
            byte[] data = Convert.FromBase64String(encryptedText);
            return UTF8Encoding.UTF8.GetString(Transform(data, false));
        }

        private static byte[] Transform(byte[] data, bool encrypt)
        {
            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
            // MD5 yields 16 bytes, which TripleDES accepts as a two-part key. XMLgetValue derives
            // its key the same way, which is what lets it read this class's output.
            byte[] tdesKey = hashProvider.ComputeHash(UTF8Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER"));
            hashProvider.Clear();

            TripleDESCryptoServiceProvider tdesProvider = new TripleDESCryptoServiceProvider();
            tdesProvider.Key = tdesKey;
            tdesProvider.Mode = CipherMode.ECB;
            tdesProvider.Padding = PaddingMode.PKCS7;

            ICryptoTransform transform = encrypt ? tdesProvider.CreateEncryptor() : tdesProvider.CreateDecryptor();
            byte[] result = transform.TransformFinalBlock(data, 0, data.Length);
            tdesProvider.Clear();
            return result;
        }
    }
}
