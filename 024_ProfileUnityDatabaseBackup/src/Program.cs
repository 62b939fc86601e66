/*
 * Console entry point that runs one database backup from command-line switches. Main echoes the
 * arguments with any password masked, parses the backup switches into a DatabaseBackup and reads
 * the /log: and /logpath: switches for logging. It then builds a Ninject kernel from NinjectSetup.
 * While that kernel is alive it resolves services into static properties, passes eight of them to
 * RunDatabaseBackup and runs it with the parsed arguments. Failures inside the kernel block go to
 * the console and, once the log manager has been resolved, to the log as well.
 */
using System;
using System.Linq;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.WindowsManagement.WindowsTask;
using Ninject;
using ProfileUnity.Public.Interfaces.Compression;
using Amazon.S3;
using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Google;
using BrisaTec.Sys.Io.Cloud.Win;
using BrisaTec.Sys.Io.Cloud.Cloud;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using BrisaTec.Sys.Io.Cloud;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Serializer;

namespace ProfileUnity.DatabaseBackup
{
    internal class Program
    {
        #region Attributes

        /// <summary>
        /// Static holders for the parsed log switches and for services resolved in Main;
        /// ConsoleOutError reads LogManager, including from Main's catch block.
        /// </summary>
        private static bool Debug { get; set; }
        private static string DebugLevel { get; set; }
        private static string LogPath { get; set; }
        private static ILogManager LogManager { get; set; }
        private static ICommandFactory CommandFactory { get; set; }
        private static IWindowsTaskManager WindowsTaskManager { get; set; }
        private static IDatabaseBackupCommand DatabaseBackupCommand { get; set; }
        private static IProuDatabaseManager ProuDatabaseManager { get; set; }
        private static IWindowsServiceManager WindowsServiceManager { get; set; }
        private static IFlexDiskDatabaseManager FlexDiskDatabaseManager { get; set; }
        private static ICompressionManager CompressionManager { get; set; }
        private static ICloudCredentialManager CloudCredentialManager { get; set; }
        private static ICloudManager CloudManager { get; set; }
        private static IDatabaseProuSettings DatabaseProuSettings { get; set; }
        private static IBackupScheduleProuSettings BackupScheduleProuSettings { get; set; }
        private static Public.Interfaces.Certificate.ICertificateManager CertificateManager { get; set; }
        private static IWebProuSettings WebProuSettings { get; set; }

        private static IS3Directory S3Directory { get; set; }
        private static IS3File S3File { get; set; }
        private static IS3Path S3Path { get; set; }
        private static IAmazonS3 AmazonS3 { get; set; }
        private static IAzureDirectory AzureDirectory { get; set; }
        private static IAzureFile AzureFile { get; set; }
        private static IAzurePath AzurePath { get; set; }
        private static IGoogleDirectory GoogleDirectory { get; set; }
        private static IGoogleFile GoogleFile { get; set; }
        private static IGooglePath GooglePath { get; set; }
        private static IWinDirectory WinDirectory { get; set; }
        private static IWinFile WinFile { get; set; }
        private static IWinPath WinPath { get; set; }
        private static ICloudFileSystem CloudFileSystem { get; set; }
        private static ICloneManager CloneManager { get; set; }
        private static ILog Log { get; set; }
        private static IJsonSerializerManager JsonSerializerManager { get; set; }
        private static IYamlSerializerManager YamlSerializerManager { get; set; }

        #endregion

        #region Main

        /// <summary>
        /// Expects switches such as /folder, /username, /password and /cloudId, each followed by
        /// its value, plus the optional single-token /log:level and /logpath:path.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Out.WriteLine("args:");
            // Any argument that follows a "/password" token (trimmed, case ignored) is printed as
            // "****". For example, /username u /password p prints "args: /username ,u ,/password
            // ,****".
            Console.Out.WriteLine("args: " + string.Join(" ,", args.Select((arg, i) => i > 0 && args[i - 1].Trim().Equals("/password", StringComparison.InvariantCultureIgnoreCase) ? "****" : arg)));

            // This runs outside the try block, so an ArgumentException from parsing is not caught
            // by the handler below. Tokens such as /log:debug pass parsing because they start with
            // "/".
            var databaseBackup = LoadDatabaseBackupArgs(args);

            // "/logpath:" does not start with "/log:", so only a level switch turns Debug on;
            // Debug then decides whether the custom log path is used.
            Debug = args.FirstOrDefault(x => x.ToLower().StartsWith("/log:")) != null;
            // The value is everything after the first ':', trimmed, taken from the first matching
            // switch. "/log:Debug" gives "Debug", while a bare "/log:" gives an empty string
            // rather than the "error" default.
            DebugLevel = args.Where(arg => arg.ToLower().StartsWith("/log:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "error";
            // Cutting at the first ':' keeps drive letters intact, so "/logpath:C:\temp\logs"
            // yields "C:\temp\logs"; the default is "logs".
            LogPath = args.Where(arg => arg.ToLower().StartsWith("/logpath:")).Select(arg => arg.Substring(arg.IndexOf(':') + 1, arg.Length - (arg.IndexOf(':') + 1)).Trim()).FirstOrDefault() ?? "logs";

            try
            {
                Console.Out.WriteLine($"var ninjectSetup = new NinjectSetup {Debug} {DebugLevel} {LogPath}");
                var ninjectSetup = new NinjectSetup { LogToFile = Debug, LogLevel = DebugLevel, LogPath = LogPath };
                Console.Out.WriteLine("using (var kernel = new StandardKernel(ninjectSetup))");

                // All resolution and the backup run happen inside this using block, so the
                // services are used only while the kernel is alive.
                using (var kernel = new StandardKernel(ninjectSetup))
                {
                    Console.Out.WriteLine("kernel.Get<ILogManager>()");
                    // Resolving the log manager first lets ConsoleOutError log any failure that
                    // occurs in the later resolutions or in the run.
                    LogManager = kernel.Get<ILogManager>();

                    Console.Out.WriteLine("kernel.Get<IWindowsTaskManager>()");
                    WindowsTaskManager = kernel.Get<IWindowsTaskManager>();

                    Console.Out.WriteLine("kernel.Get<IDatabaseBackupCommand>()");
                    DatabaseBackupCommand = kernel.Get<IDatabaseBackupCommand>();

                    Console.Out.WriteLine("kernel.Get<IBackupScheduleProuSettings>()");
                    BackupScheduleProuSettings = kernel.Get<IBackupScheduleProuSettings>();

                    Console.Out.WriteLine("kernel.Get<IProuDatabaseManager>()");
                    ProuDatabaseManager = kernel.Get<IProuDatabaseManager>();

                    Console.Out.WriteLine("kernel.Get<IWindowsServiceManager>()");
                    WindowsServiceManager = kernel.Get<IWindowsServiceManager>();

                    Console.Out.WriteLine("kernel.Get<IFlexDiskDatabaseManager>()");
                    FlexDiskDatabaseManager = kernel.Get<IFlexDiskDatabaseManager>();

                    Console.Out.WriteLine("kernel.Get<ICompressionManager>()");
                    CompressionManager = kernel.Get<ICompressionManager>();

                    Console.Out.WriteLine("kernel.Get<ICommandFactory>()");
                    CommandFactory = kernel.Get<ICommandFactory>();

                    Console.Out.WriteLine("kernel.Get<ICloudCredentialManager>()");
                    CloudCredentialManager = kernel.Get<ICloudCredentialManager>();

                    Console.Out.WriteLine("kernel.Get<ICloudManager>()");
                    CloudManager = kernel.Get<ICloudManager>();

                    Console.Out.WriteLine("kernel.Get<IJsonSerializerManager>()");
                    JsonSerializerManager = kernel.Get<IJsonSerializerManager>();

                    Console.Out.WriteLine("kernel.Get<IYamlSerializerManager>()");
                    YamlSerializerManager = kernel.Get<IYamlSerializerManager>();

                    // Only these eight services are passed on; the other resolved properties are
                    // not given to the backup command.
                    var databaseBackupCmd = new RunDatabaseBackup(
                        LogManager,
                        ProuDatabaseManager,
                        CloudCredentialManager,
                        BackupScheduleProuSettings,
                        WindowsServiceManager,
                        FlexDiskDatabaseManager,
                        CompressionManager,
                        CloudManager
                    );

                    // Runs the backup with the DatabaseBackup parsed before the kernel was built.
                    databaseBackupCmd.Run(databaseBackup);
                }
            }
            catch (Exception e)
            {
                // The message and inner exception are written twice: once here as plain text, and
                // once through ConsoleOutError, which also logs them if LogManager is set.
                Console.Out.WriteLine($"{e.Message}: {e.InnerException}");
                ConsoleOutError($"{e.Message}: {e.InnerException}");
            }
        }
        #endregion

        #region Support Methods

        /// <summary>
        /// Works as a two-state scanner. A token starting with "/" names the switch, and the next
        /// token becomes its value whatever it looks like. For example, /folder "C:\b" /username u
        /// sets Path to C:\b and Username to u.
        /// </summary>
        internal static DatabaseBackup LoadDatabaseBackupArgs(string[] args)
        {
            // Holds the switch name without its leading "/" until its value arrives; an empty
            // string means no value is expected.
            string pendingArgumentName = "";
            var rv = new DatabaseBackup();

            foreach (var arg in args)
            {
                var argTrim = arg.Trim();

                // The value checks come before the "/" test, so "/folder /username" stores
                // "/username" as Path instead of treating it as a new switch.
                if (pendingArgumentName.Equals("folder", StringComparison.InvariantCultureIgnoreCase))
                {
                    // A repeat is rejected only when the earlier value is non-empty, so a switch
                    // whose first value was empty may appear again; the offending token becomes
                    // the exception's parameter name.
                    if (!string.IsNullOrEmpty(rv.Path))
                    {
                        throw new ArgumentException("Invalid argument, multiple instances found in the argument list", arg);
                    }
                    // Only the folder value has surrounding double or single quotes removed; the
                    // other values are kept as given, apart from trimming whitespace.
                    rv.Path = argTrim.Trim(new[] { '"', '\'' });
                    pendingArgumentName = "";
                    continue;
                }

                if (pendingArgumentName.Equals("username", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(rv.Username))
                    {
                        throw new ArgumentException("Invalid argument, multiple instances found in the argument list", arg);
                    }
                    rv.Username = argTrim;
                    pendingArgumentName = "";
                    continue;
                }

                if (pendingArgumentName.Equals("password", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(rv.Password))
                    {
                        throw new ArgumentException("Invalid argument, multiple instances found in the argument list", arg);
                    }
                    rv.Password = argTrim;
                    pendingArgumentName = "";
                    continue;
                }

                if (pendingArgumentName.Equals("cloudId", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(rv.CloudId))
                    {
                        throw new ArgumentException("Invalid argument, multiple instances found in the argument list", arg);
                    }

                    rv.CloudId = argTrim;
                    pendingArgumentName = "";
                    continue;
                }

                // A switch name other than the four above leaves this state set, so the next token
                // must itself start with "/" or it is rejected below.
                if (argTrim.StartsWith("/"))
                {
                    pendingArgumentName = argTrim.Substring(1);
                }
                else
                {
                    // Also reached by a leading bare value. A switch left without a value at the
                    // end is not an error; its field stays null.
                    throw new ArgumentException("Invalid argument has been received. Accepted argument formats: /folder \"folder path\", /username cloudUsername, /password cloudPassword", arg);
                }
            }

            return rv;
        }

        /// <summary>
        /// Uses ?. because Main's catch block can run before LogManager has been resolved, in which
        /// case only the console line is written.
        /// </summary>
        private static void ConsoleOutError(string message)
        {
            LogManager?.Error(message);
            Console.Out.WriteLine($"Error: {message}");
        }

        /// <summary>
        /// Unlike ConsoleOutError, this calls LogManager directly, so Main must have resolved it
        /// first.
        /// </summary>
        private static void ConsoleOut(string message)
        {
            LogManager.Info(message);
            Console.Out.WriteLine($"Info: {message}");
        }

        #endregion
    }
}
