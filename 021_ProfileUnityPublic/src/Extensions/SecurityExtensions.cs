using System;
using System.Security.Cryptography;
using System.Text;

namespace ProfileUnity.Public.Extensions
{
    /// <summary>
    /// Reads values stored protected with the Windows Data Protection API (legacy settings file,
    /// older records), as base64 of the protected UTF-8 bytes.
    /// </summary>
    public static class SecurityExtensions
    {
        /// <summary>
        /// machineScope picks the local machine key instead of the current user's. Null or empty
        /// input is returned as is; a value that cannot be decrypted throws.
        /// </summary>
        public static string Decrypt(this string value, bool machineScope)
        {
            if (string.IsNullOrEmpty(value)) return value;

            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value), null,
                machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }

        public static bool TryDecrypt(this string value, bool machineScope, out string decrypted)
        {
            try
            {
                decrypted = value.Decrypt(machineScope);
                return decrypted != null;
            }
            catch (Exception)
            {
                decrypted = null;
                return false;
            }
        }
    }
}
