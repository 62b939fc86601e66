/*
 * Registers the host's services with a Ninject kernel by mapping each interface to one concrete
 * class, nearly all as one shared instance per kernel. Load binds the standalone services itself
 * and hands the grouped ones (cluster, database, entity managers, message broker, settings, web
 * services) to private helpers. Order matters in one place: BindSettings resolves the JSON, YAML
 * and clone managers from the kernel while Load is still running, so those three must already be
 * bound when it is called. A small extension method resolves a binding's type at once instead of
 * waiting for the first request.
 */
using GARRETEC.Public;
using Messages.Broker;
using Ninject;
using Ninject.Modules;
using Ninject.Syntax;
using ProfileUnity.AspNet.Controllers.Api.Server.Report.Application;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Audit;
using ProfileUnity.Cloud.Azure;
using ProfileUnity.Cluster;
using ProfileUnity.Cluster.Setup;
using ProfileUnity.FlexDisk.Managers;
using ProfileUnity.HeartBeat;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Host.Service;
using ProfileUnity.Impersonation;
using ProfileUnity.Inventory;
using ProfileUnity.Licensing;
using ProfileUnity.Logger;
using ProfileUnity.Maintenance;
using ProfileUnity.MessageBroker;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.FlexDisk;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Mongo.Db.Stat;
using ProfileUnity.Notification;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Remote;
using ProfileUnity.Setting;
using ProfileUnity.Settings;
using ProfileUnity.WindowsManagement.ActiveDirectory;
using ProfileUnity.WindowsManagement.Certificate;
using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Firewall;
using ProfileUnity.WindowsManagement.Network;
using ProfileUnity.WindowsManagement.Security.Credentials;
using ProfileUnity.WindowsManagement.Services;
using ConfigurationManager = ProfileUnity.AspNet.Manager.Config.ConfigurationManager;
using IConfigurationManager = ProfileUnity.Public.Interfaces.Entity.Managers.IConfigurationManager;
using UserManager = ProfileUnity.AspNet.Manager.UserManager;
using NinjectException = ProfileUnity.Host.Exceptions.NinjectException;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Host.Setup
{
    /// <summary>
    ///     Provides Ninject module configuration for all application modules within the ProfileUnity.Host module.
    /// </summary>
    /// <seealso cref="Ninject.Modules.NinjectModule" />
    public class ClusterDiSetup : NinjectModule
    {
        /// <summary>
        /// Load module binding configuration.
        /// </summary>
        public override void Load()
        {
            // These three bindings come first because BindSettings, called further down, resolves
            // them through Kernel.Get while Load is still running; moved below that call, those
            // lookups would find no binding for the interfaces.
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();
            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();
            // InSingletonScope gives one instance per kernel, created on first request and then
            // handed to every consumer, so any state these managers keep is shared across all
            // services that depend on them.
            Bind<IServiceRestarter>().To<ServiceRestarter>().InSingletonScope();
            Bind<IImpersonationFactory>().To<ImpersonationFactory>().InSingletonScope();
            Bind<IRoleManager>().To<RoleManager>().InSingletonScope();
            Bind<IFirewallManager>().To<FirewallManager>().InSingletonScope();
            Bind<IFlexDiskManager>().To<FlexDiskManager>().InSingletonScope();
            Bind<IWindowsCredentialValidationService>().To<WindowsCredentialValidationService>().InSingletonScope();
            Bind<IHeartBeatMonitor>().To<HeartBeatMonitor>().InSingletonScope();
            Bind<IActiveDirectoryManager>().To<ProcessAwareActiveDirectoryManager>().InSingletonScope();
            Bind<ICertificateManager>().To<CertificateManagerWin6>().InSingletonScope();
            Bind<IMaintenanceManager>().To<MaintenanceManager>().InSingletonScope();
            Bind<IRemoteManager>().To<RemoteManager>().InSingletonScope();
            Bind<ILicenseManager>().To<LicenseManager>().InSingletonScope();
            Bind<IAuditManager>().To<AuditManager>().InSingletonScope();
            Bind<IInventoryManager>().To<InventoryManager>().InSingletonScope();
            Bind<INotificationManager>().To<NotificationManager>().InSingletonScope();
            Bind<IImageCacheFactory>().To<ImageCacheFactory>().InSingletonScope();
            Bind<ILicenseServerManager>().To<LicenseServerManager>().InSingletonScope();
            Bind<IGraphExplorer>().To<GraphExplorer>().InSingletonScope();
            Bind<IAdManager>().To<AdManager>().InSingletonScope();
            Bind<IARManager>().To<ARManager>().InSingletonScope();
            // Spelled with its full namespace because the usings import the Report.Application
            // namespace but not its Managers child, where this ConfigManager lives.
            Bind<IConfigManager>().To<ProfileUnity.AspNet.Controllers.Api.Server.Report.Application.Managers.ConfigManager>().InSingletonScope();
            // Of these helpers, only BindSettings depends on its position, since it is the only
            // one that resolves instances during Load instead of just registering bindings.
            BindCluster();
            BindDatabase();
            BindEntityManagers();
            BindMessageBroker();
            BindSettings();
            // Bindings are only registrations and a singleton is not built until something
            // requests it, so classes bound earlier may depend on these; only types resolved
            // during Load, as in BindSettings, need their whole dependency chain bound before that
            // point.
            Bind<ILogManager>().To<LogManager>().InSingletonScope();
            Bind<ILogCollector>().To<LogCollector>().InSingletonScope();
            Bind<IMongoConnectionStringBuilder>().To<MongoConnectionStringBuilder>().InSingletonScope();
            Bind<IMessageQueuingConnectionStringBuilder>().To<MessageQueuingConnectionStringBuilder>().InSingletonScope();
            Bind<ICommandFactory>().To<CommandFactory>().InSingletonScope();
            Bind<INetworkConnectionFactory>().To<NetworkConnectionFactory>().InSingletonScope();
            Bind<ISessionManager>().To<SessionManager>().InSingletonScope();
            Bind<IWindowsServiceManager>().To<WindowsServiceManager>().InSingletonScope();
            BindWebServices();
        }

        /// <summary>
        ///     Bind Cluster instances.
        /// </summary>
        private void BindCluster()
        {
            // Transient scope builds a fresh setup object on every request, so nothing carries
            // over from one setup object to the next, while ClusterModeManager below is the single
            // shared instance.
            Bind<IResetClusterSetup>().To<ResetSetup>().InTransientScope();
            Bind<IStandaloneClusterSetup>().To<StandaloneSetup>().InTransientScope();
            Bind<IInitialClusterSetup>().To<InitialSetup>().InTransientScope();
            Bind<IRemoteNodeClusterSetup>().To<RemoteNodeSetup>().InTransientScope();
            Bind<IClusterModeManager>().To<ClusterModeManager>().InSingletonScope();
        }

        /// <summary>
        ///     Binds database instances.
        /// </summary>
        private void BindDatabase()
        {
            Bind<IStatDatabaseManager>().To<StatDatabaseManager>().InSingletonScope();
            Bind<IProuDatabaseManager>().To<ProuDatabaseManager>().InSingletonScope();
            Bind<IFlexDiskDatabaseManager>().To<FlexDiskDatabaseManager>().InSingletonScope();
            Bind<IProuMongoDbHelpers>().To<ProuMongoDbHelpers>().InSingletonScope();
        }

        /// <summary>
        ///     Bind entity manager instances.
        /// </summary>
        private void BindEntityManagers()
        {
            // Bound as a singleton so every consumer that takes IEntityLockManager gets the same
            // object; transient scope would hand each consumer a separate one.
            Bind<IEntityLockManager>().To<EntityLockManager>().InSingletonScope();
            // IConfigurationManager and ConfigurationManager here are the aliases declared at the
            // top of the file, which fix the entity-manager interface and the AspNet config class
            // as the types these names mean.
            Bind<IConfigurationManager>().To<ConfigurationManager>().InSingletonScope();
            Bind<IConfigurationSavedListener>().To<ConfigurationSavedListener>().InSingletonScope();
            Bind<IFilterManager>().To<FilterManager>().InSingletonScope();
            Bind<IPortabilityManager>().To<PortabilityManager>().InSingletonScope();
            Bind<ITemplateManager>().To<TemplateManager>().InSingletonScope();
            Bind<IFlexAppPackageManager>().To<FlexAppPackageManager>().InSingletonScope();
            Bind<IFlexDiskServerManager>().To<FlexDiskServerManager>().InSingletonScope();
            // UserManager is likewise the alias for the class in ProfileUnity.AspNet.Manager.
            Bind<IUserManager>().To<UserManager>().InSingletonScope();
            Bind<IGroupManager>().To<GroupManager>().InSingletonScope();
            Bind<IKeyValueManager>().To<KeyValueManager>().InSingletonScope();
            Bind<ICloudCredentialManager>().To<CloudCredentialManager>().InSingletonScope();
        }

        /// <summary>
        ///     Bind message broker instances.
        /// </summary>
        private void BindMessageBroker()
        {
            // The two-interface form makes one binding serve both, so with singleton scope
            // IRabbitMqManager and IMessageQueuingManager resolve to the same RabbitMqManager
            // instance rather than two separate ones.
            Bind<IRabbitMqManager, IMessageQueuingManager>().To<RabbitMqManager>().InSingletonScope();
            Bind<IMessageQueuingSubscriptionManager>().To<MessageQueuingSubscriptionManager>().InSingletonScope();
        }

        /// <summary>
        ///     Binds settings instances.
        /// </summary>
        private void BindSettings()
        {
            // Each settings interface gets one shared instance, so every consumer of a given
            // settings interface receives the same object for the kernel's lifetime.
            Bind<ILicenseProuSettings>().To<LicenseProuSettings>().InSingletonScope();
            Bind<IClusterProuSettings>().To<ClusterProuSettings>().InSingletonScope();
            Bind<IDatabaseProuSettings>().To<DatabaseProuSettings>().InSingletonScope();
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
            // The string and object extensions need their serializer and clone managers
            // before the settings stores bound below are used, so they are resolved here.
            if (Kernel != null)
            {
                // Kernel is null only when the module is not attached to a kernel; then the
                // extensions stay unconfigured and the bindings still register. Each Get here
                // builds the singleton now, during Load, so any constructor dependencies of these
                // managers must already be bound.
                StringExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                StringExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                // ObjectExtensions receives the same JSON and YAML manager instances as
                // StringExtensions, since repeated Get calls on a singleton binding return one
                // object.
                ObjectExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                ObjectExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                ObjectExtensions.SetCloneManager(Kernel.Get<ICloneManager>());
            }

            Bind<IProuSettingsDatabase>().To<HostProuSettingsDatabase>().InSingletonScope();
            Bind<IProuSettingsFile>().To<HostProuSettingsFile>().InSingletonScope();
            Bind<IHostProuSettings>().To<HostProuSettings>().InSingletonScope();
        }

        /// <summary>
        ///     Bind web services instances.
        /// </summary>
        private void BindWebServices()
        {
            // Fully qualified because the ProfileUnity.AspNet namespace holding
            // ProfileUnityUserMapper is not among the usings.
            Bind<IProfileUnityUserMapper>().To<ProfileUnity.AspNet.ProfileUnityUserMapper>().InSingletonScope();
            // Bound last in Load; nothing in BindWebServices resolves an instance, so its place in
            // the sequence does not affect the bindings before it.
            Bind<IWebServiceManager>().To<WebServiceManager>().InSingletonScope();
        }
    }

    /// <summary>
    ///     Provides handy extension methods for working with Ninject.
    /// </summary>
    public static class NinjectExtensions
    {
        /// <summary>
        ///     Immediately construct an instance for this binding.
        /// </summary>
        public static T ConstructNow<T>(this IBindingOnSyntax<T> binding)
        {
            // Kernel.Get<T> resolves by the type T rather than through this particular binding
            // object; on a singleton binding it creates the instance now and later requests reuse
            // it. Example: Bind<IFoo>().To<Foo>().InSingletonScope().ConstructNow() returns the
            // Foo that every later Get<IFoo> also receives. Since it returns T, it must end the
            // fluent chain.
            if (binding?.Kernel != null) return binding.Kernel.Get<T>();
            // Reached when the binding is null or has no kernel; both cases throw the host's
            // NinjectException naming the requested type, so callers never get a default T back.
            throw new NinjectException($"Could not instantiate: {typeof(T)}");
        }
    }
}
