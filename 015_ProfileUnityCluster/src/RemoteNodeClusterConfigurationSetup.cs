using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Settings;

namespace ProfileUnity.Cluster
{
    /// <summary>
    /// <para>
    /// A configuration data type that fits the cluster configuration, for 
    /// setting up remote cluster nodes.
    /// </para>
    /// <para>It inherits the base class <see cref="ClusterConfiguration"/>.</para>
    /// </summary>
    public class RemoteNodeClusterConfigurationSetup : ClusterConfiguration, IClusterConfigurationSetup
    {
        /// <summary>
        /// A callback action that receives certificates.
        /// </summary>
        public Action<byte[][]> SendCerts { get; set; }

        /// <summary>
        /// A callback action that receives license server addresses.
        /// </summary>
        public Action<LicenseServerContactAddress[]> SendLicenseServers { get; set; }

        /// <summary>
        /// Another callback action to do something when the transformation is
        /// done.
        /// </summary>
        public Action FinishedTransformation { get; set; }

        /// <summary>
        /// Gets or sets whether SSL is used.
        /// </summary>
        public bool UseSsl { get; set; }

        /// <summary>
        /// Gets or sets the address for this cluster node to contact.
        /// </summary>
        public string RequestAddress { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the key used to confirm adding a node to the cluster.
        /// </summary>
        public string AddConfirmKey { get; set; }

        /// <summary>
        /// Gets or sets the cookie shared across the cluster for RabbitMQ.
        /// </summary>
        public string RabbitMqCookie { get; set; }

        /// <summary>
        /// Gets or sets the machine name that this node will be using for
        /// RabbitMQ clustering.
        /// </summary>
        public string RabbitMqMachineName { get; set; }

        /// <summary>
        /// Gets or sets the password used by RabbitMQ.
        /// </summary>
        public string RabbitMqPassword { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the username used by RabbitMQ.
        /// </summary>
        public string RabbitMqUsername { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the TLS/SSL certificates for this node.
        /// </summary>
        public byte[][] Certificates { get; set; }

        /// <summary>
        /// Gets or sets an array of license server addresses.
        /// </summary>
        public LicenseServerContactAddress[] LicenseServers { get; set; }

        /// <summary>
        /// Gets or sets the MongoDB password.
        /// </summary>
        public string MongoDbPassword { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the MongoDB username.
        /// </summary>
        public string MongoDbUsername { get; set; } = string.Empty;
    }
}
