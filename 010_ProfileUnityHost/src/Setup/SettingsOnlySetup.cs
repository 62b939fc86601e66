/*
 * Registers the serializers, the clone manager, the full set of ProfileUnity settings classes and
 * logging as per-kernel singletons, and passes the serializer and clone managers to the static
 * extension classes. Load binds the serializers and the clone manager before calling BindSettings,
 * which resolves them from the kernel partway through; the host settings database, file and
 * HostProuSettings bindings come last. Loading this module together with ServiceInstallerSetup
 * would give duplicate bindings for the logging, serializer and clone interfaces.
 */
using Ninject;
using Ninject.Modules;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Logger;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Settings;
using ILogManager = ProfileUnity.Public.Interfaces.Logger.ILogManager;

namespace ProfileUnity.Host.Setup
{
    /// <summary>
    /// Bind interfaces to namespaces
    /// </summary>
    public class SettingsOnlySetup : NinjectModule
    {
        /// <summary>
        /// Binds the interfaces onto the classes
        /// </summary>
        public override void Load()
        {
            // These three must be bound before BindSettings runs, because it resolves them through
            // the kernel.
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();
            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();

            BindSettings();

            // Log Manager
            Bind<ILogManager>().To<LogManager>().InSingletonScope();

            // Host specific LogCollector that is Cluster ready
            Bind<ILogCollector>().To<LogCollector>().InSingletonScope();
        }

        /// <summary>
        /// Binds each settings interface, then pushes the serializer and clone managers into the
        /// static extensions, then binds the host settings database, file and HostProuSettings.
        /// </summary>
        private void BindSettings()
        {
            Bind<ILicenseProuSettings>().To<LicenseProuSettings>().InSingletonScope();
            Bind<IClusterProuSettings>().To<ClusterProuSettings>().InSingletonScope();
            // Ninject passes false to the DatabaseProuSettings constructor parameter named
            // readSettingsFirst. The match is by name, so renaming that parameter requires
            // changing this string.
            Bind<IDatabaseProuSettings>().To<DatabaseProuSettings>().InSingletonScope().WithConstructorArgument("readSettingsFirst", false);
            Bind<IAuditProuSettings>().To<AuditProuSettings>().InSingletonScope();
            Bind<IActiveDirectoryProuSettings>().To<ActiveDirectoryProuSettings>().InSingletonScope();
            Bind<ILoggingProuSettings>().To<LoggingProuSettings>().InSingletonScope();
            Bind<IWebProuSettings>().To<WebProuSettings>().InSingletonScope();
            Bind<IRemoteProuSettings>().To<RemoteProuSettings>().InSingletonScope();
            Bind<IInventoryProuSettings>().To<InventoryProuSettings>().InSingletonScope();
            Bind<IHeartBeatMonitorProuSettings>().To<HeartBeatMonitorProuSettings>().InSingletonScope();
            Bind<IMessageQueuingProuSettings>().To<MessageQueuingProuSettings>().InSingletonScope();
            Bind<IProfileDiskProuSettings>().To<ProfileDiskProuSettings>().InSingletonScope();
            Bind<INotificationProuSettings>().To<NotificationProuSettings>().InSingletonScope();
            Bind<IRetentionProuSettings>().To<RetentionProuSettings>().InSingletonScope();
            Bind<IRoleProuSettings>().To<RoleProuSettings>().InSingletonScope();
            Bind<IGlobalVariableProuSettings>().To<GlobalVariableProuSettings>().InSingletonScope();
            Bind<IPathOverrideProuSettings>().To<PathOverrideProuSettings>().InSingletonScope();
            Bind<IReportSettings>().To<ReportSettings>().InSingletonScope();
            Bind<IAvdAppAttachSettings>().To<AvdAppAttachSettings>().InSingletonScope();
            Bind<IMiscellaneousSettings>().To<MiscellaneousSettings>().InSingletonScope();
            // Kernel is null when Load runs on a module not attached to a kernel; the setters are
            // then skipped, while the bindings are still recorded.
            if (Kernel != null)
            {
                // Each Get returns the singleton built on its first request, so the extension
                // classes share the same instances injected elsewhere in this kernel.
                StringExtensions.SetJsonSerializerManager(Kernel?.Get<IJsonSerializerManager>());
                StringExtensions.SetYamlSerializerManager(Kernel?.Get<IYamlSerializerManager>());
                ObjectExtensions.SetJsonSerializerManager(Kernel?.Get<IJsonSerializerManager>());
                ObjectExtensions.SetYamlSerializerManager(Kernel?.Get<IYamlSerializerManager>());
                ObjectExtensions.SetCloneManager(Kernel?.Get<ICloneManager>());
            }
            Bind<IProuSettingsDatabase>().To<HostProuSettingsDatabase>().InSingletonScope();
            Bind<IProuSettingsFile>().To<HostProuSettingsFile>().InSingletonScope();
            Bind<IHostProuSettings>().To<HostProuSettings>().InSingletonScope();
        }
    }
}
