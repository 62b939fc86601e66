using System;

namespace BrisaTec.Sys.Io.Cloud
{
    /// <summary>
    /// Paths of the object stores: scheme:bucket/key with any slashes after the scheme, "/" as the separator
    /// (a "\" is read as one).
    /// </summary>
    public abstract class CloudPathBase : ICloudPath
    {
        private readonly string[] _schemes;

        protected CloudPathBase(params string[] schemes)
        {
            _schemes = schemes;
        }

        public bool IsPath(string path)
        {
            var colon = path?.IndexOf(':') ?? -1;
            return colon > 0 && Array.Exists(_schemes, s => s.Equals(path.Substring(0, colon), StringComparison.OrdinalIgnoreCase));
        }

        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            if (!IsPath(path))
            {
                throw new ArgumentException($"'{path}' is not a {_schemes[0]} path.", nameof(path));
            }

            var colon = path.IndexOf(':');
            cloud = path.Substring(0, colon).ToLowerInvariant();
            var rest = path.Substring(colon + 1).Replace('\\', '/').TrimStart('/');
            var slash = rest.IndexOf('/');
            bucket = slash < 0 ? rest : rest.Substring(0, slash);
            key = slash < 0 ? "" : rest.Substring(slash + 1);
        }

        public string Combine(string path1, string path2)
        {
            return path1.TrimEnd('/', '\\') + "/" + path2.TrimStart('/', '\\');
        }

        public string GetDirectoryName(string path)
        {
            Parse(path, out var cloud, out var bucket, out var key);
            var slash = key.TrimEnd('/').LastIndexOf('/');
            if (key.Length == 0)
            {
                return null;
            }

            return $"{cloud}://{bucket}/" + (slash < 0 ? "" : key.Substring(0, slash + 1));
        }

        /// <summary>The full path of key in bucket, as the listings return it.</summary>
        public string ToPath(string bucket, string key)
        {
            return $"{_schemes[0]}://{bucket}/{key}";
        }

        /// <summary>The key prefix of a folder: the key with a trailing "/", or empty for the bucket's root.</summary>
        public static string FolderPrefix(string key)
        {
            return key.Length == 0 || key.EndsWith("/") ? key : key + "/";
        }
    }
}
