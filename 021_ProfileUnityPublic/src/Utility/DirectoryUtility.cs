using System.Linq;
using ProfileUnity.Public.Extensions;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// File-system helpers for copying folders, granting access and pruning the oldest entries.
    /// </summary>
    public static class DirectoryUtility
    {
        /// <summary>
        /// Copies all files and subdirectories from one direcory to another.
        /// </summary>
        /// <param name="source">Path to the source directory</param>
        /// <param name="target">Path to the target directory</param>
        public static void DirectoryCopy(string source, string target)
        {
            // Every directory is created before any file is copied, so each copy target already
            // has its parent folder; the two passes must stay in this order.
            Directory.CreateDirectory(target);
            Directory.GetDirectories(source, "*", SearchOption.AllDirectories)
                .AsParallel()
                .ForEach(x => Directory.CreateDirectory(x.Replace(source, target)));

            Directory.GetFiles(source, "*.*", SearchOption.AllDirectories)
                .AsParallel()
                .ForEach(x => File.Copy(x, x.Replace(source, target), true));
        }

        /// <summary>
        /// Allows everyone Read Write Full Control
        /// </summary>
        /// <param name="source">The source folder being updated with Everybody Read Write</param>
        public static void GiveEverybodyReadWrite(string source)
        {
            var dInfo = new DirectoryInfo(source);
            var dSecurity = dInfo.GetAccessControl();
            // Allow Read/Write access to all users 
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // The rule is inherited by subfolders and files, so everything created underneath also
            // grants Everyone full control.
            dSecurity.AddAccessRule(new FileSystemAccessRule(everyone,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            // Nothing reaches the folder until this write; the rule added above only changes the
            // in-memory copy.
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Keeps the number of subdirectories defined and will delete the rest in your source folder.
        /// </summary>
        /// <param name="source">Path to the source folder.</param>
        /// <param name="numberOfDirectoriesToKeep">The number of most recent directories to keep.</param>
        public static void KeepTheLatestDirectories(string source, int numberOfDirectoriesToKeep)
        {
            var sourceDirectory = new DirectoryInfo(source);

            // Sorted oldest first by creation time, so the loop below deletes from the front and
            // keeps the newest count.
            var dirs = sourceDirectory
                        .GetDirectories()
                        .OrderBy(p => p.CreationTime)
                        .ToArray();

            // A keep count equal to or above the number present, including any negative count's
            // opposite, deletes nothing; zero deletes every subfolder.
            if (numberOfDirectoriesToKeep >= dirs.Length) return;

            for (int i = 0; i < dirs.Length - numberOfDirectoriesToKeep; i++)
            {
                // Deletion is recursive, and the first failure throws and stops the rest.
                Directory.Delete(dirs[i].FullName, true);
            }
        }

        /// <summary>
        /// Keeps the number of files defined and will delete the rest in your source folder.
        /// </summary>
        /// <param name="source">Path to the source folder.</param>
        /// <param name="numberOfFilesToKeep">The number of most recent Files to keep.</param>
        public static void KeepTheLatestFiles(string source, int numberOfFilesToKeep)
        {
            var sourceDirectory = new DirectoryInfo(source);

            // Oldest first by last write time; for example, with 10 files and a keep count of 3,
            // the seven oldest are deleted.
            var files = sourceDirectory
                .GetFiles()
                .OrderBy(p => p.LastWriteTime)
                .ToArray();

            if (numberOfFilesToKeep >= files.Length) return;

            for (int i = 0; i < files.Length - numberOfFilesToKeep; i++)
            {
                // A failed deletion is written to the console and the loop moves on, so some old
                // files may remain.
                try
                {
                    File.Delete(files[i].FullName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"File deletion failed {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Keeps the specified number of files matching a pattern, deleting the oldest ones.
        /// </summary>
        /// <param name="source">Path to the source folder.</param>
        /// <param name="filePattern">Search pattern, e.g. "*.log.*" or "*.log.#*".</param>
        /// <param name="numberOfFilesToKeep">The number of most recent files to keep.</param>
        /// <param name="log">Callback invoked when a file deletion fails.</param>
        public static void KeepTheLatestFiles(string source, string filePattern, int numberOfFilesToKeep, Action<string> log) =>
            KeepTheLatestFiles(source, filePattern, numberOfFilesToKeep, null, log);

        /// <summary>
        /// Keeps the specified number of files matching a pattern, deleting the oldest ones,
        /// while never deleting a particular active file (archives sort oldest-first, so the
        /// active log would otherwise be the first deletion target after the first archive).
        /// </summary>
        /// <param name="source">Path to the source folder.</param>
        /// <param name="filePattern">Search pattern, e.g. "*.log.*" or "*.log.#*".</param>
        /// <param name="numberOfFilesToKeep">The number of most recent files to keep.</param>
        /// <param name="excludeFile">Full path of a file exempt from deletion (e.g. the active log).</param>
        /// <param name="log">Callback invoked when a file deletion fails.</param>
        public static void KeepTheLatestFiles(string source, string filePattern, int numberOfFilesToKeep, string excludeFile, Action<string> log)
        {
            var sourceDirectory = new DirectoryInfo(source);

            var files = sourceDirectory
                .GetFiles(filePattern)
                .OrderBy(p => p.LastWriteTime)
                .ToList();

            // The excluded file is removed before counting, so it neither counts toward the keep
            // total nor can be deleted. The match ignores case, and a relative excludeFile
            // resolves against the current directory.
            if (!string.IsNullOrEmpty(excludeFile))
            {
                var excludeFullPath = Path.GetFullPath(excludeFile);
                files.RemoveAll(f => string.Equals(f.FullName, excludeFullPath, StringComparison.OrdinalIgnoreCase));
            }

            if (numberOfFilesToKeep >= files.Count) return;

            for (var i = 0; i < files.Count - numberOfFilesToKeep; i++)
            {
                try
                {
                    File.Delete(files[i].FullName);
                }
                catch (Exception ex)
                {
                    // Failures go only to the optional log callback; a null callback drops them
                    // silently.
                    log?.Invoke($"File deletion failed during log rotation: {ex.Message}");
                }
            }
        }
    }
}
