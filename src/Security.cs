using System;
using System.Security.Cryptography;
using System.Text;

namespace AcceleratorAWSAdapter
{
    /// <summary>
    /// Encrypts and decrypts with Triple DES, as Base64 text.
    /// </summary>
    public class Security
    {
        public string Encrypt(string text, string key, bool useHashing)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (TripleDES cipher = CreateCipher(key, useHashing))
            {
                return Convert.ToBase64String(cipher.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        public string Decrypt(string cipherText, string key, bool useHashing)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (TripleDES cipher = CreateCipher(key, useHashing))
            {
                return Encoding.UTF8.GetString(cipher.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        // A hashed key is the key's MD5 hash; a plain key is taken as 24 bytes, cut or padded with zeros.
        private static TripleDES CreateCipher(string key, bool useHashing)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            if (useHashing)
            {
                using (MD5 md5 = MD5.Create())
                {
                    keyBytes = md5.ComputeHash(keyBytes);
                }
            }
            else
            {
                Array.Resize(ref keyBytes, 24);
            }
            TripleDES cipher = TripleDES.Create();
            cipher.Key = keyBytes;
            cipher.Mode = CipherMode.ECB;
            return cipher;
        }
    }
}
