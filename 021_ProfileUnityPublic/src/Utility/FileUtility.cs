using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// File helpers for files other processes may hold open (logs) or keep read-only (cookies).
    /// </summary>
    public static class FileUtility
    {
        /// <summary>
        /// Copies over any existing destination. A file another process is writing (a live log)
        /// is read with shared access instead. Returns false, without throwing, when neither
        /// works.
        /// </summary>
        public static bool TryCopyFile(string sourceFileName, string destFileName)
        {
            try
            {
                File.Copy(sourceFileName, destFileName, true);
                return true;
            }
            catch (IOException)
            {
                try
                {
                    using (var source = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var destination = new FileStream(destFileName, FileMode.Create, FileAccess.Write))
                    {
                        source.CopyTo(destination);
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-1 of the file's bytes as upper-case hex, the form sha1sum checksums are compared in.
        /// </summary>
        public static string CalculateSha1SumHashSumForFile(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexString(SHA1.HashData(stream));
            }
        }

        /// <summary>
        /// Returns the last tokens of the file, e.g. its last 100 lines with Environment.NewLine
        /// as separator. A file a logger is writing is read with shared access; a separator at
        /// the very end does not count as an empty last token.
        /// </summary>
        public static string ReadEndTokens(string path, long numberOfTokens, Encoding encoding, string tokenSeparator)
        {
            string text;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, encoding))
            {
                text = reader.ReadToEnd();
            }

            var tokens = text.Split(tokenSeparator).ToList();
            if (tokens.Count > 0 && tokens[tokens.Count - 1].Length == 0)
            {
                tokens.RemoveAt(tokens.Count - 1);
            }

            return string.Join(tokenSeparator, tokens.Skip((int)Math.Max(0, tokens.Count - numberOfTokens)));
        }

        /// <summary>
        /// Invalid filename characters are removed, e.g. "Filter-a/b.json" becomes
        /// "Filter-ab.json".
        /// </summary>
        public static string CleanFilename(string filename)
        {
            return string.Join("", filename.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Creates the missing parent folders first, because File.WriteAllText does not create
        /// them.
        /// </summary>
        public static void WriteAllText(string path, string contents)
        {
            var fileInfo = new FileInfo(path);
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            File.WriteAllText(path, contents);
        }

        /// <summary>
        /// Writes the file and leaves it read-only, clearing the flag for the write if it is set.
        /// </summary>
        public static void WriteToReadOnlyFile(string path, string contents)
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Exists && fileInfo.IsReadOnly)
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }

            File.WriteAllText(path, contents);
            File.SetAttributes(path, FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Directories are searched in the order given. Returns null when nothing matches anywhere.
        /// </summary>
        public static string FindFirst(string filenamePattern, params string[] directoriesToSearch)
        {
            return
                directoriesToSearch.SelectMany(directory => SafeEnumerateFiles(directory, filenamePattern, SearchOption.AllDirectories))
                    .FirstOrDefault();
        }

        /// <summary>
        /// Every match in the folders and their subfolders, in the order FindFirst sees them.
        /// </summary>
        public static string[] FindAll(string filenamePattern, params string[] directoriesToSearch)
        {
            return
                directoriesToSearch.SelectMany(directory => SafeEnumerateFiles(directory, filenamePattern, SearchOption.AllDirectories))
                    .ToArray();
        }

        public static void CopyReadOnlyFile(string sourceFileName, string destFileName, bool overwrite = false)
        {
            // Copy carries the source attributes over. The read-only flag is cleared first and
            // restored on both files afterwards. SetAttributes replaces all attributes, so any
            // other flags on the source are dropped.
            var sourceFile = new FileInfo(sourceFileName);
            var isReadOnly = sourceFile.IsReadOnly;
            if (isReadOnly)
            {
                File.SetAttributes(sourceFileName, FileAttributes.Normal);
            }

            File.Copy(sourceFileName, destFileName, overwrite);

            if (!isReadOnly)
            {
                return;
            }

            File.SetAttributes(sourceFileName, FileAttributes.ReadOnly);
            File.SetAttributes(destFileName, FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Same as File.Delete(), but removes the read only attribute first
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteReadOnlyFile(string path)
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists)
            {
                return;
            }

            if (fileInfo.IsReadOnly)
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }

            File.Delete(path);
        }

        /// <summary>
        /// Only the top level of the folder is searched. The log manager may be null; deletion
        /// still happens without logging.
        /// </summary>
        public static void DeleteAll(string directory, string pattern, ILogManager logManager)
        {
            var directoryInfo = new DirectoryInfo(directory);
            var files = directoryInfo.GetFiles(pattern);
            foreach (var fileInfo in files)
            {
                logManager?.Info("Deleting file: {0}", fileInfo.FullName);
                fileInfo.Delete();
            }
        }

        /// <summary>
        /// Inaccessible, missing or over-long folders yield no files instead of throwing. Each
        /// recursive call has its own try, because subfolders are only enumerated later through
        /// SelectMany.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string path, string searchPattern, SearchOption searchOpt)
        {
            try
            {
                var subDirs = Enumerable.Empty<string>();
                if (searchOpt == SearchOption.AllDirectories)
                {
                    subDirs =
                        Directory.GetDirectories(path)
                            .AsEnumerable()
                            .SelectMany(x => SafeEnumerateFiles(x, searchPattern, searchOpt));
                }

                // Subfolder results come before this folder's own files. FindFirst therefore
                // prefers the deepest matches in each directory tree.
                return subDirs.Concat(Directory.GetFiles(path, searchPattern).AsEnumerable());
            }
            catch (UnauthorizedAccessException)
            {
                return Enumerable.Empty<string>();
            }
            catch (DirectoryNotFoundException)
            {
                return Enumerable.Empty<string>();
            }
            catch (PathTooLongException)
            {
                return Enumerable.Empty<string>();
            }
        }
    }
}
