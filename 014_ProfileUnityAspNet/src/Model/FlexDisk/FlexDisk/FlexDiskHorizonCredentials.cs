/*
 * Settable credential record for a host and port with domain, user and password. Password is a
 * plain string beside the Encrypted flag; this class neither encrypts nor checks it.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.FlexDisk
{
    public class FlexDiskHorizonCredentials : IHorizonCredentials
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
