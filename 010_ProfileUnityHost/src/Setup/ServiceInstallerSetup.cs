/*
 * Registers logging, cloning, Windows-service management, command creation and JSON/YAML
 * serialization as per-kernel singletons. Once the module is attached to a kernel, it resolves the
 * serializer and clone managers and hands them to the static StringExtensions and ObjectExtensions
 * setters. Those resolves inside Load rely on the Bind calls above them, so the order within Load
 * matters.
 */
using Ninject;
using Ninject.Modules;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Logger;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.WindowsManagement.Services;
using ProfileUnity.WindowsManagement.Commands;
using ILogManager = ProfileUnity.Public.Interfaces.Logger.ILogManager;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Host.Setup
{
    /// <summary>
    /// Bind interfaces to namespaces
    /// </summary>
    public class ServiceInstallerSetup : NinjectModule
    {
        /// <summary>
        /// Binds the interfaces onto the classes
        /// </summary>
        public override void Load()
        {
            // Log Manager
            Bind<ILogManager>().To<LogManager>().InSingletonScope();

            // Host specific LogCollector that is Cluster ready
            Bind<ILogCollector>().To<LogCollector>().InSingletonScope();

            Bind<ILoggingProuSettings>().To<LoggingProuSettings>().InSingletonScope();
            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();
            Bind<IWindowsServiceManager>().To<WindowsServiceManager>().InSingletonScope();
            Bind<ICommandFactory>().To<CommandFactory>().InSingletonScope();
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();
            // Kernel is set only when the module is loaded into a kernel; without one, the
            // bindings are still recorded but every setter below is skipped.
            if (Kernel != null)
            {
                // With singleton scope, each Get builds the instance on first request and returns
                // that same object wherever the interface is injected later. Moving this block
                // above the Bind calls would make these resolves throw.
                StringExtensions.SetJsonSerializerManager(Kernel?.Get<IJsonSerializerManager>());
                StringExtensions.SetYamlSerializerManager(Kernel?.Get<IYamlSerializerManager>());
                ObjectExtensions.SetJsonSerializerManager(Kernel?.Get<IJsonSerializerManager>());
                ObjectExtensions.SetYamlSerializerManager(Kernel?.Get<IYamlSerializerManager>());
                ObjectExtensions.SetCloneManager(Kernel?.Get<ICloneManager>());
            }
        }
    }
}
