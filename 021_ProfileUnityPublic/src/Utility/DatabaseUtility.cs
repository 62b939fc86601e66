using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Helpers for telling database types apart and listing backup archives found on disk or
    /// pointed at in the cloud.
    /// </summary>
    public static class DatabaseUtility
    {
        /// <summary>
        /// Returns one Identity Database Type or Unknown
        /// </summary>
        /// <param name="connectionString">ConnectionString</param>
        /// <returns>Returns DatabaseType.Sqlite or DatabaseType.Unknown</returns>
        public static DatabaseType IdentityConnectionString(string connectionString)
        {
            // Anything not matching the SQLite connection-string pattern falls through to Unknown;
            // no other database type is detected here.
            if (RegexUtility.SqliteConnectionStringParse.IsMatch(connectionString)) return DatabaseType.Sqlite;
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// This class is used to store information about the backup archives
        /// </summary>
        public class BackupArchive
        {
            /// <summary>
            /// The date the archive was created.
            /// </summary>
            public DateTime Created { get; set; }

            /// <summary>
            /// Filename of the backup archive
            /// </summary>
            public string Filename { get; set; }

            /// <summary>
            /// Full path to the backup archive
            /// </summary>
            public string Fullpath { get; set; }

            /// <summary>
            /// The id of the backup archive.  This is the name of the folder created to hold the backup archive.
            /// </summary>
            public string Id { get; set; }

            /// <summary>
            /// This is the state of the backup archive. This is either "Failed - See Logs" or "Success".
            /// </summary>
            public string State { get; set; }

            /// <summary>
            /// Id used to tie to transfer credentials.
            /// </summary>
            public string CloudId { get; set; }
        }

        /// <summary>
        /// This returns the list of backup archives found in the given backup directory.
        /// </summary>
        /// <returns>Returns list of backup archives.</returns>
        public static IEnumerable<BackupArchive> GetBackupArchives(string backupDir)
        {
            var backups = new List<BackupArchive>();

            //Get the correct backup folder
            var backupDirectory = new DirectoryInfo(backupDir);

            //If the folder hasn't been created then there are no backups
            if (!backupDirectory.Exists) return backups;

            // Only subfolders whose names parse as a compact UTC timestamp count as backups; a
            // folder named "20240131T235959" yields a Created of 2024-01-31 23:59:59 UTC, and any
            // other name is skipped silently.
            backupDirectory.GetDirectories().ForEach(di =>
            {
                if (DateTime.TryParseExact(di.Name, @"yyyyMMdd\THHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                        out var date) == false) return;

                //If the folder has a Failed marker file then return a failed backup
                if (File.Exists(Path.Combine(di.FullName, ".failed")))
                {
                    // A failed archive carries only Created and State, so Id, Filename and
                    // Fullpath stay null for callers.
                    backups.Add(new BackupArchive { Created = date, State = "Failed - See Logs" });
                    return;
                }

                var filename = $"ProU-Backup-{di.Name}.zip";

                // The .cloud marker is looked up inside the archive folder under backupDir.
                var cloudFile = new FileInfo(Path.Combine(di.FullName, ".cloud"));
                var cloudPath = "";
                var cloudId = "";
                if (cloudFile.Exists)
                    using (var sr = cloudFile.OpenText())
                    {
                        // The .cloud file holds the cloud id on its first line and the cloud path
                        // on its second; a missing line leaves the value null.
                        cloudId = sr.ReadLine();
                        cloudPath = sr.ReadLine();
                    }

                // With no cloud path the full path stays relative, e.g.
                // "20240131T235959\ProU-Backup-20240131T235959.zip"; with one it is joined by "/"
                // as in "s3:bucket/ProU-Backup-20240131T235959.zip".
                backups.Add(new BackupArchive
                {
                    Id = di.Name,
                    Created = date,
                    Filename = filename,
                    Fullpath = string.IsNullOrEmpty(cloudPath) ? Path.Combine(di.Name, filename) : cloudPath + "/" + filename,
                    State = "Success",
                    CloudId = cloudId
                });
            });

            return backups;
        }

        /// <summary>
        /// This function will get the backup archives based on the default backup directories, excluding other locations.
        /// </summary>
        public static IEnumerable<BackupArchive> GetBackupArchivesV2(string baseBackupDir, bool includeProcessing = true)
        {
            var backupArchives = new List<BackupArchive>();
            if (!Directory.Exists(baseBackupDir))
            {
                return backupArchives;
            }
            // Folder-based archives come first, followed by whatever the file scan below adds.
            backupArchives.AddRange(GetBackupArchives(baseBackupDir));
            // With includeProcessing false, files ending in ".processing" are dropped, compared
            // case-insensitively under the current culture.
            Directory.GetFiles(baseBackupDir).Where(x => includeProcessing || !x.EndsWith(".processing", System.StringComparison.CurrentCultureIgnoreCase)).ForEach(filePath =>
             {
                 // The whole path returned by GetFiles is parsed against the timestamp format, so
                 // an entry is only taken up when that full string matches exactly.
                 if (DateTime.TryParseExact(filePath, @"yyyyMMdd\THHmmss",
                         CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                         out var date) == false) return;

                 //If the folder has a Failed marker file then return a failed backup
                 if (File.Exists(Path.Combine(filePath, ".failed")))
                 {
                     backupArchives.Add(new BackupArchive { Created = date, State = "Failed - See Logs" });
                     return;
                 }

                 var filename = $"ProU-Backup-{filePath}.zip";

                 // A .path marker takes precedence over .cloud; when present, its first line is
                 // the local folder and the second line is read and discarded.
                 var pathFile = new FileInfo(Path.Combine(filePath, ".path"));
                 if (pathFile.Exists)
                 {
                     var localPath = "";
                     using (var sr = pathFile.OpenText())
                     {
                         localPath = sr.ReadLine();
                         sr.ReadLine();
                     }
                     backupArchives.Add(new BackupArchive
                     {
                         Id = filePath,
                         Created = date,
                         Filename = filename,
                         Fullpath = (string.IsNullOrEmpty(localPath) ? Path.Combine(baseBackupDir, filename) : localPath + "/" + filename),
                         State = "Success"
                     });
                     return;
                 }

                 var cloudFilePath = Path.Combine(filePath, ".cloud");
                 var cloudFile = new FileInfo(cloudFilePath);
                 if (cloudFile.Exists)
                 {
                     var cloudPath = "";
                     using (var sr = cloudFile.OpenText())
                     {
                         cloudPath = sr.ReadLine();
                         sr.ReadLine();
                     }

                     // Here CloudId holds the path of the .cloud marker itself, whereas
                     // GetBackupArchives stores the id read from that file.
                     backupArchives.Add(new BackupArchive
                     {
                         Id = filePath,
                         Created = date,
                         Filename = filename,
                         Fullpath = (string.IsNullOrEmpty(cloudPath) ? Path.Combine(baseBackupDir, filename) : cloudPath + "/" + filename),
                         State = "Success",
                         CloudId = cloudFilePath
                     });
                 }
             });
            return backupArchives;
        }

        /// <summary>
        /// Maps the first three characters of a path, lowercased, to a cloud provider; "go:" and
        /// "gs:" both mean Google. Returns null for null, for strings shorter than three characters
        /// and for unknown prefixes.
        /// </summary>
        public static CloudCredentialType? GetCloudCredentialType(string pathString)
        {
            var prefix = pathString != null && pathString.Length >= 3 ? pathString.Substring(0, 3).ToLower() : "";
            switch (prefix)
            {
                case "az:":
                    return CloudCredentialType.MicrosoftAzure;
                case "go:":
                case "gs:":
                    return CloudCredentialType.GoogleCloudPlatform;
                case "s3:":
                    return CloudCredentialType.AmazonS3;
                default:
                    return null;

            }
        }
    }
}
