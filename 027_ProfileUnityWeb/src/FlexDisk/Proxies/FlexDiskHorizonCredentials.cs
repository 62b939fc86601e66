/*
 * Holds Horizon connection settings (host, port, domain, user and password) with an Encrypted
 * flag, the assigned FlexDisk hosts as one string, and a cluster site number.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    internal class FlexDiskHorizonCredentials : IHorizonCredentials
    {
        public string Id { get; set; }

        public string Domain { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public string User { get; set; }

        public string Password { get; set; }

        public bool Encrypted { get; set; }

        public string AssignedFlexDiskHosts { get; set; }

        public int ClusterSite { get; set; }
    }
}
