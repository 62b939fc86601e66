using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GARRETEC.Public.Extensions
{
    /// <summary>
    /// Text helpers shared by every product: the AES form in which secrets are stored and handed
    /// on, and the URL pattern used to mask passwords.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Group 1 runs to the colon after the user name, which contains no dot or colon. Group 2
        /// is the password and group 3 starts at the last @.
        /// </summary>
        public static readonly Regex UrlParse = new Regex("(^(?:.*:)//[^:|.]*:)(.*)(@.*)", RegexOptions.Compiled);

        /// <summary>
        /// The one key every value is encrypted with, so that any node and any tool reading the
        /// same database or settings file can decrypt it.
        /// </summary>
        private static readonly byte[] _key = SHA256.HashData(Encoding.UTF8.GetBytes("GARRETEC.Public.Extensions.StringExtensions"));

        /// <summary>
        /// Output is Base64 of a fresh IV followed by the AES-256-CBC ciphertext of the UTF-8
        /// text, so the same text gives a different value on every call.
        /// </summary>
        public static string AesEncrypt(this string value)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                aes.GenerateIV();
                var encrypted = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
                var output = new byte[aes.IV.Length + encrypted.Length];
                Buffer.BlockCopy(aes.IV, 0, output, 0, aes.IV.Length);
                Buffer.BlockCopy(encrypted, 0, output, aes.IV.Length, encrypted.Length);
                return Convert.ToBase64String(output);
            }
        }

        /// <summary>
        /// Reverses AesEncrypt. Text that is not Base64 throws FormatException; Base64 that is no
        /// ciphertext of this key (too short, bad padding) throws CryptographicException, which is
        /// how callers tell a stored plain value from an encrypted one.
        /// </summary>
        public static string AesDecrypt(this string value)
        {
            var input = Convert.FromBase64String(value);
            using (var aes = Aes.Create())
            {
                var ivLength = aes.BlockSize / 8;
                if (input.Length <= ivLength)
                {
                    throw new CryptographicException("The value is too short to be encrypted text.");
                }

                aes.Key = _key;
                var decrypted = aes.DecryptCbc(input.AsSpan(ivLength), input.AsSpan(0, ivLength));
                return Encoding.UTF8.GetString(decrypted);
            }
        }
    }
}
