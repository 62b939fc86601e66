/*
 * Holds connection details and credentials for one view server entry. AssignedFlexDiskHosts is
 * kept as a single string rather than a list.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    internal class HorizonCredentialsProxy : IHorizonCredentials
    {
        public string Id { get; set; }
        public string Domain { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public bool Encrypted { get; set; }
        public string AssignedFlexDiskHosts { get; set; }
    }
}
