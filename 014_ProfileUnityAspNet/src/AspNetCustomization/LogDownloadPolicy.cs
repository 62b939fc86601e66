using System;

namespace ProfileUnity.AspNet.AspNetCustomization
{
    /// <summary>
    /// Pure (no I/O beyond path math) validation for the collection-log download endpoint.
    /// </summary>
    public static class LogDownloadPolicy
    {
        public const string COLLECTION_PREFIX = "ProfileUnity-Console-Logs-";
        public const string COLLECTION_EXTENSION = ".zip";

        /// <summary>
        /// Validates <paramref name="download"/> as a collection-log archive name and resolves it to an
        /// absolute path STRICTLY inside <paramref name="tempDir"/>. Rejects any traversal/absolute/
        /// mutated value, so only real collection zips can be exposed.
        /// Whitelist shape + resolved-path confinement is defense-in-depth.
        /// </summary>
        public static bool TryResolve(string download, string tempDir, out string fullPath)
        {
            fullPath = string.Empty;
            if (string.IsNullOrWhiteSpace(download) || string.IsNullOrWhiteSpace(tempDir))
                return false;

            // Shape whitelist: a bare file name, no path of any kind.
            if (System.IO.Path.GetFileName(download) != download)
                return false;
            if (System.IO.Path.IsPathRooted(download))
                return false;
            if (download.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                return false;
            if (!download.StartsWith(COLLECTION_PREFIX, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!download.EndsWith(COLLECTION_EXTENSION, StringComparison.OrdinalIgnoreCase))
                return false;
            if (download.Length <= COLLECTION_PREFIX.Length + COLLECTION_EXTENSION.Length)
                return false;

            // Path confinement: resolved target must live under the temp dir (no '..' escape).
            var tempRoot = System.IO.Path.GetFullPath(tempDir)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;

            var candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempRoot, download));
            if (!candidate.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
                return false;

            fullPath = candidate;
            return true;
        }
    }
}
