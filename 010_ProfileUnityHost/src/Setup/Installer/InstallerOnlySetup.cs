/*
 * Sets up a Ninject module for an installer process, registering nearly every service and settings
 * interface as a singleton, and supplies a log manager that writes to a Windows Installer session.
 * Load binds the general managers first and then calls helpers for cluster, database, entity,
 * message broker, settings and web bindings. Inside BindSettings, serializers and the clone
 * manager are resolved from the kernel and handed to static extension helpers, so those bindings
 * must already exist. The constructor flag reaches only the database settings binding.
 * InstallerSessionLogManager forwards text to Session, and until a caller assigns Session, logging
 * does nothing.
 */
using System;
using ProfileUnity.AspNet.Manager;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Audit;
using ProfileUnity.Cluster;
using ProfileUnity.Cluster.Setup;
using ProfileUnity.Compression;
using ProfileUnity.FlexDisk.Managers;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Host.Service;
using ProfileUnity.HeartBeat;
using ProfileUnity.Impersonation;
using ProfileUnity.Inventory;
using ProfileUnity.Licensing;
using ProfileUnity.Maintenance;
using Messages.Broker;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.FlexDisk;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Mongo.Db.Stat;
using ProfileUnity.MessageBroker;
using ProfileUnity.Notification;
using ProfileUnity.Remote;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Settings;
using ProfileUnity.Setting;
using ProfileUnity.WindowsManagement.ActiveDirectory;
using ProfileUnity.WindowsManagement.Certificate;
using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Firewall;
using ProfileUnity.WindowsManagement.Network;
using ProfileUnity.WindowsManagement.Security.Credentials;
using ProfileUnity.WindowsManagement.Services;
using GARRETEC.Public;
using Ninject;
using Ninject.Modules;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Extensions;
using Microsoft.Deployment.WindowsInstaller;

namespace ProfileUnity.Host.Setup.Installer
{
    using Enums = ProfileUnity.Public.Enums;

    /// <summary>
    /// Builds the container used to perform an installer only project (one that will not leverage the service at all).
    /// We simply want to provide a clean way to acquire the SERVICE PARAMS that we store the settings as JSON.
    /// </summary>
    public class InstallerOnlySetup : NinjectModule
    {
        #region Fields

        /// <summary>
        /// Read only in BindSettings, where it becomes the "readSettingsFirst" constructor argument
        /// of DatabaseProuSettings.
        /// </summary>
        private bool _readSettingsFromFile;

        #endregion

        #region Constructor

        /// <summary>
        /// The flag is stored rather than used here because bindings are created later, when the
        /// kernel calls Load.
        /// </summary>
        public InstallerOnlySetup(bool readSettingsFromFile)
        {
            _readSettingsFromFile = readSettingsFromFile;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Bind the classes/enums, set the injection rule of the classes to use.
        /// </summary>
        public override void Load()
        {
            // These three are bound before BindSettings runs because BindSettings resolves them
            // through Kernel.Get, and Ninject can only resolve what is already bound.
            Bind<IJsonSerializerManager>().To<JsonSerializerManager>().InSingletonScope();
            Bind<IYamlSerializerManager>().To<YamlSerializerManager>().InSingletonScope();
            Bind<ICloneManager>().To<CloneManager>().InSingletonScope();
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
            Bind<ICompressionManager>().To<CompressionManager>().InSingletonScope();

            // Order matters here: BindSettings resolves the serializer and clone bindings made
            // above, and anything those singletons need must be bound before that point.
            BindCluster();
            BindDatabase();
            BindEntityManagers();
            BindMessageBroker();
            BindSettings();

            // Any component resolved from this container that logs through ILogManager reaches the
            // installer log via this class, but only after its Session property is set on the
            // shared singleton.
            Bind<ILogManager>().To<InstallerSessionLogManager>().InSingletonScope();
            Bind<ILogCollector>().To<LogCollector>().InSingletonScope();

            Bind<IMongoConnectionStringBuilder>().To<MongoConnectionStringBuilder>().InSingletonScope();
            Bind<IMessageQueuingConnectionStringBuilder>().To<MessageQueuingConnectionStringBuilder>().InSingletonScope();
            Bind<ICommandFactory>().To<CommandFactory>().InSingletonScope();
            Bind<INetworkConnectionFactory>().To<NetworkConnectionFactory>().InSingletonScope();

            Bind<ISessionManager>().To<SessionManager>().InSingletonScope();

            Bind<IWindowsServiceManager>().To<WindowsServiceManager>().InSingletonScope();

            BindWebServices();
        }

        private void BindCluster()
        {
            // The cluster setup steps are transient, so each resolution builds a new instance,
            // unlike the singleton managers bound everywhere else in this module.
            Bind<IResetClusterSetup>().To<ResetSetup>().InTransientScope();
            Bind<IStandaloneClusterSetup>().To<StandaloneSetup>().InTransientScope();
            Bind<IInitialClusterSetup>().To<InitialSetup>().InTransientScope();
            Bind<IRemoteNodeClusterSetup>().To<RemoteNodeSetup>().InTransientScope();
            // The mode manager is a singleton, so every setup instance resolved above shares one
            // copy of it.
            Bind<IClusterModeManager>().To<ClusterModeManager>().InSingletonScope();
        }

        private void BindDatabase()
        {
            Bind<IStatDatabaseManager>().To<StatDatabaseManager>().InSingletonScope();
            Bind<IProuDatabaseManager>().To<ProuDatabaseManager>().InSingletonScope();
            Bind<IFlexDiskDatabaseManager>().To<FlexDiskDatabaseManager>().InSingletonScope();
        }

        private void BindEntityManagers()
        {
            Bind<IEntityLockManager>().To<EntityLockManager>().InSingletonScope();
            // The global:: qualified name pins the binding to the Entity.Managers interface,
            // whatever other imported namespaces may also contain.
            Bind<global::ProfileUnity.Public.Interfaces.Entity.Managers.IConfigurationManager>().To<ConfigurationManager>().InSingletonScope();
            Bind<IFilterManager>().To<FilterManager>().InSingletonScope();
            Bind<IPortabilityManager>().To<PortabilityManager>().InSingletonScope();
            Bind<ITemplateManager>().To<TemplateManager>().InSingletonScope();
            Bind<IFlexAppPackageManager>().To<FlexAppPackageManager>().InSingletonScope();
            Bind<IFlexDiskServerManager>().To<FlexDiskServerManager>().InSingletonScope();
            Bind<IUserManager>().To<UserManager>().InSingletonScope();
            Bind<IGroupManager>().To<GroupManager>().InSingletonScope();
            Bind<IKeyValueManager>().To<KeyValueManager>().InSingletonScope();
            Bind<ICloudCredentialManager>().To<CloudCredentialManager>().InSingletonScope();
        }

        private void BindMessageBroker()
        {
            // Binding both interfaces in one call gives them one shared binding, so in singleton
            // scope IRabbitMqManager and IMessageQueuingManager resolve to the same
            // RabbitMqManager instance.
            Bind<IRabbitMqManager, IMessageQueuingManager>().To<RabbitMqManager>().InSingletonScope();
            Bind<IMessageQueuingSubscriptionManager>().To<MessageQueuingSubscriptionManager>().InSingletonScope();
        }

        private void BindSettings()
        {
            // Settings/Parameters
            Bind<ILicenseProuSettings>().To<LicenseProuSettings>().InSingletonScope();
            Bind<IClusterProuSettings>().To<ClusterProuSettings>().InSingletonScope();

            // Ninject matches this argument by parameter name, so renaming the "readSettingsFirst"
            // constructor parameter would leave the bool to ordinary resolution and activation of
            // DatabaseProuSettings would fail.
            Bind<IDatabaseProuSettings>().To<DatabaseProuSettings>().InSingletonScope().WithConstructorArgument("readSettingsFirst", _readSettingsFromFile);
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
            Bind<IReportSettings>().To<ReportSettings>().InSingletonScope();
            Bind<IAvdAppAttachSettings>().To<AvdAppAttachSettings>().InSingletonScope();
            Bind<IMiscellaneousSettings>().To<MiscellaneousSettings>().InSingletonScope();

            // Do this AFTER wiring up the settings.
            if (Kernel != null)
            {
                // Kernel.Get creates the singleton instances now, and the static string and object
                // extension helpers keep them for later calls. When Kernel is null the block is
                // skipped and those helpers receive no managers.
                StringExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                StringExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                ObjectExtensions.SetJsonSerializerManager(Kernel.Get<IJsonSerializerManager>());
                ObjectExtensions.SetYamlSerializerManager(Kernel.Get<IYamlSerializerManager>());
                ObjectExtensions.SetCloneManager(Kernel.Get<ICloneManager>());
            }

            // These are config based settings that are safe to get preloaded.
            Bind<IProuSettingsDatabase>().To<HostProuSettingsDatabase>().InSingletonScope();
            Bind<IProuSettingsFile>().To<HostProuSettingsFile>().InSingletonScope();
            Bind<IHostProuSettings>().To<HostProuSettings>().InSingletonScope();
        }

        private void BindWebServices()
        {
            // The user mapper is bound to its full type name so it is taken from the
            // ProfileUnity.AspNet namespace.
            Bind<IProfileUnityUserMapper>().To<ProfileUnity.AspNet.ProfileUnityUserMapper>().InSingletonScope();
            Bind<IWebServiceManager>().To<WebServiceManager>().InSingletonScope();
        }

        #endregion
    }

    /// <summary>
    /// Adapts ILogManager to a Windows Installer session: levels are ignored, no file is written,
    /// and every message goes to Session.Log as its own entry.
    /// </summary>
    public class InstallerSessionLogManager : ILogManager
    {
        public InstallerSessionLogManager(ILoggingProuSettings loggingProuSettings)
        {
            // Only the settings are kept. No member of this class reads them, so they serve as the
            // Settings property of the interface.
            Settings = loggingProuSettings;
        }

        public ILoggingProuSettings Settings { get; }

        /// <summary>
        /// These three are never assigned, so RestartRequired is false, LogLevel holds the enum's
        /// default value and LogPath is null.
        /// </summary>
        public bool RestartRequired { get; }
        public Enums.LogLevel LogLevel { get; }
        public string LogPath { get; }

        /// <summary>
        /// Restart, Start and Stop do nothing because this class owns no writer or file. Session
        /// can be used as soon as it is assigned.
        /// </summary>
        public void Restart()
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Every level counts as enabled, so callers that check first always go on to build the
        /// message.
        /// </summary>
        public bool IsEnabled(Enums.LogLevel logLevel)
        {
            return true;
        }

        public void LogMessage(Enums.LogLevel logLevel, string message)
        {
            // The null-conditional call drops the message when Session has not been assigned yet.
            // That is true of every write in this class.
            Session?.Log(message);
        }

        public void LogException(Enums.LogLevel logLevel, string message, Exception exception)
        {
            // Only the message text is written. The exception and its details are not logged.
            Session?.Log(message);
        }

        public void Log(Enums.LogLevel logLevel, Exception exception)
        {
            // Only exception.Message is logged, without type or stack trace. A null exception
            // throws NullReferenceException here.
            Session?.Log(exception.Message);
        }

        /// <summary>
        /// When args are supplied, the message and args are passed to Session.Log as a format string
        /// with arguments, so braces in the message must follow composite-format rules. Otherwise
        /// the message is written as is.
        /// </summary>
        public void Log(Enums.LogLevel logLevel, string message, params object[] args)
        {
            LogFormatted(message, args);
        }

        /// <summary>
        /// For example, Info("Copied {0} files", 3) reaches the args branch and Session formats it
        /// as "Copied 3 files". Info("Value {x}") with no args is written literally, but the same
        /// text with args would fail formatting.
        /// </summary>
        private void LogFormatted(string message, object[] args)
        {
            if (args == null || args.Length == 0)
                Session?.Log(message);
            else
                Session?.Log(message, args);
        }

        public void Log(Enums.LogLevel logLevel, Exception exception, string message, params object[] args)
        {
            // The message and the exception text go out as two separate session log entries,
            // message first.
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        public void Debug(Exception exception)
        {
            // Debug, Error, Fatal, Info and Warn act the same because the level is dropped: each
            // overload writes the exception message, the formatted message, or both.
            Session?.Log(exception.Message);
        }

        public void Debug(string message, params object[] args)
        {
            LogFormatted(message, args);
        }

        public void Debug(Exception exception, string message, params object[] args)
        {
            // As with the other combined overloads, the formatted message comes first and
            // exception.Message follows as a separate entry.
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        public void Error(Exception exception)
        {
            Session?.Log(exception.Message);
        }

        public void Error(string message, params object[] args)
        {
            LogFormatted(message, args);
        }

        public void Error(Exception exception, string message, params object[] args)
        {
            // A null exception throws here only after the formatted message has already been
            // written.
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        public void Fatal(Exception exception)
        {
            Session?.Log(exception.Message);
        }

        public void Fatal(string message, params object[] args)
        {
            LogFormatted(message, args);
        }

        public void Fatal(Exception exception, string message, params object[] args)
        {
            // The level is dropped, so fatal entries look the same as entries of any other level
            // in the installer log.
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        public void Info(Exception exception)
        {
            Session?.Log(exception.Message);
        }

        public void Info(string message, params object[] args)
        {
            // This forwards to LogFormatted, so info messages with args follow the same format
            // rules shown above.
            LogFormatted(message, args);
        }

        public void Info(Exception exception, string message, params object[] args)
        {
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        public string ReadLastLines(int numberOfLinesFromEnd)
        {
            // There is no log file behind this class to read back from, so any caller of
            // ReadLastLines gets NotSupportedException.
            throw new NotSupportedException();
        }

        public void Warn(Exception exception)
        {
            Session?.Log(exception.Message);
        }

        public void Warn(string message, params object[] args)
        {
            // Warnings are not marked as warnings; they appear as plain session log lines.
            LogFormatted(message, args);
        }

        public void Warn(Exception exception, string message, params object[] args)
        {
            LogFormatted(message, args);
            Session?.Log(exception.Message);
        }

        /// <summary>
        /// Callers set this after resolving ILogManager from the kernel. Because the binding is a
        /// singleton, one assignment covers every consumer that shares the instance.
        /// </summary>
        public Session Session { get; set; }
    }
}
