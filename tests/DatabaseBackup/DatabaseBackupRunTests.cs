/*
 * Runs the database backup tool end to end on its own Ninject kernel. The constructor makes a temp
 * folder serve as both the host folder and the current directory. It writes a settings.json
 * pointing DatabaseLocation at stubs/bin and the connection at a MongodStandIn, writes a
 * mongod.cfg with a tls section, and seeds one document in each of two databases. The test starts
 * a second run from inside the first run's service restart. It then checks the lock message, the
 * stop/start sequence with its TLS state, the zip's name and contents, and that the .processing
 * marker is gone. Dispose restores the process-wide state and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Ninject;
using ProfileUnity.DatabaseBackup;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Tests.Support;
using ProfileUnity.WindowsManagement.Services;

namespace ProfileUnity.Tests.DatabaseBackup
{
    /// <summary>
    /// The backup tool (024) run as its Program runs it, from its own NinjectSetup, in a folder of
    /// its own that stands as the host's folder (settings.json, the relative backups folder), on a
    /// MongoDB stand-in of its own and with the mongodump stand-in of stubs/bin as the database
    /// location's tool. This machine has no Windows service control manager: the database service
    /// is a double that records each stop and start with the TLS setting of the config file then.
    /// </summary>
    public class DatabaseBackupRunTests : IDisposable
    {
        private readonly MongodStandIn _mongod = new MongodStandIn();
        private readonly string _folder = Directory.CreateTempSubdirectory("h020-host").FullName;
        /// <summary>
        /// Saved so Dispose can restore the process-wide current directory that the constructor
        /// changes.
        /// </summary>
        private readonly string _currentDirectory = Environment.CurrentDirectory;

        public DatabaseBackupRunTests()
        {
            EnvironmentUtility.ExecutableFullPathOverride = _folder;
            Environment.CurrentDirectory = _folder;
            // SourceFolder is this source file's folder, so stubs/bin is found two levels above it
            // wherever the tests run from.
            var stubs = Path.Combine(SourceFolder(), "..", "..", "stubs", "bin");
            File.WriteAllText(Path.Combine(_folder, "settings.json"),
                JsonSerializer.Serialize(new { Database = new { DatabaseLocation = Path.GetFullPath(stubs), ConnectionString = $"mongodb://127.0.0.1:{_mongod.Port}" } }));
            // The config starts with TLS required. DatabaseService reports " tls" whenever the
            // file contains "tls:", so the call list shows TLS being removed and restored.
            File.WriteAllText(Path.Combine(_folder, "mongod.cfg"), "net:\n  port: 27017\n  tls:\n    mode: requireTLS\n");
            var client = new MongoClient($"mongodb://127.0.0.1:{_mongod.Port}");
            client.GetDatabase("ProfileUnityDotNet").GetCollection<BsonDocument>("Filters").InsertOne(new BsonDocument("Name", "h020 filter"));
            client.GetDatabase("flexdisk").GetCollection<BsonDocument>("Disks").InsertOne(new BsonDocument("Name", "h020 disk"));
        }

        /// <summary>
        /// CallerFilePath fills path with the full path of this source file.
        /// </summary>
        private static string SourceFolder([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        public void Dispose()
        {
            Environment.CurrentDirectory = _currentDirectory;
            EnvironmentUtility.ExecutableFullPathOverride = null;
            _mongod.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RunDumpsBothDatabasesWithoutTlsIntoAZipInTheFolderGivenWhileASecondRunFindsTheLock()
        {
            var target = Path.Combine(_folder, "target");
            var console = new StringWriter();
            var oldOut = Console.Out;
            Console.SetOut(console);
            try
            {
                using (var kernel = new StandardKernel(new NinjectSetup { LogToFile = true, LogLevel = "info", LogPath = Path.Combine(_folder, "logs") }))
                {
                    var service = new DatabaseService(Path.Combine(_folder, "mongod.cfg"));
                    // Each call builds a fresh RunDatabaseBackup from the same kernel and the same
                    // DatabaseService, so both runs share one folder and one call list.
                    RunDatabaseBackup Backup() => new RunDatabaseBackup(kernel.Get<ILogManager>(), kernel.Get<IProuDatabaseManager>(),
                        kernel.Get<ICloudCredentialManager>(), kernel.Get<IBackupScheduleProuSettings>(), service,
                        kernel.Get<IFlexDiskDatabaseManager>(), kernel.Get<ICompressionManager>(), kernel.Get<ICloudManager>());
                    // The first run's folder is given in quotes; the nested run below gives it
                    // without quotes.
                    var arguments = Program.LoadDatabaseBackupArgs(new[] { "/folder", $"\"{target}\"", "/log:info" });
                    // While the first run holds the lock (the service restarted without TLS), a second one starts.
                    service.Started = () => Backup().Run(Program.LoadDatabaseBackupArgs(new[] { "/folder", target }));

                    Backup().Run(arguments);

                    // The order is: stop with TLS, start without TLS for the dump, stop again,
                    // start with TLS restored. The list has no extra entries, so the nested run
                    // stopped at the lock without touching the service.
                    Assert.Equal(new[] { "stop MongoDB tls", "start MongoDB", "stop MongoDB", "start MongoDB tls" }, service.Calls);
                }
            }
            finally
            {
                Console.SetOut(oldOut);
            }

            Assert.Contains("Backup already running - please wait.", console.ToString());
            var zip = Assert.Single(Directory.GetFiles(target));
            // The name ends in eight digits, a T, six digits and .zip.
            Assert.Matches(@"ProU-Backup-\d{8}T\d{6}\.zip$", zip);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal("h020 filter", Read(archive, "ProfileUnityDotNet/Filters.bson")["Name"]);
                Assert.Equal("h020 disk", Read(archive, "flexdisk/Disks.bson")["Name"]);
            }
            // The .processing marker in the relative backups folder must be removed once the run
            // ends.
            Assert.False(File.Exists(Path.Combine(_folder, @"backups\", ".processing")));
        }

        /// <summary>
        /// Copies the entry whose path ends with name into memory and deserializes the first BSON
        /// document in it.
        /// </summary>
        private static BsonDocument Read(ZipArchive archive, string name)
        {
            using var stream = new MemoryStream();
            archive.Entries.Single(e => e.FullName.EndsWith(name)).Open().CopyTo(stream);
            return BsonSerializer.Deserialize<BsonDocument>(stream.ToArray());
        }

        /// <summary>
        /// The mongod service, found by its executable path, with the config file on its command line.
        /// </summary>
        private sealed class DatabaseService(string configFile) : IWindowsServiceManager
        {
            public List<string> Calls { get; } = new List<string>();
            public Action Started { get; set; }

            /// <summary>
            /// Matches only a pattern that accepts mongod.exe. The returned command line names the
            /// config file, which is the one the backup edits.
            /// </summary>
            public INtService FindServiceByExecutablePath(Regex pattern) =>
                pattern.IsMatch("mongod.exe") ? new NtService { ServiceName = "MongoDB", ExecutablePath = $"\"mongod.exe\" --config \"{configFile}\" --service" } : null;

            public void Stop(string serviceName) => Calls.Add($"stop {serviceName}{Tls}");

            public void Start(string serviceName)
            {
                Calls.Add($"start {serviceName}{Tls}");
                // Started is cleared before it is invoked, so any later Start call does not run
                // the callback again.
                var started = Started;
                Started = null;
                started?.Invoke();
            }

            /// <summary>
            /// The file is read on every call, so each record shows the config as it is at that
            /// moment.
            /// </summary>
            private string Tls => File.ReadAllText(configFile).Contains("tls:") ? " tls" : "";

            public void ReStart(string serviceName) => throw new NotImplementedException();
            public INtService FindServiceByDisplayName(Regex pattern) => throw new NotImplementedException();
            public INtService FindServiceByExecutablePath(string name) => throw new NotImplementedException();
            public INtService FindServiceByServiceName(Regex pattern) => throw new NotImplementedException();
            public INtService FindServiceByServiceName(string name) => throw new NotImplementedException();
            public void Install(string serviceName, string displayName, string description, string filename, bool start = true) => throw new NotImplementedException();
            public void Uninstall(string serviceName) => throw new NotImplementedException();
            public bool IsServiceAutoStart(string serviceName) => throw new NotImplementedException();
        }
    }
}
