using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DocuSign.PrintDriverApplication.Helpers
{
    /// <summary>
    /// AES encryption of short strings with a key derived from a pass phrase. The Base64 output
    /// holds the salt, the IV and the cipher text, in that order.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// The application's own phrase, used when no other phrase is given.
        /// </summary>
        private const string ApplicationPhrase = "5E0A7C2B-61D4-4F38-9B1E-3C7D94A0F6B2";

        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string EncryptToBase64(string text, string phrase = null)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (Aes aes = CreateAes(phrase ?? ApplicationPhrase, salt))
            using (var output = new MemoryStream())
            {
                aes.GenerateIV();
                output.Write(salt, 0, salt.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>
        /// A null phrase means the application's own phrase. A wrong phrase or damaged text
        /// throws a CryptographicException.
        /// </summary>
        public static string DecryptFromBase64(string text, string phrase)
        {
            byte[] data = Convert.FromBase64String(text);
            byte[] salt = new byte[SaltSize];
            Array.Copy(data, salt, SaltSize);

            using (Aes aes = CreateAes(phrase ?? ApplicationPhrase, salt))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                int offset = SaltSize + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, offset, data.Length - offset);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        /// <summary>
        /// Derives the phrase of a legacy stored token from the installation's seed GUID and the
        /// secret kept in the credential store.
        /// </summary>
        public static string GeneratePhrase(string seedGuid, string secret)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(seedGuid)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(secret)));
            }
        }

        private static Aes CreateAes(string phrase, byte[] salt)
        {
            Aes aes = Aes.Create();
            using (var keyBytes = new Rfc2898DeriveBytes(phrase, salt, Iterations))
            {
                aes.Key = keyBytes.GetBytes(32);
            }
            return aes;
        }
    }
}
