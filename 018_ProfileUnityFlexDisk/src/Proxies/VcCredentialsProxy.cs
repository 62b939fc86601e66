/*
 * Holds a virtual center's host, port, user and id, with no password field.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class VcCredentialsProxy : IVcCredentials
    {
        public string Host { get; set; }
        public string Id { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
    }
}
