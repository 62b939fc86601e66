/*
 * Registers the host service's Ninject bindings, mapping each interface to its implementation,
 * nearly all as one shared instance per kernel. Load makes a long run of direct bindings and then
 * calls grouped helper methods for cluster, database, entity, web, message-broker and settings
 * services. The settings helper also resolves the JSON, YAML and clone managers from the kernel
 * and hands them to static extension classes. It then applies the log level and port passed in
 * through the module's two write-only properties. Because services are resolved partway through
 * loading, anything resolved must already be bound at that point, so the order of the bindings
 * matters.
 */
using Amazon.S3;
using GARRETEC.Public;
using BrisaTec.ProfileUnity.Client.Common.Credential.AmazonS3;
using Ninject;
using ProfileUnity.AspNet.Controllers.Api.Server.Report.Application;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Audit;
using ProfileUnity.Cloud;
using ProfileUnity.Cloud.Azure;
using ProfileUnity.Cluster;
using ProfileUnity.Cluster.Setup;
using ProfileUnity.Compression;
using ProfileUnity.FlexDisk.Managers;
using ProfileUnity.HeartBeat;
using ProfileUnity.Host.Logger;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Host.Service;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Host.Update;
using ProfileUnity.Host.Web.Nancy.Ninject;
using ProfileUnity.Impersonation;
using ProfileUnity.Inventory;
using ProfileUnity.Legacy.ClientTool;
using ProfileUnity.Legacy.Script;
using ProfileUnity.Licensing;
using ProfileUnity.Logger;
using ProfileUnity.Maintenance;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.FlexDisk;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Mongo.Db.Stat;
using ProfileUnity.MessageBroker;
using ProfileUnity.Notification;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.ClientTool;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.FlexApp;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.Public.Interfaces.Printer;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Script;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Remote;
using ProfileUnity.Report;
using ProfileUnity.Setting;
using ProfileUnity.Settings;

namespace ProfileUnity.Host.Setup
{
    /// <summary>
    /// Ninject module for the host process; its Load method runs while the module is being loaded
    /// into a kernel.
    /// </summary>
    public class NinjectSetup : FactoryModule
    {
        /// <summary>
        /// Write-only log level override, read only inside OverrideConfigurationValues during Load,
        /// so it must be set before the module is loaded; when IsNotEmpty reports false, the level
        /// held in the logging settings is left as it is.
        /// </summary>
        public string LogLevel { private get; set; }
        /// <summary>
        /// Write-only port override, also read during Load; 0 (the default) means keep the port
        /// held in the web settings, and being unsigned it cannot be negative.
        /// </summary>
        public uint Port { private get; set; }

        /// <summary>
        /// Binds the direct services first, then the grouped helpers, and finally the initialize
        /// and console services; the helper calls run after the direct bindings because
        /// BindSettings resolves managers bound in this first block.
        /// </summary>
        public override void Load()
        {
            // InSingletonScope makes the kernel build one instance on first request and return
            // that same instance to every later consumer, so any state these managers hold is
            // shared across the whole host.
            Bind<ICertificateManager>().To<ProfileUnity.WindowsManagement.Certificate.CertificateManagerWin6>().InSingletonScope();
            Bind<IAuditManager>().To<AuditManager>().InSingletonScope();
            Bind<IMongoConnectionStringBuilder>().To<MongoConnectionStringBuilder>().InSingletonScope();
            Bind<IMessageQueuingConnectionStringBuilder>().To<Messages.Broker.MessageQueuingConnectionStringBuilder>().InSingletonScope();
            Bind<ILogManager>().To<LogManager>().InSingletonScope();
            Bind<ILogCollector>().To<LogCollector>().InSingletonScope();
            Bind<ILicenseManager>().To<LicenseManager>().InSingletonScope();
            // These three serializer and clone bindings must stay above the BindSettings call,
            // because that method resolves them from the kernel to configure the static string and
            // object extensions.
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();
            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();
            Bind<IServiceRestarter>().To<ServiceRestarter>().InSingletonScope();
            Bind<IImpersonationFactory>().To<ImpersonationFactory>().InSingletonScope();
            // Binding two interfaces in one call with singleton scope gives both interfaces the
            // same single ResourceManager instance, rather than one instance per interface.
            Bind<IConfigurationModuleResourceManager, IResourceManager>().To<ProfileUnity.AspNet.Manager.Config.ResourceManager>().InSingletonScope();
            Bind<INotificationManager>().To<NotificationManager>().InSingletonScope();
            Bind<IRemoteManager>().To<RemoteManager>().InSingletonScope();
            Bind<ISessionManager>().To<ProfileUnity.AspNet.Manager.SessionManager>().InSingletonScope();
            Bind<ISamlConfigurationManager>().To<ProfileUnity.AspNet.Manager.SamlConfigurationManager>().InSingletonScope();
            Bind<ICompressionManager>().To<CompressionManager>().InSingletonScope();
            Bind<ICommandFactory>().To<ProfileUnity.WindowsManagement.Commands.CommandFactory>().InSingletonScope();
            Bind<ProfileUnity.WindowsManagement.WindowsTask.IWindowsTaskManager>().To<ProfileUnity.WindowsManagement.WindowsTask.WindowsTaskManager>().InSingletonScope();
            Bind<INetworkConnectionFactory>().To<ProfileUnity.WindowsManagement.Network.NetworkConnectionFactory>().InSingletonScope();
            Bind<IActiveDirectoryManager>().To<ProfileUnity.WindowsManagement.ActiveDirectory.ProcessAwareActiveDirectoryManager>().InSingletonScope();
            Bind<IRoleManager>().To<ProfileUnity.AspNet.Manager.RoleManager>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.Firewall.IFirewallManager>().To<ProfileUnity.WindowsManagement.Firewall.FirewallManager>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.Services.IWindowsServiceManager>().To<ProfileUnity.WindowsManagement.Services.WindowsServiceManager>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.GroupPolicy.IGpoManager>().To<ProfileUnity.WindowsManagement.GroupPolicy.GpoManager>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.WindowsManagement.IAdministrativeTemplateManager>().To<ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Manager.AdministrativeTemplateManager>().InSingletonScope();
            Bind<IReportFactory>().To<ReportFactory>().InSingletonScope();
            Bind<ProfileUnity.WindowsManagement.WindowsFeature.IFeatureManager>().To<ProfileUnity.WindowsManagement.WindowsFeature.WindowsFeatureManager>().InSingletonScope();
            Bind<IInventoryManager>().To<InventoryManager>().InSingletonScope();
            Bind<IPrinterManager>().To<ProfileUnity.WindowsManagement.Printer.PrinterManager>().InSingletonScope();
            Bind<IFileManager>().To<ProfileUnity.WindowsManagement.FileSystem.WindowsFileManager>().InSingletonScope();
            Bind<IWebMessageFactory>().To<WebMessageFactory>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.Security.Authentication.ILocalCredentialValidationService>().To<ProfileUnity.WindowsManagement.Security.Credentials.LocalCredentialValidationService>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.Security.Authentication.IWindowsCredentialValidationService>().To<ProfileUnity.WindowsManagement.Security.Credentials.WindowsCredentialValidationService>().InSingletonScope();
            Bind<ProfileUnity.Public.Interfaces.Security.Authentication.IAuthenticationManager>().To<ProfileUnity.WindowsManagement.Security.Authentication.AuthenticationManager>().InSingletonScope();
            Bind<IImageCacheFactory>().To<ProfileUnity.AspNet.Manager.ImageCacheFactory>().InSingletonScope();
            Bind<IScriptFactory>().To<LegacyScriptFactory>().InSingletonScope();
            Bind<IClientToolManager>().To<LegacyClientToolManager>().InSingletonScope();
            Bind<IServiceUpdateManager>().To<ServiceUpdateManager>().InSingletonScope();
            Bind<IRemoteUpdateManager>().To<RemoteUpdateManager>().InSingletonScope();
            Bind<IFlexDiskManager>().To<FlexDiskManager>().InSingletonScope();
            Bind<ILicenseServerManager>().To<LicenseServerManager>().InSingletonScope();
            Bind<IMaintenanceManager>().To<MaintenanceManager>().InSingletonScope();
            Bind<IHeartBeatMonitor>().To<HeartBeatMonitor>().InSingletonScope();
            Bind<ICloudManager>().To<CloudManager>().InSingletonScope();
            Bind<IAppCatalogManager>().To<AppCatalogManager>().InSingletonScope();
            Bind<IAzureCommon>().To<AzureCommon>().InSingletonScope();
            Bind<IAzureResource>().To<AzureResource>().InSingletonScope();
            Bind<IAzureAppAttach>().To<AzureAppAttach>().InSingletonScope();
            Bind<IAzureAppRegistration>().To<Public.Entities.AzureAppRegistration>().InSingletonScope();
            Bind<IGraphExplorer>().To<GraphExplorer>().InSingletonScope();
            Bind<IGraphExplorerAuthenticated>().To<GraphExplorerAuthenticated>().InSingletonScope();
            Bind<IAdManager>().To<AdManager>().InSingletonScope();
            Bind<IARCache>().To<ARCache>().InSingletonScope();
            Bind<IARManager>().To<ARManager>().InSingletonScope();
            Bind<IConfigManager>().To<ProfileUnity.AspNet.Controllers.Api.Server.Report.Application.Managers.ConfigManager>().InSingletonScope();


            // BindSettings comes last among the helpers because it resolves services from the
            // kernel and then overrides values on settings singletons; moving it ahead of the
            // bindings it depends on would make those resolutions fail.
            BindCluster();
            BindDatabase();
            BindEntityManagers();
            BindWebServices();
            BindMessageBroker();
            BindSettings();

            // These two services are bound last, after every group they may depend on has been
            // registered.
            Bind<IInitializeService>().To<InitializeService>().InSingletonScope();
            Bind<IConsoleService>().To<ConsoleService>().InSingletonScope();
        }

        /// <summary>
        /// Cluster setup variants are transient, so each request builds a fresh setup object, while
        /// the mode manager is a single shared instance.
        /// </summary>
        private void BindCluster()
        {
            // Transient scope means no setup instance is cached or reused between resolutions.
            Bind<IResetClusterSetup>().To<ResetSetup>().InTransientScope();
            Bind<IStandaloneClusterSetup>().To<StandaloneSetup>().InTransientScope();
            Bind<IInitialClusterSetup>().To<InitialSetup>().InTransientScope();
            Bind<IRemoteNodeClusterSetup>().To<RemoteNodeSetup>().InTransientScope();

            Bind<IClusterModeManager>().To<ClusterModeManager>().InSingletonScope();
        }

        /// <summary>
        /// Binds the three database managers and the Mongo helper as singletons, so all consumers
        /// share one manager per database.
        /// </summary>
        private void BindDatabase()
        {
            Bind<IStatDatabaseManager>().To<StatDatabaseManager>().InSingletonScope();
            Bind<IProuDatabaseManager>().To<ProuDatabaseManager>().InSingletonScope();
            Bind<IFlexDiskDatabaseManager>().To<FlexDiskDatabaseManager>().InSingletonScope();

            Bind<IProuMongoDbHelpers>().To<ProuMongoDbHelpers>().InSingletonScope();
        }

        /// <summary>
        /// Binds the managers for configurations, filters, templates, packages, users, groups and
        /// related entities, each as one shared instance.
        /// </summary>
        private void BindEntityManagers()
        {
            Bind<IEntityLockManager>().To<EntityLockManager>().InSingletonScope();
            Bind<IConfigurationManager>().To<ProfileUnity.AspNet.Manager.Config.ConfigurationManager>().InSingletonScope();
            Bind<IConfigurationSavedListener>().To<ConfigurationSavedListener>().InSingletonScope();
            Bind<IFilterManager>().To<FilterManager>().InSingletonScope();
            Bind<IPortabilityManager>().To<PortabilityManager>().InSingletonScope();
            Bind<ITemplateManager>().To<TemplateManager>().InSingletonScope();
            Bind<IFlexAppPackageManager>().To<FlexAppPackageManager>().InSingletonScope();
            Bind<IFlexDiskServerManager>().To<FlexDiskServerManager>().InSingletonScope();
            Bind<IUserManager>().To<ProfileUnity.AspNet.Manager.UserManager>().InSingletonScope();
            Bind<IGroupManager>().To<ProfileUnity.AspNet.Manager.GroupManager>().InSingletonScope();
            Bind<IKeyValueManager>().To<ProfileUnity.AspNet.Manager.KeyValueManager>().InSingletonScope();
            Bind<ICloudCredentialManager>().To<CloudCredentialManager>().InSingletonScope();
        }

        /// <summary>
        /// Binds the message-queue services; the RabbitMQ manager backs both the RabbitMQ-specific
        /// and the general queuing interface.
        /// </summary>
        private void BindMessageBroker()
        {
            // Both interfaces resolve to the same RabbitMqManager singleton, so subscribers and
            // publishers see one connection owner.
            Bind<IRabbitMqManager,IMessageQueuingManager>().To<RabbitMqManager>().InSingletonScope();
            Bind<IMessageQueuingSubscriptionManager>().To<MessageQueuingSubscriptionManager>().InSingletonScope();
        }

        /// <summary>
        /// Binds every settings section, wires the serializers into the static extensions, binds
        /// the two settings stores and the host settings, binds the cloud file-system services, and
        /// finally applies the constructor-supplied overrides.
        /// </summary>
        private void BindSettings()
        {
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

            // When the kernel is not available, the static extensions are left unconfigured and
            // only the bindings are registered.
            if (Kernel != null)
            {
                // Resolving here creates the singletons early, so the instances handed to the
                // static extensions are the same ones injected everywhere else.
                var jsonManager = Kernel.Get<IJsonSerializerManager>();
                var yamlManager = Kernel.Get<IYamlSerializerManager>();
                var cloneManager = Kernel.Get<ICloneManager>();

                // Static extension classes cannot receive injection, so the shared managers are
                // pushed into them through setters; both StringExtensions and ObjectExtensions get
                // the same JSON and YAML instances.
                StringExtensions.SetJsonSerializerManager(jsonManager);
                StringExtensions.SetYamlSerializerManager(yamlManager);

                ObjectExtensions.SetJsonSerializerManager(jsonManager);
                ObjectExtensions.SetYamlSerializerManager(yamlManager);
                ObjectExtensions.SetCloneManager(cloneManager);
            }

            // The database-backed and file-backed settings stores are bound just before the host
            // settings binding below.
            Bind<IProuSettingsDatabase>().To<HostProuSettingsDatabase>().InSingletonScope();
            Bind<IProuSettingsFile>().To<HostProuSettingsFile>().InSingletonScope();

            // ConstructNow is chained after singleton scope on this binding only; no other binding
            // in this module uses it.
            Bind<IHostProuSettings>().To<HostProuSettings>().InSingletonScope().ConstructNow();

            // The cloud services are bound before the overrides run, so
            // OverrideConfigurationValues is the last step of BindSettings.
            BindCloudService();
            OverrideConfigurationValues();
        }

        /// <summary>
        /// Binds the user mapper and the web service manager as shared singletons.
        /// </summary>
        private void BindWebServices()
        {
            Bind<IProfileUnityUserMapper>().To<ProfileUnity.AspNet.ProfileUnityUserMapper>().InSingletonScope();
            Bind<IWebServiceManager>().To<WebServiceManager>().InSingletonScope();
        }

        /// <summary>
        /// Binds a log adapter and a generic cloud file system, then four interfaces each for file,
        /// file system, directory and path on the Amazon S3, Azure, Google and Windows backends.
        /// </summary>
        private void BindCloudService()
        {
            Bind<BrisaTec.Sys.Io.Cloud.ILog>().To<LogCloud>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Cloud.ICloudFileSystem>().To<BrisaTec.Sys.Io.Cloud.Cloud.CloudFileSystem>().InSingletonScope();

            // The S3 client is built by a provider rather than by a constructor; with singleton
            // scope, the kernel keeps the first client the provider creates and reuses it.
            Bind<IAmazonS3>().ToProvider<AmazonS3ClientProvider>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.AmazonS3.IS3File>().To<BrisaTec.Sys.Io.Cloud.AmazonS3.S3File>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.AmazonS3.IS3FileSystem>().To<BrisaTec.Sys.Io.Cloud.AmazonS3.S3FileSystem>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.AmazonS3.IS3Directory>().To<BrisaTec.Sys.Io.Cloud.AmazonS3.S3Directory>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.AmazonS3.IS3Path>().To<BrisaTec.Sys.Io.Cloud.AmazonS3.S3Path>().InSingletonScope();

            // Azure storage follows the same four-part file, file system, directory and path
            // layout as the S3 group above.
            Bind<BrisaTec.Sys.Io.Cloud.Azure.IAzureFile>().To<BrisaTec.Sys.Io.Cloud.Azure.AzureFile>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Azure.IAzureFileSystem>().To<BrisaTec.Sys.Io.Cloud.Azure.AzureFileSystem>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Azure.IAzureDirectory>().To<BrisaTec.Sys.Io.Cloud.Azure.AzureDirectory>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Azure.IAzurePath>().To<BrisaTec.Sys.Io.Cloud.Azure.AzurePath>().InSingletonScope();

            // Google storage is bound with the same four-part layout.
            Bind<BrisaTec.Sys.Io.Cloud.Google.IGoogleFile>().To<BrisaTec.Sys.Io.Cloud.Google.GoogleFile>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Google.IGoogleFileSystem>().To<BrisaTec.Sys.Io.Cloud.Google.GoogleFileSystem>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Google.IGoogleDirectory>().To<BrisaTec.Sys.Io.Cloud.Google.GoogleDirectory>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Google.IGooglePath>().To<BrisaTec.Sys.Io.Cloud.Google.GooglePath>().InSingletonScope();

            // The local Windows file system is bound with the same four-part layout, so code can
            // be written against any backend through matching interfaces.
            Bind<BrisaTec.Sys.Io.Cloud.Win.IWinFile>().To<BrisaTec.Sys.Io.Cloud.Win.WinFile>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Win.IWinFileSystem>().To<BrisaTec.Sys.Io.Cloud.Win.WinFileSystem>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Win.IWinDirectory>().To<BrisaTec.Sys.Io.Cloud.Win.WinDirectory>().InSingletonScope();
            Bind<BrisaTec.Sys.Io.Cloud.Win.IWinPath>().To<BrisaTec.Sys.Io.Cloud.Win.WinPath>().InSingletonScope();
        }

        /// <summary>
        /// Writes the LogLevel and Port values into the shared logging and web settings singletons,
        /// so every later consumer of those settings sees the overridden values.
        /// </summary>
        private void OverrideConfigurationValues()
        {
            // Without a kernel there are no settings instances to change, so no override is
            // applied.
            if (Kernel == null)
            {
                return;
            }

            // Both settings objects are singletons, so these resolved instances are the very ones
            // injected elsewhere, and changing them here affects the whole host.
            var loggingSettings = Kernel.Get<ILoggingProuSettings>();
            var webSettings = Kernel.Get<IWebProuSettings>();

            // For example, LogLevel "Debug" replaces the stored level, while an empty value leaves
            // the stored level unchanged.
            if (LogLevel.IsNotEmpty())
            {
                loggingSettings.Level = LogLevel;
            }

            // For example, Port 8443 replaces the stored web port, while the default 0 keeps
            // whatever the settings already hold.
            if (Port > 0)
            {
                webSettings.Port = Port;
            }
        }
    }
}
