/*
 * Converts a SecureString to an ordinary string. It copies the secret into an unmanaged BSTR,
 * reads that into a managed string, then zeroes and frees the BSTR, so only the returned string
 * keeps the secret.
 */
using System.Runtime.InteropServices;
using System.Security;

#pragma warning disable ReSharper disable All

namespace ProfileUnity.Public.Extensions
{
    public static partial class SecureStringExtensions
    {
        public static string ToNormalString(this SecureString value)
        {
            return SecureStringToString(value);
        }

        /// <summary>
        /// Accepts a null receiver, since extension methods can be called on null, and treats it as
        /// empty.
        /// </summary>
        public static bool IsEmpty(this SecureString value) => value == null || value.Length == 0;


        static string PtrToStringBstr(IntPtr ptr)
        {
            var str = Marshal.PtrToStringBSTR(ptr);
            // The BSTR is zeroed before it is freed, so the unmanaged copy does not linger;
            // ZeroSensitiveString can later clear the managed copy.
            Marshal.ZeroFreeBSTR(ptr);
            return str;
        }

        static IntPtr SecureStringToBstr(SecureString secureString)
        {
            return Marshal.SecureStringToBSTR(secureString);
        }

        static string SecureStringToString(SecureString secureString)
        {
            return PtrToStringBstr(SecureStringToBstr(secureString));
        }

        /// <summary>
        /// Overwrites, in place, the characters of a string copied out of a secret with zeros.
        /// </summary>
        public static void ZeroSensitiveString(this string value)
        {
            MemoryMarshal.AsMemory(value.AsMemory()).Span.Clear();
        }
    }
}
