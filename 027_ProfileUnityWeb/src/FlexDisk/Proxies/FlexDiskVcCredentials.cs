/*
 * Holds vCenter connection credentials: an id, host, port, user and password, plus a credential
 * type kept as free text.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class FlexDiskVcCredentials : IVcCredentials
    {

        public string CredentialType { get; set; }
        public string Password { get; set; }

        public string Host { get; set; }

        public string Id { get; set; }

        public int Port { get; set; }

        public string User { get; set; }
    }
}
