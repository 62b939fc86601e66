using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Resolves content types from a byte buffer through urlmon, or from a file extension through a
    /// fixed map backed by the registry.
    /// </summary>
    public class MimeUtility
    {
        /// <summary>
        /// Use urlmon.dll to do a better job of peeking at a byte buffer to determine mime type.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Auto)]
        private extern static uint FindMimeFromData(
            uint pBC,
            [MarshalAs(UnmanagedType.LPStr)] string pwzUrl,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pBuffer,
            uint cbSize,
            [MarshalAs(UnmanagedType.LPStr)] string pwzMimeProposed,
            uint dwMimeFlags,
            out IntPtr ppwzMimeOut,
            uint dwReserverd);

        /// <summary>
        /// Special mime types from asp.net config. Certain web servers (such as IIS on Windows 8) prefer not to supply certain
        /// file types (such as JSON respones) because of security risks, which causes browsers to freak out when trying to "download"
        /// a "file" called data.json.
        /// </summary>
        private static readonly IDictionary<string, string> _mimes;

        static MimeUtility()
        {
            _mimes = new Dictionary<string, string>();
            // These entries take precedence over the registry, because the map is checked first.
            _mimes.Add(".js", "application/javascript");
            _mimes.Add(".woff", "application/font-woff");
            _mimes.Add(".eot", "application/vnd.ms-fontobject");
            _mimes.Add(".ttf", "font/ttf");
            _mimes.Add(".otf", "font/otf");
        }

        /// <summary>
        /// Gets Mime type from a byte buffer.
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static string GetMimeFromBuffer(byte[] buffer)
        {
            string mimeType = null;

            try
            {
                IntPtr mimePtr;
                // At most the first 256 bytes are passed; a shorter buffer passes its full length,
                // for example 100 bytes → 100.
                uint cbSize = buffer == null ? 256u : (uint)Math.Min(buffer.Length, 256); /* first 256 bytes */
                uint ret = FindMimeFromData(0, null, buffer, cbSize, null, 0, out mimePtr, 0);

                // FindMimeFromData returns a proposed mime type allocated in native memory. Use the unmanaged interop to 
                // read it as a string and free the native memory otherwise we will leak the buffer.
                mimeType = Marshal.PtrToStringUni(mimePtr);
                Marshal.FreeCoTaskMem(mimePtr);
            }
            catch (Exception)
            {
                // Any interop failure, including urlmon being unavailable, yields
                // "unknown/unknown" instead of an exception.
                return "unknown/unknown";
            }

            return mimeType;
        }

        /// <summary>
        /// Gets Mime type from file extension in registry.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetMimeFromRegistry(string fileName)
        {
            string mimeType = "";
            string ext = Path.GetExtension(fileName);

            // Misses write to the shared dictionary, so the lookup and the insert are held under
            // one lock.
            lock (_mimes)
            {
                // Path.GetExtension returns null only for a null fileName; that case returns ""
                // and caches nothing.
                if (ext != null)
                {
                    // Lowercasing lets ".JS" and ".js" share one cache entry.
                    string extLower = ext.ToLower();
                    if (_mimes.ContainsKey(extLower))
                    {
                        return _mimes[extLower];
                    }

                    RegistryKey regKey = Registry.ClassesRoot.OpenSubKey(extLower);
                    if (regKey != null && regKey.GetValue("Content Type") != null)
                    {
                        mimeType = regKey.GetValue("Content Type").ToString();
                    }
                    // Misses are cached too, including "" when the registry key has no Content
                    // Type, so each extension reaches the registry at most once per process.
                    _mimes.Add(extLower, mimeType);
                }
            }

            return mimeType;
        }
    }
}
