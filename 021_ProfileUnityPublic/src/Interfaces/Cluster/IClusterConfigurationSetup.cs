/*
 * Extends the cluster configuration with credentials, an SSL flag, certificates and license
 * servers. Each callback matches a payload property's type: SendCerts takes byte[][] like
 * Certificates, SendLicenseServers takes an array like LicenseServers, and FinishedTransformation
 * takes nothing.
 */
using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.Cluster
{
    public interface IClusterConfigurationSetup : IClusterConfiguration
    {
        string AddConfirmKey { get; set; }

        Action<byte[][]> SendCerts { get; set; }

        Action<LicenseServerContactAddress[]> SendLicenseServers { get; set; }
        
        Action FinishedTransformation { get; set; }

        string MongoDbPassword { get; set; }

        string MongoDbUsername { get; set; }

        bool UseSsl { get; set; }

        string RabbitMqCookie { get; set; }

        string RabbitMqMachineName { get; set; }

        string RabbitMqPassword { get; set; }

        string RabbitMqUsername { get; set; }

        byte[][] Certificates { get; set; }

        LicenseServerContactAddress[] LicenseServers { get; set; }
    }
}
