/*
 * Registers the utility's services in Ninject as singletons and pushes the command-line log
 * settings into the logging settings object while the module loads. The settings binding comes
 * first because Load resolves it right away through Kernel. Singleton scope means later
 * resolutions see the Level and Path written here.
 */
using Ninject;
using Ninject.Modules;
using ProfileUnity.Public.Interfaces.Settings;
using System.IO;

namespace ProfileUnity.GpoUtility
{
    public class NinjectSetup : NinjectModule
    {
        public bool LogToFile { get; set; }
        public string LogLevel { get; set; }
        public string LogPath { get; set; }

        public override void Load()
        {
            Bind<ILoggingProuSettings>().To<Configuration.GpoProuSettings>().InSingletonScope();
            // The log folder is created whenever a path is given, even when file logging is off.
            if (!string.IsNullOrEmpty(LogPath) && !Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }
            // Without a kernel, Level and Path are left at whatever the settings object holds.
            if (Kernel != null)
            {
                Kernel.Get<ILoggingProuSettings>().Level = LogLevel;
                // The Path setter refuses an empty path, so without file logging or a log path
                // the path falls back to "logs".
                Kernel.Get<ILoggingProuSettings>().Path = LogToFile && !string.IsNullOrEmpty(LogPath) ? LogPath : "logs";
            }
            // The remaining bindings map the public interfaces to this utility's implementations,
            // each living as long as the kernel.
            Bind<IActiveDirectoryProuSettings>().To<Settings.ActiveDirectoryProuSettings>().InSingletonScope();
            Bind<Public.Interfaces.Logger.ILogManager>().To<Logger.LogManager>().InSingletonScope();
            Bind<IWebProuSettings>().To<Setting.WebProuSettings>().InSingletonScope();
            Bind<Public.Interfaces.Security.Impersonation.IImpersonationFactory>().To<Impersonation.ImpersonationFactory>().InSingletonScope();
            Bind<Public.Interfaces.Compression.ICompressionManager>().To<Compression.CompressionManager>().InSingletonScope();
            Bind<Public.Interfaces.GroupPolicy.IGpoManager>().To<WindowsManagement.GroupPolicy.GpoManager>().InSingletonScope();
            Bind<Public.Interfaces.Commands.ICommandFactory>().To<WindowsManagement.Commands.CommandFactory>().InSingletonScope();
            Bind<Public.Interfaces.Directory.ActiveDirectory.IActiveDirectoryManager>().To<WindowsManagement.ActiveDirectory.ProcessAwareActiveDirectoryManager>().InSingletonScope();
        }
    }
}
