using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Password hashes of local console users. A hash is stored as
    /// "iterations:salt:hash" (salt and hash in Base64) from PBKDF2 with SHA-256.
    /// </summary>
    public static class HashUtility
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int Iterations = 100000;

        /// <summary>
        /// A fresh random salt for each call, so one password gives a different hash every time.
        /// </summary>
        public static string CreateHash(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltBytes);
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
            return $"{Iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// True when the password gives the stored hash. A stored value not in the
        /// CreateHash form never matches.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            var parts = (correctHash ?? "").Split(':');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var iterations) || iterations < 1)
            {
                return false;
            }

            try
            {
                var salt = Convert.FromBase64String(parts[1]);
                var expected = Convert.FromBase64String(parts[2]);
                var actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// At least 8 characters from at least three of: upper-case letters, lower-case letters,
        /// digits, other characters. For example "Abcdefg1" passes and "abcdefg1" does not.
        /// </summary>
        public static bool CheckComplexity(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8)
            {
                return false;
            }

            var categories = (password.Any(char.IsUpper) ? 1 : 0)
                             + (password.Any(char.IsLower) ? 1 : 0)
                             + (password.Any(char.IsDigit) ? 1 : 0)
                             + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            return categories >= 3;
        }
    }
}
