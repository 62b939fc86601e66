/*
 * Gathers what a node exchanges when joining a cluster: node addresses, request address and
 * confirm key, MongoDB and RabbitMQ credentials, an SSL switch, a version, certificates and
 * license servers. It also holds three callbacks, typed to take certificate bytes, license server
 * addresses, or nothing. Both address lists start empty so callers can add to them at once;
 * Certificates and LicenseServers start null.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cluster;

namespace ProfileUnity.AspNet.Model.Server.Certificate
{
    public class RemoteNodeClusterConfigurationSetup : IClusterConfigurationSetup
    {
        [Obsolete("Use GroupedNodeAddresses instead.")]
        public List<string> NodeAddresses { get; set; } = new List<string>();

        /// <summary>
        /// Each inner list is one group of address strings, the grouped form that replaces the flat
        /// NodeAddresses.
        /// </summary>
        public List<List<string>> GroupedNodeAddresses { get; set; } = new List<List<string>>();
        public string RequestAddress { get; set; }

        public string AddConfirmKey { get; set; }

        /// <summary>
        /// Takes the same byte[][] shape as Certificates.
        /// </summary>
        public Action<byte[][]> SendCerts { get; set; }

        public Action<LicenseServerContactAddress[]> SendLicenseServers { get; set; }

        public Action FinishedTransformation { get; set; }

        public string Key { get; set; }

        public string LocalNode { get; set; }

        public string MongoDbKeyFileContents { get; set; }

        public string MongoDbPassword { get; set; }

        public string MongoDbUsername { get; set; }

        public bool UseSsl { get; set; }

        public string RabbitMqCookie { get; set; }

        public string RabbitMqMachineName { get; set; }

        public string RabbitMqPassword { get; set; }

        public string RabbitMqUsername { get; set; }

        public long Version { get; set; }
        public byte[][] Certificates { get; set; }
        public LicenseServerContactAddress[] LicenseServers { get; set; }
    }
}
