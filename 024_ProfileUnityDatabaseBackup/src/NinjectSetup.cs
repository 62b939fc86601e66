/*
 * Registers the services the backup tool resolves, each as a Ninject singleton, and sets static
 * serializer, clone and logging state while loading. Main sets the three log properties and then
 * passes the module to a StandardKernel, which calls Load, so the properties must be set before
 * that constructor runs. Load first binds the settings, serializers and clone manager, creates the
 * log directory, and then resolves those early bindings from the kernel. It hands the serializers
 * and clone manager to static extension classes and writes the level and path into the singleton
 * logging settings. The remaining bindings cover the database, Windows, compression, certificate
 * and cloud services, plus file, directory and path parts for S3, Azure, Google and local Windows
 * storage.
 */
using ProfileUnity.AspNet.Manager;
using ProfileUnity.Cloud;
using ProfileUnity.Compression;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.FlexDisk;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.WindowsManagement.Certificate;
using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Services;
using ProfileUnity.WindowsManagement.WindowsTask;
using System.IO;
using Ninject;
using Ninject.Modules;
using Amazon.S3;
using BrisaTec.ProfileUnity.Client.Common.Credential.AmazonS3;
using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Google;
using BrisaTec.Sys.Io.Cloud.Win;
using BrisaTec.Sys.Io.Cloud.Cloud;

namespace ProfileUnity.DatabaseBackup
{
    public class NinjectSetup : NinjectModule
    {
        /// <summary>
        /// Main always overwrites this default with the /log: value, or with "error" when that
        /// switch is absent.
        /// </summary>
        public string LogLevel { get; set; } = "Debug";
        /// <summary>
        /// Main sets this only when a /log: switch is present; it chooses whether LogPath or the
        /// fixed "logs" path goes into the logging settings.
        /// </summary>
        public bool LogToFile { get; set; }
        /// <summary>
        /// Relative values resolve against the process's current directory, both when the directory
        /// is created and when the path is stored.
        /// </summary>
        public string LogPath { get; set; } = "logs";

        /// <summary>
        /// Runs while the kernel is being built, so any Kernel.Get call here can use only the
        /// bindings registered earlier in this method.
        /// </summary>
        public override void Load()
        {
            // These bindings, and the serializer and clone bindings below, must come before the
            // Kernel.Get calls further down, which resolve them during loading.
            Bind<IDatabaseProuSettings>().To<DatabaseProuSettings>().InSingletonScope();
            Bind<ILoggingProuSettings>().To<LoggingProuSettings>().InSingletonScope();
            Bind<IBackupScheduleProuSettings>().To<BackupScheduleProuSettings>().InSingletonScope();

            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();

            // The directory is created whatever LogToFile says. With LogToFile false and LogPath
            // "C:\x", "C:\x" is still created, but the settings receive "logs".
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }

            // Kernel is set only once the module is loaded into a kernel; without one, the static
            // managers and the log settings are left untouched.
            if (Kernel != null)
            {
                // Each Get returns the singleton instance, so the static extension classes and any
                // later injection share one serializer and one clone manager.
                StringExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                StringExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                ObjectExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                ObjectExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                ObjectExtensions.SetCloneManager(Kernel.Get<ICloneManager>());
                // ILoggingProuSettings is a singleton, so the level and path written here are what
                // every later resolution of it sees.
                Kernel.Get<ILoggingProuSettings>().Level = LogLevel;
                // With LogToFile true and LogPath "D:\logs", Path becomes "D:\logs"; with
                // LogToFile false it is "logs" whatever LogPath holds.
                Kernel.Get<ILoggingProuSettings>().Path = LogToFile ? LogPath : "logs";
            }

            // Main resolves the log manager only after loading is done, by which point the logging
            // settings above already hold the chosen level and path.
            Bind<ILogManager>().To<LogManager>().InSingletonScope();

            Bind<IWindowsTaskManager>().To<WindowsTaskManager>().InSingletonScope();
            Bind<IDatabaseBackupCommand>().To<DatabaseBackupCommand>().InSingletonScope();
            Bind<IProuDatabaseManager>().To<ProuDatabaseManager>().InSingletonScope();
            Bind<IWindowsServiceManager>().To<WindowsServiceManager>().InSingletonScope();
            Bind<IFlexDiskDatabaseManager>().To<FlexDiskDatabaseManager>().InSingletonScope();
            Bind<ICompressionManager>().To<CompressionManager>().InSingletonScope();
            Bind<ICommandFactory>().To<CommandFactory>().InSingletonScope();
            Bind<ICertificateManager>().To<CertificateManagerWin6>().InSingletonScope();
            Bind<IWebProuSettings>().To<WebProuSettings>().InSingletonScope();

            Bind<ICloudCredentialManager>().To<CloudCredentialManager>().InSingletonScope();
            Bind<ICloudManager>().To<CloudManager>().InSingletonScope();

            // Each storage provider gets its own file, directory and path bindings; the combined
            // cloud file system bound below sits alongside them.
            Bind<IS3FileSystem>().To<S3FileSystem>().InSingletonScope();
            Bind<IS3Directory>().To<S3Directory>().InSingletonScope();
            Bind<IS3File>().To<S3File>().InSingletonScope();
            Bind<IS3Path>().To<S3Path>().InSingletonScope();
            Bind<IAmazonS3>().To<NullAmazonS3Client>().InSingletonScope();

            Bind<IAzureFileSystem>().To<AzureFileSystem>().InSingletonScope();
            Bind<IAzureDirectory>().To<AzureDirectory>().InSingletonScope();
            Bind<IAzureFile>().To<AzureFile>().InSingletonScope();
            Bind<IAzurePath>().To<AzurePath>().InSingletonScope();

            Bind<IGoogleFileSystem>().To<GoogleFileSystem>().InSingletonScope();
            Bind<IGoogleDirectory>().To<GoogleDirectory>().InSingletonScope();
            Bind<IGoogleFile>().To<GoogleFile>().InSingletonScope();
            Bind<IGooglePath>().To<GooglePath>().InSingletonScope();

            Bind<IWinFileSystem>().To<WinFileSystem>().InSingletonScope();
            Bind<IWinDirectory>().To<WinDirectory>().InSingletonScope();
            Bind<IWinFile>().To<WinFile>().InSingletonScope();
            Bind<IWinPath>().To<WinPath>().InSingletonScope();

            Bind<ICloudFileSystem>().To<CloudFileSystem>().InSingletonScope();

            // Written fully qualified so the binding targets the cloud library's ILog interface,
            // the one Log implements.
            Bind<BrisaTec.Sys.Io.Cloud.ILog>().To<Log>().InSingletonScope();
        }
    }
}
