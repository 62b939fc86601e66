/*
 * Bundles what a remote node's cluster setup carries: node addresses, the local node name, MongoDB
 * and RabbitMQ credentials, an SSL flag, a version, certificates and license servers. Three
 * delegate properties let the holder pass certificates and license servers onward and signal when
 * the transformation finishes; they stay null until assigned.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Cluster;

namespace ProfileUnity.Web.Cluster.Proxies
{
    public class RemoteNodeClusterConfigurationSetup : IClusterConfigurationSetup
    {
        public string RequestAddress { get; set; }
        public Action<byte[][]> SendCerts { get; set; }

        public Action<LicenseServerContactAddress[]> SendLicenseServers { get; set; }

        public Action FinishedTransformation { get; set; }
        public string Key { get; set; }

        [Obsolete("Use GroupedNodeAddresses instead.")]
        public List<string> NodeAddresses { get; set; } = new List<string>();
        public List<List<string>> GroupedNodeAddresses { get; set; } = new List<List<string>>();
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
