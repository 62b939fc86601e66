/*
 * Contract for switching a node between standalone and cluster modes and for adding, removing and
 * tracking cluster nodes, with settings of type IClusterProuSettings. Remote operations take
 * IWindowsCredentials and an address, and the Signal methods report progress per address. Events
 * announce when cluster changes start and complete, and when Mongo restarts.
 */
using System;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.Cluster
{
	public interface IClusterModeManager : IProuManager<IClusterProuSettings>
    {
        void NodeChange(UpdateType update, string nodeAddress);
        void RestartInternalServices();

        void ChangeClusterPort(uint port);

        void NotifyClusterOfServicesRestart(IWindowsCredentials creds, string remoteAddress);

        bool IsStandalone { get; }

        event EventHandler<ClusterChangeArg> ClusterChangeCompleted;

        event EventHandler ClusterChangeStarted;

        void ConfigureAsCluster();

        /// <summary>
        /// The force flag is the only difference from the parameterless ConfigureAsCluster
        /// overload.
        /// </summary>
        void ConfigureAsCluster(bool force);

        void ConfigureAsStandalone();

        IClusterMigrationStatus GetClusterMigrationStatus(string remoteAddress);

        void JoinToCluster(IClusterConfigurationSetup setup);

        event EventHandler MongoRestart;

        /// <summary>
        /// The event is marked Obsolete, so any use of it is flagged with the message shown.
        /// </summary>
        [Obsolete("For ProU versions 6.8.5 and newer, Rabbit functionality has become opsolete.")]
        event EventHandler RabbitNodeAddedOnly;


        void NotifyClusterOfRemoval(IWindowsCredentials creds, string remoteAddress, string removeAddress);

        void NotifyRemoteNodeOfRemoval(IWindowsCredentials creds, string remoteAddress);

        void RabbitMqStopApp();

        void RemoveRemoteNodeFromCluster(string remoteAddress, IWindowsCredentials creds);

        /// <summary>
        /// stop defaults to true when it is omitted.
        /// </summary>
        void RemoveSelfFromCluster(bool stop = true);

        void RequestClusterJoin(IWindowsCredentials windowsCredentials, string address, int groupIndex);

        void ResetConfiguration();

        void UpdateCertification(byte[] certificateHash, string password, uint port);

        /// <summary>
        /// The Signal methods track progress by remote address. SignalNodeAddFailed also carries an
        /// error text.
        /// </summary>
        void SignalNodeAdded(string remoteAddress);

        void SignalNodeAddFailed(string remoteAddress, string error);

        void SignalNodeResponded(string remoteAddress);

        void SignalNodeRestarted(string remoteAddress);

        bool IsNodeBeingAdded(string address);

        string GetAddConfirmKey();

        string GetAddConfirmKeyForNode(string address);

        string GetLocalSettingsJson();
    }
}
