/*
 * Message-queuing contracts: a service manager bound to IMessageQueuingProuSettings that also
 * reports heartbeat and restart state. It publishes cluster, connection string, license, settings
 * and test updates, and it raises Subscribe and SubscribeAsync events that carry IBrokerMessage
 * objects. Login and status handling go through settable Func properties, each mapping one message
 * to another. IRabbitMqManager adds cluster federation and node details.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System;

namespace ProfileUnity.Public.Interfaces.MessageBroker
{
    public interface IBrokerMessage
    {
        object Message { get; }
    }

    public interface IMessageQueuingManager : IProuServiceManager<IMessageQueuingProuSettings>, IHeartBeat, IManagerRestartRequired
    {
        bool IsRabbitInstalled();

        /// <summary>
        /// A Func handler takes one IBrokerMessage and returns another, and a caller can replace it
        /// at run time by assigning the property.
        /// </summary>
        Func<IBrokerMessage, IBrokerMessage> HandleLoginFunc { get; set; }

        Func<IBrokerMessage, IBrokerMessage> HandleStatusFunc { get; set; }

        ManagerState State { get; }

        /// <summary>
        /// Every Publish method takes an optional queue flag that defaults to false.
        /// </summary>
        void PublishClusterNodes(bool queue = false);

        void PublishConnectionString(bool queue = false);

        void PublishConnectionString(MqConnectionStringUpdateType updateType, string host, bool queue = false);

        void PublishLicenseRefresh(string licenseCode, bool add, bool queue = false);

        void PublishLicenseUserRefresh(ILicenseUser user, RefreshStatus status, bool queue = false);

        void PublishSettings(bool queue = false);

        void PublishTest(bool queue = false);

        event EventHandler<ManagerState> StateChange;

        /// <summary>
        /// This overload takes an optional shuttingDown flag and sits beside the parameterless Stop
        /// inherited from IProuServiceManager.
        /// </summary>
        void Stop(bool shuttingDown = false);

        event EventHandler<IBrokerMessage> Subscribe;

        event EventHandler<IBrokerMessage> SubscribeAsync;
    }

    public interface IMessageQueuingSubscriptionManager
    {
        void Initialize();
    }

    public interface IRabbitMqManager : IMessageQueuingManager
    {
        void FederateClusterSync();

        string GetCookie();

        string GetLogFilePath();

        string GetMachineName();
    }
}
