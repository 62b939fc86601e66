/*
 * Settable credential record with host, port, user, password and id; CredentialType is free text,
 * so no set of values is enforced here.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.FlexDisk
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
